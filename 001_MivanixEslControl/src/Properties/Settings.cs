using System;
using System.Configuration;
using System.IO;

namespace Mivanix.EslControl.Properties
{
    /// <summary>
    /// Static helpers and computed (not stored) members of the settings class. The stored settings
    /// are in Settings.Designer.cs.
    /// </summary>
    public sealed partial class Settings
    {
        public Settings()
        {
            // Mono's settings provider writes a value only when it was assigned: a default that was
            // only read, or a collection changed in place, would be saved as an empty value.
            // Assigning every loaded value again before the save makes it write them all.
            SettingsSaving += (sender, e) =>
            {
                foreach (SettingsPropertyValue value in PropertyValues)
                {
                    value.PropertyValue = value.PropertyValue;
                }
            };
        }

        /// <summary>
        /// Folder of UserSettings.json and DatabaseSettings.json: the persistent data root when
        /// EWS_PERSISTENT_DATA_DIR is set, otherwise the folder of user.config.
        /// </summary>
        public static string GetConfigDir()
        {
            string root = PathHelper.GetPersistentDataRoot();
            if (root != null)
            {
                return root;
            }

            // On Mono the settings provider keeps user.config elsewhere, so Save() does not create
            // this folder; it is created here.
            return Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath)).FullName;
        }

        /// <summary>
        /// Temp folder for downloads and extractions; under the persistent data root when that is set.
        /// </summary>
        public static string GetTempPath()
        {
            string root = PathHelper.GetPersistentDataRoot();
            if (root == null)
            {
                return Path.GetTempPath();
            }

            string temp = Path.Combine(root, "Temp");
            Directory.CreateDirectory(temp);
            return temp;
        }

        /// <summary>
        /// Data folder of the program: the persistent data root, otherwise a folder under the local
        /// application data. Relative Input/Output/Template folders are taken from here.
        /// </summary>
        private static string GetDataDir()
        {
            return PathHelper.GetPersistentDataRoot()
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EslControl");
        }

        // An absolute folder stays as it is; a relative one is placed under the data folder. The
        // folder is created on first use (the watchers and template code expect it to exist); when
        // that fails, the callers' own checks report it.
        private static string NormalizeFolder(string folder)
        {
            string path = Path.GetFullPath(Path.Combine(GetDataDir(), folder ?? ""));
            try
            {
                Directory.CreateDirectory(path);
            }
            catch
            {
            }
            return path;
        }

        public string NormalizedInputFolder => NormalizeFolder(InputFolder);

        public string NormalizedOutputFolder => NormalizeFolder(OutputFolder);

        public string NormalizedTemplateFolder => NormalizeFolder(TemplateFolder);

        /// <summary>
        /// EslConnectApiKey is stored encrypted ("AES:" prefix); this is its plain text.
        /// </summary>
        public string DecryptedEslConnectApiKey => SecureStringExt.ToInsecureString(SecureStringExt.DecryptString(EslConnectApiKey));
    }
}
