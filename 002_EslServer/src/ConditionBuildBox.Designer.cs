using System.ComponentModel;
using System.Windows.Forms;

namespace EslServer
{
    partial class ConditionBuildBox
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        private Label labelField;
        private Label labelContains;
        private Label labelCondition;
        private TextBox textBoxCondition;
        private Button okButton;
        private Button cancelButton;
        private Label labelValue;
        private Button buttonAdd;
        private RadioButton radioButtonAND;
        private RadioButton radioButtonOR;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConditionBuildBox));
            this.labelField = new System.Windows.Forms.Label();
            this.labelContains = new System.Windows.Forms.Label();
            this.labelCondition = new System.Windows.Forms.Label();
            this.textBoxCondition = new System.Windows.Forms.TextBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.labelValue = new System.Windows.Forms.Label();
            this.buttonAdd = new System.Windows.Forms.Button();
            this.radioButtonAND = new System.Windows.Forms.RadioButton();
            this.radioButtonOR = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // labelField
            // 
            this.labelField.AutoSize = true;
            this.labelField.Location = new System.Drawing.Point(12, 15);
            this.labelField.Name = "labelField";
            this.labelField.Size = new System.Drawing.Size(29, 13);
            this.labelField.TabIndex = 11;
            this.labelField.Text = "Field";
            // 
            // labelContains
            // 
            this.labelContains.AutoSize = true;
            this.labelContains.Location = new System.Drawing.Point(96, 15);
            this.labelContains.Name = "labelContains";
            this.labelContains.Size = new System.Drawing.Size(91, 13);
            this.labelContains.TabIndex = 12;
            this.labelContains.Text = "Contains / Equals";
            // 
            // labelCondition
            // 
            this.labelCondition.AutoSize = true;
            this.labelCondition.Location = new System.Drawing.Point(5, 152);
            this.labelCondition.Name = "labelCondition";
            this.labelCondition.Size = new System.Drawing.Size(51, 13);
            this.labelCondition.TabIndex = 13;
            this.labelCondition.Text = "Condition";
            // 
            // textBoxCondition
            // 
            this.textBoxCondition.BackColor = System.Drawing.Color.White;
            this.textBoxCondition.Location = new System.Drawing.Point(8, 168);
            this.textBoxCondition.Name = "textBoxCondition";
            this.textBoxCondition.ReadOnly = true;
            this.textBoxCondition.Size = new System.Drawing.Size(254, 20);
            this.textBoxCondition.TabIndex = 14;
            // 
            // okButton
            // 
            this.okButton.FlatAppearance.BorderColor = System.Drawing.Color.DimGray;
            this.okButton.FlatAppearance.CheckedBackColor = System.Drawing.Color.LightGray;
            this.okButton.FlatAppearance.MouseDownBackColor = System.Drawing.SystemColors.ControlLight;
            this.okButton.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.Control;
            this.okButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.okButton.Location = new System.Drawing.Point(8, 195);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 15;
            this.okButton.Text = "&OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.FlatAppearance.BorderColor = System.Drawing.Color.DimGray;
            this.cancelButton.FlatAppearance.CheckedBackColor = System.Drawing.Color.LightGray;
            this.cancelButton.FlatAppearance.MouseDownBackColor = System.Drawing.SystemColors.ControlLight;
            this.cancelButton.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.Control;
            this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cancelButton.Location = new System.Drawing.Point(88, 195);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 22;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // labelValue
            // 
            this.labelValue.AutoSize = true;
            this.labelValue.Location = new System.Drawing.Point(205, 15);
            this.labelValue.Name = "labelValue";
            this.labelValue.Size = new System.Drawing.Size(34, 13);
            this.labelValue.TabIndex = 24;
            this.labelValue.Text = "Value";
            // 
            // buttonAdd
            // 
            this.buttonAdd.FlatAppearance.BorderColor = System.Drawing.Color.DimGray;
            this.buttonAdd.FlatAppearance.CheckedBackColor = System.Drawing.Color.LightGray;
            this.buttonAdd.FlatAppearance.MouseDownBackColor = System.Drawing.SystemColors.ControlLight;
            this.buttonAdd.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.Control;
            this.buttonAdd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonAdd.Image = ((System.Drawing.Image)(resources.GetObject("buttonAdd.Image")));
            this.buttonAdd.Location = new System.Drawing.Point(330, 42);
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.Size = new System.Drawing.Size(23, 23);
            this.buttonAdd.TabIndex = 40;
            this.buttonAdd.UseVisualStyleBackColor = true;
            this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
            // 
            // radioButtonAND
            // 
            this.radioButtonAND.AutoSize = true;
            this.radioButtonAND.Location = new System.Drawing.Point(268, 170);
            this.radioButtonAND.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.radioButtonAND.Name = "radioButtonAND";
            this.radioButtonAND.Size = new System.Drawing.Size(48, 17);
            this.radioButtonAND.TabIndex = 41;
            this.radioButtonAND.TabStop = true;
            this.radioButtonAND.Text = "AND";
            this.radioButtonAND.UseVisualStyleBackColor = true;
            this.radioButtonAND.CheckedChanged += new System.EventHandler(this.radioButtonAND_CheckedChanged);
            // 
            // radioButtonOR
            // 
            this.radioButtonOR.AutoSize = true;
            this.radioButtonOR.Location = new System.Drawing.Point(319, 170);
            this.radioButtonOR.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.radioButtonOR.Name = "radioButtonOR";
            this.radioButtonOR.Size = new System.Drawing.Size(41, 17);
            this.radioButtonOR.TabIndex = 42;
            this.radioButtonOR.TabStop = true;
            this.radioButtonOR.Text = "OR";
            this.radioButtonOR.UseVisualStyleBackColor = true;
            this.radioButtonOR.CheckedChanged += new System.EventHandler(this.radioButtonOR_CheckedChanged);
            // 
            // ConditionBuildBox
            // 
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(363, 226);
            this.Controls.Add(this.radioButtonOR);
            this.Controls.Add(this.radioButtonAND);
            this.Controls.Add(this.buttonAdd);            
            this.Controls.Add(this.labelValue);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.textBoxCondition);
            this.Controls.Add(this.labelCondition);
            this.Controls.Add(this.labelContains);
            this.Controls.Add(this.labelField);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConditionBuildBox";
            this.Padding = new System.Windows.Forms.Padding(9);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Condition Builder";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
