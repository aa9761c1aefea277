using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Mivanix.EslControl
{
    public static partial class DatabaseHelper
    {
        #region Writing rows

        private const DataRowState AllChanges = DataRowState.Added | DataRowState.Modified | DataRowState.Deleted;

        public static void UpdateData(string tableName, DataTable table, Dictionary<string, bool[]> changes = null, Connection connection = null, DataRowState rowStates = AllChanges)
        {
            UpdateData(tableName, table, changes, rowStates != AllChanges, connection, rowStates);
        }

        /// <summary>
        /// Writes a table back in one transaction.
        /// Without forceRowState each row is written by its own RowState (Added: INSERT,
        /// Modified: UPDATE, Deleted: DELETE), limited to rowStates.
        /// With forceRowState every row is written as rowStates: Deleted deletes every row by key,
        /// Modified updates or inserts every added or changed row.
        /// With changes (key "v1|v2" of the primary key values → dirty flag per column) only rows
        /// with a flag set are written and only their flagged columns are updated (or the whole
        /// row inserted).
        /// The changed rows are written from a DataTableWriteSnapshot; afterwards the rows and
        /// flags written are accepted and cleared in the table.
        /// </summary>
        public static void UpdateData(string tableName, DataTable table, Dictionary<string, bool[]> changes, bool forceRowState, Connection connection, DataRowState rowStates)
        {
            if (table == null)
                return;
            connection = connection ?? GetConnection(tableName);
            string fullTableName = GetFullyQualifiedTableName(tableName, connection);

            using (DataTableWriteSnapshot snapshot = DataTableWriteSnapshot.Create(table, changes, true))
            {
                DataColumn[] keys = GetKeyColumns(snapshot.Table, null);
                WriteTransaction(connection, db =>
                {
                    foreach (DataRow row in snapshot.Table.Rows)
                    {
                        if (row.RowState == DataRowState.Deleted || (forceRowState && rowStates == DataRowState.Deleted))
                        {
                            if ((rowStates & DataRowState.Deleted) != 0)
                                DeleteRow(db, fullTableName, row, keys);
                            continue;
                        }

                        if (snapshot.ChangeList != null)
                        {
                            if (!snapshot.ChangeList.TryGetValue(string.Join("|", keys.Select(k => row[k].ToString())), out bool[] flags) || !flags.Any(f => f))
                                continue;
                            var changedColumns = snapshot.Table.Columns.Cast<DataColumn>().Where(c => c.Ordinal < flags.Length && flags[c.Ordinal]).ToArray();
                            UpsertRow(db, fullTableName, row, keys, changedColumns);
                        }
                        else if (forceRowState)
                        {
                            if (row.RowState == DataRowState.Added || row.RowState == DataRowState.Modified)
                                UpsertRow(db, fullTableName, row, keys, null);
                        }
                        else if (row.RowState == DataRowState.Added && (rowStates & DataRowState.Added) != 0)
                        {
                            InsertRow(db, fullTableName, row);
                        }
                        else if (row.RowState == DataRowState.Modified && (rowStates & DataRowState.Modified) != 0)
                        {
                            UpdateRow(db, fullTableName, row, keys, null);
                        }
                    }
                });
                snapshot.AcceptPersistedRows(changes);
            }
        }

        public static void UpdateData(string tableName, DataRow row, DataRowState rowState, Connection connection)
        {
            UpdateData(tableName, row, rowState, null, connection);
        }

        /// <summary>
        /// Writes one row: Deleted deletes it by key, any other state updates it, or inserts it
        /// when the key is not in the table yet. The row's own state is left as it is.
        /// </summary>
        public static void UpdateData(string tableName, DataRow row, DataRowState rowState, DataColumn[] primaryKey = null, Connection connection = null)
        {
            UpdateData(tableName, row, primaryKey, null, connection, null, rowState);
        }

        public static void UpdateData(string tableName, DataRow row, DataColumn[] primaryKey, DataColumn[] changedColumns, Connection connection, DatabaseSettings settings, DataRowState rowState)
        {
            if (row == null)
                return;
            connection = connection ?? GetConnection(tableName, settings);
            DataColumn[] keys = GetKeyColumns(row.Table, primaryKey);
            string fullTableName = GetFullyQualifiedTableName(tableName, connection);
            WriteTransaction(connection, db =>
            {
                if (rowState == DataRowState.Deleted || row.RowState == DataRowState.Deleted)
                    DeleteRow(db, fullTableName, row, keys);
                else
                    UpsertRow(db, fullTableName, row, keys, changedColumns);
            });
        }

        /// <summary>
        /// Writes changed rows into a staging table: each row replaces the staging row with the
        /// same key, and [DELETE] is '1' for a deleted row.
        /// </summary>
        public static void SaveToStagingTable(DataTable changes, string stagingTable)
        {
            if (changes == null)
                return;
            Connection connection = GetConnection(stagingTable);
            DataColumn[] keys = GetKeyColumns(changes, null);
            string fullTableName = GetFullyQualifiedTableName(stagingTable, connection);
            var columns = changes.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "DELETE").ToList();
            WriteTransaction(connection, db =>
            {
                foreach (DataRow row in changes.Rows)
                {
                    bool deleted = row.RowState == DataRowState.Deleted;
                    DeleteRow(db, fullTableName, row, keys);

                    DataRowVersion version = deleted ? DataRowVersion.Original : DataRowVersion.Current;
                    var parameters = NewParameters(db.DbaseType);
                    string values = string.Join(",", columns.Select(c => AddParameter(parameters, row[c, version], c.DataType)));
                    string deleteFlag = parameters.Add(deleted ? "1" : null, DbType.String);
                    Execute(db, $"INSERT INTO {fullTableName} ({string.Join(",", columns.Select(c => $"[{c.ColumnName}]"))},[DELETE]) VALUES ({values},{deleteFlag})", parameters);
                }
            });
        }

        /// <summary>
        /// Runs write in one transaction on a new DbConn. A failure that DbConn counts as
        /// transient (PostgreSQL just after a restart) runs the whole transaction again, up to
        /// DbConn.GetRetryableTransactionAttempts times.
        /// </summary>
        private static void WriteTransaction(Connection connection, Action<DbConn> write)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (DbConn db = new DbConn(connection))
                    {
                        db.BeginTransaction();
                        write(db);
                        db.Commit();
                    }
                    return;
                }
                catch (Exception ex) when (attempt < DbConn.GetRetryableTransactionAttempts(connection) && DbConn.IsRetryableTransactionException(connection, ex))
                {
                }
            }
        }

        private static DataColumn[] GetKeyColumns(DataTable table, DataColumn[] primaryKey)
        {
            if (primaryKey != null && primaryKey.Length > 0)
                return primaryKey.Select(c => table.Columns[c.ColumnName]).ToArray();
            if (table.PrimaryKey.Length > 0)
                return table.PrimaryKey;
            if (table.Columns.Contains("ID"))
                return new[] { table.Columns["ID"] };
            return table.Columns.Cast<DataColumn>().ToArray();
        }

        private static void InsertRow(DbConn db, string fullTableName, DataRow row)
        {
            var parameters = NewParameters(db.DbaseType);
            // MS SQL refuses explicit values for IDENTITY columns; the others take the ID the
            // DataTable assigned, so memory and database agree.
            var columns = row.Table.Columns.Cast<DataColumn>()
                .Where(c => row[c] != DBNull.Value && !(c.AutoIncrement && db.DbaseType == DBaseType.MsSql))
                .ToList();
            string values = string.Join(",", columns.Select(c => AddParameter(parameters, row[c], c.DataType)));
            Execute(db, $"INSERT INTO {fullTableName} ({string.Join(",", columns.Select(c => $"[{c.ColumnName}]"))}) VALUES ({values})", parameters);
        }

        private static int UpdateRow(DbConn db, string fullTableName, DataRow row, DataColumn[] keys, DataColumn[] columns)
        {
            columns = (columns ?? row.Table.Columns.Cast<DataColumn>().ToArray())
                .Where(c => !(c.AutoIncrement && db.DbaseType == DBaseType.MsSql)).ToArray();
            if (columns.Length == 0)
                return 1;
            var parameters = NewParameters(db.DbaseType);
            string set = string.Join(",", columns.Select(c => $"[{c.ColumnName}]={AddParameter(parameters, row[c], c.DataType)}"));
            DataRowVersion keyVersion = row.HasVersion(DataRowVersion.Original) ? DataRowVersion.Original : DataRowVersion.Current;
            return Execute(db, $"UPDATE {fullTableName} SET {set} WHERE {KeyCondition(parameters, row, keys, keyVersion)}", parameters);
        }

        private static void UpsertRow(DbConn db, string fullTableName, DataRow row, DataColumn[] keys, DataColumn[] columns)
        {
            if (UpdateRow(db, fullTableName, row, keys, columns) <= 0)
                InsertRow(db, fullTableName, row);
        }

        private static void DeleteRow(DbConn db, string fullTableName, DataRow row, DataColumn[] keys)
        {
            var parameters = NewParameters(db.DbaseType);
            DataRowVersion version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;
            Execute(db, $"DELETE FROM {fullTableName} WHERE {KeyCondition(parameters, row, keys, version)}", parameters);
        }

        private static string KeyCondition(SqlQueryParameters parameters, DataRow row, DataColumn[] keys, DataRowVersion version)
        {
            return string.Join(" AND ", keys.Select(k => row[k, version] == DBNull.Value
                ? $"[{k.ColumnName}] IS NULL"
                : $"[{k.ColumnName}]={AddParameter(parameters, row[k, version], k.DataType)}"));
        }

        /// <summary>
        /// ODBC only binds by position ("?"), like Firebird.
        /// </summary>
        private static SqlQueryParameters NewParameters(DBaseType type)
        {
            return new SqlQueryParameters(type == DBaseType.ODBC ? DBaseType.Firebird : type);
        }

        private static string AddParameter(SqlQueryParameters parameters, object value, Type columnType)
        {
            if (value == null || value == DBNull.Value)
                return parameters.Add(DBNull.Value, ToDbType(columnType));
            // Integers other than int and long are sent as 64-bit numbers, which every provider accepts.
            if (value is ushort || value is uint || value is ulong || value is byte || value is sbyte || value is short)
                return parameters.Add(Convert.ToInt64(value, CultureInfo.InvariantCulture), DbType.Int64);
            return parameters.Add(value, ToDbType(value.GetType()));
        }

        private static DbType ToDbType(Type type)
        {
            if (type == typeof(int)) return DbType.Int32;
            if (IsInteger(type)) return DbType.Int64;
            if (type == typeof(bool)) return DbType.Boolean;
            if (type == typeof(decimal)) return DbType.Decimal;
            if (type == typeof(double) || type == typeof(float)) return DbType.Double;
            // DateTime2 is a timestamp without time zone on PostgreSQL too (DateTime would be timestamptz).
            if (type == typeof(DateTime)) return DbType.DateTime2;
            if (type == typeof(byte[])) return DbType.Binary;
            if (type == typeof(Guid)) return DbType.Guid;
            return DbType.String;
        }

        /// <summary>
        /// DbConn runs typed parameters only through Fill, so statements run on the connection of
        /// the DbConn's open transaction (every writer here begins one).
        /// </summary>
        private static int Execute(DbConn db, string sql, SqlQueryParameters parameters)
        {
            using (DbCommand command = SqlHelper.CreateCommand(db.Transaction.Connection, SqlHelper.ConvertQueryToType(sql, db.DbaseType), parameters, db.Transaction))
            {
                return command.ExecuteNonQuery();
            }
        }

        #endregion

        #region Statement builders

        /// <summary>
        /// INSERT statement with the values written as SQL literals.
        /// </summary>
        public class Insert
        {
            private readonly string _table;
            private readonly DBaseType _type;
            private readonly List<string> _columns = new List<string>();
            private readonly List<string> _values = new List<string>();

            public Insert(string table, DBaseType type)
            {
                _table = table;
                _type = type;
            }

            public void Add(string column, object value, DBaseType type)
            {
                _columns.Add($"[{column}]");
                _values.Add(ToSqlLiteral(value, type));
            }

            public override string ToString()
            {
                return $"INSERT INTO [{_table}] ({string.Join(",", _columns)}) VALUES ({string.Join(",", _values)})";
            }
        }

        /// <summary>
        /// UPDATE statement with the values written as SQL literals; the condition is used as given.
        /// </summary>
        public class Update
        {
            private readonly string _table;
            private readonly string _condition;
            private readonly DBaseType _type;
            private readonly List<string> _set = new List<string>();

            public Update(string table, string condition, DBaseType type)
            {
                _table = table;
                _condition = condition;
                _type = type;
            }

            public void Add(string column, object value)
            {
                _set.Add($"[{column}]={ToSqlLiteral(value, _type)}");
            }

            public override string ToString()
            {
                return $"UPDATE [{_table}] SET {string.Join(",", _set)}" + (string.IsNullOrEmpty(_condition) ? "" : " WHERE " + _condition);
            }
        }

        /// <summary>
        /// Quotes are doubled; for MySQL SqlHelper doubles backslashes afterwards.
        /// </summary>
        private static string ToSqlLiteral(object value, DBaseType type)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case bool b:
                    return type == DBaseType.PgSQL ? (b ? "TRUE" : "FALSE") : (b ? "1" : "0");
                case DateTime d:
                    return "'" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                case byte[] bytes:
                    string hex = TemplateHelper.ByteArrayToHexString(bytes);
                    if (type == DBaseType.PgSQL)
                        return $"'\\x{hex}'::bytea";
                    return type == DBaseType.MsSql ? "0x" + hex : $"X'{hex}'";
                case string s:
                    return "'" + s.Replace("'", "''") + "'";
                default:
                    if (IsInteger(value.GetType()) || IsDecimal(value.GetType()))
                        return Convert.ToString(value, CultureInfo.InvariantCulture);
                    return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            }
        }

        #endregion
    }
}
