/*
 * Wraps one database connection behind a single class for seven provider kinds: SQL Server, MySQL,
 * Oracle, SQLite, PostgreSQL, Firebird and ODBC. The constructor builds a provider-specific
 * connection string and creates at most one of the connection fields. Every later member finds
 * that field by checking the fields in a fixed order and acts on the first non-null one. Callers
 * construct, Open, optionally BeginTransaction and Commit, then Close and Dispose. Provider
 * exceptions are rethrown as a plain Exception carrying only the message, so the original
 * exception type and stack trace do not reach callers.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.Data.SQLite;

using MySql.Data.MySqlClient;

using Npgsql;

using FirebirdSql.Data.FirebirdClient;
using System.Data.Odbc;

namespace Mivanix.EslControl
{
    public class DoaSqlConnection : IDisposable
    {
        /// <summary>
        /// At most one connection field is set, by the constructor; which one is set decides what
        /// every other member does.
        /// </summary>
        internal MySqlConnection MySqlConn;
        internal SqlConnection MsSqlConn;
        internal OracleConnection OrSqlConn;
        internal SQLiteConnection SQLiteConn;
        internal NpgsqlConnection PgSqlConn;
        internal FbConnection FbConn;
        internal OdbcConnection OdbcConn;

        /// <summary>
        /// Filled by BeginTransaction on the matching connection. Commit uses whichever one is
        /// non-null.
        /// </summary>
        internal MySqlTransaction MySqlTrans;
        internal SqlTransaction MsSqlTrans;
        internal OracleTransaction OrSqlTrans;
        internal SQLiteTransaction SQLiteTrans;
        internal NpgsqlTransaction PgSqlTrans;
        internal OdbcTransaction OdbcTrans;
        internal FbTransaction FbTrans;

        /// <summary>
        /// A Type with no case below, such as CSV, creates no connection, so DbaseType reports CSV,
        /// GetSchema returns null, and Open, Close, BeginTransaction, Commit and Dispose do
        /// nothing.
        /// </summary>
        public DoaSqlConnection(string Server, string Database, string UserId, string Password, string Options, DBaseType Type)
        {
            switch (Type)
            {

                // Microsoft SQL databases.
                case DBaseType.MsSql:

                    try
                    {
                        // For SQL Server, Database is optional; when it is null or empty, the
                        // Database key is left out of the string.
                        string databaseConnectionString = "Server=" + Server;

                        if (!string.IsNullOrEmpty(Database))
                        {
                            databaseConnectionString += ";Database=" + Database;
                        }

                        // The credentials are always added, even when empty. Example: Server
                        // "srv", Database "db", user "u", password "p" and no options give
                        // "Server=srv;Database=db;UID=u;password=p;".
                        databaseConnectionString += ";UID=" + UserId + ";password=" + Password; ;

                        // Append the extra options.
                        if (!string.IsNullOrEmpty(Options) && (!Options.Contains("Charset=utf8")))
                        {
                            // Options are appended only when they are present and do not contain
                            // "Charset=utf8". If they contain it, the whole options string is
                            // dropped, not just that key, and the string just ends with ";".
                            databaseConnectionString += ";" + Options + ";";
                        }
                        else
                        {
                            databaseConnectionString += ";";
                        }

                        // Creating the connection object only takes the string; nothing connects
                        // until Open is called.
                        MsSqlConn = new SqlConnection(databaseConnectionString);
                    }
                    catch (SqlException ex)
                    {
                        // Only the message is kept; the provider-specific error details are not
                        // passed on.
                        throw new Exception(ex.Message);
                    }

                    break;


                // MySQL database.
                case DBaseType.MySQL:

                    try
                    {
                        // MySQL always includes the Database key, even when it is empty, and it
                        // appends Options even if they contain "Charset=utf8".
                        string databaseConnectionString = "Server=" + Server + ";Database=" + Database + ";UID=" + UserId + ";password=" + Password;

                        if (!string.IsNullOrEmpty(Options))
                        {
                            databaseConnectionString += ";" + Options + ";";
                        }
                        else
                        {
                            databaseConnectionString += ";";
                        }

                        MySqlConn = new MySqlConnection(databaseConnectionString);
                    }
                    catch (MySqlException ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    break;

                // Oracle database.
                case DBaseType.Oracle:

                    try
                    {
                        // Oracle ignores Server and uses Database as the Data Source.
                        // POOLING=FALSE is always added last, after any options.
                        string databaseConnectionString = "Data Source = " + Database + ";User Id = " + UserId + ";Password = " + Password;

                        if (!string.IsNullOrEmpty(Options) && (!Options.Contains("Charset=utf8")))
                        {
                            databaseConnectionString += ";" + Options + ";POOLING=FALSE";
                        }
                        else
                        {
                            databaseConnectionString += ";POOLING=FALSE";
                        }

                        OrSqlConn = new OracleConnection(databaseConnectionString);
                    }
                    catch (OracleException ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    break;

                // SQLite database.
                case DBaseType.SQLite:

                    try
                    {
                        // Without a folder in the database name a local folder is chosen.
                        if (string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(Database)))
                        {
                            // When the web application folder does not exist, the output folder is used.
                            if (!System.IO.Directory.Exists(Properties.Settings.Default.WebAppFolderSql))
                            {
                                // A bare database name with no folder goes into WebAppFolderSql
                                // when that folder exists. Otherwise it goes into OutputFolder,
                                // which is created first if missing. A failure to create that
                                // folder is swallowed, and the path is combined anyway.
                                if (!System.IO.Directory.Exists(Properties.Settings.Default.OutputFolder))
                                {
                                    try
                                    {
                                        System.IO.Directory.CreateDirectory(Properties.Settings.Default.OutputFolder);
                                    }
                                    catch
                                    {; }
                                }

                                // Output folder.
                                Database = System.IO.Path.Combine(Properties.Settings.Default.OutputFolder, Database);
                            }
                            else
                            {
                                // Web application folder.
                                Database = System.IO.Path.Combine(Properties.Settings.Default.WebAppFolderSql, Database);
                            }
                        }

                        // Without an extension the .sqlite3 extension is added.
                        string databaseConnectionString = "Data Source = " + Database + 
                        (string.IsNullOrEmpty(System.IO.Path.GetExtension(Database)) ? ".sqlite3" : string.Empty);

                        // Always.
                        databaseConnectionString += ";Version=3";

                        // Append the extra options.
                        if (!string.IsNullOrEmpty(Options))
                        {
                            // SQLite, like MySQL, appends Options even when they contain
                            // "Charset=utf8".
                            databaseConnectionString += ";" + Options + ";";
                        }
                        else
                        {
                            databaseConnectionString += ";";
                        }

                        // Example: Database "EslControl", with WebAppFolderSql absent and
                        // OutputFolder "C:\Out", gives "Data Source =
                        // C:\Out\EslControl.sqlite3;Version=3;". A name that already has an
                        // extension, such as "EslControl.db", keeps it.
                        SQLiteConn = new SQLiteConnection(databaseConnectionString);
                    }
                    catch (SQLiteException ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    break;

                // PostgreSQL database.
                case DBaseType.PostgreSQL:

                    try
                    {
                        // PostgreSQL uses the same keys as MySQL, but it applies the same
                        // "Charset=utf8" filter on Options as SQL Server.
                        string databaseConnectionString = "Server=" + Server + ";Database=" + Database + ";UID=" + UserId + ";password=" + Password;

                        if (!string.IsNullOrEmpty(Options) && (!Options.Contains("Charset=utf8")))
                        {
                            databaseConnectionString += ";" + Options + ";";
                        }
                        else
                        {
                            databaseConnectionString += ";";
                        }

                        PgSqlConn = new NpgsqlConnection(databaseConnectionString);
                    }
                    catch (NpgsqlException ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    break;

                // FireBird database.
                case DBaseType.FireBird:

                    try
                    {
                        // Firebird fixes port 3050, dialect 3, an empty role, a connection
                        // lifetime of 15 and pooling off. Any Options are appended after these, so
                        // a repeated key appears a second time later in the string.
                        string databaseConnectionString = "DataSource=" + Server + ";Database=" + Database + ";User=" + UserId + ";Password=" + Password + ";Port=3050;Dialect=3;Role=;Connection lifetime=15;Pooling=false";

                        if (!string.IsNullOrEmpty(Options) && (!Options.Contains("Charset=utf8")))
                        {
                            databaseConnectionString += ";" + Options + ";";
                        }
                        else
                        {
                            databaseConnectionString += ";";
                        }

                        FbConn = new FbConnection(databaseConnectionString);
                    }
                    catch (FbException ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    break;

                // ODBC database.
                case DBaseType.ODBC:

                    try
                    {
                        // ODBC uses Database as the DSN name and ignores Server.
                        string databaseConnectionString = "Dsn=" + Database + ";Uid=" + UserId + ";Pwd=" + Password;

                        if (!string.IsNullOrEmpty(Options) && (!Options.Contains("Charset=utf8")))
                        {
                            databaseConnectionString += ";" + Options + ";";
                        }
                        else
                        {
                            databaseConnectionString += ";";
                        }

                        // The same ";" ending as the other providers is added when Options are
                        // missing or filtered out.
                        OdbcConn = new OdbcConnection(databaseConnectionString);
                    }
                    catch (OdbcException ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    break;
            }
        }

        /// <summary>
        /// The fields are checked in the order MySQL, SQL Server, Oracle, SQLite, PostgreSQL,
        /// Firebird, ODBC; when none is set, the result is CSV.
        /// </summary>
        public DBaseType DbaseType
        {
            get
            {
                if (MySqlConn != null)
                {
                    return DBaseType.MySQL;
                }
                else if (MsSqlConn != null)
                {
                    return DBaseType.MsSql;
                }
                else if (OrSqlConn != null)
                {
                    return DBaseType.Oracle;
                }
                else if (SQLiteConn != null)
                {
                    return DBaseType.SQLite;
                }
                else if (PgSqlConn != null)
                {
                    return DBaseType.PostgreSQL;
                }
                else if (FbConn != null)
                {
                    return DBaseType.FireBird;
                }
                else if (OdbcConn != null)
                {
                    try
                    {
                        // For ODBC, the kind comes from the driver name, upper-cased and tested in
                        // order: a MY prefix gives MySQL; then ORA, SQLITE and PSQL are each
                        // matched anywhere in the name; an SQL prefix gives SQL Server; then DB2;
                        // FB or FIRE gives Firebird; anything else gives ODBC. Order matters:
                        // "SQLITE3ODBC.DLL" is caught by SQLITE before the SQL prefix test.
                        if (OdbcConn.Driver != null)
                        {
                            string driver = OdbcConn.Driver.ToUpper();

                            if (driver.StartsWith("MY"))
                            {
                                return DBaseType.MySQL;
                            }
                            else if (driver.Contains("ORA"))
                            {
                                return DBaseType.Oracle;
                            }
                            else if (driver.Contains("SQLITE"))
                            {
                                return DBaseType.SQLite;
                            }
                            else if (driver.Contains("PSQL"))
                            {
                                return DBaseType.PostgreSQL;
                            }
                            else if (driver.StartsWith("SQL"))
                            {
                                return DBaseType.MsSql;
                            }
                            else if (driver.Contains("DB2"))
                            {
                                return DBaseType.DB2;
                            }
                            else if ((driver.Contains("FB")) || (driver.Contains("FIRE")))
                            {
                                return DBaseType.FireBird;
                            }
                            else
                            {
                                return DBaseType.ODBC;
                            }
                        }
                        else
                        {
                            // A null driver name falls back to the generic ODBC kind.
                            return DBaseType.ODBC;
                        }
                    }
                    catch (OdbcException ex)
                    {
                        throw new Exception(ex.Message);
                    }
                }
                else
                {
                    return DBaseType.CSV;
                }
            }
        }

        /// <summary>
        /// Opens only the one connection the constructor created; with none, the call does nothing.
        /// It must come before BeginTransaction, which ADO.NET providers require on an open
        /// connection.
        /// </summary>
        public void Open()
        {
            if (MySqlConn != null)
            {
                try
                {
                    MySqlConn.Open();
                }
                catch (MySqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (MsSqlConn != null)
            {
                try
                {
                    MsSqlConn.Open();
                }
                catch (SqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OrSqlConn != null)
            {
                try
                {
                    OrSqlConn.Open();
                }
                catch (OracleException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (SQLiteConn != null)
            {
                try
                {
                    SQLiteConn.Open();
                }
                catch (SQLiteException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (PgSqlConn != null)
            {
                try
                {
                    PgSqlConn.Open();
                }
                catch (NpgsqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (FbConn != null)
            {
                try
                {
                    FbConn.Open();
                }
                catch (FbException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OdbcConn != null)
            {
                try
                {
                    OdbcConn.Open();
                }
                catch (OdbcException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Closes the connection but keeps the field set, so the same object can be opened again
        /// and DbaseType still reports the same kind.
        /// </summary>
        public void Close()
        {
            if (MySqlConn != null)
            {
                try
                {
                    MySqlConn.Close();
                }
                catch (MySqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (MsSqlConn != null)
            {
                try
                {
                    MsSqlConn.Close();
                }
                catch (SqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OrSqlConn != null)
            {
                // Same first-non-null selection as Open.
                try
                {
                    OrSqlConn.Close();
                }
                catch (SqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (SQLiteConn != null)
            {
                try
                {
                    SQLiteConn.Close();
                }
                catch (SQLiteException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (PgSqlConn != null)
            {
                try
                {
                    PgSqlConn.Close();
                }
                catch (NpgsqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (FbConn != null)
            {
                try
                {
                    FbConn.Close();
                }
                catch (FbException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OdbcConn != null)
            {
                try
                {
                    OdbcConn.Close();
                }
                catch (OdbcException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Passes the collection name through unchanged for every provider except Oracle.
        /// </summary>
        public DataTable GetSchema(string collectionName)
        {
            if (MySqlConn != null)
            {
                try
                {
                    return MySqlConn.GetSchema(collectionName);
                }
                catch (MySqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (MsSqlConn != null)
            {
                try
                {
                    return MsSqlConn.GetSchema(collectionName);
                }
                catch (SqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OrSqlConn != null)
            {
                try
                {
                    // For Oracle, the schema query is restricted by the SQL user id from settings,
                    // not by the UserId given to the constructor.
                    return OrSqlConn.GetSchema(collectionName, new string[] { Properties.Settings.Default.SqlUserId });
                }
                catch(OracleException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (SQLiteConn != null)
            {
                try
                {
                    return SQLiteConn.GetSchema(collectionName);
                }
                catch (SQLiteException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (PgSqlConn != null)
            {
                try
                {
                    return PgSqlConn.GetSchema(collectionName);
                }
                catch (NpgsqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (FbConn != null)
            {
                try
                {
                    return FbConn.GetSchema(collectionName);
                }
                catch (FbException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OdbcConn != null)
            {
                try
                {
                    return OdbcConn.GetSchema(collectionName);
                }
                catch (OdbcException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else
            {
                // Null when no connection exists, so callers need to check the result before using
                // it.
                return null;
            }
        }

        /// <summary>
        /// Stores the new transaction in the matching field; calling again replaces the stored
        /// reference.
        /// </summary>
        public void BeginTransaction()
        {
            if (MySqlConn != null)
            {
                try
                {
                    MySqlTrans = MySqlConn.BeginTransaction();
                }
                catch (MySqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (MsSqlConn != null)
            {
                try
                {
                    MsSqlTrans = MsSqlConn.BeginTransaction();
                }
                catch (SqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OrSqlConn != null)
            {
                try
                {
                    OrSqlTrans = OrSqlConn.BeginTransaction();
                }
                catch (OracleException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (SQLiteConn != null)
            {
                try
                {
                    SQLiteTrans = SQLiteConn.BeginTransaction();
                }
                catch (SQLiteException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (PgSqlConn != null)
            {
                try
                {
                    PgSqlTrans = PgSqlConn.BeginTransaction();
                }
                catch (NpgsqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (FbConn != null)
            {
                try
                {
                    FbTrans = FbConn.BeginTransaction();
                }
                catch (FbException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OdbcConn != null)
            {
                try
                {
                    OdbcTrans = OdbcConn.BeginTransaction();
                }
                catch (OdbcException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Commits the first non-null transaction field, checked with Firebird before ODBC. The
        /// field keeps its reference after committing, and with no transaction begun the call does
        /// nothing.
        /// </summary>
        public void Commit()
        {
            if (MySqlTrans != null)
            {
                try
                {
                    MySqlTrans.Commit();
                }
                catch (MySqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (MsSqlTrans != null)
            {
                try
                {
                    MsSqlTrans.Commit();
                }
                catch (SqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OrSqlTrans != null)
            {
                try
                {
                    OrSqlTrans.Commit();
                }
                catch (OracleException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (SQLiteTrans != null)
            {
                try
                {
                    SQLiteTrans.Commit();
                }
                catch (SQLiteException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (PgSqlTrans != null)
            {
                try
                {
                    PgSqlTrans.Commit();
                }
                catch (NpgsqlException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (FbTrans != null)
            {
                try
                {
                    FbTrans.Commit();
                }
                catch (FbException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else if (OdbcTrans != null)
            {
                try
                {
                    OdbcTrans.Commit();
                }
                catch (OdbcException ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Disposes only the connection field chosen by the same order as the other members; the
        /// transaction fields are not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (MySqlConn != null)
            {
                MySqlConn.Dispose();
            }
            else if (MsSqlConn != null)
            {
                MsSqlConn.Dispose();
            }
            else if (OrSqlConn != null)
            {
                OrSqlConn.Dispose();
            }
            else if (SQLiteConn != null)
            {
                SQLiteConn.Dispose();
            }
            else if (PgSqlConn != null)
            {
                PgSqlConn.Dispose();
            }
            else if (FbConn != null)
            {
                FbConn.Dispose();
            }
            else if (OdbcConn != null)
            {
                OdbcConn.Dispose();
            }
        }
    }
}
