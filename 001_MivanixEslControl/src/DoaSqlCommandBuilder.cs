/*
 * Wraps whichever ADO.NET command builder matches the provider adapter held by a
 * DoaSqlDataAdapter, so that adapter can write DataTable changes without hand-written insert,
 * update or delete commands. The constructor checks the adapter's provider fields in a fixed order
 * (MySQL, SQL Server, Oracle, SQLite, Npgsql, Firebird, ODBC) and builds a builder for the first
 * non-null one. If none is set, every field stays null and the object does nothing. The expected
 * order is to create the command and the adapter, create this builder on that adapter, Fill and
 * Update through the adapter, and then Dispose this builder.
 */
using System;
using System.Data.Odbc;
using System.Data.OracleClient;
using System.Data.SQLite;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using Npgsql;
using FirebirdSql.Data.FirebirdClient;

namespace Mivanix.EslControl
{
    /// <summary>
    /// A class representing a CommandBuilder for the respective selected database
    /// </summary>
    public class DoaSqlCommandBuilder : IDisposable
    {
        /// <summary>
        /// At most one of these seven fields is set, the one matching the adapter's provider;
        /// Dispose relies on that by stopping at the first non-null field.
        /// </summary>
        private MySqlCommandBuilder MySqlCmdBuilder;
        private SqlCommandBuilder MsSqlCmdBuilder;
        private OracleCommandBuilder OrSqlCmdBuilder;
        private SQLiteCommandBuilder SQLiteCmdBuilder;
        private NpgsqlCommandBuilder PgSqlCmdBuilder;
        private FbCommandBuilder FbCmdBuilder;
        private OdbcCommandBuilder OdbcCmdBuilder;

        /// <summary>
        /// Create a new CommandBuilder based on a DataAdapter which defines the connection
        /// </summary>
        /// <param name="da">A properly initialized SQL dataadapter</param>
        public DoaSqlCommandBuilder(DoaSqlDataAdapter da)
        {
            if (da.MySqlDA != null)
            {
                try
                {
                    // A provider command builder created on an adapter generates that adapter's
                    // missing insert, update and delete commands from its select command when
                    // Update runs. Commands already set through DoaSqlDataAdapter.UpdateCommand,
                    // InsertCommand or DeleteCommand are left in place.
                    MySqlCmdBuilder = new MySqlCommandBuilder(da.MySqlDA);
                }
                catch (MySqlException e)
                {
                    // Callers see a plain Exception carrying only the provider's message, the same
                    // shape every branch below produces, so they need no provider-specific catch.
                    throw new Exception(e.Message);
                }
            }
            else if (da.MsSqlDA != null)
            {
                try
                {
                    MsSqlCmdBuilder = new SqlCommandBuilder(da.MsSqlDA);
                }
                catch (SqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (da.OrSqlDA != null)
            {
                try
                {
                    OrSqlCmdBuilder = new OracleCommandBuilder(da.OrSqlDA);
                }
                catch (OracleException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (da.SQLiteDA != null)
            {
                try
                {
                    SQLiteCmdBuilder = new SQLiteCommandBuilder(da.SQLiteDA);
                }
                catch (SQLiteException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (da.PgSqlDA != null)
            {
                try
                {
                    PgSqlCmdBuilder = new NpgsqlCommandBuilder(da.PgSqlDA);
                }
                catch (NpgsqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (da.FbDA != null)
            {
                try
                {
                    FbCmdBuilder = new FbCommandBuilder(da.FbDA);
                }
                catch (FbException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (da.OdbcDA != null)
            {
                try
                {
                    OdbcCmdBuilder = new OdbcCommandBuilder(da.OdbcDA);
                }
                catch (OdbcException e)
                {
                    throw new Exception(e.Message);
                }
            }
        }

        /// <summary>
        /// Dispose of the object that is created based on the selected type of SQL database
        /// </summary>
        public void Dispose()
        {
            // Disposing the builder detaches it from its adapter; only the first non-null builder
            // is disposed, which is the single one the constructor created.
            if (MySqlCmdBuilder != null)
            {
                MySqlCmdBuilder.Dispose();
            }
            else if (MsSqlCmdBuilder != null)
            {
                MsSqlCmdBuilder.Dispose();
            }
            else if (OrSqlCmdBuilder != null)
            {
                OrSqlCmdBuilder.Dispose();
            }
            else if (SQLiteCmdBuilder != null)
            {
                SQLiteCmdBuilder.Dispose();
            }
            else if (PgSqlCmdBuilder != null)
            {
                PgSqlCmdBuilder.Dispose();
            }
            else if (FbCmdBuilder != null)
            {
                FbCmdBuilder.Dispose();
            }
            else if (OdbcCmdBuilder != null)
            {
                OdbcCmdBuilder.Dispose();
            }
        }
    }
}
