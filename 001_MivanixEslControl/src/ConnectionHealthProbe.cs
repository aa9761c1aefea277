/*
 * Runs short read-only reachability checks for a configured data source and returns the outcome as
 * a timestamped ConnectionHealthSnapshot. CheckAsync dispatches on the source type. Database
 * sources go to the same query probe that CheckDatabaseAsync uses. For files and SFTP paths the
 * probe opens the path and reads one byte, and HTTP sources get a GET whose response headers are
 * awaited. The inner probes build every snapshot with SourceType None, and the two public entry
 * points stamp the real type on with a with-expression.
 */
using Npgsql;
using Mivanix.EslControl;
using Renci.SshNet;
using System.Data.Common;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Performs short, non-mutating checks against the external resource a configured data source points to.
    /// </summary>
    public static class ConnectionHealthProbe
    {
        public static async Task<ConnectionHealthSnapshot> CheckAsync(
            ConnectionSourceType sourceType, Connection connection, string path, CancellationToken stoppingToken)
        {
            var result = await ProbeSourceAsync(sourceType, connection, path, stoppingToken).ConfigureAwait(false);
            return result with { SourceType = sourceType };
        }

        private static async Task<ConnectionHealthSnapshot> ProbeSourceAsync(
            ConnectionSourceType sourceType, Connection connection, string path, CancellationToken stoppingToken)
        {
            // This check comes before dispatch, so a caller that has already stopped gets
            // OperationCanceledException rather than a NotApplicable or Unsupported snapshot.
            stoppingToken.ThrowIfCancellationRequested();
            if (sourceType == ConnectionSourceType.Database)
                return await ProbeDatabaseAsync(connection, stoppingToken).ConfigureAwait(false);

            // None means there is no external endpoint, so nothing is opened and the snapshot says
            // NotApplicable instead of Reachable.
            if (sourceType == ConnectionSourceType.None)
                return new ConnectionHealthSnapshot(
                    ConnectionHealthStatus.NotApplicable,
                    DateTimeOffset.UtcNow,
                    "No external source to probe.",
                    ConnectionSourceType.None);

            // The token is linked to the caller's token, so either a shutdown or the 10-second
            // limit cancels the awaits below. The catch blocks tell the two apart by which token
            // fired.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                switch (sourceType)
                {
                    case ConnectionSourceType.File:
                        // ReadWrite and Delete sharing let the open succeed while another process
                        // is writing or replacing the file. ReadByte on an empty file returns -1
                        // without throwing, so an existing empty file still counts as Reachable.
                        using (var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            file.ReadByte();
                        break;
                    case ConnectionSourceType.Sftp:
                        using (var sftp = SftpHelper.GetSftpClient(connection, false))
                        {
                            // These 5-second library limits can expire before the 10-second token
                            // does. A timeout raised by the library is then reported under its
                            // exception type name, not as "Probe timed out".
                            sftp.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
                            sftp.OperationTimeout = TimeSpan.FromSeconds(5);
                            await sftp.ConnectAsync(timeout.Token).ConfigureAwait(false);
                            // Opening the remote path and reading a byte proves the login and read
                            // access to that file, not only that the server answers.
                            using var remote = sftp.OpenRead(path);
                            remote.ReadByte();
                        }
                        break;
                    case ConnectionSourceType.Http:
                        var api = connection.ApiCsv;
                        // Any other verb might change server state, so nothing is sent and the
                        // probe reports Unsupported.
                        if (api.RequestVerb != HttpVerbs.GET)
                            return new ConnectionHealthSnapshot(
                                ConnectionHealthStatus.Unsupported,
                                DateTimeOffset.UtcNow,
                                "Only GET endpoints support a non-mutating health probe.",
                                ConnectionSourceType.None);
                        using (var request = new HttpRequestMessage(HttpMethod.Get, api.HostName))
                        {
                            // A null header map is treated as empty. Headers.Add rejects content
                            // headers such as Content-Type by throwing, and the catch below
                            // reports that as Unavailable under the exception's type name.
                            foreach (var header in api.RequestHeaders ?? new Dictionary<string, string>())
                                request.Headers.Add(header.Key, header.Value);
                            // ResponseHeadersRead completes once the status line and headers
                            // arrive, so the body is never downloaded.
                            using var response = await HttpClientHelper.GetHttpClient(HttpClientHelper.ClientName.EWSClient)
                                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                            // Any non-2xx status counts as unavailable and is reported with its
                            // numeric code; for example, a 503 reply gives "HTTP 503".
                            if (!response.IsSuccessStatusCode)
                                return new ConnectionHealthSnapshot(
                                    ConnectionHealthStatus.Unavailable,
                                    DateTimeOffset.UtcNow,
                                    $"HTTP {(int)response.StatusCode}",
                                    ConnectionSourceType.None);
                        }
                        break;
                    default:
                        return new ConnectionHealthSnapshot(ConnectionHealthStatus.Unsupported, DateTimeOffset.UtcNow, null, ConnectionSourceType.None);
                }
                return new ConnectionHealthSnapshot(ConnectionHealthStatus.Reachable, DateTimeOffset.UtcNow, null, ConnectionSourceType.None);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // The filter above has already rethrown the caller's shutdown. Every other
                // failure, including expiry of the 10-second token, becomes an Unavailable
                // snapshot.
                return Failure(ex, timeout.IsCancellationRequested);
            }
        }

        /// <summary>Performs a live query against the configured database endpoint.</summary>
        /// <remarks>
        /// An in-memory SQLite database cannot be reached from a new connection; such an endpoint is reported as
        /// unsupported.
        /// </remarks>
        public static async Task<ConnectionHealthSnapshot> CheckDatabaseAsync(
            Connection configured, CancellationToken stoppingToken)
        {
            var result = await ProbeDatabaseAsync(configured, stoppingToken).ConfigureAwait(false);
            return result with { SourceType = ConnectionSourceType.Database };
        }

        private static async Task<ConnectionHealthSnapshot> ProbeDatabaseAsync(
            Connection configured, CancellationToken stoppingToken)
        {
            stoppingToken.ThrowIfCancellationRequested();
            // A missing Sql section or an Unknown format means there is no database to contact,
            // which is NotApplicable rather than a failure.
            if (configured?.Sql == null || configured.Sql.SqlConnectionFormat == DBaseType.Unknown)
                return new ConnectionHealthSnapshot(ConnectionHealthStatus.NotApplicable, DateTimeOffset.UtcNow, null, ConnectionSourceType.None);
            if (configured.Sql.ConnectionMethod == ConnectionMethod.TCP_IP_over_SSH)
                return new ConnectionHealthSnapshot(ConnectionHealthStatus.Unsupported, DateTimeOffset.UtcNow,
                    "Health probing through the application's SSH tunnel is not supported yet.", ConnectionSourceType.None);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                using var connection = SqlHelper.MakeConnection(configured.Sql);
                if (connection is Microsoft.Data.Sqlite.SqliteConnection sqlite)
                {
                    // Open without creating a missing database, disable pooling, and fail fast.
                    var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(sqlite.ConnectionString)
                    { Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 5 };
                    // A ":memory:" source would open a new, empty private database, so success
                    // there would prove nothing about the application's data.
                    if (builder.DataSource == ":memory:")
                        return new ConnectionHealthSnapshot(ConnectionHealthStatus.Unsupported, DateTimeOffset.UtcNow,
                            "An independent connection cannot verify the application's in-memory database.", ConnectionSourceType.None);
                    // A connection string can only be replaced while the connection is closed, so
                    // this step must stay before OpenAsync.
                    sqlite.ConnectionString = builder.ToString();
                }
                await connection.OpenAsync(timeout.Token).ConfigureAwait(false);
                using var command = connection.CreateCommand();
                command.CommandTimeout = 5;
                // Oracle, DB2 and Firebird require a FROM clause, so their queries use each
                // engine's built-in one-row table. The other engines accept a bare SELECT 1.
                command.CommandText = configured.Sql.SqlFormat switch
                {
                    DBaseType.Oracle => "SELECT 1 FROM DUAL",
                    DBaseType.DB2 => "SELECT 1 FROM SYSIBM.SYSDUMMY1",
                    DBaseType.Firebird => "SELECT 1 FROM RDB$DATABASE",
                    _ => "SELECT 1"
                };
                // The returned value is ignored; completing the round trip is the only signal of
                // health.
                await command.ExecuteScalarAsync(timeout.Token).ConfigureAwait(false);
                return new ConnectionHealthSnapshot(ConnectionHealthStatus.Reachable, DateTimeOffset.UtcNow, null, ConnectionSourceType.None);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                return Failure(ex, timeout.IsCancellationRequested);
            }
        }

        /// <summary>
        /// The chain fixes the precedence: timeout first, then the PostgreSQL SQLSTATE, then
        /// MySQL's own error number, then any other DbException with its ErrorCode, and otherwise
        /// only the exception type name. The MySQL test must precede the DbException test because
        /// that exception type is itself a DbException.
        /// </summary>
        private static ConnectionHealthSnapshot Failure(Exception ex, bool timedOut) =>
            new(ConnectionHealthStatus.Unavailable, DateTimeOffset.UtcNow,
                timedOut ? "Probe timed out" :
                ex is PostgresException pg ? $"PostgreSQL SQLSTATE {pg.SqlState}" :
                // the provider's own code: its DbException.ErrorCode is the same for every error
                ex is MySqlConnector.MySqlException my ? $"MySQL error {my.ErrorCode}" :
                ex is DbException db ? $"{ex.GetType().Name}; provider error {db.ErrorCode}" :
                ex.GetType().Name, ConnectionSourceType.None);
    }
}
