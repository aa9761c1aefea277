/*
 * Edits one clause: a left operand, a match type and an optional right operand. Both operand boxes
 * list the keys of Condition.GetColumns(); getColumns maps a picked entry back to the value at the
 * same position, or returns typed text flagged as a string. Every combo change runs
 * UpdateCondition, which sets the right operand's state and raises ConditionRowChangedEvent. The
 * remove button only raises RemoveConditionRowEvent, leaving removal to the owner.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Mivanix.EslControl;




namespace EslServer
{
    public partial class ConditionBuildRow : UserControl
    {
        public event ConditionRowChangedDelegate ConditionRowChangedEvent;
        public delegate void ConditionRowChangedDelegate(ConditionBuildRow Row);

        public event RemoveConditionRowDelegate RemoveConditionRowEvent;
        public delegate void RemoveConditionRowDelegate(ConditionBuildRow Row);


        /// <summary>
        /// Each flag is true for typed text and false for a list pick; modifier is the match list
        /// index.
        /// </summary>
        public (bool fieldIsString,string fieldValue, bool value2IsString, string value2, int modifier) getColumns()
        {

            bool fieldIsString = true;
            bool value2IsString = true;

            string fieldValue = comboBoxField.Text;
            string value2 = comboBoxField2.Text;

            int modifier = comboBoxMatch.SelectedIndex;


            Dictionary<string,string> Columns = Condition.GetColumns();

            if (comboBoxField.SelectedIndex > -1)
            {
                fieldIsString = false;
                // Keys and Values of one Dictionary enumerate in matching order, so picking the
                // third key returns the third value.
                fieldValue = Columns.Values.ToArray()[comboBoxField.SelectedIndex];
            }

            if (comboBoxField2.SelectedIndex > -1)
            {
                value2IsString = false;
                value2 = Columns.Values.ToArray()[comboBoxField2.SelectedIndex];
            }


            return (fieldIsString, fieldValue, value2IsString, value2, modifier);

        }


        public ConditionBuildRow((int indexA, string valueA, int indexB, string valueB, int Modifier) condition)
        {

            InitializeComponent();

            Dictionary<string, string> Columns = Condition.GetColumns();

            comboBoxField.DataSource = Columns.Keys.ToArray();
            // A separate copy keeps the two boxes off one shared binding list, which would tie
            // their selections together.
            comboBoxField2.DataSource = Columns.Keys.ToArray().Clone();

            comboBoxMatch.SelectedIndex = condition.Modifier;
            comboBoxField.SelectedIndex = condition.indexA;

            // -1 marks free text, which is placed in the box once no entry is selected.
            if (condition.indexA == -1)
                comboBoxField.Text = condition.valueA;

            comboBoxField2.SelectedIndex = condition.indexB;

            if (condition.indexB == -1)
                comboBoxField2.Text = condition.valueB;


            UpdateCondition();



        }


        private void UpdateCondition()
        {
            // Match indices 0 and 1 (Not Empty, Empty) take no right operand, so it is disabled
            // and emptied; Equals onward enable it.
            if (comboBoxMatch.SelectedIndex > 1)
            {
                comboBoxField2.Enabled = true;
            }
            else
            {
                comboBoxField2.Enabled = false;
                comboBoxField2.Text = "";
            }

            ConditionRowChangedEvent?.Invoke(this);
        }

        private void buttonRemove_Click(object sender, EventArgs e)
        {
            RemoveConditionRowEvent?.Invoke(this);            
        }

        private void comboBoxMatch_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateCondition();
        }

        private void comboBoxField_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateCondition();
        }

        private void comboBoxField2_TextChanged(object sender, EventArgs e)
        {
            UpdateCondition();
        }

        private void comboBoxField2_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateCondition();
        }

        private void comboBoxField_TextChanged(object sender, EventArgs e)
        {
            UpdateCondition();
        }

    }
}
