// Stand-in for the NuGet package Oracle.ManagedDataAccess (namespace
// Oracle.ManagedDataAccess.Client). Only its .NET Core build is served, and no Oracle server or
// client runs here. Written from its callers (SqlHelper.cs, Sql.cs, DbConn.cs): the connection
// can be built and configured, but opening it fails with a clear message, so the Oracle database
// type reports an error while the other database types are unaffected.
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// The logon protocol version the client accepts (SQLNET.ALLOWED_LOGON_VERSION_CLIENT).
    /// </summary>
    public enum OracleAllowedLogonVersionClient
    {
        Version11,
    }

    /// <summary>
    /// Process-wide driver settings.
    /// </summary>
    public static class OracleConfiguration
    {
        /// <summary>The folder holding tnsnames.ora / sqlnet.ora.</summary>
        public static string TnsAdmin { get; set; }
    }

    /// <summary>
    /// A connection to an Oracle database. This build has no Oracle client: Open throws.
    /// </summary>
    public sealed class OracleConnection : DbConnection
    {
        private const string NotAvailable = "Oracle databases are not available in this build: no Oracle client (Oracle.ManagedDataAccess) exists for it. Choose another database type.";

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public bool UseHourOffsetForUnsupportedTimezone { get; set; }

        public OracleAllowedLogonVersionClient SqlNetAllowedLogonVersionClient { get; set; }

        public override string ConnectionString { get; set; }

        public override string Database => string.Empty;

        public override string DataSource => string.Empty;

        public override string ServerVersion => throw new InvalidOperationException(NotAvailable);

        public override ConnectionState State => ConnectionState.Closed;

        public override void Open()
        {
            throw new InvalidOperationException(NotAvailable);
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new InvalidOperationException(NotAvailable);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new InvalidOperationException(NotAvailable);
        }

        protected override DbCommand CreateDbCommand()
        {
            throw new InvalidOperationException(NotAvailable);
        }

        /// <summary>Nothing is cached, as no connection is ever opened.</summary>
        public void PurgeStatementCache()
        {
        }

        /// <summary>Nothing is cached, as no connection is ever opened.</summary>
        public void FlushCache()
        {
        }
    }
}
