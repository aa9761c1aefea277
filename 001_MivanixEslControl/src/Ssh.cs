/*
 * Holds SFTP/SSH connection settings and validates them. Passwords and key passphrases are stored
 * encrypted. A private key is either loaded lazily from KeyFilePath or taken from an uploaded form
 * file that is first written to the temp directory. KeyFile caches the loaded key, and setting
 * KeyFilePassword discards that cache so the next read reloads the key with the new passphrase.
 * When VerifyHostKey is on, Validate requires a fingerprint that SftpHelper accepts.
 */
using Microsoft.AspNetCore.Http;
using Renci.SshNet;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using static Mivanix.EslControl.Properties.Settings;

namespace Mivanix.EslControl
{
    public class Ssh : IValidatableObject
    {
        [JsonProperty("hostName")]
        public string HostName { get; set; } = "";

        [JsonProperty("port", NullValueHandling = NullValueHandling.Ignore)]
        public int Port { get; set; } = 22;

        [JsonProperty("userName")]
        public string UserName { get; set; } = "";

        [JsonProperty("verifyHostKey")]
        public bool VerifyHostKey { get; set; }

        [JsonProperty("hostKeyFingerprint", NullValueHandling = NullValueHandling.Ignore)]
        public string HostKeyFingerprint { get; set; }

        /// <summary>
        /// An error is reported only when verification is enabled. It is attached to
        /// HostKeyFingerprint so that UI validation can flag that field.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (VerifyHostKey && !SftpHelper.IsValidHostKeyFingerprint(HostKeyFingerprint))
            {
                yield return new ValidationResult(Languages.Strings.SftpHostKeyFingerprintInvalid, new[] { nameof(HostKeyFingerprint) });
            }
        }

        private string _Password;
        /// <summary>
        /// Unlike Sql.Password, null is stored as "". Values already prefixed with "AES:" are kept
        /// as given, and any other value is encrypted.
        /// </summary>
        [JsonProperty("password", NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get { return _Password;  } set { _Password = value == null ? "" : value.StartsWith("AES:") ? value : SecureStringExt.ToSecureString(null, value).EncryptString(); } }

        [JsonProperty("usekeyFile", NullValueHandling = NullValueHandling.Ignore)]
        public bool UseKeyFile { get; set; }


        private string _keyfilePath;
        [JsonProperty("keyFilePath", NullValueHandling = NullValueHandling.Ignore)]
        public string KeyFilePath
        {
            // Both separator kinds map to the platform separator when read, while the raw value is
            // what gets stored. For example, "keys\id_rsa" reads as "keys/id_rsa" on Linux.
            // Serialization uses this getter, so the written JSON holds the normalized form.
            get
            {
                return _keyfilePath?.Replace('/',Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            }
            set
            {
                _keyfilePath = value;
            }
        }

        private string _KeyFilePassword;
        [JsonProperty("keyFilePassword", NullValueHandling = NullValueHandling.Ignore)]
        public string KeyFilePassword 
        { 
            get 
            {
                return _KeyFilePassword;
            } 
            set 
            { 
                // Clearing _KeyFile makes the next KeyFile read rebuild the key with the new
                // passphrase. Setting the passphrase after an upload therefore still takes effect.
                _KeyFilePassword = value == null ? "" : value.StartsWith("AES:") ? value : SecureStringExt.ToSecureString(null, value).EncryptString(); 
                _KeyFile = null;
            } 

        }

        private PrivateKeyFile _KeyFile;

        [JsonIgnore]
        public PrivateKeyFile KeyFile
        {
            // The key is loaded only when a path is set, and it is decrypted with the stored
            // passphrase when one exists. A failure is traced and null is returned. A failed load
            // is not cached, so each read tries again.
            get
            {
                if (_KeyFile != null) return _KeyFile;

                try
                {
                    if (!string.IsNullOrEmpty(KeyFilePath))
                    {
                        if (!string.IsNullOrEmpty(KeyFilePassword))
                        {
                            var pwd = KeyFilePassword.DecryptString().ToInsecureString();
                            _KeyFile = new PrivateKeyFile(KeyFilePath, pwd);
                        }
                        else
                        {
                            _KeyFile = new PrivateKeyFile(KeyFilePath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
                return _KeyFile;
            }
            set
            {
                _KeyFile = value;
            }
        }

        private IFormFile _KeyFormFile;

        [JsonIgnore]
        public IFormFile KeyFormFile
        {
            get
            {
                return _KeyFormFile;
            } 
            // The upload is buffered and then written under GetTempPath() using only its file
            // name. Backslashes are turned into '/' first, so a client path like "C:\keys\id_rsa"
            // becomes "id_rsa" on any OS. KeyFilePath is repointed at that temp file before the
            // key is loaded. Any error is traced and leaves KeyFile unset.
            set
            {
                _KeyFormFile = value;

                if(_KeyFormFile != null)
                {
                    try
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            _KeyFormFile.CopyTo(memoryStream);
                            KeyFilePath = Path.Combine(GetTempPath(), Path.GetFileName(_KeyFormFile.FileName.Replace('\\', '/')));
                            using (var file = new FileStream(KeyFilePath, FileMode.Create))
                            {
                                memoryStream.WriteTo(file);
                                memoryStream.Close();
                                file.Close();

                                if (!string.IsNullOrEmpty(KeyFilePassword))
                                {
                                    var pwd = KeyFilePassword.DecryptString().ToInsecureString();
                                    KeyFile = new PrivateKeyFile(KeyFilePath, pwd);
                                }
                                else
                                {
                                    KeyFile = new PrivateKeyFile(KeyFilePath);
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                    }
                }
            } 
        }
    }
}
