/*
 * Maps logical table names to the data or logging connection and turns them into bracketed,
 * engine-specific SQL for reading, paging, counting, creating, altering, trimming, clearing and
 * dropping tables. GetConnection picks the connection, GetSchema and GetFullyQualifiedTableName
 * build the table reference, and BuildSelect adds each engine's own paging syntax. Most operations
 * open one DbConn in a using block for a single call, so no connection is held between calls.
 * Staging triggers are counted and dropped through each engine's catalog, and a one-time MySQL
 * collation check is guarded by the shared _collationChecked flag. Value helpers read booleans and
 * dates from database values and write dates back in a form each engine accepts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Table layer above DbConn/SqlHelper: reads and writes logical tables on the connection that
    /// DatabaseSettings assigns to them (data or logging), and handles CSV files and triggers.
    /// SQL is written in the generic bracket form and rewritten per engine by SqlHelper.
    /// </summary>
    public static partial class DatabaseHelper
    {
        #region Connections

        /// <summary>
        /// Product tables (data, staging, linked view, overwrite) live on the data connection,
        /// every other table on the logging connection.
        /// </summary>
        public static Connection GetConnection(string tableName, DatabaseSettings settings = null)
        {
            // A null settings argument falls back to DatabaseSettings.Default, so callers without
            // their own settings use the global configuration.
            settings = settings ?? DatabaseSettings.Default;
            TableNames tables = settings.Settings.Tables;
            // Matching uses exact, case-sensitive string equality against the four configured
            // names, so tables such as the link, status or log tables fall through to the logging
            // connection.
            if (tableName == tables.Data || tableName == tables.DataStaging || tableName == tables.LinkedData || tableName == tables.Overwrite)
                return settings.DataConnection;
            return settings.LoggingConnection;
        }

        public static DBaseType GetDatabaseType(string tableName)
        {
            // No settings argument is passed on, so the engine type always comes from the default
            // settings.
            return GetConnection(tableName).Sql.SqlFormat;
        }

        /// <summary>
        /// Schema name for engines that qualify tables by schema; null for the others.
        /// </summary>
        public static string GetSchema(Connection connection)
        {
            // The null-conditional switch sends a null connection or a null Sql to the default
            // branch. An empty schema is turned into null so that callers emit no schema part.
            switch (connection?.Sql?.SqlFormat)
            {
                case DBaseType.MsSql:
                case DBaseType.PgSQL:
                case DBaseType.Oracle:
                case DBaseType.DB2:
                    return string.IsNullOrEmpty(connection.Sql.Schema) ? null : connection.Sql.Schema;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Bracketed table name for SQL text, e.g. [db].[table] (MySQL), [db].[schema].[table] (MS SQL),
        /// [schema].[table] (PostgreSQL) or [table].
        /// </summary>
        public static string GetFullyQualifiedTableName(string tableName, Connection connection = null)
        {
            connection = connection ?? GetConnection(tableName);
            string database = connection.Sql.Database;
            string schema = GetSchema(connection);
            // Example: a MySQL connection with database "shop" and table "items" gives
            // [shop].[items].
            switch (connection.Sql.SqlFormat)
            {
                case DBaseType.MySQL:
                    return string.IsNullOrEmpty(database) ? $"[{tableName}]" : $"[{database}].[{tableName}]";
                case DBaseType.MsSql:
                    if (string.IsNullOrEmpty(database))
                        return schema == null ? $"[{tableName}]" : $"[{schema}].[{tableName}]";
                    // With a database but no schema this yields [db]..[table], the T-SQL form that
                    // resolves to the user's default schema.
                    return $"[{database}].{(schema == null ? "" : $"[{schema}]")}.[{tableName}]";
                default:
                    return schema == null ? $"[{tableName}]" : $"[{schema}].[{tableName}]";
            }
        }

        /// <summary>
        /// Two connections count as the same server when connection format, server name, port and
        /// database all match. Null names compare as empty and names ignore case. CheckCollation
        /// relies on this before it runs SQL on one connection against a table configured for the
        /// other.
        /// </summary>
        public static bool SameServer(Connection a, Connection b)
        {
            if (a?.Sql == null || b?.Sql == null)
                return false;
            return a.Sql.SqlConnectionFormat == b.Sql.SqlConnectionFormat
                && string.Equals(a.Sql.ServerName ?? "", b.Sql.ServerName ?? "", StringComparison.OrdinalIgnoreCase)
                && a.Sql.Port == b.Sql.Port
                && string.Equals(a.Sql.Database ?? "", b.Sql.Database ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public static bool SqlTestConnection(Connection connection)
        {
            return SqlTestConnection(connection, out _);
        }

        public static bool SqlTestConnection(Connection connection, out string error)
        {
            try
            {
                // Opening and disposing a DbConn is the whole test. Any exception from it becomes
                // the returned error text.
                using (new DbConn(connection))
                {
                }
                error = "OK";
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        #endregion

        #region Reading

        public static DataTable GetSqlTable(string tableName, string columns = "*", string condition = null, int limit = 0, Connection connection = null, SqlQueryParameters parameters = null, string orderBy = null, int countLimit = 0)
        {
            DataTable table = null;
            // Delegates to the ref overload, so both overloads share table naming and paging.
            GetSqlTable(ref table, tableName, columns, condition, limit, connection, parameters, orderBy, countLimit);
            return table;
        }

        /// <summary>
        /// Fills the given table (created when null), so columns declared beforehand keep their
        /// type. With countLimit, limit is the number of rows skipped and countLimit the page size
        /// (MySQL "LIMIT offset, count"); otherwise limit is the row count. Zero means no limit.
        /// Throws when the table cannot be read, e.g. because it does not exist.
        /// </summary>
        public static void GetSqlTable(ref DataTable table, string tableName, string columns = "*", string condition = null, int limit = 0, Connection connection = null, SqlQueryParameters parameters = null, string orderBy = null, int countLimit = 0)
        {
            connection = connection ?? GetConnection(tableName);
            // A table supplied by the caller keeps its declared columns. Only a missing table name
            // is filled in.
            if (table == null)
                table = new DataTable(tableName);
            else if (string.IsNullOrEmpty(table.TableName))
                table.TableName = tableName;

            // Example: limit 20 with countLimit 10 gives skip 20 and take 10, while limit 5 with
            // countLimit 0 gives skip 0 and take 5. Empty columns become "*".
            string sql = BuildSelect(connection.Sql.SqlFormat, string.IsNullOrEmpty(columns) ? "*" : columns,
                GetFullyQualifiedTableName(tableName, connection), condition, orderBy,
                countLimit > 0 ? limit : 0, countLimit > 0 ? countLimit : limit);

            using (DbConn db = new DbConn(connection))
            {
                db.Fill(ref table, sql, parameters);
            }
        }

        private static string BuildSelect(DBaseType type, string columns, string fullTableName, string condition, string orderBy, int skip, int take)
        {
            // condition and orderBy are inserted as given. Only the WHERE and ORDER BY keywords
            // are added here.
            string where = string.IsNullOrEmpty(condition) ? "" : " WHERE " + condition;
            string order = string.IsNullOrEmpty(orderBy) ? "" : " ORDER BY " + orderBy;
            // A take of zero or less returns the unpaged query, and any skip is then ignored.
            if (take <= 0)
                return $"SELECT {columns} FROM {fullTableName}{where}{order}";

            switch (type)
            {
                case DBaseType.MsSql:
                    // Without a skip, MS SQL pages with TOP and needs no ORDER BY.
                    if (skip <= 0)
                        return $"SELECT TOP {take} {columns} FROM {fullTableName}{where}{order}";
                    // OFFSET/FETCH needs an ORDER BY
                    if (order.Length == 0 && where.IndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase) < 0)
                        order = " ORDER BY (SELECT NULL)";
                    // Example: skip 20, take 10 and no ordering gives "... ORDER BY (SELECT NULL)
                    // OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY". The check on the WHERE text covers
                    // a condition that already carries its own ORDER BY.
                    return $"SELECT {columns} FROM {fullTableName}{where}{order} OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";
                case DBaseType.Oracle:
                case DBaseType.DB2:
                    // Oracle and DB2 use FETCH FIRST, and OFFSET is added only when skip is
                    // positive.
                    return $"SELECT {columns} FROM {fullTableName}{where}{order}{(skip > 0 ? $" OFFSET {skip} ROWS" : "")} FETCH FIRST {take} ROWS ONLY";
                case DBaseType.Firebird:
                    // Firebird puts FIRST and SKIP right after SELECT, before the column list.
                    return $"SELECT FIRST {take}{(skip > 0 ? $" SKIP {skip}" : "")} {columns} FROM {fullTableName}{where}{order}";
                default:
                    // All other engines, MySQL, PostgreSQL and SQLite among them, get LIMIT with
                    // an optional OFFSET.
                    return $"SELECT {columns} FROM {fullTableName}{where}{order} LIMIT {take}{(skip > 0 ? $" OFFSET {skip}" : "")}";
            }
        }

        public static int Count(string tableName, string condition = null)
        {
            Connection connection = GetConnection(tableName);
            using (DbConn db = new DbConn(connection))
            {
                // The condition is appended as raw SQL text. Nothing is caught here, so a missing
                // table or a failed connection reaches the caller.
                return db.ExecuteScalar("SELECT COUNT(*) FROM " + GetFullyQualifiedTableName(tableName, connection)
                    + (string.IsNullOrEmpty(condition) ? "" : " WHERE " + condition));
            }
        }

        public static bool TableExists(string tableName, Connection connection = null)
        {
            try
            {
                // "1=0" matches no rows, so only the schema is read. Any exception, including one
                // from an unreachable server, yields false.
                using (GetSqlTable(tableName, "*", "1=0", 0, connection))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static int GetSqlColumnNr(DataTable table, string column)
        {
            // Returns -1 when the table has no such column.
            return table.Columns.IndexOf(column);
        }

        /// <summary>
        /// Makes the ID column an auto-increment primary key that continues after the highest ID
        /// loaded, so new rows get IDs the database does not have yet.
        /// </summary>
        public static void CheckPrimaryIDColumn(DataTable table)
        {
            // Only a column named ID is handled, and tables without one are left unchanged.
            DataColumn id = table?.Columns["ID"];
            if (id == null)
                return;
            try
            {
                long max = 0;
                foreach (DataRow row in table.Rows)
                {
                    // Deleted rows are skipped because their current values cannot be read, and
                    // DBNull IDs are ignored.
                    if (row.RowState != DataRowState.Deleted && row[id] != DBNull.Value)
                        max = Math.Max(max, Convert.ToInt64(row[id], CultureInfo.InvariantCulture));
                }
                if (!id.AutoIncrement)
                    id.AutoIncrement = true;
                id.AutoIncrementStep = 1;
                // Example: loaded IDs 5 and 12 give seed 13, so the next two new rows get 13 and
                // 14. An empty table gives seed 1.
                id.AutoIncrementSeed = max + 1;
                if (table.PrimaryKey.Length == 0)
                    table.PrimaryKey = new[] { id };
            }
            catch (Exception ex)
            {
                // Errors, such as an ID value that does not convert to a long, are only traced.
                // Settings made before the failing step stay in place.
                Trace.WriteLine($"CheckPrimaryIDColumn({table.TableName}): {ex.Message}");
            }
        }

        public static bool IsInteger(Type type)
        {
            // Only the eight integral numeric types count. char and bool do not.
            return type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong);
        }

        public static bool IsDecimal(Type type)
        {
            return type == typeof(decimal) || type == typeof(double) || type == typeof(float);
        }

        public static bool ReadDatabaseBool(object value)
        {
            // Trace: null and DBNull give false, and the strings " 1 ", "TRUE" and "yes" give
            // true. Other strings such as "0", "on" or "no" give false.
            if (value == null || value == DBNull.Value)
                return false;
            if (value is bool b)
                return b;
            if (value is string s)
            {
                s = s.Trim();
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
            }
            // Remaining values go through decimal, so 2 or 0.5 read as true and 0 reads as false.
            // A value that does not convert throws to the caller.
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0;
        }

        public static bool TryParseToDateTime(object value, out DateTime date)
        {
            if (value is DateTime d)
            {
                date = d;
                return true;
            }
            // Other values become invariant-culture text for the string overload. null and DBNull
            // become null there and give false.
            return TryParseToDateTime(value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture), out date);
        }

        public static bool TryParseToDateTime(string value, out DateTime date)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                date = default;
                return false;
            }
            // The fixed SQL formats are tried first, then any invariant-culture form, and last the
            // current culture, so locale-specific text is accepted only when both earlier attempts
            // fail.
            return DateTime.TryParseExact(value.Trim(), SqlDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date)
                || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date);
        }

        /// <summary>
        /// FFFFFFF accepts zero to seven fraction digits and K an optional offset or Z, so stored
        /// values with or without fractions match.
        /// </summary>
        private static readonly string[] SqlDateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd" };

        /// <summary>
        /// SQLite keeps dates as text, so they are written in its sortable format; other engines
        /// take the DateTime itself.
        /// </summary>
        public static object ParseDateTime(DateTime dateTime, DBaseType type)
        {
            // CSV gets the same text form as SQLite.
            if (type == DBaseType.SQLite || type == DBaseType.CSV)
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return dateTime;
        }

        #endregion

        #region Table definition

        /// <summary>
        /// Creates the table from generic column definitions when it does not exist yet (SQLite
        /// gets IF NOT EXISTS from SqlHelper, MySQL and PostgreSQL here; on the other engines the
        /// statement fails quietly when the table is there).
        /// </summary>
        public static void CreateSqlTable(string tableName, string columnDefinitions, Connection connection = null)
        {
            connection = connection ?? GetConnection(tableName);
            using (DbConn db = new DbConn(connection))
            {
                // The statements run in order on a single DbConn.
                foreach (string query in BuildCreateSqlTableQueries(tableName, columnDefinitions, connection))
                    db.ExecuteNonQuery(query);
            }
        }

        /// <summary>
        /// The body is either column definitions or "AS (SELECT ...)".
        /// </summary>
        public static IEnumerable<string> BuildCreateSqlTableQueries(string tableName, string body, Connection connection)
        {
            // Only MySQL and PostgreSQL get IF NOT EXISTS here.
            string create = connection.Sql.SqlFormat == DBaseType.MySQL || connection.Sql.SqlFormat == DBaseType.PgSQL
                ? "CREATE TABLE IF NOT EXISTS "
                : "CREATE TABLE ";
            // A body starting with "AS " is trimmed and kept after a space, and anything else is
            // wrapped in parentheses. For example, "[ID] INT" becomes " ([ID] INT)".
            string definition = body.TrimStart().StartsWith("AS ", StringComparison.OrdinalIgnoreCase) ? " " + body.Trim() : " (" + body + ")";
            // SQLite takes no parenthesised query after AS, so it selects from it
            if (connection.Sql.SqlFormat == DBaseType.SQLite && definition.StartsWith(" AS (", StringComparison.OrdinalIgnoreCase))
                definition = " AS SELECT * FROM " + definition.Substring(4);
            // For SQLite, " AS (SELECT x)" was rewritten: Substring(4) keeps "(SELECT x)", giving
            // " AS SELECT * FROM (SELECT x)". A single statement is returned in the list.
            return new List<string> { create + GetFullyQualifiedTableName(tableName, connection) + definition };
        }

        public static void CreateMissingColumns(string tableName, DataTable table, Dictionary<string, string> columns)
        {
            Connection connection = GetConnection(tableName);
            string fullTableName = GetFullyQualifiedTableName(tableName, connection);
            using (DbConn db = new DbConn(connection))
            {
                foreach (KeyValuePair<string, string> column in columns)
                {
                    // Only keys missing from the given DataTable are added. The dictionary value
                    // is the engine's type text, placed after the bracketed column name.
                    if (table.Columns[column.Key] == null)
                        db.ExecuteNonQuery($"ALTER TABLE {fullTableName} ADD [{column.Key}] {column.Value}");
                }
            }
        }

        public static void DropTable(string tableName, bool handleExceptions = true, Connection connection = null)
        {
            connection = connection ?? GetConnection(tableName);
            // Only MySQL, PostgreSQL and SQLite get IF EXISTS. On other engines a missing table
            // makes the statement fail, and handleExceptions is passed to ExecuteNonQuery for that
            // case.
            string ifExists = connection.Sql.SqlFormat == DBaseType.MySQL || connection.Sql.SqlFormat == DBaseType.PgSQL || connection.Sql.SqlFormat == DBaseType.SQLite ? "IF EXISTS " : "";
            using (DbConn db = new DbConn(connection))
            {
                db.ExecuteNonQuery("DROP TABLE " + ifExists + GetFullyQualifiedTableName(tableName, connection), null, handleExceptions);
            }
        }

        /// <summary>
        /// Keeps the newest maxRecords rows (by ID) of a log table. A table not created yet (first
        /// start: the log readers create it) is left alone.
        /// </summary>
        public static void LimitTableSize(string tableName, int maxRecords)
        {
            // A maxRecords of zero or less means no limit.
            if (maxRecords <= 0 || !TableExists(tableName))
                return;
            try
            {
                // Rows are sorted newest first, maxRecords rows are skipped and one is taken,
                // which is the newest row to remove. Example: IDs 1 to 10 with maxRecords 3 skip
                // 10, 9 and 8 and return 7.
                using (DataTable oldest = GetSqlTable(tableName, "[ID]", null, maxRecords, null, null, "[ID] DESC", 1))
                {
                    // A table with no more than maxRecords rows returns nothing past the skipped
                    // rows, so nothing is deleted.
                    if (oldest.Rows.Count == 0)
                        return;
                    Connection connection = GetConnection(tableName);
                    WriteTransaction(connection, db =>
                    {
                        var parameters = NewParameters(db.DbaseType);
                        // Deleting every ID up to the found one keeps the newest rows, so in the
                        // example IDs 1 to 7 go and 8 to 10 stay. The ID is added through
                        // parameters.Add, and its return value is placed into the statement text.
                        Execute(db, $"DELETE FROM {GetFullyQualifiedTableName(tableName, connection)} WHERE [ID] <= {parameters.Add(Convert.ToInt64(oldest.Rows[0][0]), DbType.Int64)}", parameters);
                    });
                }
            }
            catch (Exception ex)
            {
                // Failures are traced and not passed to the caller.
                Trace.WriteLine($"LimitTableSize({tableName}): {ex.Message}");
            }
        }

        /// <summary>
        /// clearStatusTables: empties label and base station status; clearLogTables: empties the three log tables.
        /// </summary>
        public static void CleanUpDatabase(bool clearStatusTables, bool clearLogTables)
        {
            // Always uses the table names of the default settings.
            TableNames tables = DatabaseSettings.Default.Settings.Tables;
            var toClear = new List<string>();
            if (clearStatusTables)
                toClear.AddRange(new[] { tables.EslStatus, tables.EbsStatus });
            if (clearLogTables)
                toClear.AddRange(new[] { tables.LogMessage, tables.ChangeLog, tables.EventLog });

            // Each table is cleared in its own try, so one failing table does not stop the rest.
            // DELETE without WHERE removes all rows but keeps the table.
            foreach (string tableName in toClear)
            {
                try
                {
                    Connection connection = GetConnection(tableName);
                    using (DbConn db = new DbConn(connection))
                    {
                        db.ExecuteNonQuery("DELETE FROM " + GetFullyQualifiedTableName(tableName, connection));
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"CleanUpDatabase({tableName}): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Writes a generic CREATE TABLE for the table into folder/table.sql (backup).
        /// </summary>
        public static void ShowCreateTable(string folder, string tableName)
        {
            try
            {
                // "1=0" loads only the column definitions.
                using (DataTable table = GetSqlTable(tableName, "*", "1=0"))
                {
                    // Each column becomes its bracketed name and generic type, with NOT NULL when
                    // it disallows DBNull.
                    var columns = table.Columns.Cast<DataColumn>().Select(c => $"[{c.ColumnName}] {GenericSqlType(c)}{(c.AllowDBNull ? "" : " NOT NULL")}").ToList();
                    if (table.PrimaryKey.Length > 0)
                        columns.Add("PRIMARY KEY(" + string.Join(",", table.PrimaryKey.Select(c => $"[{c.ColumnName}]")) + ")");
                    // The file is named after the table, and File.WriteAllText replaces an
                    // existing one.
                    File.WriteAllText(Path.Combine(folder, tableName + ".sql"), $"CREATE TABLE [{tableName}] ({string.Join(", ", columns)});" + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"ShowCreateTable({tableName}): {ex.Message}");
            }
        }

        private static string GenericSqlType(DataColumn column)
        {
            Type type = column.DataType;
            // MaxLength stays -1 when no length is set, which gives TEXT. A length of 50 gives
            // VARCHAR(50).
            if (type == typeof(string))
                return column.MaxLength > 0 && column.MaxLength < 65536 ? $"VARCHAR({column.MaxLength})" : "TEXT";
            if (type == typeof(bool))
                return "BOOLEAN";
            // This check comes before IsInteger, which would otherwise map long, ulong and uint to
            // INT, a type too small for their range.
            if (type == typeof(long) || type == typeof(ulong) || type == typeof(uint))
                return "BIGINT";
            if (IsInteger(type))
                return "INT";
            if (IsDecimal(type))
                return "DECIMAL(18,4)";
            if (type == typeof(DateTime))
                return "DATETIME";
            if (type == typeof(byte[]))
                return "BLOB";
            return "TEXT";
        }

        /// <summary>
        /// MySQL only: when the link and product tables are on the same server but their ID
        /// columns use different collations, the link table is converted to the product table's
        /// collation so the linked-products JOIN works. Checked once unless forced.
        /// </summary>
        public static void CheckCollation(bool force)
        {
            if (_collationChecked && !force)
                return;
            // The flag is set before the work, so a failed check is not repeated until force is
            // passed.
            _collationChecked = true;
            try
            {
                DatabaseSettings settings = DatabaseSettings.Default;
                Connection connection = settings.DataConnection;
                // Only MySQL data connections are checked, and only when the link table's
                // connection (the logging one, per GetConnection) points at the same server and
                // database.
                if (connection.Sql.SqlFormat != DBaseType.MySQL || !SameServer(connection, GetConnection(settings.Settings.Tables.Link)))
                    return;

                using (DbConn db = new DbConn(connection))
                {
                    string query = "SELECT COLLATION_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @table AND COLUMN_NAME = @column";
                    // The product ID column name comes from the settings, with "ID" when none is
                    // configured. Parameter names are given without prefix.
                    string productCollation = db.ExecuteScalarString(query, new Dictionary<string, string> { { "db", connection.Sql.Database }, { "table", settings.Settings.Tables.Data }, { "column", settings.Settings.Data.Columns?.Id ?? "ID" } });
                    string linkCollation = db.ExecuteScalarString(query, new Dictionary<string, string> { { "db", connection.Sql.Database }, { "table", settings.Settings.Tables.Link }, { "column", "ID" } });
                    // Missing collation information or equal collations leave the link table
                    // unchanged.
                    if (string.IsNullOrEmpty(productCollation) || string.IsNullOrEmpty(linkCollation) || productCollation == linkCollation)
                        return;

                    // The character set is the collation's prefix before the first underscore, for
                    // example utf8mb4_general_ci gives utf8mb4.
                    string charset = productCollation.Split('_')[0];
                    db.ExecuteNonQuery($"ALTER TABLE {GetFullyQualifiedTableName(settings.Settings.Tables.Link, connection)} CONVERT TO CHARACTER SET {charset} COLLATE {productCollation}");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("CheckCollation: " + ex.Message);
            }
        }

        private static bool _collationChecked;

        #endregion

        #region Triggers

        /// <summary>
        /// True when the four staging triggers (insert, update drop old, update insert new, delete)
        /// exist on the table.
        /// </summary>
        public static bool TableHasTriggers(Connection connection, string database, string tableName, string stagingTable)
        {
            // Names are the staging table name plus a suffix, for example stg gives stg_insert,
            // stg_updatedropold, stg_updateinsertnew and stg_delete.
            return CountTriggers(connection, database, tableName, stagingTable + "_insert", stagingTable + "_updatedropold", stagingTable + "_updateinsertnew", stagingTable + "_delete") >= 4;
        }

        /// <summary>
        /// True when the single update trigger of the older staging layout is still there.
        /// </summary>
        public static bool TableHasOldUpdateTrigger(Connection connection, string database, string tableName, string stagingTable)
        {
            return CountTriggers(connection, database, tableName, stagingTable + "_update") > 0;
        }

        private static int CountTriggers(Connection connection, string database, string tableName, params string[] triggerNames)
        {
            using (DbConn db = new DbConn(connection))
            {
                var parameters = new Dictionary<string, string> { { "db", database }, { "table", tableName } };
                // Each trigger name gets a placeholder t0, t1 and so on, whose value goes into
                // parameters. Oracle uses the ':' prefix, and the others use '@'.
                string names = string.Join(",", triggerNames.Select((name, i) =>
                {
                    // Firebird, Oracle and DB2 keep unquoted identifiers in upper case, so the
                    // values are uppercased to match their catalogs.
                    parameters.Add("t" + i, db.DbaseType == DBaseType.Firebird || db.DbaseType == DBaseType.Oracle || db.DbaseType == DBaseType.DB2 ? name.ToUpperInvariant() : name);
                    return (db.DbaseType == DBaseType.Oracle ? ":t" : "@t") + i;
                }));
                string sql;
                switch (db.DbaseType)
                {
                    case DBaseType.MySQL:
                        // MySQL filters by schema, table and trigger name.
                        sql = $"SELECT COUNT(*) FROM information_schema.triggers WHERE TRIGGER_SCHEMA = @db AND EVENT_OBJECT_TABLE = @table AND TRIGGER_NAME IN ({names})";
                        break;
                    case DBaseType.PgSQL:
                        // Parameters that the engine's query does not reference are removed before
                        // execution.
                        parameters.Remove("db");
                        sql = $"SELECT COUNT(*) FROM pg_trigger t JOIN pg_class c ON t.tgrelid = c.oid WHERE c.relname = @table AND t.tgname IN ({names})";
                        break;
                    case DBaseType.MsSql:
                        parameters.Remove("db");
                        // The MS SQL database name is inserted as bracketed text in the catalog
                        // path, not as a parameter.
                        sql = $"SELECT COUNT(*) FROM [{database}].sys.triggers t JOIN [{database}].sys.objects o ON t.parent_id = o.object_id WHERE o.name = @table AND t.name IN ({names})";
                        break;
                    case DBaseType.SQLite:
                        parameters.Remove("db");
                        sql = $"SELECT COUNT(*) FROM sqlite_master WHERE type = 'trigger' AND tbl_name = @table AND name IN ({names})";
                        break;
                    case DBaseType.Oracle:
                        parameters.Remove("db");
                        parameters.Remove("table");
                        // Oracle, DB2 and Firebird match trigger names only, not the table, so
                        // triggers with these names on any table count.
                        sql = $"SELECT COUNT(*) FROM sys.all_triggers WHERE trigger_name IN ({names})";
                        break;
                    case DBaseType.DB2:
                        parameters.Remove("db");
                        parameters.Remove("table");
                        sql = $"SELECT COUNT(*) FROM SYSCAT.TRIGGERS WHERE TRIGNAME IN ({names})";
                        break;
                    case DBaseType.Firebird:
                        parameters.Remove("db");
                        parameters.Remove("table");
                        sql = $"SELECT COUNT(*) FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME IN ({names})";
                        break;
                    default:
                        // Other engines report zero triggers, so TableHasTriggers returns false
                        // for them.
                        return 0;
                }
                return db.ExecuteScalar(sql, parameters);
            }
        }

        /// <summary>
        /// Drops one trigger. triggerName is bracketed ("[name]"), schema is "[schema]." or empty
        /// and fullTableName comes from GetFullyQualifiedTableName.
        /// </summary>
        public static void DeleteTrigger(Connection connection, DatabaseSettings settings, string database, string schema, string fullTableName, string triggerName)
        {
            // The bracket-free name is used only for Firebird, which gets it in upper case.
            string plainName = triggerName.Trim('[', ']');
            string sql;
            switch (connection.Sql.SqlFormat)
            {
                case DBaseType.MySQL:
                    // MySQL qualifies the trigger with the database name.
                    sql = $"DROP TRIGGER IF EXISTS [{database}].{triggerName};";
                    break;
                case DBaseType.PgSQL:
                    // PostgreSQL triggers belong to a table, so the drop names the table with ON.
                    sql = $"DROP TRIGGER IF EXISTS {triggerName} ON {fullTableName};";
                    break;
                case DBaseType.MsSql:
                    // MS SQL switches to the database first, because the trigger name is qualified
                    // only by schema.
                    sql = $"USE [{database}] DROP TRIGGER IF EXISTS {schema}{triggerName};";
                    break;
                case DBaseType.SQLite:
                    sql = $"DROP TRIGGER IF EXISTS {triggerName};";
                    break;
                case DBaseType.Oracle:
                    // Oracle qualifies the trigger with the data connection's user name as owner,
                    // whichever connection was passed.
                    sql = $"DROP TRIGGER {settings.DataConnection.Sql.UserName}.{triggerName};";
                    break;
                case DBaseType.Firebird:
                    sql = $"DROP TRIGGER {plainName.ToUpperInvariant()};";
                    break;
                default:
                    sql = $"DROP TRIGGER {triggerName};";
                    break;
            }

            using (DbConn db = new DbConn(connection))
            {
                db.ExecuteNonQuery(sql);
            }
        }

        #endregion

        #region SQL files

        /// <summary>
        /// Runs a .sql file on the data connection. Parameter names are given without prefix and
        /// referenced as @NAME in the file. Errors reach the caller.
        /// </summary>
        public static void ExecuteQuery(string sqlFile, Dictionary<string, string> parameters = null)
        {
            // The file's encoding comes from DetectEncoding, and its whole text is sent in one
            // ExecuteNonQuery call.
            string sql = File.ReadAllText(sqlFile, DetectEncoding(sqlFile, 0));
            using (DbConn db = new DbConn(DatabaseSettings.Default.DataConnection))
            {
                db.ExecuteNonQuery(sql, parameters, false);
            }
        }

        #endregion
    }
}
