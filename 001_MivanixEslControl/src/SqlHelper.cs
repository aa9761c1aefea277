/*
 * Turns stored connection settings into provider-specific ADO.NET connections, builds commands on
 * them, and rewrites one generic SQL dialect into each supported database's dialect.
 * MakeConnection decrypts the saved password and assembles a connection string for the selected
 * DBaseType, returning the connection unopened. The two CreateCommand extensions then attach text,
 * transaction and bound parameters to any DbConnection, including one returned here.
 * ConvertQueryToType is independent text rewriting: generic scripts with bracketed identifiers,
 * IDENTITY(1,1), BLOB and DATETIME are adapted before execution. Shared state comes only from
 * Settings.Default: NormalizedOutputFolder for SQLite files and LogQueries for tracing.
 */
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Mivanix.EslControl.Properties;
using SqlClient = System.Data.SqlClient;
using Odbc = System.Data.Odbc;
using System.Linq;

namespace Mivanix.EslControl
{
    public static class SqlHelper
    {
        /// <summary>
        /// Picks one branch per DBaseType and concatenates the fields directly into that provider's
        /// key/value syntax; a Port of 0 means the provider's default, so the port key is then left
        /// out or a known default is filled in.
        /// </summary>
        public static DbConnection MakeConnection(Sql Sql)
        {
            string ConnectionString = "";
            string Server = Sql.ServerName;
            int Port = Sql.Port;
            string Database = Sql.Database;
            string UserName = Sql.UserName;
            // The stored password is decrypted into a SecureString and only then flattened to a
            // plain string, because every provider below needs it inside the connection string
            // text.
            string Password = SecureStringExt.ToInsecureString(Sql.Password.DecryptString());
            DBaseType Type = Sql.SqlConnectionFormat;
            switch (Type)
            {
                case DBaseType.MySQL:
                    ConnectionString = "Server=" + Server + ";Database=" + Database + ";UID=" + UserName + ";password=" + Password;
                    if (Port != 0)
                    {
                        ConnectionString += ";Port=" + Port.ToString();
                    }
                    // utf8 keeps non-ASCII text intact, and zero dates such as 0000-00-00 are
                    // converted instead of raising an exception when read.
                    ConnectionString += ";Charset = utf8; convert zero datetime = True;";
                    return new MySqlConnection(ConnectionString);
                case DBaseType.MsSql:
                    ConnectionString = "Server=" + Server;
                    if (Port != 0)
                    {
                        // SQL Server takes the port after a comma in the server value, e.g.
                        // Server=db01 and Port 1433 give Server=db01,1433.
                        ConnectionString += "," + Port.ToString();
                    }
                    // Database is optional here; without it the login's default database is used.
                    if (!string.IsNullOrEmpty(Database))
                    {
                        ConnectionString += ";Database=" + Database;
                    }
                    ConnectionString += ";UID=" + UserName + ";password=" + Password + ";";
                    return new SqlClient::SqlConnection(ConnectionString);
                case DBaseType.Oracle:
                    // Configure Oracle to use the app-level network\admin (tnsnames/wallet) when ORACLE_HOME is set.
                    try
                    {
                        var oracleHome = Environment.GetEnvironmentVariable("ORACLE_HOME");
                        if (!string.IsNullOrWhiteSpace(oracleHome))
                        {
                            var adminPath = Path.Combine(oracleHome, "network", "admin");
                            if (Directory.Exists(adminPath))
                            {
                                // Point TNS_ADMIN for this process and the underlying ODP.NET driver.
                                Oracle.ManagedDataAccess.Client.OracleConfiguration.TnsAdmin = adminPath;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // ignore and rely on environment/driver defaults
                    }

                    // With no server name, Database is used as the whole Data Source, so it can be
                    // a TNS alias resolved through the TnsAdmin folder set above; otherwise a full
                    // descriptor is built, e.g. Port 0 becomes PORT=1521 and Database becomes the
                    // SERVICE_NAME.
                    if (string.IsNullOrEmpty(Server))
                    {
                        ConnectionString = "Data Source = " + Database + ";User Id = " + UserName + ";Password = " + Password + ";Metadata Pooling=False;";
                    }
                    else
                    {
                        ConnectionString = $"Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={Server})(PORT={(Port == 0 ? 1521 : Port)}))(CONNECT_DATA=(SERVICE_NAME={Database})));User Id={UserName};Password={Password};Metadata Pooling=False;";
                    }
                    // The allowed logon protocol version comes from the saved settings, and the
                    // hour-offset flag lets time zone values the driver cannot map still be read.
                    var conn = new OracleConnection(ConnectionString)
                    {
                        UseHourOffsetForUnsupportedTimezone = true,
                        SqlNetAllowedLogonVersionClient = Sql.OracleLogonVersion
                    };
                    return conn;
                case DBaseType.SQLite:
                    // A bare file name with no directory is placed in NormalizedOutputFolder; a
                    // failure to create that folder is swallowed, so the error only shows up when
                    // the connection is opened.
                    if (string.IsNullOrEmpty(Path.GetDirectoryName(Database)))
                    {
                        if (!Directory.Exists(Settings.Default.NormalizedOutputFolder)) 
                        {
                            try
                            {
                                Directory.CreateDirectory(Settings.Default.NormalizedOutputFolder);
                            }
                            catch { }
                        }
                        Database = Path.Combine(Settings.Default.NormalizedOutputFolder, Database);
                    }
                    // A name without an extension gets .sqlite3 and ReadWriteCreate, so a missing
                    // file is created, e.g. Database "esl" gives Data Source = <output
                    // folder>\esl.sqlite3.
                    if (string.IsNullOrEmpty(Path.GetExtension(Database)))
                    {
                        ConnectionString = "Data Source = " + Database + ".sqlite3;Mode=ReadWriteCreate";
                    }
                    else
                    {
                        ConnectionString = "Data Source = " + Database + ";";
                    }
                    return new SqliteConnection(ConnectionString);
                case DBaseType.PgSQL:
                    // Npgsql pooling keeps between 1 and 20 physical connections per distinct
                    // connection string.
                    ConnectionString = "Server=" + Server + ";Database=" + Database + ";UID=" + UserName + ";password=" + Password + ";Pooling=true;MinPoolSize=1;MaxPoolSize=20";
                    if (Port != 0)
                    {
                        ConnectionString += ";Port=" + Port.ToString() + ";";
                    }
                    return new NpgsqlConnection(ConnectionString);
                case DBaseType.ODBC:
                    // ODBC connects through a named DSN only, so Server, Port and Database are
                    // ignored in this branch.
                    ConnectionString = "DSN=" + Sql.ODBCName;
                    ConnectionString += ";Uid=" + UserName + ";Pwd=" + Password + ";";
                    return new Odbc::OdbcConnection(ConnectionString);
                case DBaseType.Firebird:
                    // With a server the client connects over the network with port 3050 when Port
                    // is 0; without one, Database alone is the Data Source.
                    if (!String.IsNullOrEmpty(Server))
                    {
                        ConnectionString = $"DataSource={Server};Port={(Port == 0 ? 3050 : Port)};Database={Database};User={UserName};Password={Password};Dialect=3;Charset=UTF8;";
                    }
                    else
                    {
                        ConnectionString = $"DataSource={Database};User={UserName};Password={Password};Dialect=3;Charset=UTF8;";
                    }
                    return new FbConnection(ConnectionString);
            }
            // Reached for any DBaseType without a case above, including DB2, so callers get null
            // rather than an exception.
            return null;
        }

        /// <summary>
        /// Binds each SqlQueryParameter with its name, explicit DbType and value, mapping a null
        /// value to DBNull; names are passed unchanged, so any provider prefix such as @ or : must
        /// already be in the name and in the command text. A null Transaction leaves the command
        /// outside any transaction.
        /// </summary>
        public static DbCommand CreateCommand(this DbConnection SqlConn, string Command, SqlQueryParameters Parameters, DbTransaction Transaction)
        {
            var Comm = SqlConn.CreateCommand();
            Comm.Transaction = Transaction;
            Comm.CommandText = Command;
            if (Parameters != null)
            {
                foreach (SqlQueryParameter Parameter in Parameters.Parameters)
                {
                    DbParameter Param = Comm.CreateParameter();
                    Param.ParameterName = Parameter.Name;
                    Param.DbType = Parameter.Type;
                    Param.Value = Parameter.Value ?? DBNull.Value;
                    Comm.Parameters.Add(Param);
                }
            }
            // Only the command text is traced, never the parameter values, and only when
            // LogQueries is on.
            Trace.WriteLineIf(Settings.Default.LogQueries, Comm.CommandText);
            return Comm;
        }

        /// <summary>
        /// String-only overload: no DbType is set, so each provider infers the parameter type from
        /// the string value.
        /// </summary>
        public static DbCommand CreateCommand(this DbConnection SqlConn, string Command, Dictionary<string, string> Parameters, DbTransaction Transaction)
        {
            var Comm = SqlConn.CreateCommand();
            Comm.Transaction = Transaction;
            Comm.CommandText = Command;
            if (Parameters != null)
            {
                foreach (KeyValuePair<string, string> Parameter in Parameters)
                {
                    DbParameter Param = Comm.CreateParameter();
                    Param.ParameterName = Parameter.Key;
                    // The cast to object is needed because both operands of ?? must share a type,
                    // and string and DBNull do not.
                    Param.Value = Parameter.Value ?? (object)DBNull.Value;
                    Comm.Parameters.Add(Param);
                }
            }
            Trace.WriteLineIf(Settings.Default.LogQueries, Comm.CommandText);
            return Comm;
        }

        /// <summary>
        /// Applies plain, case-sensitive substring replacements in a fixed order, so they also hit
        /// matching text inside literals and identifiers. The {blockopen} and {blockclose} markers
        /// stand for literal brackets, and are turned back into [ and ] only after the identifier
        /// brackets have been converted so they survive that step. Types without a case are
        /// returned unchanged.
        /// </summary>
        public static string ConvertQueryToType(string Query, DBaseType Type)
        {
            switch (Type)
            {
                case DBaseType.MySQL:
                    // An IDENTITY column becomes AUTO_INCREMENT and the table option is appended
                    // after removing any trailing semicolon, e.g. "...);" becomes "...)
                    // AUTO_INCREMENT=1;".
                    if (Query.Contains("IDENTITY(1,1)"))
                    {
                        Query = Query.Replace("IDENTITY(1,1) PRIMARY KEY", "NOT NULL PRIMARY KEY AUTO_INCREMENT");
                        Query = Query.TrimEnd().TrimEnd(';') + " AUTO_INCREMENT=1;";
                    }
                    Query = Query.Replace("BLOB", "MEDIUMBLOB");
                    Query = Query.Replace('[', '`');
                    Query = Query.Replace(']', '`');
                    Query = Query.Replace("{blockopen}", "[").Replace("{blockclose}", "]"); // unescape UI markers
                    // Backslashes are doubled last because MySQL treats a backslash in a string
                    // literal as an escape character.
                    Query = Query.Replace("\\", "\\\\");
                    break;
                case DBaseType.MsSql:
                    Query = Query.Replace("BLOB", "VARBINARY(MAX)");
                    // SQL Server branch: " IF EXISTS" is dropped entirely.
                    Query = Query.Replace(" IF EXISTS", "");
                    // Literals following = or a comma gain the N prefix so they are sent as
                    // Unicode, e.g. Name='x' becomes Name=N'x', matching the NVARCHAR conversion
                    // below.
                    Query = Query.Replace("='", "=N'");
                    Query = Query.Replace(",'", ",N'");
                    Query = Query.Replace("VARCHAR", "NVARCHAR");
                    Query = Query.Replace("BOOLEAN", "BIT");
                    Query = Query.Replace("{blockopen}", "[").Replace("{blockclose}", "]"); // unescape UI markers
                    break;
                case DBaseType.Oracle:
                    Query = Query.Replace("BIGINT", "NUMBER(19)");
                    // Must run before the bracket conversion, otherwise the [DELETE] pattern would
                    // no longer match; a column bracketed as DELETE ends up as "DEL".
                    Query = Query.Replace("[DELETE]", "[DEL]");
                    Query = Query.Replace("[", "\"");
                    Query = Query.Replace("]", "\"");
                    Query = Query.Replace("{blockopen}", "[").Replace("{blockclose}", "]"); // unescape UI markers
                    Query = Query.Replace("VARCHAR", "VARCHAR2");
                    Query = Query.Replace("TEXT", "CLOB");
                    Query = Query.Replace("DATETIME", "TIMESTAMP(0)");
                    Query = Query.Replace("DECIMAL", "NUMBER");
                    Query = Query.Replace("\" INT", "\" NUMBER(10)"); //convert INT to NUMBER(10), escape quotes unless INT is in a variable name
                    // Oracle gets no auto-numbering here: the identity clause only becomes NOT
                    // NULL.
                    Query = Query.Replace("IDENTITY(1,1)", "NOT NULL");
                    Query = Query.Replace("BOOLEAN", "NUMBER(1)");
                    Query = Query.Replace(" IF EXISTS", "");
                    //Make sure the script ends with a valid character for Oracle, (BEGIN/END is exempt)
                    if (!Query.TrimEnd().EndsWith("END;"))
                    {
                        // Example: "CREATE TABLE t (...);\r\n" becomes "CREATE TABLE t (...)".
                        Query = Query.TrimEnd('\r', '\n', ';');
                    }
                    break;
                case DBaseType.SQLite:
                    // IF NOT EXISTS lets the same create script run again against an existing file
                    // without failing.
                    Query = Query.Replace("CREATE TABLE", "CREATE TABLE IF NOT EXISTS");
                    // The column must be exactly INTEGER PRIMARY KEY for SQLite to use it as the
                    // auto-incrementing row id, so INT is widened in the same replacement.
                    Query = Query.Replace("INT IDENTITY(1,1) PRIMARY KEY", "INTEGER PRIMARY KEY AUTOINCREMENT");
                    Query = Query.Replace("DATETIME", "TEXT");
                    Query = Query.Replace('[', '`');
                    Query = Query.Replace(']', '`');
                    Query = Query.Replace("{blockopen}", "[").Replace("{blockclose}", "]"); // unescape UI markers
                    break;
                case DBaseType.PgSQL:
                    Query = Query.Replace("BLOB", "BYTEA");
                    Query = Query.Replace('[', '"');
                    Query = Query.Replace(']', '"');
                    Query = Query.Replace("{blockopen}", "[").Replace("{blockclose}", "]"); // unescape UI markers
                    Query = Query.Replace("DATETIME", "TIMESTAMP(0)");
                    // SERIAL replaces both the INT type and the identity clause, since it already
                    // implies an auto-incrementing integer.
                    Query = Query.Replace("INT IDENTITY(1,1)", "SERIAL");
                    break;
                case DBaseType.ODBC:
                    Query = Query.Replace('[', '`');
                    Query = Query.Replace(']', '`');
                    Query = Query.Replace("{blockopen}", "[").Replace("{blockclose}", "]"); // unescape UI markers
                    Query = Query.Replace("DATETIME", "TIMESTAMP(0)");
                    break;
                // DB2 is only handled in this conversion; MakeConnection has no DB2 connection
                // branch.
                case DBaseType.DB2:
                    Query = Query.Replace('[', '"');
                    Query = Query.Replace(']', '"');
                    Query = Query.Replace("{blockopen}", "[").Replace("{blockclose}", "]"); // unescape UI markers
                    Query = Query.Replace("DATETIME", "TIMESTAMP(0)");
                    Query = Query.Replace("TEXT", "CLOB");
                    Query = Query.Replace("INT IDENTITY(1,1)", "integer not null GENERATED ALWAYS AS IDENTITY (START WITH 1 INCREMENT BY 1)");
                    break;
                case DBaseType.Firebird:
                    Query = Query.Replace('[', '"');
                    Query = Query.Replace(']', '"');
                    // The longer pattern with PRIMARY KEY runs first so the shorter INT
                    // IDENTITY(1,1) replacement below catches only the remaining identity columns.
                    Query = Query.Replace("INT IDENTITY(1,1) PRIMARY KEY", "INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY");
                    Query = Query.Replace("INT IDENTITY(1,1)", "INTEGER GENERATED BY DEFAULT AS IDENTITY");
                    Query = Query.Replace("VARCHAR(MAX)", "TEXT");
                    // Runs after VARCHAR(MAX) was turned into TEXT, so both end up as BLOB
                    // SUB_TYPE TEXT.
                    Query = Query.Replace("TEXT", "BLOB SUB_TYPE TEXT");
                    Query = Query.Replace("DATETIME", "TIMESTAMP");
                    Query = Query.Replace("BOOLEAN", "SMALLINT");
                    Query = Query.Replace(" IF EXISTS", "");
                    Query = Query.Replace("{blockopen}", "[").Replace("{blockclose}", "]"); // unescape UI markers
                    break;
            }
            return Query;
        }
    }
}
