/*
 * Checks two parts of database configuration in the shared temporary data folder. One test makes
 * the test settings, sets a password, turns the settings into JSON and reads them back. It
 * confirms that the values survive and that the password is stored only in encrypted form. The
 * other shows that the SQLite health probe reports a missing database without creating its file,
 * and reports it reachable once the file exists.
 */
using System.IO;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    public class DatabaseSettingsTests
    {
        public DatabaseSettingsTests()
        {
            DataFolder.Use();
        }

        [Fact]
        public void The_database_settings_file_keeps_the_backend_choice_and_hides_the_password()
        {
            // First run: the file is made from the settings (ImportExportHelper.MakeConfigFile).
            int port = Settings.Default.SqlPort;
            // The port is changed before the settings are made so that they carry 5433, then
            // restored so the change does not reach later tests.
            Settings.Default.SqlPort = 5433;
            DatabaseSettingsHelper.InitializeDatabaseSettingsTest();
            Settings.Default.SqlPort = port;
            DatabaseSettings settings = DatabaseSettings.Test;
            settings.DataConnection.Sql.Password = "s3cret";
            settings.Settings.Data.RefreshMethod = DataRefreshMethod.SQL;
            settings.Settings.Data.PrimaryKey = new[] { "ARTNR" };

            // As ImportExportHelper.SaveDatabaseSettingsToFile writes it and EslController.InitSettings reads it.
            string json = settings.ToJson();
            // The plain password must not appear anywhere in the JSON.
            Assert.DoesNotContain("s3cret", json);
            DatabaseSettings back = DatabaseSettings.FromJson(json);

            Sql sql = back.DataConnection.Sql;
            Assert.Equal(5433, sql.Port);
            Assert.Equal(settings.DataConnection.Sql.SqlConnectionFormat, sql.SqlConnectionFormat);
            // The stored Password is the encrypted form; DecryptString must give back the original
            // text.
            Assert.Equal("s3cret", SecureStringExt.DecryptString(sql.Password).ToInsecureString());
            Assert.Equal(DataRefreshMethod.SQL, back.Settings.Data.RefreshMethod);
            Assert.Equal(new[] { "ARTNR" }, back.Settings.Data.PrimaryKey);
            // The data table name must survive the round trip too.
            Assert.Equal(settings.Settings.Tables.Data, back.Settings.Tables.Data);
        }

        [Fact]
        public void The_health_probe_reports_a_missing_sqlite_database_without_creating_it()
        {
            // A new GUID suffix means no file left by an earlier run can match this name.
            string name = Path.Combine(DataFolder.Root, "probe" + Guid.NewGuid().ToString("N"));
            var connection = new Connection { Sql = new Sql { SqlFormat = DBaseType.SQLite, SqlConnectionFormat = DBaseType.SQLite, Database = name } };

            ConnectionHealthSnapshot missing = ConnectionHealthProbe.CheckDatabaseAsync(connection, CancellationToken.None).GetAwaiter().GetResult();
            // Status Unavailable, because no database file exists yet.
            Assert.Equal(ConnectionHealthStatus.Unavailable, missing.Status);
            // No file starting with the name may exist after the probe, so the check did not
            // create the database.
            Assert.Empty(Directory.GetFiles(DataFolder.Root, Path.GetFileName(name) + "*"));

            // Created as the logging start creates it (LogTableHelper.CheckLoggingConnection).
            using (var created = SqlHelper.MakeConnection(connection.Sql))
                created.Open();
            // Once opening a connection has created the file, the same probe reports Reachable.
            Assert.Equal(ConnectionHealthStatus.Reachable, ConnectionHealthProbe.CheckDatabaseAsync(connection, CancellationToken.None).GetAwaiter().GetResult().Status);
        }
    }
}
