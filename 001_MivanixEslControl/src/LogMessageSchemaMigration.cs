/*
 * Widens the MESSAGE column of a given log table to a requested character length, inside the
 * caller's transaction. It reads the column's metadata through an empty query and returns false
 * when there is nothing to change. Otherwise it builds one ALTER statement for MySQL, SQL Server
 * or PostgreSQL that restates the column's existing extra settings. It returns true only after
 * that ALTER has run.
 */
using System;
using System.Data.Common;
using System.Linq;
namespace Mivanix.EslControl {
    internal static class LogMessageSchemaMigration {
        internal static bool EnsureLength(System.Data.Common.DbConnection connection,
            System.Data.Common.DbTransaction transaction, DBaseType provider, string table, int length) {
            // SQLite returns false before any command is created.
            if (provider == DBaseType.SQLite) return false;
            using(var command = connection.CreateCommand()) {
                command.Transaction = transaction;
                // WHERE 1=0 yields no rows, so together with SchemaOnly only column metadata is
                // read.
                command.CommandText = "SELECT * FROM " + table + " WHERE 1=0";
                System.Data.Common.DbColumn column;
                string existingType;
                using(var reader = command.ExecuteReader(System.Data.CommandBehavior.SchemaOnly)) {
                    // Single throws if there is no column named exactly MESSAGE.
                    column = reader.GetColumnSchema().Single(c => c.ColumnName == "MESSAGE");
                    // Keeps the type name before any size suffix, so "varchar(255)" becomes
                    // "varchar" for the provider checks below.
                    existingType = reader.GetDataTypeName(column.ColumnOrdinal.Value)
                        .ToLowerInvariant().Split('(')[0];
                }
                if (column.DataType != typeof(string))
                    throw new System.InvalidOperationException("The log MESSAGE column is not a string column.");
                // With a size of 255 and a length of 4000 the column is widened; a size of 4000 or
                // more, or an unknown or non-positive size, returns false with no change.
                if (!column.ColumnSize.HasValue || column.ColumnSize <= 0 || column.ColumnSize >= length) {
                    return false;
                }
                string sql;
                switch (provider) {
                    case DBaseType.MySQL:
                        command.CommandText = "SHOW CREATE TABLE " + table;
                        string createSql;
                        // Column 1 of the SHOW CREATE TABLE result holds the full CREATE statement
                        // text.
                        using(var reader = command.ExecuteReader()) { reader.Read(); createSql = reader.GetString(1); }
                        // Group 1 captures the column name and varchar keyword, and group 2
                        // captures the rest of that line, such as NOT NULL or a default, so the
                        // MODIFY restates them.
                        var match = System.Text.RegularExpressions.Regex.Match(createSql,
                            @"^\s*(`MESSAGE`\s+varchar)\(\d+\)([^\r\n]*)",
                            System.Text.RegularExpressions.RegexOptions.Multiline |
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (!match.Success)
                            throw new System.NotSupportedException("Cannot safely widen this MySQL log MESSAGE definition.");
                        // A line "`MESSAGE` varchar(255) NOT NULL," becomes "MODIFY COLUMN
                        // `MESSAGE` varchar(4000) NOT NULL", with the list comma trimmed.
                        sql = "ALTER TABLE " + table + " MODIFY COLUMN " + match.Groups[1].Value + "(" + length + ")" +
                              match.Groups[2].Value.TrimEnd().TrimEnd(',');
                        break;
                    case DBaseType.MsSql:
                        if (existingType != "nvarchar" && existingType != "varchar")
                            throw new System.NotSupportedException("Cannot safely widen log MESSAGE type " + existingType + ".");
                        command.CommandText = "SELECT collation_name, is_nullable FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name=N'MESSAGE'";
                        var p = command.CreateParameter();
                        p.ParameterName = "@table";
                        p.Value = table;
                        command.Parameters.Add(p);
                        string collation;
                        bool isNullable;
                        using(var reader = command.ExecuteReader()) {
                            if (!reader.Read()) throw new System.InvalidOperationException("Cannot find the log MESSAGE column.");
                            // GetString will throw if the column has no collation.
                            collation = reader.GetString(0);
                            isNullable = reader.GetBoolean(1);
                        }
                        // The command is reused for the final ALTER, so the parameter is removed
                        // first.
                        command.Parameters.Clear();
                        // The collation is pasted into the SQL text, so only letters, digits and
                        // underscores are accepted.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(collation, "^[A-Za-z0-9_]+$"))
                            throw new System.InvalidOperationException("Cannot determine the log MESSAGE collation.");
                        // Restating the collation and NULL or NOT NULL keeps them, because SQL
                        // Server's ALTER COLUMN applies only what is written.
                        sql = "ALTER TABLE " + table + " ALTER COLUMN [MESSAGE] " + existingType + "(" + length + ") COLLATE " +
                              collation + (isNullable ? " NULL" : " NOT NULL");
                        break;
                    case DBaseType.PgSQL:
                        if (existingType != "varchar" && existingType != "character varying")
                            throw new System.NotSupportedException("Cannot safely widen log MESSAGE type " + existingType + ".");
                        command.CommandText = "SELECT a.attcollation::regcollation::text FROM pg_attribute a WHERE a.attrelid=CAST(@table AS regclass) AND a.attname='MESSAGE'";
                        var q = command.CreateParameter();
                        q.ParameterName = "@table";
                        q.Value = table;
                        command.Parameters.Add(q);
                        // A missing row or a null collation becomes null here and is rejected
                        // below.
                        var collationName = command.ExecuteScalar() as string;
                        command.Parameters.Clear();
                        if (string.IsNullOrEmpty(collationName))
                            throw new System.InvalidOperationException("Cannot determine the log MESSAGE collation.");
                        sql = "ALTER TABLE " + table + " ALTER COLUMN \"MESSAGE\" TYPE varchar(" + length + ") COLLATE " + collationName;
                        break;
                    default:
                        throw new System.NotSupportedException("Automatic log MESSAGE widening is not available for " +
                            provider + "; widen the column to " + length + " characters manually.");
                }
                // Runs on the same command, so it stays inside the caller's transaction.
                command.CommandText = sql;
                command.ExecuteNonQuery();
                return true;
            }
        }
    }
}
