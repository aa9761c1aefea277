using Mivanix.EslControl;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EslServer
{
    /// <summary>
    /// What a drag on the canvas does: SELECT picks, moves and resizes objects, SECTION and IMAGE
    /// draw a new section or image object.
    /// </summary>
    public enum DrawingMode
    {
        SELECT,
        SECTION,
        IMAGE
    }

    /// <summary>
    /// Template editor: one tab with an EslImageEditorField per template of one template file.
    /// Every edit is written back to that file through EslImgLayout.SaveTemplates.
    /// </summary>
    public class EslImageEditor : Form
    {
        public delegate void UpdateSelectedObjectsDelegate();
        /// <summary>
        /// Raised when the object fields below the canvas are edited; every canvas then hands its
        /// selected object back to UpdateSelectedObject.
        /// </summary>
        public event UpdateSelectedObjectsDelegate UpdateSelectedObjectsEvent;

        public DrawingMode DrawMode { get; set; } = DrawingMode.SELECT;
        public string FileName { get; private set; }
        /// <summary>All templates of the open file, in file order (drawn on top of each other unless HideLayerMode).</summary>
        public List<EslTemplate> CurrentTemplates { get; private set; } = new List<EslTemplate>();
        public string SampleID { get; set; } = "";
        /// <summary>The product row the canvases render with (null renders without product data).</summary>
        public object[] SampleData { get; set; } = null;
        public bool HideLayerMode { get { return checkBoxHideLayers.Checked; } }
        public bool PreviewMode { get { return checkBoxPreview.Checked; } }
        public ColorDialog colorDlg = new ColorDialog();

        public EslImageEditorField ActiveEditorField
        {
            get
            {
                if (tabControlTemplates.SelectedTab == null || tabControlTemplates.SelectedTab.Controls.Count == 0)
                    return null;

                return tabControlTemplates.SelectedTab.Controls[0] as EslImageEditorField;
            }
        }

        // True while UpdateObjectFields fills the controls, so their change events are not taken as edits.
        bool updatingFields = false;

        private FlowLayoutPanel panelTools;
        private RadioButton radioButtonSelect;
        private RadioButton radioButtonSection;
        private RadioButton radioButtonImage;
        private CheckBox checkBoxPreview;
        private CheckBox checkBoxHideLayers;
        private Label labelSampleID;
        private TextBox textBoxSampleID;
        private TabControl tabControlTemplates;
        private FlowLayoutPanel panelObject;
        private NumericUpDown numericX;
        private NumericUpDown numericY;
        private NumericUpDown numericWidth;
        private NumericUpDown numericHeight;
        private TextBox textBoxContent;
        private Label labelStatus;

        public EslImageEditor(string fileName)
        {
            InitializeComponent();
            OpenTemplateFile(fileName);
        }

        /// <summary>
        /// Reads the templates of the file with EslImgLayout.ParseTemplateFile and shows one tab per template.
        /// </summary>
        public void OpenTemplateFile(string fileName)
        {
            tabControlTemplates.TabPages.Clear();
            FileName = fileName;
            CurrentTemplates = EslImgLayout.ParseTemplateFile(fileName);
            Text = "Template editor - " + Path.GetFileName(fileName);

            foreach (EslTemplate template in CurrentTemplates)
            {
                // A template without objects is read with a null list, and the canvas adds to it.
                if (template.Objects == null)
                    template.Objects = new List<EslImgLayout.EslObject>();

                AddEditorField(template, tabControlTemplates.TabPages.Count);
            }

            if (tabControlTemplates.TabCount > 0)
                tabControlTemplates.SelectedIndex = 0;
            UpdateObjectFields();
        }

        private void AddEditorField(EslTemplate template, int index)
        {
            EslImageEditorField field = new EslImageEditorField(this, template);
            field.AddTemplateEvent += EditorField_AddTemplate;
            field.CloneTemplateEvent += EditorField_CloneTemplate;
            field.RemoveEditorFieldEvent += EditorField_Remove;
            field.ImportImagesEvent += EditorField_ImportImages;
            // The canvas is placed and sized by Update(true), which needs the final panel size.
            field.SizeChanged += (sender, e) => field.Update(true);

            TabPage page = new TabPage(template.Name ?? template.Variant ?? ("Template " + (index + 1)));
            page.Controls.Add(field);
            tabControlTemplates.TabPages.Insert(index, page);
            tabControlTemplates.SelectedTab = page;
        }

        /// <summary>
        /// Writes all templates of the open file back to it.
        /// </summary>
        public void UpdateXmlTemplate()
        {
            try
            {
                EslImgLayout.SaveTemplates(FileName, CurrentTemplates);
                labelStatus.Text = "Saved " + DateTime.Now.ToLongTimeString();
            }
            catch (Exception ex)
            {
                labelStatus.Text = "Save failed: " + ex.Message;
                EslController.LogException("EslImageEditor, UpdateXmlTemplate: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows position, size and content of the active canvas' selected object.
        /// </summary>
        public void UpdateObjectFields()
        {
            EslImgLayout.EslObject obj = ActiveEditorField?.SelectedObject;

            updatingFields = true;
            panelObject.Enabled = obj != null;
            if (obj != null)
            {
                numericX.Value = obj.X;
                numericY.Value = obj.Y;
                numericWidth.Value = obj.Width;
                numericHeight.Value = obj.Height;
                textBoxContent.Text = obj.Content ?? "";
            }
            else
            {
                textBoxContent.Text = "";
            }
            updatingFields = false;
        }

        /// <summary>
        /// Copies the object fields into obj when obj is the active canvas' selection; any other
        /// object is left as it is. With updateFields the fields are read back from obj afterwards.
        /// </summary>
        public void UpdateSelectedObject(ref EslImgLayout.EslObject obj, bool updateFields)
        {
            if (obj == null || obj != ActiveEditorField?.SelectedObject)
                return;

            obj.X = (short)numericX.Value;
            obj.Y = (short)numericY.Value;
            obj.Width = (short)numericWidth.Value;
            obj.Height = (short)numericHeight.Value;
            // Objects without content (rectangles, lines...) keep it empty.
            if (obj.Content != null || textBoxContent.Text.Length > 0)
                obj.Content = textBoxContent.Text;

            if (updateFields)
                UpdateObjectFields();
        }

        /// <summary>
        /// A new, empty object of the kind the drawing mode draws.
        /// </summary>
        public EslImgLayout.EslObject CreateSelectedObject()
        {
            if (DrawMode == DrawingMode.SECTION)
                return new EslImgLayout.EslObject() { Section = new EslImgLayout.EslSection() };
            else
                return new EslImgLayout.EslObject() { Image = new EslImgLayout.EslImageObject() };
        }

        /// <summary>
        /// Lets the user pick image files. With multiSelect they are imported into the active
        /// template, otherwise the one file becomes the file of the selected image object.
        /// </summary>
        public void OpenImageFileBrowser(bool multiSelect)
        {
            EslImageEditorField field = ActiveEditorField;
            if (field == null)
                return;

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*";
                dlg.Multiselect = multiSelect;
                dlg.InitialDirectory = Mivanix.EslControl.Properties.Settings.Default.NormalizedTemplateFolder;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                if (multiSelect)
                {
                    ImportImages(dlg.FileNames, field);
                }
                else if (field.SelectedObject?.Image != null)
                {
                    field.SelectedObject.Image.File = TemplateImagePath(dlg.FileName);
                    UpdateObjectFields();
                    UpdateXmlTemplate();
                    field.Refresh();
                }
            }
        }

        /// <summary>
        /// Adds each file as an image object covering the whole template of sender.
        /// </summary>
        public void ImportImages(string[] files, EslImageEditorField sender)
        {
            if (files == null || sender?.Template == null)
                return;

            foreach (string file in files)
            {
                EslImgLayout.EslObject obj = new EslImgLayout.EslObject() { Image = new EslImgLayout.EslImageObject() { File = TemplateImagePath(file) } };
                obj.Width = (short)sender.Template.Width;
                obj.Height = (short)sender.Template.Height;
                sender.Template.Objects.Add(obj);
            }

            UpdateXmlTemplate();
            sender.Refresh();
        }

        /// <summary>
        /// Images are drawn from the template folder, so a file inside it is stored relative to it.
        /// </summary>
        static string TemplateImagePath(string file)
        {
            string folder = Path.GetFullPath(Mivanix.EslControl.Properties.Settings.Default.NormalizedTemplateFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            return file.StartsWith(folder) ? file.Substring(folder.Length) : file;
        }

        private void EditorField_AddTemplate(EslImageEditorField editorField)
        {
            EslTemplate template = editorField.Template.Clone();
            template.Objects.Clear();
            InsertTemplate(template, editorField);
        }

        private void EditorField_CloneTemplate(EslImageEditorField editorField)
        {
            InsertTemplate(editorField.Template.Clone(), editorField);
        }

        private void InsertTemplate(EslTemplate template, EslImageEditorField after)
        {
            template.SetUniqueName(after.Template.Name ?? "Layer", CurrentTemplates);
            int index = CurrentTemplates.IndexOf(after.Template) + 1;
            CurrentTemplates.Insert(index, template);
            AddEditorField(template, index);
            UpdateXmlTemplate();
        }

        private void EditorField_Remove(EslImageEditorField editorField)
        {
            // The file keeps at least one template.
            if (CurrentTemplates.Count <= 1)
                return;

            editorField.SelectedObject = null;
            CurrentTemplates.Remove(editorField.Template);
            TabPage page = (TabPage)editorField.Parent;
            tabControlTemplates.TabPages.Remove(page);
            page.Dispose();
            UpdateObjectFields();
            UpdateXmlTemplate();
        }

        private void EditorField_ImportImages(EslImageEditorField editorField)
        {
            OpenImageFileBrowser(true);
        }

        private void radioButtonMode_CheckedChanged(object sender, EventArgs e)
        {
            if (!((RadioButton)sender).Checked)
                return;

            if (sender == radioButtonSection)
                DrawMode = DrawingMode.SECTION;
            else if (sender == radioButtonImage)
                DrawMode = DrawingMode.IMAGE;
            else
                DrawMode = DrawingMode.SELECT;

            ActiveEditorField?.DeSelectObject();
            UpdateObjectFields();
        }

        private void checkBoxView_CheckedChanged(object sender, EventArgs e)
        {
            ActiveEditorField?.Refresh();
        }

        private void textBoxSampleID_Leave(object sender, EventArgs e)
        {
            SampleID = textBoxSampleID.Text;
            // The sample product is looked up like a label's product; without a product database the
            // rendering keeps the sample data it has.
            try
            {
                object[] row = EslImageInfo.GetItemArray(ProductTableHelper.GetRealRow(SampleID));
                if (row != null)
                    SampleData = row;
            }
            catch (Exception ex)
            {
                labelStatus.Text = "Sample: " + ex.Message;
            }
            ActiveEditorField?.Refresh();
        }

        private void tabControlTemplates_SelectedIndexChanged(object sender, EventArgs e)
        {
            ActiveEditorField?.Update(true);
            UpdateObjectFields();
        }

        private void objectField_Changed(object sender, EventArgs e)
        {
            if (!updatingFields)
                UpdateSelectedObjectsEvent?.Invoke();
        }

        /// <summary>
        /// Delete and the arrow keys act on the selected object while the mouse is over the canvas
        /// and no text field has the focus.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            EslImageEditorField field = ActiveEditorField;
            if (field != null && !(ActiveControl is TextBoxBase) && !(ActiveControl is UpDownBase))
            {
                bool done = false;
                if (keyData == Keys.Delete)
                    done = field.DeleteSelectedObject();
                else if (keyData == Keys.Left)
                    done = field.MoveSelectedObject(-1, 0);
                else if (keyData == Keys.Right)
                    done = field.MoveSelectedObject(1, 0);
                else if (keyData == Keys.Up)
                    done = field.MoveSelectedObject(0, -1);
                else if (keyData == Keys.Down)
                    done = field.MoveSelectedObject(0, 1);

                if (done)
                {
                    UpdateObjectFields();
                    UpdateXmlTemplate();
                    field.Refresh();
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private NumericUpDown NewNumericField()
        {
            NumericUpDown numeric = new NumericUpDown();
            numeric.Minimum = short.MinValue;
            numeric.Maximum = short.MaxValue;
            numeric.Size = new Size(60, 20);
            numeric.ValueChanged += objectField_Changed;
            return numeric;
        }

        private Label NewLabel(string text)
        {
            return new Label() { Text = text, AutoSize = true, Margin = new Padding(3, 6, 0, 0) };
        }

        private void InitializeComponent()
        {
            panelTools = new FlowLayoutPanel();
            radioButtonSelect = new RadioButton();
            radioButtonSection = new RadioButton();
            radioButtonImage = new RadioButton();
            checkBoxPreview = new CheckBox();
            checkBoxHideLayers = new CheckBox();
            labelSampleID = NewLabel("Sample ID:");
            textBoxSampleID = new TextBox();
            tabControlTemplates = new TabControl();
            panelObject = new FlowLayoutPanel();
            numericX = NewNumericField();
            numericY = NewNumericField();
            numericWidth = NewNumericField();
            numericHeight = NewNumericField();
            textBoxContent = new TextBox();
            labelStatus = NewLabel("");
            SuspendLayout();
            //
            // panelTools
            //
            radioButtonSelect.Text = "Select";
            radioButtonSelect.AutoSize = true;
            radioButtonSelect.Checked = true;
            radioButtonSelect.CheckedChanged += radioButtonMode_CheckedChanged;
            radioButtonSection.Text = "Section";
            radioButtonSection.AutoSize = true;
            radioButtonSection.CheckedChanged += radioButtonMode_CheckedChanged;
            radioButtonImage.Text = "Image";
            radioButtonImage.AutoSize = true;
            radioButtonImage.CheckedChanged += radioButtonMode_CheckedChanged;
            checkBoxPreview.Text = "Preview";
            checkBoxPreview.AutoSize = true;
            checkBoxPreview.CheckedChanged += checkBoxView_CheckedChanged;
            checkBoxHideLayers.Text = "Hide other layers";
            checkBoxHideLayers.AutoSize = true;
            checkBoxHideLayers.CheckedChanged += checkBoxView_CheckedChanged;
            textBoxSampleID.Size = new Size(100, 20);
            textBoxSampleID.Leave += textBoxSampleID_Leave;
            panelTools.Controls.AddRange(new Control[] { radioButtonSelect, radioButtonSection, radioButtonImage, checkBoxPreview, checkBoxHideLayers, labelSampleID, textBoxSampleID });
            panelTools.Dock = DockStyle.Top;
            panelTools.Height = 30;
            //
            // panelObject
            //
            textBoxContent.Size = new Size(200, 20);
            textBoxContent.TextChanged += objectField_Changed;
            panelObject.Controls.AddRange(new Control[] { NewLabel("X:"), numericX, NewLabel("Y:"), numericY, NewLabel("Width:"), numericWidth,
                                                          NewLabel("Height:"), numericHeight, NewLabel("Content:"), textBoxContent });
            panelObject.Dock = DockStyle.Bottom;
            panelObject.Height = 58;
            //
            // labelStatus
            //
            labelStatus.Dock = DockStyle.Bottom;
            labelStatus.AutoSize = false;
            labelStatus.Height = 18;
            //
            // tabControlTemplates
            //
            tabControlTemplates.Dock = DockStyle.Fill;
            tabControlTemplates.SelectedIndexChanged += tabControlTemplates_SelectedIndexChanged;
            //
            // EslImageEditor
            //
            ClientSize = new Size(640, 480);
            Controls.Add(tabControlTemplates);
            Controls.Add(panelObject);
            Controls.Add(labelStatus);
            Controls.Add(panelTools);
            Name = "EslImageEditor";
            Text = "Template editor";
            ResumeLayout(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                colorDlg.Dispose();

            base.Dispose(disposing);
        }
    }
}
