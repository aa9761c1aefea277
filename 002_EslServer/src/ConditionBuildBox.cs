/*
 * Builds a condition string in a dialog from up to four ConditionBuildRow controls joined by AND
 * or OR. The constructor turns an existing condition into row tuples and passes each to
 * DisplayConditionRow, which places the row, subscribes to its events and keeps it in
 * ConditionRows. Every row edit, removal, added row or AND/OR switch ends in UpdateCondition.
 * UpdateCondition joins each row's getColumns tuple, in list order, into Condition and the
 * read-only text box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Linq;
using Mivanix.EslControl;
using System.Drawing;
using System.Xml.Serialization;
using System.Data.SqlClient;

namespace EslServer
{
    // This class adds tabEvents to a TabControl
    public class TabCancelEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Carries the tab page that a cancellable tab event is about.
        /// </summary>
        public readonly TabPage Tab;
        public TabCancelEventArgs(TabPage tab)
        {
            this.Tab = tab;
        }
    }

    // This class adds tabEvents to a TabControl
    public class TabEventArgs : EventArgs
    {
        public readonly TabPage Tab;
        public TabEventArgs(TabPage tab)
        { 
          this.Tab = tab; 
        }
    }

    public partial class ConditionBuildBox : Form
    {
        /// <summary>
        /// Null until UpdateCondition runs, and null again whenever the rows join to an empty
        /// string.
        /// </summary>
        public string Condition { get; private set; } = null;

        private List<ConditionBuildRow> ConditionRows = new List<ConditionBuildRow>();

        public ConditionBuildBox(string title, string Condition)
        {
            InitializeComponent();

            // AND is the default; OR wins only if the incoming text contains " OR ", in upper case
            // with spaces.
            radioButtonAND.Checked = true;

            if (Condition != null && Condition.Contains(" OR "))
            {
                radioButtonOR.Checked = true;
            }

            List<(int indexA, string valueA, int indexB, string valueB, int Modifier)> conditions = Mivanix.EslControl.Condition.GetSelectionsList(Condition);


            foreach (var condition in conditions)
            {
                ConditionBuildRow conditionRow = new ConditionBuildRow(condition);
                DisplayConditionRow(conditionRow);
            }

            // Rows raise their change event while being built, before this form subscribes, so the
            // condition is computed here once all rows exist.
            UpdateCondition();
            Text = title;
        }

        void RemoveConditionRowEvent(ConditionBuildRow DeletedRow)
        {
            ConditionRows.Remove(DeletedRow);
            this.Controls.Remove(DeletedRow);

            foreach (var conditionRow in ConditionRows)
            {
                // Closes the gap left by a removed row: each row moves to y = 34 + index × height,
                // so with 28-pixel rows, removing the first of three puts the former third row at
                // 62.
                conditionRow.Location = new Point(5, 34 + (ConditionRows.IndexOf(conditionRow) * conditionRow.Size.Height));
                buttonAdd.Location = new Point(conditionRow.Size.Width + 3, 36 + ((ConditionRows.Count - 1) * conditionRow.Size.Height));
            }
            buttonAdd.Enabled = ConditionRows.Count < 4;
            this.UpdateCondition();
        }

        void ConditionBuildBox_ConditionRowChangedEvent(ConditionBuildRow Row)
        {
            UpdateCondition();
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            UpdateCondition();
            this.DialogResult = DialogResult.OK;
            Close();
        }

        private void UpdateCondition()
        {

            List<(bool fieldIsString, string fieldValue, bool value2IsString, string value2, int modifier)> Conditions = new List<(bool fieldIsString, string fieldValue, bool value2IsString, string value2, int modifier)>();

            foreach (ConditionBuildRow row in ConditionRows)
            {
                (bool fieldIsString, string fieldValue, bool value2IsString, string value2, int modifier) = row.getColumns();

                Conditions.Add((fieldIsString, fieldValue, value2IsString, value2, modifier));
            }

            this.Condition = Mivanix.EslControl.Condition.GetCondition(radioButtonOR.Checked, Conditions);

            this.Condition = this.Condition == "" ? null : this.Condition;

            this.textBoxCondition.Text = this.Condition;

        }

        private void DisplayConditionRow(ConditionBuildRow NewRow)
        {
            // A fifth row is ignored: it is neither shown nor wired, and the add button stays
            // disabled.
            if (ConditionRows.Count < 4)
            {
                NewRow.Location = new Point(5, 34 + (ConditionRows.Count * NewRow.Size.Height));
                NewRow.ConditionRowChangedEvent += new ConditionBuildRow.ConditionRowChangedDelegate(ConditionBuildBox_ConditionRowChangedEvent);
                NewRow.RemoveConditionRowEvent += new ConditionBuildRow.RemoveConditionRowDelegate(RemoveConditionRowEvent);

                // Computed before the Add below, so Count is the new row's index; the first row
                // puts the button at (328, 36) beside a 325×28 row.
                buttonAdd.Location = new Point(NewRow.Size.Width + 3,36 + (ConditionRows.Count * NewRow.Size.Height));


                ConditionRows.Add(NewRow);

                Controls.Add(NewRow);
            }

            buttonAdd.Enabled = ConditionRows.Count < 4;

        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            // Blank row with no column picked, empty texts and match index 0; the condition is
            // recomputed afterwards because the row reported its change before anyone listened.
            ConditionBuildRow conditionRow = new ConditionBuildRow((-1, "", -1, "", 0));

            DisplayConditionRow(conditionRow);
            UpdateCondition();
        }

        private void radioButtonAND_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged also fires when a button is unchecked, so only the newly checked one
            // recomputes, once per switch.
            if (radioButtonAND.Checked)
            {
                this.radioButtonOR.Checked = false;
                UpdateCondition();
            }
        }

        private void radioButtonOR_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonOR.Checked)
            {
                this.radioButtonAND.Checked = false;
                UpdateCondition();
            }
        }
    }
}
