/*
 * Both tests export a backup zip into DataFolder.Root and then change the state. They import the
 * zip and assert that the exported state has come back. Their finally blocks undo the changes, so
 * later tests see the earlier users and settings.
 */
using System.IO;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests do not run
    /// alongside the other Engine tests that share the same fixture service.
    /// </summary>
    [Collection("Engine")]
    public class BackupTests
    {
        private readonly EslService _service;

        public BackupTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        [Fact]
        public void A_backup_brings_back_the_users_removed_after_it()
        {
            AccountTableHelper.CreateUser("Bert", "pw", 2, "Admin");
            string zip = Path.Combine(DataFolder.Root, "backup_test.zip");
            try
            {
                using (MemoryStream backup = ImportExportHelper.ExportBackup())
                    File.WriteAllBytes(zip, backup.ToArray());

                AccountTableHelper.DeleteUser("Bert");
                Assert.True(ImportExportHelper.ImportBackup(zip, false, false, out _));

                // The user table is read again after the import, before VerifyUser checks the name
                // and password; 2 is the permission value Bert was created with.
                AccountTableHelper.ReadUserTable();
                Assert.Equal((PermissionFlags)2, AccountTableHelper.VerifyUser("Bert", "pw"));
            }
            finally
            {
                AccountTableHelper.DeleteUser("Bert");
            }
        }

        [Fact]
        public void A_backup_brings_back_the_settings_and_station_changed_after_it()
        {
            // The current currency symbol is kept so that the finally block can put it back,
            // whatever the assertions did.
            string currency = Settings.Default.CurrencySymbol, zip = Path.Combine(DataFolder.Root, "backup_settings.zip");
            try
            {
                // the station only as a saved setting: a live one changes the tables the backup reads
                Settings.Default.CurrencySymbol = "GBP";
                Settings.Default.BaseStations.Add("EBS50:127.0.0.1:7353:AABBCCFFFEDDEE50");
                // The settings are saved before the export, so the backup holds GBP and the
                // station; the later save of EUR and an empty list gives the import something to
                // undo.
                SettingsManager.Save();
                using (MemoryStream backup = ImportExportHelper.ExportBackup())
                    File.WriteAllBytes(zip, backup.ToArray());
                Settings.Default.CurrencySymbol = "EUR";
                Settings.Default.BaseStations.Clear();
                SettingsManager.Save();

                Assert.True(ImportExportHelper.ImportBackup(zip, false, false, out _));
                Assert.Equal("GBP", Settings.Default.CurrencySymbol);
                Assert.Contains("EBS50:127.0.0.1:7353:AABBCCFFFEDDEE50", Settings.Default.BaseStations.Cast<string>());
            }
            finally
            {
                // The finally block runs even when an assertion fails. It removes the station,
                // drops its saved entry and restores the currency, then saves, so the changed
                // settings do not reach later tests.
                _service.RemoveEbs(Station.Mac);
                Settings.Default.BaseStations.Remove("EBS50:127.0.0.1:7353:AABBCCFFFEDDEE50");
                Settings.Default.CurrencySymbol = currency;
                SettingsManager.Save();
            }
        }
    }
}
