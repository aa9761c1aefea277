/*
 * Wraps one provider-specific ADO.NET data adapter (MySQL, SQL Server, Oracle, SQLite, Npgsql,
 * Firebird or ODBC) behind a single set of calls, choosing the provider from whichever command
 * field of a DoaSqlCommand is set. The connection taken from that command is kept, so the insert,
 * update and delete commands built later use the same connection, transaction and database type.
 * Fill reads the select command into a new DataTable with key information. The two Update
 * overloads write changed rows back through the commands set here or generated by a
 * DoaSqlCommandBuilder created on this adapter. Each method branches on the first non-null adapter
 * field in the same fixed order, and provider exceptions surface as a plain Exception with the
 * provider's message.
 */
using System;
using System.Data;
using System.Data.Common;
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
    /// A class representing a DataAdapter for the respective selected database
    /// </summary>
    public class DoaSqlDataAdapter : IDisposable
    {
        /// <summary>
        /// Shared with the DoaSqlCommand this adapter was built from; it supplies the database
        /// type, the provider connection and the current transaction for every command created by
        /// UpdateCommand, InsertCommand and DeleteCommand.
        /// </summary>
        internal DoaSqlConnection SqlConn;
        /// <summary>
        /// At most one of these adapter fields is non-null, the one whose command was set on the
        /// DoaSqlCommand. Every method tests them in this order and acts on the first that is set.
        /// When none is set, Fill and both Update overloads return -1 and the command setters
        /// create nothing.
        /// </summary>
        internal MySqlDataAdapter MySqlDA;
        internal SqlDataAdapter MsSqlDA;
        internal OracleDataAdapter OrSqlDA;
        internal SQLiteDataAdapter SQLiteDA;
        internal NpgsqlDataAdapter PgSqlDA;
        internal FbDataAdapter FbDA;
        internal OdbcDataAdapter OdbcDA;


        /// <summary>
        /// Create a new DataAdapter based on a Command which defines the connection
        /// </summary>
        /// <param name="cmd">A properly initialized SQL connection</param>
        public DoaSqlDataAdapter(DoaSqlCommand cmd)
        {
            // Store the connection
            SqlConn = cmd.SqlConn;

            // Create a new data adapter
            if (cmd.MySqlCmd != null)
            {
                try
                {
                    // The adapter takes the command as its SelectCommand, which Fill runs and an
                    // attached command builder reads to derive the write commands.
                    MySqlDA = new MySqlDataAdapter(cmd.MySqlCmd);
                }
                catch (MySqlException e)
                {
                    // Connection failed
                    throw new Exception(e.Message);
                }
            }
            else if (cmd.MsSqlCmd != null)
            {
                try
                {
                    MsSqlDA = new SqlDataAdapter(cmd.MsSqlCmd);
                }
                catch (SqlException e)
                {
                    // Connection failed
                    throw new Exception(e.Message);
                }
            }
            else if (cmd.OrSqlCmd != null)
            {
                try
                {
                    OrSqlDA = new OracleDataAdapter(cmd.OrSqlCmd);
                }
                catch (OracleException e)
                {
                    // Connection failed
                    throw new Exception(e.Message);
                }
            }
            else if (cmd.SQLiteCmd != null)
            {
                try
                {
                    SQLiteDA = new SQLiteDataAdapter(cmd.SQLiteCmd);
                }
                catch (SQLiteException e)
                {
                    // Connection failed
                    throw new Exception(e.Message);
                }
            }
            else if (cmd.PgSqlCmd != null)
            {
                try
                {
                    PgSqlDA = new NpgsqlDataAdapter(cmd.PgSqlCmd);
                }
                catch (NpgsqlException e)
                {
                    // Connection failed
                    throw new Exception(e.Message);
                }
            }
            else if (cmd.FbCmd != null)
            {
                try
                {
                    FbDA = new FbDataAdapter(cmd.FbCmd);
                }
                catch (FbException e)
                {
                    // Connection failed
                    throw new Exception(e.Message);
                }
            }
            else if (cmd.OdbcCmd != null)
            {
                try
                {
                    OdbcDA = new OdbcDataAdapter(cmd.OdbcCmd);
                }
                catch (OdbcException e)
                {
                    // Connection failed
                    throw new Exception(e.Message);
                }
            }
        }

        /// <summary>
        /// Generate a new UpdateCommand for the DataAdapter
        /// </summary>
        /// <param name="Query">A query to convert to an UpdateCommand</param>
        public void UpdateCommand(string Query)
        {
            // The query is first passed through DoaSqlCommand.ConvertQueryToType for the
            // connection's database type, so callers can write one query text for all providers;
            // InsertCommand and DeleteCommand start with the same step. During Update this command
            // runs for each row in the Modified state.
            Query = DoaSqlCommand.ConvertQueryToType(Query, SqlConn.DbaseType);

            if (MySqlDA != null)
            {
                // The command is bound to the stored connection and to whatever transaction object
                // the connection holds at this moment, so a transaction begun afterwards is not
                // picked up; call this after starting the transaction the write should run in.
                // Setting the command here also makes an attached command builder leave this
                // operation alone.
                MySqlDA.UpdateCommand = new MySqlCommand(Query, SqlConn.MySqlConn, SqlConn.MySqlTrans);
            }
            else if (MsSqlDA != null)
            {
                MsSqlDA.UpdateCommand = new SqlCommand(Query, SqlConn.MsSqlConn, SqlConn.MsSqlTrans);
            }
            else if (OrSqlDA != null)
            {
                OrSqlDA.UpdateCommand = new OracleCommand(Query, SqlConn.OrSqlConn, SqlConn.OrSqlTrans);
            }
            else if (SQLiteDA != null)
            {
                SQLiteDA.UpdateCommand = new SQLiteCommand(Query, SqlConn.SQLiteConn, SqlConn.SQLiteTrans);
            }
            else if (PgSqlDA != null)
            {
                PgSqlDA.UpdateCommand = new NpgsqlCommand(Query, SqlConn.PgSqlConn, SqlConn.PgSqlTrans);
            }
            else if (FbDA != null)
            {
                FbDA.UpdateCommand = new FbCommand(Query, SqlConn.FbConn, SqlConn.FbTrans);
            }
            else if (OdbcDA != null)
            {
                OdbcDA.UpdateCommand = new OdbcCommand(Query, SqlConn.OdbcConn, SqlConn.OdbcTrans);
            }
        }

        /// <summary>
        /// Generate a new InsertCommand for the DataAdapter
        /// </summary>
        /// <param name="Query">A query to convert to an InsertCommand</param>
        public void InsertCommand(string Query)
        {
            // Same conversion and binding as UpdateCommand; during Update this command runs for
            // each row in the Added state.
            Query = DoaSqlCommand.ConvertQueryToType(Query, SqlConn.DbaseType);

            if (MySqlDA != null)
            {
                MySqlDA.InsertCommand = new MySqlCommand(Query, SqlConn.MySqlConn, SqlConn.MySqlTrans);
            }
            else if (MsSqlDA != null)
            {
                MsSqlDA.InsertCommand = new SqlCommand(Query, SqlConn.MsSqlConn, SqlConn.MsSqlTrans);
            }
            else if (OrSqlDA != null)
            {
                OrSqlDA.InsertCommand = new OracleCommand(Query, SqlConn.OrSqlConn, SqlConn.OrSqlTrans);
            }
            else if (SQLiteDA != null)
            {
                SQLiteDA.InsertCommand = new SQLiteCommand(Query, SqlConn.SQLiteConn, SqlConn.SQLiteTrans);
            }
            else if (PgSqlDA != null)
            {
                PgSqlDA.InsertCommand = new NpgsqlCommand(Query, SqlConn.PgSqlConn, SqlConn.PgSqlTrans);
            }
            else if (FbDA != null)
            {
                FbDA.InsertCommand = new FbCommand(Query, SqlConn.FbConn, SqlConn.FbTrans);
            }
            else if (OdbcDA != null)
            {
                OdbcDA.InsertCommand = new OdbcCommand(Query, SqlConn.OdbcConn, SqlConn.OdbcTrans);
            }
        }

        /// <summary>
        /// Generate a new DeleteCommand for the DataAdapter
        /// </summary>
        /// <param name="Query">A query to convert to a DeleteCommand</param>
        public void DeleteCommand(string Query)
        {
            // Same conversion and binding as UpdateCommand; during Update this command runs for
            // each row in the Deleted state.
            Query = DoaSqlCommand.ConvertQueryToType(Query, SqlConn.DbaseType);

            if (MySqlDA != null)
            {
                MySqlDA.DeleteCommand = new MySqlCommand(Query, SqlConn.MySqlConn, SqlConn.MySqlTrans);
            }
            else if (MsSqlDA != null)
            {
                MsSqlDA.DeleteCommand = new SqlCommand(Query, SqlConn.MsSqlConn, SqlConn.MsSqlTrans);
            }
            else if (OrSqlDA != null)
            {
                OrSqlDA.DeleteCommand = new OracleCommand(Query, SqlConn.OrSqlConn, SqlConn.OrSqlTrans);
            }
            else if (SQLiteDA != null)
            {
                SQLiteDA.DeleteCommand = new SQLiteCommand(Query, SqlConn.SQLiteConn, SqlConn.SQLiteTrans);
            }
            else if (PgSqlDA != null)
            {
                PgSqlDA.DeleteCommand = new NpgsqlCommand(Query, SqlConn.PgSqlConn, SqlConn.PgSqlTrans);
            }
            else if (FbDA != null)
            {
                FbDA.DeleteCommand = new FbCommand(Query, SqlConn.FbConn, SqlConn.FbTrans);
            }
            else if (OdbcDA != null)
            {
                OdbcDA.DeleteCommand = new OdbcCommand(Query, SqlConn.OdbcConn, SqlConn.OdbcTrans);
            }
        }

        /// <summary>
        /// Fill a given DataTable with data retrieved from the initialized QueryCommand
        /// </summary>
        /// <param name="Table">The DataTable to fill with data</param>
        /// <returns>Returns the number of rows filled, or -1 without a data adapter</returns>
        public int Fill(out DataTable Table)
        {
            // A fresh table is created on every call, so rows from an earlier Fill are never
            // merged in. It is assigned before any branch, so the caller gets an empty table even
            // when -1 is returned.
            Table = new DataTable();
            int RowsAffected;

            if (MySqlDA != null)
            {
                try
                {
                    // AddWithKey makes Fill also add the primary key and column constraints from
                    // the result schema. Rows then carry the key information that key-based update
                    // and delete commands and DataRowCollection.Find rely on.
                    MySqlDA.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    // Fill opens the connection if it is closed and closes it again afterwards.
                    // The result is the number of rows added, for example 0 for a query that
                    // matches nothing.
                    RowsAffected = MySqlDA.Fill(Table);
                }
                catch (MySqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (MsSqlDA != null)
            {
                try
                {
                    MsSqlDA.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    RowsAffected = MsSqlDA.Fill(Table);
                }
                catch (SqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (OrSqlDA != null)
            {
                try
                {
                    OrSqlDA.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    RowsAffected = OrSqlDA.Fill(Table);
                }
                catch (OracleException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (SQLiteDA != null)
            {
                try
                {
                    SQLiteDA.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    RowsAffected = SQLiteDA.Fill(Table);
                }
                catch (SQLiteException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (PgSqlDA != null)
            {
                try
                {
                    PgSqlDA.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    RowsAffected = PgSqlDA.Fill(Table);
                }
                catch (NpgsqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (FbDA != null)
            {
                try
                {
                    FbDA.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    RowsAffected = FbDA.Fill(Table);
                }
                catch (FbException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (OdbcDA != null)
            {
                try
                {
                    OdbcDA.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    RowsAffected = OdbcDA.Fill(Table);
                }
                catch (OdbcException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else
            {
                // -1 tells "no adapter was created" apart from a query that returned 0 rows; Table
                // is still an empty DataTable here.
                return -1;
            }

            return RowsAffected;
        }

        /// <summary>
        /// Update the existing DataTable
        /// </summary>
        /// <param name="dt">The DataTable to update</param>
        /// <returns>Returns the number of rows affected</returns>
        public int Update(DataTable dt)
        {
            // Update sends each Added, Modified and Deleted row of the table through the matching
            // insert, update or delete command and accepts the row's changes on success. Rows left
            // Unchanged are skipped and not counted.
            int RowsAffected;

            if (MySqlDA != null)
            {
                try
                {
                    // A changed row whose command is missing raises InvalidOperationException from
                    // the base adapter, and a command that affects no rows raises
                    // DBConcurrencyException. These are not provider exceptions, so they reach the
                    // caller unwrapped rather than through the catch below.
                    RowsAffected = MySqlDA.Update(dt);
                }
                catch (MySqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (MsSqlDA != null)
            {
                try
                {
                    RowsAffected = MsSqlDA.Update(dt);
                }
                catch (SqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (OrSqlDA != null)
            {
                try
                {
                    RowsAffected = OrSqlDA.Update(dt);
                }
                catch (OracleException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (SQLiteDA != null)
            {
                try
                {
                    RowsAffected = SQLiteDA.Update(dt);
                }
                catch (SQLiteException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (PgSqlDA != null)
            {
                try
                {
                    RowsAffected = PgSqlDA.Update(dt);
                }
                catch (NpgsqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (FbDA != null)
            {
                try
                {
                    RowsAffected = FbDA.Update(dt);
                }
                catch (FbException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (OdbcDA != null)
            {
                try
                {
                    RowsAffected = OdbcDA.Update(dt);
                }
                catch (OdbcException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else
            {
                // -1 as in Fill: no provider adapter exists, so nothing was written.
                return -1;
            }

            return RowsAffected;
        }

        /// <summary>
        /// Update a single row in the existing DataTable
        /// </summary>
        /// <param name="dr">The DataRow to update</param>
        /// <returns>Returns the number of rows affected</returns>
        public int Update(DataRow dr)
        {
            // Wrapping the row in a one-element array selects the DataRow[] overload of the
            // adapter's Update, so only this row is written and the rest of its table keeps its
            // pending changes.
            DataRow[] drArray = { dr };
            int RowsAffected;

            if (MySqlDA != null)
            {
                try
                {
                    // Normally 1 when the row was Added, Modified or Deleted and its command
                    // succeeded, and 0 when the row was Unchanged.
                    RowsAffected = MySqlDA.Update(drArray);
                }
                catch (MySqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (MsSqlDA != null)
            {
                try
                {
                    RowsAffected = MsSqlDA.Update(drArray);
                }
                catch (SqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (OrSqlDA != null)
            {
                try
                {
                    RowsAffected = OrSqlDA.Update(drArray);
                }
                catch (OracleException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (SQLiteDA != null)
            {
                try
                {
                    RowsAffected = SQLiteDA.Update(drArray);
                }
                catch (SQLiteException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (PgSqlDA != null)
            {
                try
                {
                    RowsAffected = PgSqlDA.Update(drArray);
                }
                catch (NpgsqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (FbDA != null)
            {
                try
                {
                    RowsAffected = FbDA.Update(drArray);
                }
                catch (FbException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else if (OdbcDA != null)
            {
                try
                {
                    RowsAffected = OdbcDA.Update(drArray);
                }
                catch (OdbcException e)
                {
                    throw new Exception(e.Message);
                }
            }
            else
            {
                // -1 when no provider adapter exists, as in the other overload.
                return -1;
            }

            return RowsAffected;
        }

        /// <summary>
        /// Dispose of the object that is created based on the selected type of SQL database
        /// </summary>
        public void Dispose()
        {
            // Only the first non-null adapter is disposed, which is the single one the constructor
            // created. The shared SqlConn is not touched here.
            if (MySqlDA != null)
            {
                MySqlDA.Dispose();
            }
            else if (MsSqlDA != null)
            {
                MsSqlDA.Dispose();
            }
            else if (OrSqlDA != null)
            {
                OrSqlDA.Dispose();
            }
            else if (SQLiteDA != null)
            {
                SQLiteDA.Dispose();
            }
            else if (PgSqlDA != null)
            {
                PgSqlDA.Dispose();
            }
            else if (FbDA != null)
            {
                FbDA.Dispose();
            }
            else if (OdbcDA != null)
            {
                OdbcDA.Dispose();
            }
        }
    }
}
