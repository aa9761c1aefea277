/*
 * Edits the NFC settings of one EslNfcRecord in a WinForms panel. These are the URL content, the
 * write protection (none, static or dynamic), and whether the key comes from a passphrase or a
 * typed hexadecimal value, with optional salt. Assigning eslNfcRecord runs InitSettings, which
 * copies the record into the controls with every change handler detached and then reattaches them.
 * After that, each handler funnels into UpdateSelectedObject, which copies the controls back into
 * the record and calls UpdateKeyAndSalt to normalize the salt and to derive or copy the key. The
 * record therefore mirrors the controls after every edit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Mivanix.EslControl;
using static Mivanix.EslControl.EslImgLayout;

namespace EslServer
{
    public class NfcUserControl : UserControl
    {
        private GroupBox groupBoxPassphrase;
        private Button buttonGenerateSalt;
        private CheckBox checkBoxSalt;
        private Button buttonGenerateHexKey;
        private TextBox textBoxSalt;
        private TextBox textBoxHexKey;
        private TextBox textBoxPassphrase;
        private RadioButton radioButtonPassphrase;
        private RadioButton radioButtonHexKey;
        private GroupBox groupBoxPassword;
        private RadioButton radioButtonNoPassword;
        private RadioButton radioButtonDynamicPassword;
        private RadioButton radioButtonStaticPassword;
        private TextBox textBoxURL;
        /// <summary>
        /// Set to true by the password, passphrase and salt handlers and cleared at the end of
        /// InitSettings; the URL and hex-key handlers leave it unchanged.
        /// </summary>
        private bool Unsaved_changes = false;
        private EslNfcRecord _eslNfcRecord = null;

        /// <summary>
        /// Reading creates an empty EslNfcRecord on first use, so callers never get null. Assigning
        /// any value, even the same instance, reloads every control through InitSettings. Assigning
        /// null also works, because InitSettings reads through this getter and receives a fresh
        /// record.
        /// </summary>
        public EslNfcRecord eslNfcRecord { get { return _eslNfcRecord ?? (_eslNfcRecord = new EslNfcRecord()); } set { _eslNfcRecord = value; InitSettings(); } }

        public NfcUserControl()
        {

            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        #region User Control

        /// <summary>
        /// Loads the record into the controls. Handlers are detached first because setting Checked
        /// or Text would otherwise call UpdateSelectedObject midway and write half-loaded control
        /// values back into the record.
        /// </summary>
        private void InitSettings()
        {
            this.radioButtonNoPassword.CheckedChanged -= new System.EventHandler(this.RadioButtonPassword_CheckedChanged);
            this.radioButtonStaticPassword.CheckedChanged -= new System.EventHandler(this.RadioButtonPassword_CheckedChanged);
            this.radioButtonDynamicPassword.CheckedChanged -= new System.EventHandler(this.RadioButtonPassword_CheckedChanged);
            this.radioButtonPassphrase.CheckedChanged -= new System.EventHandler(this.RadioButtonPassphrase_CheckedChanged);
            this.radioButtonHexKey.CheckedChanged -= new System.EventHandler(this.RadioButtonPassphrase_CheckedChanged);
            this.textBoxPassphrase.TextChanged -= new System.EventHandler(this.TextBoxPassphrase_TextChanged);
            this.checkBoxSalt.CheckedChanged -= new System.EventHandler(this.CheckBoxSalt_CheckedChanged);
            this.textBoxSalt.TextChanged -= new System.EventHandler(this.TextBoxSalt_TextChanged);
            this.textBoxURL.TextChanged -= new System.EventHandler(this.TextBoxURL_TextChanged);
            this.textBoxHexKey.TextChanged -= new System.EventHandler(this.TextBoxHexKey_TextChanged);

            // ProtectionMode 0 means no protection; otherwise PasswordType 0 selects static and 1
            // selects dynamic.
            this.radioButtonNoPassword.Checked = (eslNfcRecord.ProtectionMode == 0);
            this.radioButtonStaticPassword.Checked = (eslNfcRecord.PasswordType == 0 && eslNfcRecord.ProtectionMode > 0);
            this.radioButtonDynamicPassword.Checked = (eslNfcRecord.PasswordType == 1 && eslNfcRecord.ProtectionMode > 0);
            this.radioButtonPassphrase.Checked = eslNfcRecord.UsePassphrase;
            this.radioButtonHexKey.Checked = !eslNfcRecord.UsePassphrase;
            this.textBoxURL.Text = eslNfcRecord.Content;

            this.checkBoxSalt.Checked = eslNfcRecord.AddSalt;
            // A record without salt gets a fresh 16-byte value: PBKDF2 over a new GUID string,
            // salted with another GUID's bytes, using 10 iterations of HMAC-SHA256.
            if (eslNfcRecord.Salt == null || eslNfcRecord.Salt.Length == 0)
            {
                byte[] Salt_val = KeyDerivation.Pbkdf2(Guid.NewGuid().ToString(), Guid.NewGuid().ToByteArray(), KeyDerivationPrf.HMACSHA256, 10, 16);
                eslNfcRecord.Salt = (TemplateHelper.ByteArrayToHexString(Salt_val));
            }
            this.textBoxSalt.Text = eslNfcRecord.Salt;
            this.textBoxPassphrase.Text = eslNfcRecord.Passphrase;
            // Every edit writes the hex box back as the key, so a stored hex key is loaded into it.
            if (!eslNfcRecord.UsePassphrase)
                this.textBoxHexKey.Text = eslNfcRecord.Key;

            // The key settings can only be edited while some protection mode is on.
            this.groupBoxPassphrase.Enabled = (eslNfcRecord.ProtectionMode != 0);

            // Dynamic mode overrides the loaded flags, forcing salt and passphrase on just as
            // RadioButtonPassword_CheckedChanged does, so both paths leave the controls in the
            // same state.
            if (eslNfcRecord.PasswordType == 1 && eslNfcRecord.ProtectionMode > 0)
            {
                // when dynamic passphrase always set ADD SALT
                this.checkBoxSalt.Checked = true;
                this.checkBoxSalt.Enabled = false;
                this.radioButtonPassphrase.Checked = true;
                this.radioButtonHexKey.Checked = false;
                this.radioButtonHexKey.Enabled = false;
            }
            else
            {
                // normal mode
                this.checkBoxSalt.Enabled = true;
                this.radioButtonHexKey.Enabled = true;
            }
            // Computed after the dynamic override, so these controls follow the final radio state
            // rather than the stored UsePassphrase.
            this.textBoxPassphrase.Enabled = this.radioButtonPassphrase.Checked;
            this.textBoxHexKey.ReadOnly = !this.radioButtonHexKey.Checked;
            this.buttonGenerateHexKey.Enabled = this.radioButtonHexKey.Checked;
            // Reattaches exactly the set detached above.
            this.radioButtonNoPassword.CheckedChanged += new System.EventHandler(this.RadioButtonPassword_CheckedChanged);
            this.radioButtonStaticPassword.CheckedChanged += new System.EventHandler(this.RadioButtonPassword_CheckedChanged);
            this.radioButtonDynamicPassword.CheckedChanged += new System.EventHandler(this.RadioButtonPassword_CheckedChanged);
            this.radioButtonPassphrase.CheckedChanged += new System.EventHandler(this.RadioButtonPassphrase_CheckedChanged);
            this.radioButtonHexKey.CheckedChanged += new System.EventHandler(this.RadioButtonPassphrase_CheckedChanged);
            this.textBoxPassphrase.TextChanged += new System.EventHandler(this.TextBoxPassphrase_TextChanged);
            this.checkBoxSalt.CheckedChanged += new System.EventHandler(this.CheckBoxSalt_CheckedChanged);
            this.textBoxSalt.TextChanged += new System.EventHandler(this.TextBoxSalt_TextChanged);
            this.textBoxURL.TextChanged += new System.EventHandler(this.TextBoxURL_TextChanged);
            this.textBoxHexKey.TextChanged += new System.EventHandler(this.TextBoxHexKey_TextChanged);
            // Loading fired no handlers, so the record starts in the clean state.
            Unsaved_changes = false;
        }
        #endregion


        #region InvokeRequired fuctions
        /// <summary>
        /// Shows a key or placeholder in the hex box with a background color. From a non-UI thread
        /// the update is queued with BeginInvoke and the method returns before it runs. A null key
        /// shows as an empty box.
        /// </summary>
        private void SetTextBoxHexKey(string hexkey, KnownColor color = KnownColor.White)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() =>
                {
                    this.textBoxHexKey.BackColor = System.Drawing.Color.FromKnownColor(color);
                    this.textBoxHexKey.Text = hexkey ?? "";
                }));
                return;
            }
            this.textBoxHexKey.BackColor = System.Drawing.Color.FromKnownColor(color);
            this.textBoxHexKey.Text = hexkey ?? "";
        }

        /// <summary>
        /// Uses the same marshalling as SetTextBoxHexKey. A null text changes only the background;
        /// otherwise the text is replaced, focused and fully selected for overtyping.
        /// </summary>
        protected void SetTextBoxUrl(string text, Color color)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() =>
                {
                    this.textBoxURL.BackColor = color;

                    if (text != null)
                    {
                        this.textBoxURL.Text = text;
                        this.textBoxURL.Focus();
                        this.textBoxURL.SelectAll();
                    }
                }));
                return;
            }
            this.textBoxURL.BackColor = color;

            if (text != null)
            {
                this.textBoxURL.Text = text;
                this.textBoxURL.Focus();
                this.textBoxURL.SelectAll();
            }
        }

        #endregion

        #region private functions
        /// <summary>
        /// Produces uppercase hex with two digits per byte, so {0x0A, 0xFF} gives "0AFF"; null
        /// gives an empty string.
        /// </summary>
        private static String ByteArrayToString(byte[] data)
        {

            System.Text.StringBuilder sb;

            if (data != null)
            {
                sb = new System.Text.StringBuilder(data.Length * 2);
                for (int i = 0; i < data.Length; i++)
                    sb.AppendFormat("{0:X02}", data[i]);
            }
            else
            {
                sb = new System.Text.StringBuilder();
            }

            return sb.ToString();
        }
        #endregion

        #region radiobutton functions

        /// <summary>
        /// Handles all three protection buttons. The sender is taken as the chosen option and all
        /// three buttons are set explicitly. Handlers on these three are detached meanwhile, so
        /// those assignments do not re-enter this method.
        /// </summary>
        private void RadioButtonPassword_CheckedChanged(object sender, EventArgs e)
        {
            bool NeedToSavedFile = true;

            radioButtonNoPassword.CheckedChanged -= new System.EventHandler(RadioButtonPassword_CheckedChanged);
            radioButtonStaticPassword.CheckedChanged -= new System.EventHandler(RadioButtonPassword_CheckedChanged);
            radioButtonDynamicPassword.CheckedChanged -= new System.EventHandler(RadioButtonPassword_CheckedChanged);

            radioButtonNoPassword.Checked = (sender == radioButtonNoPassword);
            radioButtonStaticPassword.Checked = (sender == radioButtonStaticPassword);
            radioButtonDynamicPassword.Checked = (sender == radioButtonDynamicPassword);

            groupBoxPassphrase.Enabled = (sender != radioButtonNoPassword);

            // Setting these values raises CheckBoxSalt_CheckedChanged and
            // RadioButtonPassphrase_CheckedChanged whenever a value actually changes. Those
            // handlers stay attached, so they also update the record and the enable states.
            if (sender == radioButtonDynamicPassword)
            {
                // when dynamic passphrase always set ADD SALT
                checkBoxSalt.Checked = true;
                checkBoxSalt.Enabled = false;
                radioButtonPassphrase.Checked = true;
                radioButtonHexKey.Checked = false;
                radioButtonHexKey.Enabled = false;
            }
            else
            {
                // normal mode
                checkBoxSalt.Enabled = true;
                radioButtonHexKey.Enabled = true;
            }
            Unsaved_changes |= NeedToSavedFile;
            // Runs before the handlers are reattached, so the record reflects the new mode before
            // any further event.
            UpdateSelectedObject();

            radioButtonNoPassword.CheckedChanged += new System.EventHandler(RadioButtonPassword_CheckedChanged);
            radioButtonStaticPassword.CheckedChanged += new System.EventHandler(RadioButtonPassword_CheckedChanged);
            radioButtonDynamicPassword.CheckedChanged += new System.EventHandler(RadioButtonPassword_CheckedChanged);
        }

        /// <summary>
        /// Handles both key-source buttons, using the same detach, set and reattach pattern as
        /// RadioButtonPassword_CheckedChanged.
        /// </summary>
        private void RadioButtonPassphrase_CheckedChanged(object sender, EventArgs e)
        {
            bool NeedToSavedFile = true;

            radioButtonPassphrase.CheckedChanged -= new System.EventHandler(RadioButtonPassphrase_CheckedChanged);
            radioButtonHexKey.CheckedChanged -= new System.EventHandler(RadioButtonPassphrase_CheckedChanged);

            radioButtonPassphrase.Checked = (sender == radioButtonPassphrase);
            radioButtonHexKey.Checked = (sender == radioButtonHexKey);
            // Only the chosen source is editable; the Generate button serves only the hex key.
            textBoxPassphrase.Enabled = (sender == radioButtonPassphrase);
            textBoxHexKey.ReadOnly = (sender != radioButtonHexKey);
            buttonGenerateHexKey.Enabled = (sender == radioButtonHexKey);

            Unsaved_changes |= NeedToSavedFile;
            UpdateSelectedObject();

            radioButtonPassphrase.CheckedChanged += new System.EventHandler(RadioButtonPassphrase_CheckedChanged);
            radioButtonHexKey.CheckedChanged += new System.EventHandler(RadioButtonPassphrase_CheckedChanged);
        }

        #endregion

        #region control events


        /// <summary>
        /// Copies every control state into the record. ProtectionMode is written only as 0 or 1,
        /// and PasswordType is 1 whenever Static is not checked, so None stores ProtectionMode 0
        /// with PasswordType 1.
        /// </summary>
        private void UpdateSelectedObject()
        {
            eslNfcRecord.ProtectionMode = (radioButtonNoPassword.Checked ? 0 : 1);
            eslNfcRecord.PasswordType = (radioButtonStaticPassword.Checked ? 0 : 1);
            eslNfcRecord.UsePassphrase = radioButtonPassphrase.Checked;
            eslNfcRecord.Passphrase = textBoxPassphrase.Text;
            eslNfcRecord.AddSalt = checkBoxSalt.Checked;
            eslNfcRecord.Content = textBoxURL.Text;

            // calc the password when changing the passphrase, or salt
            UpdateKeyAndSalt();
        }

        /// <summary>
        /// Normalizes the salt and sets the record's key. Returns true only when a static
        /// passphrase produced the key.
        /// </summary>
        private bool UpdateKeyAndSalt()
        {
            // make salt bytes
            byte[] SaltBytes = new byte[1];
            // The salt text is parsed as hex and its normalized form goes to the record, while the
            // text box keeps what was typed. Without salt, the one-byte array above is passed to
            // PBKDF2 instead.
            if (this.checkBoxSalt.Checked)
            {
                SaltBytes = TemplateHelper.HexStringToByteArray(this.textBoxSalt.Text);
                // Array.Resize cuts or zero-pads to exactly 16 bytes. For example, a salt that
                // parses to 20 bytes keeps its first 16, and one that parses to 4 bytes gains 12
                // zero bytes.
                Array.Resize(ref SaltBytes, 16);

                // corret invalid charachters in exisiting string
                this.eslNfcRecord.Salt = (TemplateHelper.ByteArrayToHexString(SaltBytes));
            }
            else
            {
                // no salt
                this.eslNfcRecord.Salt = ("");
            }

            // make key
            if (this.radioButtonPassphrase.Checked == false)
            {
                // hexadecimal key
                this.eslNfcRecord.Key = (textBoxHexKey.Text);
                // Hex mode copies the box unchanged into Key and only resets its background to
                // white.
                SetTextBoxHexKey(textBoxHexKey.Text, KnownColor.White);
                return false;
            }
            else
            {
                //Passphrase
                this.eslNfcRecord.Key = (TemplateHelper.ByteArrayToHexString(KeyDerivation.Pbkdf2(textBoxPassphrase.Text, SaltBytes, KeyDerivationPrf.HMACSHA256, 12, 16)));

                // Passphrase mode has just derived Key with PBKDF2-HMAC-SHA256 using 12 iterations
                // and 16 output bytes, hex encoded. Dynamic mode then shows only a gray
                // placeholder in the hex box.
                if (radioButtonDynamicPassword.Checked)
                {
                    SetTextBoxHexKey("<Dynamic>", KnownColor.LightGray);
                    return false;
                }
                else
                {
                    // Static mode shows the first 12 hex digits, which are the 48 bits named in
                    // the option labels. Writing the hex box raises TextBoxHexKey_TextChanged,
                    // which calls UpdateSelectedObject again with the same inputs.
                    SetTextBoxHexKey(this.eslNfcRecord.Key.Substring(0, 12), KnownColor.LightGray);
                    return true;
                }
            }
        }


        private void TextBoxPassphrase_TextChanged(object sender, EventArgs e)
        {
            bool NeedToSavedFile = true;
            // Orange marks a passphrase shorter than 8 characters, and MaxLength caps it at 32.
            // The key is recomputed on every keystroke.
            textBoxPassphrase.BackColor = (textBoxPassphrase.Text.Length < 8 ? Color.Orange : Color.White);
            UpdateSelectedObject();
            Unsaved_changes |= NeedToSavedFile;
        }

        private void CheckBoxSalt_CheckedChanged(object sender, EventArgs e)
        {
            bool NeedToSavedFile = true;

            // Dynamic mode keeps salt on, so unchecking is undone at once. That assignment raises
            // this handler again, the nested call finishes first, and UpdateSelectedObject runs
            // twice.
            if (radioButtonDynamicPassword.Checked && !checkBoxSalt.Checked)
                checkBoxSalt.Checked = true;

            textBoxSalt.Enabled = checkBoxSalt.Checked;
            buttonGenerateSalt.Enabled = checkBoxSalt.Checked;

            Unsaved_changes |= NeedToSavedFile;
            UpdateSelectedObject();
        }

        private void TextBoxSalt_TextChanged(object sender, EventArgs e)
        {
            bool NeedToSavedFile = true;
            Unsaved_changes |= NeedToSavedFile;
            UpdateSelectedObject();
        }

        private void TextBoxURL_TextChanged(object sender, EventArgs e)
        {
            // URL edits update the record without touching Unsaved_changes.
            UpdateSelectedObject();
        }

        private void TextBoxHexKey_TextChanged(object sender, EventArgs e)
        {
            // Typing in the hex box updates the record without touching Unsaved_changes.
            UpdateSelectedObject();
        }

        private void ButtonGenerateHexKey_Click(object sender, EventArgs e)
        {
            // Twelve hex digits from a new GUID give a 48-bit key. When the text changes, the
            // assignment already triggers TextBoxHexKey_TextChanged before the explicit update
            // below.
            textBoxHexKey.Text = TemplateHelper.ByteArrayToHexString(Guid.NewGuid().ToByteArray()).Substring(0, 12);
            UpdateSelectedObject();
        }

        private void ButtonGenerateSalt_Click(object sender, EventArgs e)
        {
            // 32 hex digits from a GUID fill the 16-byte salt and exactly match the box's
            // MaxLength of 32.
            textBoxSalt.Text = (TemplateHelper.ByteArrayToHexString(Guid.NewGuid().ToByteArray()).Substring(0, 32));
            UpdateSelectedObject();
        }

        #endregion

        #region Component Designer generated code
        private Label labelCustomerID;
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose, not on
            // finalization.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout with the designer defaults: None selected, the passphrase group
        /// disabled, salt on, and a read-only gray hex box with sample text. InitSettings later
        /// replaces these values from the record.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBoxPassphrase = new GroupBox();
            this.buttonGenerateSalt = new Button();
            this.checkBoxSalt = new CheckBox();
            this.buttonGenerateHexKey = new Button();
            this.textBoxSalt = new TextBox();
            this.textBoxHexKey = new TextBox();
            this.textBoxPassphrase = new TextBox();
            this.radioButtonPassphrase = new RadioButton();
            this.radioButtonHexKey = new RadioButton();
            this.groupBoxPassword = new GroupBox();
            this.radioButtonNoPassword = new RadioButton();
            this.radioButtonDynamicPassword = new RadioButton();
            this.radioButtonStaticPassword = new RadioButton();
            this.textBoxURL = new TextBox();
            this.labelCustomerID = new System.Windows.Forms.Label();
            this.groupBoxPassphrase.SuspendLayout();
            this.groupBoxPassword.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxPassphrase
            // 
            this.groupBoxPassphrase.Controls.Add(this.buttonGenerateSalt);
            this.groupBoxPassphrase.Controls.Add(this.checkBoxSalt);
            this.groupBoxPassphrase.Controls.Add(this.buttonGenerateHexKey);
            this.groupBoxPassphrase.Controls.Add(this.textBoxSalt);
            this.groupBoxPassphrase.Controls.Add(this.textBoxHexKey);
            this.groupBoxPassphrase.Controls.Add(this.textBoxPassphrase);
            this.groupBoxPassphrase.Controls.Add(this.radioButtonPassphrase);
            this.groupBoxPassphrase.Controls.Add(this.radioButtonHexKey);
            this.groupBoxPassphrase.Enabled = false;
            this.groupBoxPassphrase.Location = new System.Drawing.Point(3, 74);
            this.groupBoxPassphrase.Name = "groupBoxPassphrase";
            this.groupBoxPassphrase.Size = new System.Drawing.Size(417, 102);
            this.groupBoxPassphrase.TabIndex = 81;
            this.groupBoxPassphrase.TabStop = false;
            this.groupBoxPassphrase.Text = "Password / Passphrase";
            // 
            // buttonGenerateSalt
            // 
            this.buttonGenerateSalt.Location = new System.Drawing.Point(330, 74);
            this.buttonGenerateSalt.Name = "buttonGenerateSalt";
            this.buttonGenerateSalt.Size = new System.Drawing.Size(67, 23);
            this.buttonGenerateSalt.TabIndex = 83;
            this.buttonGenerateSalt.Text = "Generate";
            this.buttonGenerateSalt.UseVisualStyleBackColor = true;
            this.buttonGenerateSalt.Click += new System.EventHandler(this.ButtonGenerateSalt_Click);
            // 
            // checkBoxSalt
            // 
            this.checkBoxSalt.AutoSize = true;
            this.checkBoxSalt.Checked = true;
            this.checkBoxSalt.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSalt.Location = new System.Drawing.Point(15, 78);
            this.checkBoxSalt.Name = "checkBoxSalt";
            this.checkBoxSalt.Size = new System.Drawing.Size(78, 17);
            this.checkBoxSalt.TabIndex = 82;
            this.checkBoxSalt.Text = "Add SALT:";
            this.checkBoxSalt.UseVisualStyleBackColor = true;
            this.checkBoxSalt.CheckedChanged += new System.EventHandler(this.CheckBoxSalt_CheckedChanged);
            // 
            // buttonGenerateHexKey
            // 
            this.buttonGenerateHexKey.Enabled = false;
            this.buttonGenerateHexKey.Location = new System.Drawing.Point(257, 43);
            this.buttonGenerateHexKey.Name = "buttonGenerateHexKey";
            this.buttonGenerateHexKey.Size = new System.Drawing.Size(67, 23);
            this.buttonGenerateHexKey.TabIndex = 81;
            this.buttonGenerateHexKey.Text = "Generate";
            this.buttonGenerateHexKey.UseVisualStyleBackColor = true;
            this.buttonGenerateHexKey.Click += new System.EventHandler(this.ButtonGenerateHexKey_Click);
            // 
            // textBoxSalt
            // 
            this.textBoxSalt.Location = new System.Drawing.Point(103, 75);
            this.textBoxSalt.MaxLength = 32;
            this.textBoxSalt.Name = "textBoxSalt";
            this.textBoxSalt.Size = new System.Drawing.Size(221, 20);
            this.textBoxSalt.TabIndex = 80;
            this.textBoxSalt.TextChanged += new System.EventHandler(this.TextBoxSalt_TextChanged);
            // 
            // textBoxHexKey
            // 
            this.textBoxHexKey.BackColor = System.Drawing.Color.LightGray;
            this.textBoxHexKey.Location = new System.Drawing.Point(153, 45);
            this.textBoxHexKey.MaxLength = 50;
            this.textBoxHexKey.Name = "textBoxHexKey";
            this.textBoxHexKey.ReadOnly = true;
            this.textBoxHexKey.Size = new System.Drawing.Size(94, 20);
            this.textBoxHexKey.TabIndex = 78;
            this.textBoxHexKey.Text = "1234567890AB";
            this.textBoxHexKey.TextChanged += new System.EventHandler(this.TextBoxHexKey_TextChanged);
            // 
            // textBoxPassphrase
            // 
            this.textBoxPassphrase.Location = new System.Drawing.Point(153, 18);
            this.textBoxPassphrase.MaxLength = 32;
            this.textBoxPassphrase.Name = "textBoxPassphrase";
            this.textBoxPassphrase.Size = new System.Drawing.Size(244, 20);
            this.textBoxPassphrase.TabIndex = 76;
            this.textBoxPassphrase.TextChanged += new System.EventHandler(this.TextBoxPassphrase_TextChanged);
            // 
            // radioButtonPassphrase
            // 
            this.radioButtonPassphrase.AutoSize = true;
            this.radioButtonPassphrase.Checked = true;
            this.radioButtonPassphrase.Location = new System.Drawing.Point(15, 19);
            this.radioButtonPassphrase.Name = "radioButtonPassphrase";
            this.radioButtonPassphrase.Size = new System.Drawing.Size(139, 17);
            this.radioButtonPassphrase.TabIndex = 73;
            this.radioButtonPassphrase.TabStop = true;
            this.radioButtonPassphrase.Text = "Passphrase (8-32 chars)";
            this.radioButtonPassphrase.UseVisualStyleBackColor = true;
            this.radioButtonPassphrase.CheckedChanged += new System.EventHandler(this.RadioButtonPassphrase_CheckedChanged);
            // 
            // radioButtonHexKey
            // 
            this.radioButtonHexKey.AutoSize = true;
            this.radioButtonHexKey.Location = new System.Drawing.Point(15, 47);
            this.radioButtonHexKey.Name = "radioButtonHexKey";
            this.radioButtonHexKey.Size = new System.Drawing.Size(126, 17);
            this.radioButtonHexKey.TabIndex = 74;
            this.radioButtonHexKey.Text = "Hexadecimal (48-bits)";
            this.radioButtonHexKey.UseVisualStyleBackColor = true;
            this.radioButtonHexKey.CheckedChanged += new System.EventHandler(this.RadioButtonPassphrase_CheckedChanged);
            // 
            // groupBoxPassword
            // 
            this.groupBoxPassword.Controls.Add(this.radioButtonNoPassword);
            this.groupBoxPassword.Controls.Add(this.radioButtonDynamicPassword);
            this.groupBoxPassword.Controls.Add(this.radioButtonStaticPassword);
            this.groupBoxPassword.Location = new System.Drawing.Point(3, 30);
            this.groupBoxPassword.Name = "groupBoxPassword";
            this.groupBoxPassword.Size = new System.Drawing.Size(417, 42);
            this.groupBoxPassword.TabIndex = 80;
            this.groupBoxPassword.TabStop = false;
            this.groupBoxPassword.Text = "Write protection";
            // 
            // radioButtonNoPassword
            // 
            this.radioButtonNoPassword.AutoSize = true;
            this.radioButtonNoPassword.Checked = true;
            this.radioButtonNoPassword.Location = new System.Drawing.Point(15, 17);
            this.radioButtonNoPassword.Name = "radioButtonNoPassword";
            this.radioButtonNoPassword.Size = new System.Drawing.Size(51, 17);
            this.radioButtonNoPassword.TabIndex = 78;
            this.radioButtonNoPassword.TabStop = true;
            this.radioButtonNoPassword.Text = "None";
            this.radioButtonNoPassword.UseVisualStyleBackColor = true;
            this.radioButtonNoPassword.CheckedChanged += new System.EventHandler(this.RadioButtonPassword_CheckedChanged);
            // 
            // radioButtonDynamicPassword
            // 
            this.radioButtonDynamicPassword.AutoSize = true;
            this.radioButtonDynamicPassword.Location = new System.Drawing.Point(169, 17);
            this.radioButtonDynamicPassword.Name = "radioButtonDynamicPassword";
            this.radioButtonDynamicPassword.Size = new System.Drawing.Size(237, 17);
            this.radioButtonDynamicPassword.TabIndex = 75;
            this.radioButtonDynamicPassword.Text = "Dynamic 48-bits = AES(UID,Salt,Passphrase)";
            this.radioButtonDynamicPassword.UseVisualStyleBackColor = true;
            this.radioButtonDynamicPassword.CheckedChanged += new System.EventHandler(this.RadioButtonPassword_CheckedChanged);
            // 
            // radioButtonStaticPassword
            // 
            this.radioButtonStaticPassword.AutoSize = true;
            this.radioButtonStaticPassword.Location = new System.Drawing.Point(74, 17);
            this.radioButtonStaticPassword.Name = "radioButtonStaticPassword";
            this.radioButtonStaticPassword.Size = new System.Drawing.Size(86, 17);
            this.radioButtonStaticPassword.TabIndex = 74;
            this.radioButtonStaticPassword.Text = "Static 48-bits";
            this.radioButtonStaticPassword.UseVisualStyleBackColor = true;
            this.radioButtonStaticPassword.CheckedChanged += new System.EventHandler(this.RadioButtonPassword_CheckedChanged);
            // 
            // textBoxURL
            // 
            this.textBoxURL.Location = new System.Drawing.Point(60, 4);
            this.textBoxURL.MaxLength = 64;
            this.textBoxURL.Name = "textBoxURL";
            this.textBoxURL.Size = new System.Drawing.Size(329, 20);
            this.textBoxURL.TabIndex = 2;
            this.textBoxURL.TextChanged += new System.EventHandler(this.TextBoxURL_TextChanged);
            // 
            // labelCustomerID
            // 
            this.labelCustomerID.AutoSize = true;
            this.labelCustomerID.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCustomerID.Location = new System.Drawing.Point(15, 5);
            this.labelCustomerID.Name = "labelCustomerID";
            this.labelCustomerID.Size = new System.Drawing.Size(35, 15);
            this.labelCustomerID.TabIndex = 85;
            this.labelCustomerID.Text = "URL:";
            // 
            // NfcUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.labelCustomerID);
            this.Controls.Add(this.textBoxURL);
            this.Controls.Add(this.groupBoxPassphrase);
            this.Controls.Add(this.groupBoxPassword);
            this.Name = "NfcUserControl";
            this.Size = new System.Drawing.Size(422, 180);
            this.groupBoxPassphrase.ResumeLayout(false);
            this.groupBoxPassphrase.PerformLayout();
            this.groupBoxPassword.ResumeLayout(false);
            this.groupBoxPassword.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
