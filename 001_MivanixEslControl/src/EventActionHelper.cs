/*
 * Loads, creates and upgrades the event action table, and stores its header and body text
 * encrypted. EventActionTable reads the table lazily through ReadEventActionTable, which reads
 * only when LoggingEnabled is true. ReadEventActionTable adds HEADERS and BODY when an older table
 * lacks them, and tries to create the table when the read throws. On SQLite the table is rebuilt
 * inside a transaction; other databases get the missing columns added. EncryptSensitiveValue and
 * DecryptSensitiveValue convert text to and from the "AES:" form that ExtTrigger reads back.
 */
using System.Data;
using System.Security;

namespace Mivanix.EslControl
{
    public class EventActionHelper
    {
        /// <summary>
        /// Lists every column in definition order. The SQLite rebuild copies only the names that
        /// are also present in the old table.
        /// </summary>
        private static readonly string[] EventActionColumns = ["ID", "ENABLED", "TRIGGER", "EVENT", "CONDITION", "ACTION", "PARAMETERS", "COOLDOWN_TIME", "HEADERS", "BODY"];
        /// <summary>
        /// Columns that older tables lack, with the type used when adding them. A loaded table
        /// missing any of these is upgraded.
        /// </summary>
        private static readonly Dictionary<string, string> LaterAddedColumns = new()
        {
            { "HEADERS", "TEXT" },
            { "BODY", "TEXT" }
        };

        /// <summary>
        /// Holds the cached table.
        /// </summary>
        private static DataTable? _dtEventActions = null;
        /// <summary>
        /// Starts false, so EventActionTable stays null until ReadEventActionTable has succeeded
        /// once.
        /// </summary>
        private static bool _eventActionsEnabled = false;

        public EventActionHelper()
        {
        }

        /// <summary>
        /// Returns the cached table. It reads again only when the cache is null after a successful
        /// load.
        /// </summary>
        public static DataTable? EventActionTable
        {
            get
            {
                if (_dtEventActions == null && _eventActionsEnabled)
                {
                    _dtEventActions = ReadEventActionTable();
                }

                return _dtEventActions;
            }
        }

         
        public static DataTable? ReadEventActionTable()
        {
            // Reset first, so after a failed reload the getter does not try to load again. It
            // becomes true only after a read or a create succeeds. When LoggingEnabled is false
            // the table is not read and the flag stays false.
            _eventActionsEnabled = false;
            try
            {
                if (LogTableHelper.LoggingEnabled)
                {
                    _dtEventActions = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EventAction, "*");

                    // A table missing HEADERS or BODY is upgraded and then read again, so the
                    // cached copy has the new columns.
                    if (_dtEventActions != null && LaterAddedColumns.Any(column => _dtEventActions.Columns[column.Key] == null))
                    {
                        UpgradeEventActionTable(_dtEventActions);
                        _dtEventActions = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EventAction, "*");
                    }

                    _eventActionsEnabled = true;
                }
            }
            catch (Exception)
            {
                /* Table doesn't exist. Let's create it*/
                try
                {
                    // Any read failure, including a failed upgrade, leads to a create attempt. If
                    // that also fails, whatever _dtEventActions already holds is kept and
                    // returned.
                    CreateEventActionTable();
                    _dtEventActions = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EventAction, "*");
                    _eventActionsEnabled = true;
                }
                catch (Exception ex)
                {
                    _eventActionsEnabled = false;
                    EslController.LogException("Reloading event actions failed; cached data is retained when available: " + ex.Message);
                }
            }
            finally
            {
                // Runs on every path and is passed the table even when _dtEventActions is null.
                DatabaseHelper.CheckPrimaryIDColumn(_dtEventActions);
            }
            return _dtEventActions;
        }

        public static void CreateEventActionTable()
        {
            /* Create EventAction Table */
            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.EventAction, GetEventActionTableDefinition());
        }

        public static string EncryptSensitiveValue(string? value)
        {
            // Null or empty input returns an empty string instead of ciphertext.
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            using (SecureString secureValue = SecureStringExt.ToSecureString(null, value))
            {
                return secureValue.EncryptString();
            }
        }

        public static string DecryptSensitiveValue(object? storedValue)
        {
            if (storedValue == null || Convert.IsDBNull(storedValue))
                return string.Empty;

            string? stored = storedValue.ToString();
            // DBNull and null give an empty string. A value without the exact "AES:" prefix is
            // returned as stored, so plain text reads back unchanged.
            if (string.IsNullOrEmpty(stored) || !stored.StartsWith("AES:", StringComparison.Ordinal))
                return stored ?? string.Empty;

            using (SecureString secureValue = SecureStringExt.DecryptString(stored))
            {
                return secureValue.ToInsecureString();
            }
        }

        static string GetEventActionTableDefinition()
        {
            // This definition is also used for the SQLite rebuild. A new column belongs here, in
            // EventActionColumns and, when existing tables lack it, in LaterAddedColumns.
            return "[ID] INT IDENTITY(1,1) PRIMARY KEY," +
                "[ENABLED] DECIMAL(1,0)," +
                "[TRIGGER] VARCHAR(20)," +
                "[EVENT] VARCHAR(64)," +
                "[CONDITION] VARCHAR(255)," +
                "[ACTION] VARCHAR(1023)," +
                "[PARAMETERS] VARCHAR(255)," +
                "[COOLDOWN_TIME] INT," +
                "[HEADERS] TEXT," +
                "[BODY] TEXT";
        }

        private static void UpgradeEventActionTable(DataTable table)
        {
            string tableName = DatabaseSettings.Default.Settings.Tables.EventAction;
            Connection connection = DatabaseHelper.GetConnection(tableName);

            // SQLite gets a full table rebuild. Every other database type gets only the missing
            // columns, through CreateMissingColumns.
            if (connection.Sql.SqlFormat == DBaseType.SQLite)
            {
                RecreateSqliteEventActionTable(tableName, table, connection);
                return;
            }

            DatabaseHelper.CreateMissingColumns(tableName, table, LaterAddedColumns);
        }

        private static void RecreateSqliteEventActionTable(string tableName, DataTable table, Connection connection)
        {
            // A random GUID suffix keeps the temporary name from clashing with an existing table.
            string temporaryTableName = tableName + "_upgrade_" + Guid.NewGuid().ToString("N");
            string fullTableName = DatabaseHelper.GetFullyQualifiedTableName(tableName, connection);
            string fullTemporaryTableName = DatabaseHelper.GetFullyQualifiedTableName(temporaryTableName, connection);
            // Only columns present both in the old table and in EventActionColumns are copied. For
            // example, a table without HEADERS and BODY copies ID through COOLDOWN_TIME, and the
            // new columns start as NULL.
            string commonColumns = string.Join(",",
                EventActionColumns.Where(column => table.Columns[column] != null)
                    .Select(column => "[" + column + "]"));

            using (DbConn db = new DbConn(connection))
            {
                // Create, copy, drop and rename run in one transaction. A failure at any step is
                // rolled back and rethrown, which sends ReadEventActionTable into its create path.
                db.BeginTransaction();
                try
                {
                    db.ExecuteNonQuery($"CREATE TABLE {fullTemporaryTableName} ({GetEventActionTableDefinition()})");
                    db.ExecuteNonQuery($"INSERT INTO {fullTemporaryTableName} ({commonColumns}) SELECT {commonColumns} FROM {fullTableName}");
                    db.ExecuteNonQuery("DROP TABLE " + fullTableName);
                    db.ExecuteNonQuery($"ALTER TABLE {fullTemporaryTableName} RENAME TO [{tableName}]");
                    db.Commit();
                }
                catch
                {
                    try
                    {
                        db.Rollback();
                    }
                    catch
                    {
                        // The original transaction failure is more useful than rollback noise.
                    }
                    throw;
                }
            }
        }

    }
}
