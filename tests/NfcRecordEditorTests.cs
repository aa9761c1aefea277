/*
 * Places an NfcUserControl on a shown form and checks how edits to its text boxes and radio
 * buttons rewrite the EslNfcRecord held in its eslNfcRecord field. It also checks what
 * ToNfcSettings then hands on for a label. Expected keys are computed independently with PBKDF2,
 * so the control's derivation is compared against a known recipe.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using EslServer;
using Xunit;
using static Mivanix.EslControl.EslImgLayout;

namespace Mivanix.EslControl.Tests
{
    /// <summary>The NFC record editor fills in the record whose settings a label gets.</summary>
    public class NfcRecordEditorTests : IDisposable
    {
        /// <summary>
        /// A fixed hex salt, so that the expected key can be derived outside the control.
        /// </summary>
        const string Salt = "00112233445566778899AABBCCDDEEFF";
        readonly Form form = new Form();
        readonly NfcUserControl nfc = new NfcUserControl();

        public NfcRecordEditorTests()
        {
            DataFolder.Use();
            form.Controls.Add(nfc);
            // The form is shown so that the control's handlers run as they would while a user
            // types.
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
        }

        /// <summary>
        /// Searches the control tree recursively and takes the first match; indexing throws if the
        /// name is absent.
        /// </summary>
        Control Find(string name) => nfc.Controls.Find(name, true)[0];

        static string Pbkdf2(string passphrase, byte[] salt)
        {
            // PBKDF2 with SHA-256, 12 iterations and a 16-byte output, written as 32 uppercase hex
            // digits without dashes.
            using (var kdf = new Rfc2898DeriveBytes(passphrase, salt, 12, HashAlgorithmName.SHA256))
                return BitConverter.ToString(kdf.GetBytes(16)).Replace("-", "");
        }

        [Fact]
        public void A_passphrase_typed_in_becomes_the_key_of_the_labels_nfc_settings()
        {
            nfc.eslNfcRecord = new EslNfcRecord { ProtectionMode = 1, PasswordType = 0, AddSalt = true, Salt = Salt };
            // Typing the passphrase is what makes the control derive the key.
            Find("textBoxPassphrase").Text = "secret passphrase";

            var settings = nfc.eslNfcRecord.ToNfcSettings();
            Assert.Equal(Pbkdf2("secret passphrase", TemplateHelper.HexStringToByteArray(Salt)), settings.Key);
            Assert.Equal(Salt, settings.Salt);
            Assert.Equal(1m, settings.ProtectionMode);
            // The record set above gives no URL, yet the settings are expected to carry one.
            Assert.Equal("https://nfc.vendor.example/?M={mac}", settings.URL);
        }

        [Fact]
        public void Key_and_salt_follow_the_protection_choices()
        {
            // a hex key stays as it was given, without salt, when another field is edited
            nfc.eslNfcRecord = new EslNfcRecord { ProtectionMode = 1, UsePassphrase = false, Key = "A1B2C3D4E5F6" };
            Find("textBoxURL").Text = "https://example.org/{mac}";
            Assert.Equal("A1B2C3D4E5F6", nfc.eslNfcRecord.Key);
            // Without a passphrase, no salt is passed on.
            Assert.Null(nfc.eslNfcRecord.ToNfcSettings().Salt);
            // a hex key typed in is the key at once
            Find("textBoxHexKey").Text = "0A1B2C3D4E5F";
            // The hex key typed in becomes the record's key.
            Assert.Equal("0A1B2C3D4E5F", nfc.eslNfcRecord.Key);

            // dynamic keys always come from a salted passphrase
            ((RadioButton)Find("radioButtonDynamicPassword")).Checked = true;
            // Choosing a dynamic password turns on both the passphrase and the salt and sets
            // PasswordType to 1. The passphrase box is empty, so the key is derived from "" with
            // the record's salt.
            EslNfcRecord record = nfc.eslNfcRecord;
            Assert.True(record.UsePassphrase && record.AddSalt);
            Assert.Equal(1m, record.PasswordType);
            Assert.Equal(Pbkdf2("", TemplateHelper.HexStringToByteArray(record.Salt)), record.Key);
        }
    }
}
