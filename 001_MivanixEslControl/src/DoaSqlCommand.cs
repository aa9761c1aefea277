/*
 * Wraps one ADO.NET command for whichever provider a DoaSqlConnection has open, so callers write
 * one SQL text, with square-bracket names and IDENTITY(1,1) columns, and run it the same way on
 * MySQL, SQL Server, Oracle, SQLite, PostgreSQL, Firebird or ODBC. The constructor first rewrites
 * the text with ConvertQueryToType for the connection's DbaseType. It then builds a command on the
 * first non-null provider connection, passing that connection's transaction field. Every other
 * member checks the provider command fields in the same fixed order and forwards to the one that
 * is set, returning an empty default when none is. Callers set Parameters before running the
 * command and dispose the wrapper afterwards; provider errors come back as plain Exception, or as
 * DataException from ExecuteReader, carrying only the message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using MySql.Data.MySqlClient;
using Npgsql;
using System.Data.SqlClient;
using System.Data.OracleClient;
using FirebirdSql.Data.FirebirdClient;
using System.Data.SQLite;
using System.Data.Odbc;
using Mivanix.EslControl.Properties;

namespace Mivanix.EslControl
{
    /// <summary>
    /// The constructor sets at most one of the provider command fields below, and which one is set
    /// decides the branch every member takes.
    /// </summary>
    public class DoaSqlCommand : IDisposable
    {    
        /// <summary>
        /// Kept from the constructor argument and read only in the constructor within this class;
        /// Dispose leaves the connection and its transaction alone.
        /// </summary>
        internal DoaSqlConnection SqlConn;

        /// <summary>
        /// One field per provider; only the one whose connection was found gets a command, so for a
        /// MySQL connection MySqlCmd is set and the other six stay null.
        /// </summary>
        internal MySqlCommand MySqlCmd;      
        internal SqlCommand MsSqlCmd;
        internal OracleCommand OrSqlCmd;
        internal SQLiteCommand SQLiteCmd;
        internal NpgsqlCommand PgSqlCmd;
        internal FbCommand FbCmd;
        internal OdbcCommand OdbcCmd;

        /// <summary>
        /// Rewrites the query into the dialect of Type by plain substring replacement. Matches are
        /// ordinal and case-sensitive, so lowercase 'blob' or 'datetime' is not translated, and
        /// they apply inside string literals and names as well as keywords. A Type with no case
        /// below returns the text unchanged, and a null Query throws on the first Replace of a
        /// listed case.
        /// </summary>
        public static string ConvertQueryToType(string Query, DBaseType Type)
        {
            switch (Type)
            {
                case DBaseType.MySQL:
                    // The AUTO_INCREMENT table option is appended whenever IDENTITY(1,1) appears,
                    // even where the PRIMARY KEY form on the next line does not match.
                    if (Query.Contains("IDENTITY(1,1)"))
                    {
                        Query = Query.Replace("IDENTITY(1,1) PRIMARY KEY", "NOT NULL PRIMARY KEY AUTO_INCREMENT");

                        // For example 'CREATE TABLE [T] ([Id] INT IDENTITY(1,1) PRIMARY KEY);' is
                        // by now '... PRIMARY KEY AUTO_INCREMENT);', and trimming whitespace then
                        // the ';' lets ' AUTO_INCREMENT=1' follow the closing parenthesis instead
                        // of the terminator.
                        Query = Query.TrimEnd().TrimEnd(';') + " AUTO_INCREMENT=1";
                    }
                    Query = Query.Replace("BLOB", "MEDIUMBLOB");
                    // Brackets turn into backticks only after the identity rewrite, so the example
                    // ends as 'CREATE TABLE `T` (`Id` INT NOT NULL PRIMARY KEY AUTO_INCREMENT)
                    // AUTO_INCREMENT=1'.
                    Query = Query.Replace('[', '`');
                    Query = Query.Replace(']', '`');
                    // MySQL reads a backslash in a string literal as an escape, so each one is
                    // doubled: a path written C:\x reaches the server as C:\\x and is stored as
                    // C:\x.
                    Query = Query.Replace("\\", "\\\\");
                    break;

                // SQL Server accepts the brackets and IDENTITY(1,1) as written, so only types, IF
                // EXISTS and string literals change here.
                case DBaseType.MsSql:
                    Query = Query.Replace("BLOB", "VARBINARY(MAX)");
                    // 'DROP TABLE IF EXISTS [T]' is sent as 'DROP TABLE [T]'.
                    Query = Query.Replace(" IF EXISTS", "");
                    // Together with the next line, marks literals that directly follow '=' or ','
                    // as Unicode: [Name]='abc' becomes [Name]=N'abc', and VALUES ('a','b') becomes
                    // VALUES ('a',N'b'), since a literal after '(' or after '= ' with a space is
                    // not matched.
                    Query = Query.Replace("='", "=N'");
                    Query = Query.Replace(",'", ",N'");
                    Query = Query.Replace("VARCHAR", "NVARCHAR");
                    Query = Query.Replace("BOOLEAN", "BIT");
                    break;

                case DBaseType.Oracle:
                    Query = Query.Replace("BIGINT", "NUMBER(19)");
                    // Must run while brackets are still brackets; once the next lines turn them
                    // into double quotes the pattern [DELETE] could no longer match.
                    Query = Query.Replace("[DELETE]", "[DEL]");
                    Query = Query.Replace("[", "\"");
                    Query = Query.Replace("]", "\"");
                    Query = Query.Replace("VARCHAR", "VARCHAR2");
                    Query = Query.Replace("DATETIME", "TIMESTAMP(0)");
                    Query = Query.Replace("DECIMAL", "NUMBER");
                    // Relies on the quotes made above: '[Id] INT' is by now '"Id" INT' and becomes
                    // '"Id" NUMBER(10)'; BIGINT is already NUMBER(19) at this point, so it is not
                    // caught here.
                    Query = Query.Replace("\" INT", "\" NUMBER(10)");
                    // With the earlier steps, '[Id] INT IDENTITY(1,1) PRIMARY KEY' ends as '"Id"
                    // NUMBER(10) NOT NULL PRIMARY KEY'; no auto-numbering is added.
                    Query = Query.Replace("IDENTITY(1,1)", "NOT NULL");
                    Query = Query.Replace(" IF EXISTS", "");
                    Query = Query.Replace("BOOLEAN", "NUMBER(1)");

                    // Text ending in END; is kept whole so a block keeps its terminator; any other
                    // statement loses trailing CR, LF and semicolons, e.g. 'DELETE FROM "T";' plus
                    // a line break becomes 'DELETE FROM "T"'. Only those three characters are
                    // trimmed, so a space after the semicolon leaves it in place.
                    if (!Query.TrimEnd().EndsWith("END;"))
                    {
                        Query = Query.TrimEnd('\r', '\n', ';');
                    }
                    break;

                case DBaseType.SQLite:
                    // SQLite allows AUTOINCREMENT only on an INTEGER PRIMARY KEY column, so the
                    // whole phrase is replaced together; 'INT IDENTITY(1,1)' not followed by '
                    // PRIMARY KEY' stays as is.
                    Query = Query.Replace("INT IDENTITY(1,1) PRIMARY KEY", "INTEGER PRIMARY KEY AUTOINCREMENT");
                    // SQLite has no date column type, so DATETIME columns are declared TEXT.
                    Query = Query.Replace("DATETIME", "TEXT");
                    Query = Query.Replace('[', '`');
                    Query = Query.Replace(']', '`');
                    break;

                case DBaseType.PostgreSQL:
                    Query = Query.Replace("BLOB", "BYTEA");
                    // Double-quoted names are case-sensitive in PostgreSQL, so [Id] becomes "Id"
                    // and later queries must use that exact case.
                    Query = Query.Replace('[', '"');
                    Query = Query.Replace(']', '"');
                    Query = Query.Replace("DATETIME", "TIMESTAMP(0)");
                    // '[Id] INT IDENTITY(1,1) PRIMARY KEY' ends as '"Id" SERIAL PRIMARY KEY'.
                    Query = Query.Replace("INT IDENTITY(1,1)", "SERIAL");
                    break;
                case DBaseType.ODBC:
                    // Same quoting and backslash doubling as MySQL, but no identity or BLOB
                    // rewrite, so those types reach the driver unchanged.
                    Query = Query.Replace('[', '`');
                    Query = Query.Replace(']', '`');
                    Query = Query.Replace("\\", "\\\\");
                    Query = Query.Replace("DATETIME", "TIMESTAMP(0)");
                    break;
                case DBaseType.DB2:
                    Query = Query.Replace('[', '"');
                    Query = Query.Replace(']', '"');
                    Query = Query.Replace("\\", "\\\\");
                    Query = Query.Replace("DATETIME", "TIMESTAMP(0)");
                    // GENERATED ALWAYS means DB2 numbers the column itself, so inserts must leave
                    // it out.
                    Query = Query.Replace("INT IDENTITY(1,1)", "integer not null GENERATED ALWAYS AS IDENTITY (START WITH 1 INCREMENT BY 1)");
                    break;
                case DBaseType.FireBird:
                    Query = Query.Replace('[', '"');
                    Query = Query.Replace(']', '"');
                    Query = Query.Replace("DATETIME", "TIMESTAMP");
                    // Unlike the DB2 form, GENERATED BY DEFAULT lets an insert supply its own
                    // value, with Firebird numbering the column only when none is given.
                    Query = Query.Replace("INT IDENTITY(1,1)", "integer generated by default as identity");
                    break;
            }
            return Query;
        }

        /// <summary>
        /// Creates a command on the first non-null connection in the order MySQL, SQL Server,
        /// Oracle, SQLite, PostgreSQL, Firebird, ODBC. The dialect comes from DbaseType, while the
        /// provider comes from which connection is set, so the two must agree for the converted
        /// text to run. If no connection is set, no command is created and the other members return
        /// their empty defaults.
        /// </summary>
        public DoaSqlCommand(string Query, DoaSqlConnection SqlConn)
        {
            this.SqlConn = SqlConn;

            // Overwrites the argument, so CommandText and the trace output later show the
            // converted text, not the one the caller passed.
            Query = ConvertQueryToType(Query, SqlConn.DbaseType);

            if (SqlConn.MySqlConn != null)
            {
                try
                {
                    MySqlCmd = new MySqlCommand(Query, SqlConn.MySqlConn, SqlConn.MySqlTrans);
                }
                catch (MySqlException Ex)
                {
                    // The converted text is written to the trace only when the LogQueries setting
                    // is true. The rethrow keeps just the message, so callers catch Exception
                    // rather than the provider type; the other branches and members follow the
                    // same pattern.
                    Trace.WriteLineIf(Settings.Default.LogQueries, Query);
                    throw new Exception(Ex.Message);
                }
            }
            else if (SqlConn.MsSqlConn != null)
            {
                try
                {
                    MsSqlCmd = new SqlCommand(Query, SqlConn.MsSqlConn, SqlConn.MsSqlTrans);
                }
                catch (SqlException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, Query);
                    throw new Exception(Ex.Message);
                }
            }
            else if (SqlConn.OrSqlConn != null)
            {
                try
                {
                    OrSqlCmd = new OracleCommand(Query, SqlConn.OrSqlConn, SqlConn.OrSqlTrans);
                }
                catch (OracleException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, Query);
                    throw new Exception(Ex.Message);
                }
            }
            else if (SqlConn.SQLiteConn != null)
            {
                try
                {
                    SQLiteCmd = new SQLiteCommand(Query, SqlConn.SQLiteConn, SqlConn.SQLiteTrans);
                }
                catch (SQLiteException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, Query);
                    throw new Exception(Ex.Message);
                }
            }
            else if (SqlConn.PgSqlConn != null)
            {
                try
                {
                    PgSqlCmd = new NpgsqlCommand(Query, SqlConn.PgSqlConn, SqlConn.PgSqlTrans);
                }
                catch (NpgsqlException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, Query);
                    throw new Exception(Ex.Message);
                }
            }

            else if (SqlConn.FbConn != null)
            {
                try
                {
                    FbCmd = new FbCommand(Query, SqlConn.FbConn, SqlConn.FbTrans);
                }
                catch (FbException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, Query);
                    throw new Exception(Ex.Message);
                }
            }
            else if (SqlConn.OdbcConn != null)
            {
                try
                {
                    OdbcCmd = new OdbcCommand(Query, SqlConn.OdbcConn, SqlConn.OdbcTrans);
                }
                catch (OdbcException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, Query);
                    throw new Exception(Ex.Message);
                }
            }
        }

        /// <summary>
        /// Executes the query and reports whether its reader had at least one row. The reader is
        /// disposed before returning, so no rows can be read from this call, and the statement runs
        /// again each time it is called. Set Parameters first. With no command, or if a reader came
        /// back null, the result is false; only the provider's own exception type is rewrapped,
        /// others pass through unchanged.
        /// </summary>
        public bool HasRows()
        {
            if (MySqlCmd != null)
            {
                try 
                { 
                    // The using block closes the reader even on the early return inside it.
                    using (MySqlDataReader SqlRd = MySqlCmd.ExecuteReader())
                    {
                        if (SqlRd != null)
                        {
                            return SqlRd.HasRows;
                        }
                    }
                }
                catch (MySqlException Ex)
                { 
                    throw new Exception(Ex.Message); 
                }
            }
            else if (MsSqlCmd != null)
            {
                try
                {
                    using (SqlDataReader SqlRd = MsSqlCmd.ExecuteReader())
                    {
                        if (SqlRd != null)
                        {
                            return SqlRd.HasRows;
                        }
                    }
                }
                catch (SqlException Ex) { throw new Exception(Ex.Message); }
            }
            else if (OrSqlCmd != null)
            {
                try
                {
                    using (OracleDataReader SqlRd = OrSqlCmd.ExecuteReader())
                    {
                        if (SqlRd != null)
                        {
                            return SqlRd.HasRows;
                        }
                    }
                }
                catch (OracleException Ex) { throw new Exception(Ex.Message); }
            }
            else if (SQLiteCmd != null)
            {
                try
                {
                    using (SQLiteDataReader SqlRd = SQLiteCmd.ExecuteReader())
                    {
                        if (SqlRd != null)
                        {
                            return SqlRd.HasRows;
                        }
                    }
                }
                catch (SQLiteException Ex) { throw new Exception(Ex.Message); }
            }
            else if (PgSqlCmd != null)
            {
                try
                {
                    using (NpgsqlDataReader SqlRd = PgSqlCmd.ExecuteReader())
                    {
                        if (SqlRd != null)
                        {
                            return SqlRd.HasRows;
                        }
                    }
                }
                catch (NpgsqlException Ex) { throw new Exception(Ex.Message); }
            }

            else if (FbCmd != null)
            {
                try
                {
                    using (FbDataReader SqlRd = FbCmd.ExecuteReader())
                    {
                        if (SqlRd != null)
                        {
                            return SqlRd.HasRows;
                        }
                    }
                }
                catch (FbException Ex) { throw new Exception(Ex.Message); }
            }

            else if (OdbcCmd != null)
            {
                try
                {
                    using (OdbcDataReader SqlRd = OdbcCmd.ExecuteReader())
                    {
                        if (SqlRd != null)
                        {
                            return SqlRd.HasRows;
                        }
                    }
                }
                catch (OdbcException Ex) { throw new Exception(Ex.Message); }
            }

            return false;
        }

        public Dictionary<string,string> Parameters
        {
            set
            {
                if (MySqlCmd != null)
                {
                    try
                    {
                        MySqlCmd.Parameters.Clear();
                        foreach (KeyValuePair<string,string> PValue in value)
                        { 
                            MySqlCmd.Parameters.AddWithValue(PValue.Key, PValue.Value); 
                        }
                    }
                    catch (MySqlException Ex) { throw new Exception(Ex.Message); }
                }
                else if(MsSqlCmd != null)
                {
                    try
                    {
                        MsSqlCmd.Parameters.Clear();
                        foreach (KeyValuePair<string, string> PValue in value)
                        { 
                            MsSqlCmd.Parameters.AddWithValue(PValue.Key, PValue.Value); 
                        }
                    }
                    catch (SqlException Ex) { throw new Exception(Ex.Message); }
                }
                else if(OrSqlCmd != null)
                {
                    try
                    {
                        OrSqlCmd.Parameters.Clear();
                        foreach (KeyValuePair<string, string> PValue in value)
                        { 
                            // Add(name, value) here plays the same part as AddWithValue in the
                            // other branches.
                            OrSqlCmd.Parameters.Add(PValue.Key, PValue.Value); 
                        }
                    }
                    catch (OracleException Ex) { throw new Exception(Ex.Message); }
                }
                else if (SQLiteCmd != null)
                {
                    try
                    {
                        SQLiteCmd.Parameters.Clear();
                        foreach (KeyValuePair<string, string> PValue in value)
                        { 
                            SQLiteCmd.Parameters.AddWithValue(PValue.Key, PValue.Value); 
                        }
                    }
                    catch (SQLiteException Ex) { throw new Exception(Ex.Message); }
                }
                else if (PgSqlCmd != null)
                {
                    try
                    {
                        PgSqlCmd.Parameters.Clear();
                        foreach (KeyValuePair<string, string> PValue in value)
                        { 
                            PgSqlCmd.Parameters.AddWithValue(PValue.Key, PValue.Value); 
                        }
                    }
                    catch (NpgsqlException Ex) { throw new Exception(Ex.Message); }
                }

                else if (FbCmd != null)
                {
                    try
                    {
                        FbCmd.Parameters.Clear();
                        foreach (KeyValuePair<string, string> PValue in value)
                        {
                            FbCmd.Parameters.AddWithValue(PValue.Key, PValue.Value);
                        }
                    }
                    catch (FbException Ex) { throw new Exception(Ex.Message); }
                }

                else if (OdbcCmd != null)
                {
                    try
                    {
                        OdbcCmd.Parameters.Clear();
                        foreach (KeyValuePair<string, string> PValue in value)
                        {
                            OdbcCmd.Parameters.AddWithValue(PValue.Key, PValue.Value);
                        }
                    }
                    catch (OdbcException Ex) { throw new Exception(Ex.Message); }
                }
            }
        }

        /// <summary>
        /// Runs the statement and returns the provider's affected-row count, or 0 when no command
        /// was created, so that case looks the same as a statement that touched no rows.
        /// </summary>
        public int ExecuteNonQuery()
        {
            if (MySqlCmd != null)
            {
                try
                {
                    return MySqlCmd.ExecuteNonQuery();
                }
                catch (MySqlException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, MySqlCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }
            else if (MsSqlCmd != null)
            {
                try
                {
                    return MsSqlCmd.ExecuteNonQuery();
                }
                catch (SqlException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, MsSqlCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }
            else if (OrSqlCmd != null)
            {
                try
                {
                    return OrSqlCmd.ExecuteNonQuery();
                }
                catch (OracleException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, OrSqlCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }
            else if (SQLiteCmd != null)
            {
                try
                {
                    return SQLiteCmd.ExecuteNonQuery();
                }
                catch (SQLiteException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, SQLiteCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }
            else if (PgSqlCmd != null)
            {
                try
                {
                    return PgSqlCmd.ExecuteNonQuery();
                }
                catch (NpgsqlException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, PgSqlCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }

            else if (FbCmd != null)
            {
                try
                {
                    return FbCmd.ExecuteNonQuery();
                }
                catch (FbException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, FbCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }

            else if (OdbcCmd != null)
            {
                try
                {
                    return OdbcCmd.ExecuteNonQuery();
                }
                catch (OdbcException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, OdbcCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }

            return 0;
        }

        /// <summary>
        /// Reads the given column of the first row as text. The text is read in full and the data
        /// reader is closed before returning. If the query returns no row, the result of Read() is not checked, and
        /// the failure then comes from GetTextReader. Unlike the other members, provider errors are
        /// rethrown as DataException.
        /// </summary>
        public TextReader ExecuteReader(int ordinal)
        {
            try
            {
                if (MySqlCmd != null)
                {
                    using (DbDataReader MySqlRd = MySqlCmd.ExecuteReader())
                    {
                        MySqlRd.Read();
                        // Copying the text into a StringReader lets the returned reader outlive
                        // the data reader that the using block closes.
                        return new StringReader(MySqlRd.GetTextReader(ordinal).ReadToEnd());
                    }
                }
                else if (MsSqlCmd != null)
                {
                    using (DbDataReader SqlRd = MsSqlCmd.ExecuteReader())
                    {
                        SqlRd.Read();
                        return new StringReader(SqlRd.GetTextReader(ordinal).ReadToEnd());
                    }
                }
                else if (OrSqlCmd != null)
                {
                    using (DbDataReader SqlRd = OrSqlCmd.ExecuteReader())
                    {
                        SqlRd.Read();
                        return new StringReader(SqlRd.GetTextReader(ordinal).ReadToEnd());
                    }
                }
                else if (SQLiteCmd != null)
                {
                    using (DbDataReader SqlRd = SQLiteCmd.ExecuteReader())
                    {
                        SqlRd.Read();
                        return new StringReader(SqlRd.GetTextReader(ordinal).ReadToEnd());
                    }
                }
                else if (PgSqlCmd != null)
                {
                    using (DbDataReader SqlRd = PgSqlCmd.ExecuteReader())
                    {
                        SqlRd.Read();
                        return new StringReader(SqlRd.GetTextReader(ordinal).ReadToEnd());
                    }
                }

                else if (FbCmd != null)
                {
                    using (DbDataReader SqlRd = FbCmd.ExecuteReader())
                    {
                        SqlRd.Read();
                        return new StringReader(SqlRd.GetTextReader(ordinal).ReadToEnd());
                    }
                }

                else if (OdbcCmd != null)
                {
                    using (DbDataReader SqlRd = OdbcCmd.ExecuteReader())
                    {
                        SqlRd.Read();
                        return new StringReader(SqlRd.GetTextReader(ordinal).ReadToEnd());
                    }
                }
                else
                {
                    // No provider command: null is returned, so callers must check before reading.
                    return null;
                }
            }
            catch (MySqlException Ex)
            {
                // Each catch logs from the command of its own provider, the only command set when
                // that exception type can arise. Exceptions that are not a provider type, such as
                // one from reading with no current row, skip these catches and reach the caller
                // unchanged.
                Trace.WriteLineIf(Settings.Default.LogQueries, MySqlCmd.CommandText);
                throw new DataException(Ex.Message);
            }
            catch (SqlException Ex)
            {
                Trace.WriteLineIf(Settings.Default.LogQueries, MsSqlCmd.CommandText);
                throw new DataException(Ex.Message);
            }
            catch (OracleException Ex)
            {
                Trace.WriteLineIf(Settings.Default.LogQueries, OrSqlCmd.CommandText);
                throw new DataException(Ex.Message);
            }
            catch (SQLiteException Ex)
            {
                Trace.WriteLineIf(Settings.Default.LogQueries, SQLiteCmd.CommandText);
                throw new DataException(Ex.Message);
            }
            catch (NpgsqlException Ex)
            {
                Trace.WriteLineIf(Settings.Default.LogQueries, PgSqlCmd.CommandText);
                throw new DataException(Ex.Message);
            }
            catch (FbException Ex)
            {
                Trace.WriteLineIf(Settings.Default.LogQueries, FbCmd.CommandText);
                throw new DataException(Ex.Message);
            }
            catch (OdbcException Ex)
            {
                Trace.WriteLineIf(Settings.Default.LogQueries, OdbcCmd.CommandText);
                throw new DataException(Ex.Message);
            }
        }

        /// <summary>
        /// Returns the first column of the first row through Convert.ToInt32, ignoring any further
        /// columns and rows. A null result converts to 0; DBNull throws InvalidCastException and a
        /// value outside the int range throws OverflowException, neither caught here. A 64-bit
        /// COUNT(*) of 5 gives 5, and fractions round to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public int ExecuteScaler()
        {
            if (MySqlCmd != null)
            {
                try
                {
                    return Convert.ToInt32(MySqlCmd.ExecuteScalar());
                }
                catch (MySqlException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, MySqlCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }
            else if (MsSqlCmd != null)
            {
                try
                {
                    return Convert.ToInt32(MsSqlCmd.ExecuteScalar());
                }
                catch (SqlException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, MsSqlCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }
            else if (OrSqlCmd != null)
            {
                try
                {
                    return Convert.ToInt32(OrSqlCmd.ExecuteScalar());
                }
                catch (OracleException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, OrSqlCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }
            else if (SQLiteCmd != null)
            {
                try
                {
                    return Convert.ToInt32(SQLiteCmd.ExecuteScalar());
                }
                catch (SQLiteException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, SQLiteCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }
            else if (PgSqlCmd != null)
            {
                try
                {
                    return Convert.ToInt32(PgSqlCmd.ExecuteScalar());
                }
                catch (NpgsqlException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, PgSqlCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }

            else if (FbCmd != null)
            {
                try
                {
                    return Convert.ToInt32(FbCmd.ExecuteScalar());
                }
                catch (FbException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, FbCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }

            else if (OdbcCmd != null)
            {
                try
                {
                    return Convert.ToInt32(OdbcCmd.ExecuteScalar());
                }
                catch (OdbcException Ex)
                {
                    Trace.WriteLineIf(Settings.Default.LogQueries, OdbcCmd.CommandText);
                    throw new Exception(Ex.Message);
                }
            }
            else
            {
                // With no command set the result is 0, the same as a count of zero.
                return 0;
            }
        }

        /// <summary>
        /// Returns the converted text of the one command that is set, or an empty string when none
        /// is.
        /// </summary>
        public string CommandText
        {
            get
            {
                if (MySqlCmd != null)
                {
                    return MySqlCmd.CommandText;
                }
                else if (MsSqlCmd != null)
                {
                    return MsSqlCmd.CommandText;
                }
                else if (OrSqlCmd != null)
                {
                    return OrSqlCmd.CommandText;
                }
                else if (SQLiteCmd != null)
                {
                    return SQLiteCmd.CommandText;
                }
                else if (PgSqlCmd != null)
                {
                    return PgSqlCmd.CommandText;
                }

                else if (FbCmd != null)
                {
                    return FbCmd.CommandText;
                }

                else if (OdbcCmd != null)
                {
                    return OdbcCmd.CommandText;
                }

                return "";
            }
        }

        /// <summary>
        /// Disposes only the provider command; SqlConn and its transaction stay open and remain the
        /// caller's to close. With no command set it does nothing.
        /// </summary>
        public void Dispose()
        {
            if (MySqlCmd != null)
            {
                MySqlCmd.Dispose();
            }
            else if (MsSqlCmd != null)
            {
                MsSqlCmd.Dispose();
            }
            else if (OrSqlCmd != null)
            {
                OrSqlCmd.Dispose();
            }
            else if (SQLiteCmd != null)
            {
                SQLiteCmd.Dispose();
            }
            else if (PgSqlCmd != null)
            {
                PgSqlCmd.Dispose();
            }
            else if (FbCmd != null)
            {
                FbCmd.Dispose();
            }
            else if (OdbcCmd != null)
            {
                OdbcCmd.Dispose();
            }
        }
    }
}
