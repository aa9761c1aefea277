/*
 * Runs EslController.InitSettings against Settings.Default and checks what it changes. Each test
 * changes settings and saves them with SettingsManager.Save so that InitSettings reads them, then
 * calls it, usually twice. The finally blocks restore the values the test changed. The import
 * tests register an extra folder in EslController.OldConfigFiles holding a user.config and set
 * NeedSettingsUpgrade. The second call then shows that only the first run imports.
 */
using System.IO;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// The settings step of the boot imports an older version's settings, normalises the
    /// database formats, encrypts passwords and keeps DatabaseSettings.json in the config folder.
    /// </summary>
    [Collection("Engine")]
    public class BootTests
    {
        /// <summary>
        /// Takes the fixture but keeps nothing; the tests work on static settings.
        /// </summary>
        public BootTests(EngineFixture engine)
        {
        }

        [Fact]
        public void Boot_normalises_formats_and_encrypts_a_plain_password_once()
        {
            Settings settings = Settings.Default;
            string password = settings.SqlPassword, database = settings.SqlDatabase;
            try
            {
                // A plain password, a log format of zero and an empty database name are saved,
                // each a value InitSettings must change.
                settings.SqlPassword = "secret";
                settings.LogDbFormat = 0;
                settings.SqlDatabase = "";
                SettingsManager.Save();
                EslController.InitSettings();

                // The password gains an "AES:" prefix and still decrypts to the plain text it had.
                Assert.StartsWith("AES:", settings.SqlPassword);
                string encrypted = settings.SqlPassword;
                Assert.Equal("secret", settings.SqlPassword.DecryptString().ToInsecureString());
                // A format of zero becomes SQLite; the cast to decimal matches the type
                // LogDbFormat holds.
                Assert.Equal((decimal)DBaseType.SQLite, settings.LogDbFormat);
                // An empty database name becomes "esl".
                Assert.Equal("esl", settings.SqlDatabase);
                Assert.True(File.Exists(DatabaseSettings.FilePath));

                EslController.InitSettings();
                // A second run leaves the encrypted value as it is, so a password is never
                // encrypted twice.
                Assert.Equal(encrypted, settings.SqlPassword);
            }
            finally
            {
                settings.SqlPassword = password;
                settings.SqlDatabase = database;
                SettingsManager.Save();
            }
        }

        [Fact]
        public void The_first_start_imports_an_older_versions_settings_and_later_starts_do_not()
        {
            Settings settings = Settings.Default;
            // The folder, named like a version under DataFolder.Root, holds a user.config whose
            // CurrencySymbol is GBP.
            string currency = settings.CurrencySymbol, old = Directory.CreateDirectory(Path.Combine(DataFolder.Root, "0.9.0.0")).FullName;
            File.WriteAllText(Path.Combine(old, "user.config"), "<configuration><userSettings><EslServer.Properties.Settings><setting name=\"CurrencySymbol\" serializeAs=\"String\"><value>GBP</value></setting></EslServer.Properties.Settings><Mivanix.EslControl.Properties.SystemSettings></Mivanix.EslControl.Properties.SystemSettings></userSettings></configuration>");
            EslController.OldConfigFiles.Add(old);
            try
            {
                settings.NeedSettingsUpgrade = true; // as in a store this version has not saved to yet
                SettingsManager.Save();
                EslController.InitSettings();
                // The first run copied GBP from the old file.
                Assert.Equal("GBP", settings.CurrencySymbol);

                settings.CurrencySymbol = "EUR";
                SettingsManager.Save();
                EslController.InitSettings();
                // The second run keeps EUR, so it did not import GBP again.
                Assert.Equal("EUR", settings.CurrencySymbol);
            }
            finally
            {
                // The folder is unregistered but its files stay on disk.
                EslController.OldConfigFiles.Remove(old);
                settings.CurrencySymbol = currency;
                SettingsManager.Save();
            }
        }

        [Fact]
        public void A_corrupt_older_file_stops_only_the_first_start()
        {
            string old = Directory.CreateDirectory(Path.Combine(DataFolder.Root, "0.8.0.0")).FullName;
            // This user.config is not well-formed XML.
            File.WriteAllText(Path.Combine(old, "user.config"), "<configuration><userSettings><EslServer.Properties.Settings><x</EslServer.Properties.Settings></userSettings></configuration>");
            EslController.OldConfigFiles.Add(old);
            try
            {
                Settings.Default.NeedSettingsUpgrade = true; // as in a store this version has not saved to yet
                SettingsManager.Save();
                // The first run throws on the broken file.
                Assert.Throws<System.Exception>(() => EslController.InitSettings());
                // Passing without a throw shows that the failed first run does not try the import
                // again.
                EslController.InitSettings(); // runs with default settings, without the import
            }
            finally
            {
                EslController.OldConfigFiles.Remove(old);
            }
        }
    }
}
