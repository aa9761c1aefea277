/*
 * Runs DatabaseHelper's table operations against SQLite and, when their servers are configured,
 * PostgreSQL and MariaDB. Each test calls Use, which replaces DatabaseSettings.Default with one
 * connection that serves for both data and logging. Dispose puts back the settings saved when the
 * instance was built. A test whose engine has no server returns at once and counts as passed. Each
 * test drops and recreates its table first, then writes through UpdateData and reads back through
 * GetSqlTable. Server is also called by the watcher tests to reach the same servers.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// SQLite always; PostgreSQL and MariaDB when .ci/dbservers has started them (ESL_TEST_PGSQL,
    /// ESL_TEST_MARIADB), otherwise those cases return at once.
    /// </summary>
    public class DatabaseHelperTests : IDisposable
    {
        /// <summary>
        /// Read when xUnit builds the instance for a test, before Use replaces Default, so Dispose
        /// can undo that test's change.
        /// </summary>
        private readonly DatabaseSettings _saved = DatabaseSettings.Default;

        public DatabaseHelperTests()
        {
            // Sets the shared temporary data folder before any settings or database path is
            // resolved, so the SQLite files land there.
            DataFolder.Use();
        }

        public void Dispose()
        {
            DatabaseSettings.Default = _saved;
        }

        /// <summary> The PgSQL or MariaDB server named by ESL_TEST_PGSQL / ESL_TEST_MARIADB; null when not set up here. </summary>
        internal static Sql Server(string engine)
        {
            // Only "PgSQL" selects ESL_TEST_PGSQL; every other engine name, "MariaDB" included,
            // reads ESL_TEST_MARIADB.
            string value = Environment.GetEnvironmentVariable(engine == "PgSQL" ? "ESL_TEST_PGSQL" : "ESL_TEST_MARIADB");
            // An unset or empty variable means no server here; callers treat null as skip.
            if (string.IsNullOrEmpty(value))
                return null;
            // The variable holds a key=value connection string that the builder parses so single
            // values can be picked out.
            var builder = new DbConnectionStringBuilder { ConnectionString = value };
            // Returns the value of the first listed key that is present, or null. Example:
            // "Server=db;Uid=u;Port=3306" gives ServerName "db" and UserName "u", because "Host"
            // and "Username" are absent.
            string Get(params string[] keys) => keys.Where(builder.ContainsKey).Select(k => Convert.ToString(builder[k])).FirstOrDefault();
            DBaseType type = engine == "PgSQL" ? DBaseType.PgSQL : DBaseType.MySQL;
            // Port must be present, since int.Parse fails on a null string. A missing password
            // becomes "". MariaDB is driven through the MySQL type.
            return new Sql { SqlFormat = type, SqlConnectionFormat = type, ServerName = Get("Host", "Server"), Port = int.Parse(Get("Port")), UserName = Get("Username", "Uid"), Password = Get("Password", "Pwd") ?? "", Database = Get("Database") };
        }

        /// <summary>
        /// Points the data and logging connections at the engine; false when its server is not set up here.
        /// </summary>
        private static bool Use(string engine)
        {
            // SQLite needs no server: a database named "dbtests" in the data folder is used.
            var sql = engine == "SQLite" ? new Sql { SqlFormat = DBaseType.SQLite, SqlConnectionFormat = DBaseType.SQLite, Database = Path.Combine(DataFolder.Root, "dbtests") } : Server(engine);
            if (sql == null)
                return false;
            // One Connection object for both roles, so the data tables and the logging tables
            // share a single database.
            var connection = new Connection { Sql = sql };
            // A fresh _Settings with a new TableNames, so the tests use TableNames' own default
            // table names.
            DatabaseSettings.Default = new DatabaseSettings { DataConnection = connection, LoggingConnection = connection, Settings = new _Settings { Tables = new TableNames() } };
            return true;
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("PgSQL")]
        [InlineData("MariaDB")]
        public void Label_status_table_round_trip(string engine)
        {
            if (!Use(engine))
                return;
            // Dropping first removes rows left by an earlier run in the same database;
            // CreateLabelStatusTable then builds the table with its own columns.
            string table = DatabaseSettings.Default.Settings.Tables.EslStatus;
            DatabaseHelper.DropTable(table);
            LabelStatusHelper.CreateLabelStatusTable();

            // New labels are written through their change flags, every cell flagged (LabelStatusHelper).
            DataTable labels = DatabaseHelper.GetSqlTable(table);
            // Rows.Find further down depends on MAC being the single primary key of the table that
            // is read back.
            Assert.Equal("MAC", labels.PrimaryKey.Single().ColumnName);
            var changes = new Dictionary<string, bool[]>();
            var poll = new DateTime(2024, 5, 6, 7, 8, 9);
            foreach (var (mac, group) in new[] { ("00000000000000A1", "shelf"), ("00000000000000A2", "o'clock"), ("00000000000000A3", "o'clock"), ("00000000000000A4", "o'clock") })
            {
                DataRow row = labels.NewRow();
                row["MAC"] = mac;
                row["GROUP"] = group;
                row["BATTERY_VOLTAGE"] = 2.95m;
                row["LQI"] = 50;
                // LAST_POLL gets the engine-specific value from ParseDateTime rather than a raw
                // DateTime.
                row["LAST_POLL"] = DatabaseHelper.ParseDateTime(poll, DatabaseSettings.Default.LoggingConnection.Sql.SqlFormat);
                labels.Rows.Add(row);
                // One flag per column, all set, so every cell of the new row counts as changed.
                changes[mac] = Enumerable.Repeat(true, labels.Columns.Count).ToArray();
            }
            DatabaseHelper.UpdateData(table, labels, changes, null);
            // Passes only if every flag array is all false again, that is, UpdateData clears the
            // flags of the cells it wrote.
            Assert.DoesNotContain(changes.Values, flags => flags.Any(f => f));

            DataTable clock = DatabaseHelper.GetSqlTable(table, "*", "[GROUP]='o''clock'", 0, null, null, "[MAC]");
            // Ordered by MAC; A1 is left out because its group is "shelf".
            Assert.Equal(new[] { "00000000000000A2", "00000000000000A3", "00000000000000A4" }, clock.Rows.Cast<DataRow>().Select(r => r["MAC"].ToString()));
            Assert.Equal(2.95m, Convert.ToDecimal(clock.Rows[0]["BATTERY_VOLTAGE"]));
            // The poll time must come back as the same DateTime, to the second.
            Assert.True(DatabaseHelper.TryParseToDateTime(clock.Rows[0]["LAST_POLL"], out DateTime read) && read == poll);

            // Update: only the flagged cell is written.
            DataRow a2 = labels.Rows.Find("00000000000000A2");
            a2["LQI"] = 77;
            a2["GROUP"] = "changed, not flagged";
            // Sets just the LQI flag for A2, so the second UpdateData writes LQI 77 and leaves
            // GROUP alone.
            changes["00000000000000A2"][labels.Columns["LQI"].Ordinal] = true;
            DatabaseHelper.UpdateData(table, labels, changes, null);

            // Delete: removed labels are sent as key-only rows (the removals table).
            DataTable removals = labels.Clone();
            DataRow removed = removals.NewRow();
            removed["MAC"] = "00000000000000A1";
            removals.Rows.Add(removed);
            // The removals row holds only the key. With DataRowState.Deleted, A1 is removed by its
            // MAC.
            DatabaseHelper.UpdateData(table, removals, null, null, DataRowState.Deleted);

            // Tables without change flags (users, roles, notifications) are written by row state.
            DataTable plain = DatabaseHelper.GetSqlTable(table);
            plain.Rows.Find("00000000000000A3")["LQI"] = 33;
            plain.Rows.Find("00000000000000A4").Delete();
            DatabaseHelper.UpdateData(table, plain);

            // The final state: A1 deleted by key, A4 deleted by row state, A2 with only its
            // flagged LQI written, A3 with LQI 33.
            DataTable back = DatabaseHelper.GetSqlTable(table, "[MAC],[GROUP],[LQI]", null, 0, null, null, "[MAC]");
            Assert.Equal(new[] { "00000000000000A2|o'clock|77", "00000000000000A3|o'clock|33" },
                back.Rows.Cast<DataRow>().Select(r => $"{r["MAC"]}|{r["GROUP"]}|{r["LQI"]}"));
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("PgSQL")]
        [InlineData("MariaDB")]
        public void Log_rows_get_ids_that_continue_after_a_reload_and_the_newest_are_kept(string engine)
        {
            if (!Use(engine))
                return;
            string table = DatabaseSettings.Default.Settings.Tables.LogMessage;
            DatabaseHelper.DropTable(table);
            // ID is an identity primary key, so the IDs the test gives new rows must not collide
            // with stored ones.
            DatabaseHelper.CreateSqlTable(table, "[ID] INT IDENTITY(1,1) PRIMARY KEY,[TIME] DATETIME,[MESSAGE] VARCHAR(255)");

            // As LogTableHelper: load the newest rows, give new rows the next IDs, write, load again.
            for (int round = 0; round < 2; round++)
            {
                // Loads at most the 100 newest rows by descending ID; in round 0 the table is
                // empty.
                DataTable log = DatabaseHelper.GetSqlTable(table, "*", "1=1 ORDER BY [ID] DESC", 100);
                // New rows are expected to get IDs after the largest one loaded: 1 to 3 in round
                // 0, then 4 to 6 in round 1.
                DatabaseHelper.CheckPrimaryIDColumn(log);
                for (int i = 0; i < 3; i++)
                    log.Rows.Add(null, null, $"m{round}{i}");
                DatabaseHelper.UpdateData(table, log);
            }
            // Six rows means round 1 continued after ID 3 instead of starting again at 1.
            Assert.Equal(6, DatabaseHelper.Count(table));

            DatabaseHelper.LimitTableSize(table, 4);
            DataTable kept = DatabaseHelper.GetSqlTable(table, "[ID],[MESSAGE]", null, 0, null, null, "[ID]");
            Assert.Equal(new[] { "3|m02", "4|m10", "5|m11", "6|m12" }, kept.Rows.Cast<DataRow>().Select(r => $"{r["ID"]}|{r["MESSAGE"]}"));
        }

        [Fact]
        public void Csv_import_with_a_header_and_a_pipe_delimiter()
        {
            // The CSV file is written to the temporary data folder.
            string file = Path.Combine(DataFolder.Root, "import.csv");
            // A header row with source names, a quoted field that contains the delimiter, and a
            // repeated key 1001 in the last row.
            File.WriteAllLines(file, new[]
            {
                "id|desc|price",
                "1001|\"Milk | 1 l\"|1.29",
                "1002|Bread|2.50",
                "1001|duplicate key|0.00",
            });

            // As the product import calls it: separator, key and column names from DatabaseSettings.
            DataObject csv = DatabaseHelper.LoadCsvDataTable(file, "products", '|', new[] { "ID" },
                new[] { "ID", "Description", "Price" }, new[] { "id", "desc", "price" });

            // Columns are named by the target names in the given order, not by the file's header
            // names.
            Assert.Equal(new[] { "ID", "Description", "Price" }, csv.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("ID", csv.Table.PrimaryKey.Single().ColumnName);
            // The quotes are stripped and the pipe inside them stays part of the text. The second
            // row with key 1001 is not loaded.
            Assert.Equal(new[] { "1001|Milk | 1 l|1.29", "1002|Bread|2.50" }, csv.Table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
            // The duplicate key is counted as one exception, and its message is kept as
            // LastException.
            Assert.Equal(1, csv.Exceptions);
            Assert.Contains("not unique", csv.LastException);
        }

        [Fact]
        public void A_write_is_run_again_when_postgresql_ended_the_session()
        {
            if (!Use("PgSQL"))
                return;
            // Use made this one connection serve both data and logging.
            Connection connection = DatabaseSettings.Default.DataConnection;
            DatabaseHelper.DropTable("retried_rows");
            DatabaseHelper.CreateSqlTable("retried_rows", "[ID] VARCHAR(40) NOT NULL PRIMARY KEY");
            DataTable rows = DatabaseHelper.GetSqlTable("retried_rows");
            // The server ends the session of the cached connection, as a restart does (57P01).
            using (var db = new DbConn(connection))
            using (var admin = new DbConn(new Connection { Sql = connection.Sql }))
                Assert.Equal(1, admin.ExecuteScalar($"SELECT CAST(pg_terminate_backend({db.ExecuteScalar("SELECT pg_backend_pid()")}, 5000) AS INT)"));

            // The write runs on the cached connection whose session the server has just ended. The
            // test passes only if UpdateData runs it again and the row is stored.
            DatabaseHelper.UpdateData("retried_rows", rows.Rows.Add("R1"), DataRowState.Added);
            // The row is read back to confirm the write took effect.
            Assert.Equal("R1", DatabaseHelper.GetSqlTable("retried_rows").Rows.Cast<DataRow>().Single()["ID"]);
        }
    }
}
