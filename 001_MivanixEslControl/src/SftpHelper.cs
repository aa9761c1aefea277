/*
 * Connects to an SFTP server described by a Connection, checks the host key against a stored
 * SHA256 fingerprint, and offers file operations that refuse paths without a file name.
 * GetProductTable is the main flow. It reads the remote CSV's size and write time and asks the
 * shared SftpCsvSyncState whether to download. If so, it waits for the file to stop changing,
 * downloads it to a temporary file and hashes it. It then either returns the already imported
 * table, or parses the CSV and stores the parsed table as the local dbase.csv archive, falling
 * back to that archive on failure. SetProductTable writes a table to the archive and uploads it,
 * and LastImportError and LastImportRejected carry the outcome of the latest import attempt.
 */
using Newtonsoft.Json;
using Mivanix.EslControl.Languages;
using Mivanix.EslControl.Properties;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;

namespace Mivanix.EslControl
{
    public static class SftpHelper
    {
        /// <summary>
        /// One state for the whole process; GetProductTable, RecordSuccessfulSync and the
        /// LatestDbaseDownload setter all read or change it.
        /// </summary>
        private static readonly SftpCsvSyncState CsvSyncState = new SftpCsvSyncState();

        public static SftpClient GetSftpClient(Connection connection, bool logHostKeyErrors = true)
        {
            var sshConnection = connection.Ssh;
            var expectedFingerprint = sshConnection.HostKeyFingerprint?.Trim();
            // With host key checking on, a missing or malformed fingerprint fails before any
            // client is created.
            if (sshConnection.VerifyHostKey && !IsValidHostKeyFingerprint(expectedFingerprint))
                throw new ArgumentException(Strings.SftpHostKeyFingerprintInvalid);
            SftpClient client;

            if (!sshConnection.UseKeyFile)
            {
                // password based authentication
                client = new SftpClient(sshConnection.HostName, sshConnection.Port, sshConnection.UserName,
                    SecureStringExt.DecryptString(sshConnection.Password).ToInsecureString());
            }
            else
            {
                if (connection.Ssh.KeyFile == null)
                    throw new Exception("SSH private key file error: make sure the key file is a valid OpenSSH key file and the password is correct.");

                // Both methods use the same user name; the password method is given the key file's
                // password, not the account password.
                var authMethods = new List<AuthenticationMethod>
                {
                    new PasswordAuthenticationMethod(connection.Ssh.UserName, SecureStringExt.DecryptString(connection.Ssh.KeyFilePassword).ToInsecureString()),
                    new PrivateKeyAuthenticationMethod(connection.Ssh.UserName, connection.Ssh.KeyFile),
                };
                client = new SftpClient(new Renci.SshNet.ConnectionInfo(connection.Ssh.HostName, connection.Ssh.Port, connection.Ssh.UserName, authMethods.ToArray()));
            }
            // lower timeouts to avoid file lock timeouts on controller
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
            client.OperationTimeout = TimeSpan.FromSeconds(60);
            // The handler compares the server key's SHA-256 fingerprint, prefixed with 'SHA256:',
            // with the configured value by exact ordinal match. On a mismatch it optionally logs,
            // then throws so the connection does not proceed.
            if (sshConnection.VerifyHostKey)
            {
                client.HostKeyReceived += (_, args) =>
                {
                    var actualFingerprint = "SHA256:" + args.FingerPrintSHA256;
                    args.CanTrust = string.Equals(expectedFingerprint, actualFingerprint, StringComparison.Ordinal);
                    if (!args.CanTrust)
                    {
                        var message = $"SFTP server identity mismatch for {sshConnection.HostName}:{sshConnection.Port}. Expected {expectedFingerprint}; received {actualFingerprint}. Connection rejected before authentication.";
                        if (logHostKeyErrors)
                            EslController.LogException(message);
                        throw new SshConnectionException(message);
                    }
                };
            }
            return client;
        }

        /// <summary>
        /// Download a file from the SFTP server
        /// </summary>
        public static void DownloadFile(SftpClient client, string remotePath, Stream destination)
        {
            // Copies the whole remote stream into destination from its current position; this
            // method neither rewinds nor closes destination.
            using var file = client.OpenRead(remotePath);
            file.CopyTo(destination);
        }

        public static void UploadFile(SftpClient client, Stream source, string remotePath)
        {
            if (source is null)
                throw new ArgumentNullException(nameof(source));
            if (!source.CanRead)
                throw new ArgumentException("The upload source must be readable.", nameof(source));
            ValidateFilePath(remotePath);
            // FileMode.Create replaces any existing remote file with the uploaded bytes.
            using var file = client.Open(remotePath, FileMode.Create, FileAccess.Write);
            source.CopyTo(file);
        }

        public static bool FileExists(SftpClient client, string remotePath)
        {
            // A not-found error from the lookup reports false instead of throwing, and so does a
            // directory; other errors still propagate.
            try
            {
                var file = FindFile(client, remotePath);
                return file != null && !file.IsDirectory;
            }
            catch (SftpPathNotFoundException)
            {
                return false;
            }
        }

        public static Renci.SshNet.Sftp.SftpFileAttributes GetFileAttributes(SftpClient client, string remotePath)
        {
            return RequireFile(client, remotePath).Attributes;
        }

        public static void DeleteFile(SftpClient client, string remotePath)
        {
            RequireFile(client, remotePath).Delete();
        }

        /// <summary>
        /// Example: directory 'out\csv/' and 'a.csv' give 'out/csv/a.csv'; directory '/' gives
        /// '/a.csv'; a null or empty directory returns just 'a.csv'. The name is validated first,
        /// so it cannot be blank, '.' or '..', nor hold any separator.
        /// </summary>
        public static string CombineRemotePath(string directory, string fileName)
        {
            ValidateFilePath(fileName);
            if (fileName.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new ArgumentException("A remote file name must not contain directory separators.", nameof(fileName));
            directory = (directory ?? string.Empty).Replace('\\', '/');
            return directory.Length > 0 ? directory.TrimEnd('/') + "/" + fileName : fileName;
        }

        /// <summary>
        /// Turns a null lookup into SftpPathNotFoundException and a directory into IOException, so
        /// GetFileAttributes and DeleteFile act only on an exactly named regular file.
        /// </summary>
        private static Renci.SshNet.Sftp.ISftpFile RequireFile(SftpClient client, string remotePath)
        {
            var file = FindFile(client, remotePath);
            if (file is null)
                throw new SftpPathNotFoundException("Remote file not found: " + remotePath);
            if (file.IsDirectory)
                throw new IOException("Remote file path refers to a directory: " + remotePath);
            return file;
        }

        /// <summary>
        /// First asks the server for the path directly. That result is accepted only when it is not
        /// a directory and its reported full name equals the lexically normalised path, compared
        /// ordinally. Otherwise it lists the parent directory and returns the entry whose name
        /// matches exactly, which may be a directory, so callers check that. Null means no exact
        /// match.
        /// </summary>
        private static Renci.SshNet.Sftp.ISftpFile FindFile(SftpClient client, string remotePath)
        {
            ValidateFilePath(remotePath);
            var direct = client.Get(remotePath);
            if (!direct.IsDirectory && string.Equals(direct.FullName, ExpectedRemotePath(client, remotePath), StringComparison.Ordinal))
                return direct;

            var slashIndex = remotePath.LastIndexOf('/');
            // No slash means the working directory '.', a single leading slash means root,
            // otherwise everything before the last slash is used; 'a/b.csv' lists 'a'.
            var directory = slashIndex < 0 ? "." : slashIndex == 0 ? "/" : remotePath.Substring(0, slashIndex);
            var name = remotePath.Substring(slashIndex + 1);
            foreach (var item in client.ListDirectory(directory))
            {
                if (string.Equals(item.Name, name, StringComparison.Ordinal))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Builds an absolute path without contacting the server. Relative input is joined to the
        /// working directory, empty and '.' segments are dropped, and '..' pops one segment but
        /// never climbs above root. Example: working directory '/home/u' and 'data/../x.csv' give
        /// '/home/u/x.csv'.
        /// </summary>
        private static string ExpectedRemotePath(SftpClient client, string remotePath)
        {
            var input = remotePath.StartsWith("/", StringComparison.Ordinal)
                ? remotePath
                : client.WorkingDirectory.TrimEnd('/') + "/" + remotePath;
            var segments = new List<string>();
            foreach (var segment in input.Split('/'))
            {
                if (segment.Length == 0 || segment == ".")
                    continue;
                if (segment == "..")
                {
                    if (segments.Count > 0)
                        segments.RemoveAt(segments.Count - 1);
                    continue;
                }
                segments.Add(segment);
            }
            return "/" + string.Join("/", segments);
        }

        /// <summary>
        /// Rejects paths that name no file: blank, ending in '/', or '.' or '..' alone or as the
        /// last segment. Backslashes are not treated as separators here.
        /// </summary>
        private static void ValidateFilePath(string remotePath)
        {
            if (string.IsNullOrWhiteSpace(remotePath) ||
                remotePath.EndsWith("/", StringComparison.Ordinal) ||
                remotePath == "." || remotePath == ".." ||
                remotePath.EndsWith("/.", StringComparison.Ordinal) ||
                remotePath.EndsWith("/..", StringComparison.Ordinal))
            {
                throw new ArgumentException("A remote file path must include a file name.", nameof(remotePath));
            }
        }

        /// <summary>
        /// A SHA-256 digest is 32 bytes, which is 43 base64 characters without padding; with the
        /// 7-character 'SHA256:' prefix that makes 50. Appending one '=' makes the text decodable,
        /// and re-encoding must reproduce the same 43 characters, so a last character carrying
        /// stray low bits is rejected.
        /// </summary>
        public static bool IsValidHostKeyFingerprint(string fingerprint)
        {
            var value = fingerprint?.Trim();
            if (value is null || value.Length != 50 || !value.StartsWith("SHA256:", StringComparison.Ordinal))
                return false;
            try
            {
                var encoded = value.Substring(7);
                var decoded = Convert.FromBase64String(encoded + "=");
                return decoded.Length == 32 && Convert.ToBase64String(decoded).TrimEnd('=') == encoded;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Setting this from outside resets the CSV sync state, so the next GetProductTable
        /// downloads again; RecordSuccessfulSync writes the field directly and so avoids that
        /// reset.
        /// </summary>
        public static DateTime? LatestDbaseDownload
        {
            get => _latestDbaseDownload;
            set
            {
                _latestDbaseDownload = value;
                CsvSyncState.Reset();
            }
        }

        private static DateTime? _latestDbaseDownload = null;

        /// <summary>
        /// Reuse is refused after a rejected import. For read-only data it is also refused while
        /// any rows of local changes exist.
        /// </summary>
        internal static bool CanReuseImportedProducts => !LastImportRejected && (DatabaseSettings.Default.Settings.Data.Writeable || (ProductTableHelper.TryGetLocalChangesDataTable()?.Rows.Count ?? 0) == 0);

        /// <summary>
        /// Serialises the connection target, remote and archive paths, delimiter and data settings
        /// to JSON. Changing any of them gives another string, which makes NeedsDownload true and
        /// TryReuse false; the password is not part of it.
        /// </summary>
        private static string CsvSourceIdentity(Connection connection, string archivePath)
        {
            var settings = DatabaseSettings.Default.Settings;
            var data = settings.Data;
            return JsonConvert.SerializeObject(new
            {
                Host = connection.Ssh.HostName,
                Port = connection.Ssh.Port,
                UserName = connection.Ssh.UserName,
                RemotePath = settings.Tables.Data,
                ArchivePath = archivePath,
                Delimiter = settings.FieldSeparatorChar,
                data.PrimaryKey,
                data.Columns,
                data.Option,
                data.Writeable,
                data.RequireCsvHeader,
                data.StrictCsvValidation,
                OverwriteLocalChanges = settings.OverwriteLocalChanges,
            });
        }

        /// <summary>
        /// Null when the archive file does not exist, which NeedsDownload treats as requiring a
        /// download.
        /// </summary>
        private static SftpFileVersion? LocalArchiveVersion(string path)
        {
            var file = new FileInfo(path);
            return file.Exists ? new SftpFileVersion(file.Length, file.LastWriteTimeUtc) : new SftpFileVersion?();
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the file bytes, always 64 characters.
        /// </summary>
        internal static string CalculateCsvFingerprint(string path)
        {
            using var stream = File.OpenRead(path);
            using var sha256 = SHA256.Create();
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Takes a marker as returned by GetProductTable with the table in use; whether that table
        /// is tracked for reuse depends on CanReuseImportedProducts at this moment.
        /// </summary>
        internal static void RecordSuccessfulSync(SftpCsvSyncMarker marker, System.Data.DataTable table)
        {
            CsvSyncState.Remember(marker.Source, marker.RemoteVersion, marker.ArchiveVersion, marker.Fingerprint, table, CanReuseImportedProducts);
            _latestDbaseDownload = marker.RemoteVersion.ModifiedUtc;
        }

        public static string LastImportError { get; private set; }
        public static bool LastImportRejected { get; private set; }

        /// <summary>
        /// A failure without csvRejected clears LastImportRejected, so only a CSV rejection blocks
        /// later reuse.
        /// </summary>
        private static void ReportImportFailure(string message, bool csvRejected = false)
        {
            ProductSyncResult.RecordError(message);
            LastImportError = message;
            LastImportRejected = csvRejected;
            EslController.LogException(message);
        }

        /// <summary>
        /// A missing file and a connection failure are both recorded as import failures; every
        /// exception is caught and turned into false.
        /// </summary>
        public static bool DatabaseExists(Connection connection)
        {
            try
            {
                using var sftp = GetSftpClient(connection);
                sftp.Connect();
                if (sftp.IsConnected)
                {
                    var remotePath = DatabaseSettings.Default.Settings.Tables.Data;
                    var exists = FileExists(sftp, remotePath);
                    if (!exists)
                        ReportImportFailure($"SFTP CSV file not found at the configured path '{remotePath}' on {connection.Ssh.HostName}:{connection.Ssh.Port}.");
                    return exists;
                }
                ReportImportFailure("SFTP CSV connection check failed: could not connect to the server.");
                return false;
            }
            catch (Exception ex)
            {
                ReportImportFailure("SFTP CSV connection check failed: " + ex.Message);
                return false;
            }
        }

        public static DataTable GetProductTable(Connection connection) => GetProductTable(connection, out _);

        /// <summary>
        /// syncMarker is set only when both the remote version and the local archive version are
        /// known, either on reuse or after a parse; on the fallback path it stays null.
        /// </summary>
        internal static DataTable GetProductTable(Connection connection, out SftpCsvSyncMarker? syncMarker)
        {
            syncMarker = null;
            var rejection = false;
            string temp = null;
            try
            {
                using var sftp = GetSftpClient(connection);
                sftp.Connect();
                if (sftp.IsConnected)
                {
                    var returnDatabase = false;
                    // Starts as the remembered hash, so when no download happens TryReuse compares
                    // that hash with itself.
                    var fingerprint = CsvSyncState.Fingerprint;
                    var archivePath = Path.Combine(Settings.Default.NormalizedOutputFolder, "dbase.csv");
                    var sourceIdentity = CsvSourceIdentity(connection, archivePath);
                    var archiveVersion = LocalArchiveVersion(archivePath);
                    var remotePath = DatabaseSettings.Default.Settings.Tables.Data;
                    var primaryVersion = ReadVersion();
                    // A failed metadata read also forces a download, since there is nothing to
                    // compare.
                    if (!primaryVersion.HasValue || CsvSyncState.NeedsDownload(sourceIdentity, primaryVersion.Value, archiveVersion))
                    {
                        // A GUID name gives each download its own temp file; the finally block
                        // deletes it.
                        temp = Path.Combine(Settings.GetTempPath(), $"dbase_{Guid.NewGuid()}.csv");
                        // With no initial version the stability wait returns null without polling,
                        // and only the download runs.
                        primaryVersion = SftpFileStability.WaitForStableVersion(primaryVersion, ReadVersion, System.Threading.Thread.Sleep, EslController.LogException);
                        using (var outStream = File.OpenWrite(temp))
                        {
                            DownloadFile(sftp, remotePath, outStream);
                            if (primaryVersion.HasValue)
                            {
                                var after = ReadVersion();
                                // outStream.Length is the number of bytes written, compared with
                                // the size read before the download.
                                SftpFileStability.EnsureUnchanged(primaryVersion.Value, after, outStream.Length);
                                // After a failed post-download read the version is dropped, so no
                                // marker can be built and the state is reset below.
                                if (!after.HasValue)
                                    primaryVersion = null;
                            }
                        }
                        if (!primaryVersion.HasValue)
                            CsvSyncState.Reset();
                        fingerprint = CalculateCsvFingerprint(temp);
                        returnDatabase = true;
                    }
                    sftp.Disconnect();
                    // LastImportRejected is already false here, because CanReuseImportedProducts
                    // requires it.
                    if (primaryVersion.HasValue && CsvSyncState.TryReuse(sourceIdentity, archiveVersion, ProductTableHelper.ProductTable, CanReuseImportedProducts, fingerprint, out var cachedTable))
                    {
                        syncMarker = new SftpCsvSyncMarker(sourceIdentity, primaryVersion.Value, archiveVersion.Value, fingerprint);
                        LastImportError = null;
                        ProductTableHelper.DataConnectionOK = true;
                        return cachedTable;
                    }
                    DataObject table;
                    try
                    {
                        var settings = DatabaseSettings.Default.Settings;
                        // Fresh downloads are parsed from the temp file with the header
                        // requirement and strict validation as configured. Without a download, the
                        // archive is parsed with both turned off.
                        table = DatabaseHelper.LoadCsvDataTable(returnDatabase ? temp : archivePath, "products", settings.FieldSeparatorChar, settings.Data.PrimaryKey,
                            settings.Data.Columns?.DisplayNames, settings.Data.Columns?.ParsedNames,
                            returnDatabase && settings.Data.RequireCsvHeader, returnDatabase && settings.Data.StrictCsvValidation, settings.Data.Columns?.Id);
                    }
                    catch (FormatException)
                    {
                        // A FormatException from parsing marks the CSV as rejected for the outer
                        // catch before rethrowing.
                        rejection = true;
                        throw;
                    }
                    if (table.Table == null || table.Table.Columns.Count == 0)
                    {
                        EslController.LogException("Database downloaded from SFTP was corrupted and did not contain any data");
                        throw new Exception("SFTP download corrupt");
                    }
                    // Row-level parse errors are recorded and logged, but the table is still used.
                    if (table.LastException != null)
                    {
                        ProductSyncResult.RecordError(table.LastException);
                        EslController.LogException("Error parsing file, could not add " + table.Exceptions.ToString() + " rows: " + table.LastException);
                    }
                    var dt = table.Table;
                    // Parsing only the archive does not clear an earlier rejection; a new download
                    // does.
                    if (returnDatabase || !LastImportRejected)
                    {
                        LastImportError = null;
                        LastImportRejected = false;
                    }
                    ProductTableHelper.DataConnectionOK = true;
                    // Remember the data that was actually imported.
                    if (returnDatabase)
                    {
                        try
                        {
                            // The parsed table, not the raw download, becomes the archive. Its new
                            // size and write time replace archiveVersion, so the next
                            // NeedsDownload compares against this file.
                            DatabaseHelper.CreateCSVFile(dt, Path.Combine(Settings.Default.NormalizedOutputFolder, "dbase.csv"));
                            archiveVersion = LocalArchiveVersion(archivePath);
                        }
                        catch (Exception ex)
                        {
                            // With the archive version unknown no marker is returned, so this
                            // import is not remembered for reuse.
                            archiveVersion = null;
                            ProductSyncResult.RecordError("Downloaded SFTP database could not be stored: " + ex.Message);
                            // The import is still valid in memory. A later sync may retry the local archive.
                            EslController.LogException($"Downloaded SFTP database could not be stored at '{archivePath}': {ex.Message}");
                            Trace.WriteLine($"Downloaded SFTP database could not be stored: {ex}");
                        }
                    }
                    if (archiveVersion.HasValue && primaryVersion.HasValue)
                        syncMarker = new SftpCsvSyncMarker(sourceIdentity, primaryVersion.Value, archiveVersion.Value, fingerprint);
                    return dt;

                    // Reads size and write time of remotePath over the open client; any failure is
                    // logged and becomes null through TryReadVersion.
                    SftpFileVersion? ReadVersion()
                        => SftpFileStability.TryReadVersion(() =>
                        {
                            var attributes = GetFileAttributes(sftp, remotePath);
                            return new SftpFileVersion(attributes.Size, attributes.LastWriteTimeUtc);
                        }, EslController.LogException);
                }
                else
                {
                    EslController.LogException("Could not connect to SFTP server.");
                    throw new Exception("SFTP's Connect() method failed.");
                }
            }
            catch (Exception ex)
            {
                // Rejections are a FormatException from parsing or an unstable file. For them the
                // connection still counts as working, and the message is reported unchanged.
                rejection = rejection || ex is SftpFileUnstableException;
                ProductTableHelper.DataConnectionOK = rejection;
                ReportImportFailure(rejection ? ex.Message : "SFTP CSV import failed; retaining the last successful data if available. " + ex.Message, rejection);
                // Falls back to the archive with header and strict checks off; with no archive the
                // result is null. An exception from this load leaves the method after the finally
                // block runs.
                var databasePathLocked = Path.Combine(Settings.Default.NormalizedOutputFolder, "dbase.csv");
                if (!File.Exists(databasePathLocked))
                    return null;
                var settings = DatabaseSettings.Default.Settings;
                var tableLocked = DatabaseHelper.LoadCsvDataTable(databasePathLocked, "products", settings.FieldSeparatorChar, settings.Data.PrimaryKey,
                    settings.Data.Columns?.DisplayNames, settings.Data.Columns?.ParsedNames, false, false, null);
                EslController.LogMessage("Falling back to last known database from SFTP server.");
                return tableLocked.Table;
            }
            finally
            {
                try
                {
                    // Deletion failures are only logged, so they never replace the method's result
                    // or exception.
                    if (temp != null)
                        if (File.Exists(temp))
                            File.Delete(temp);
                }
                catch (Exception ex)
                {
                    EslController.LogException("Could not delete SFTP temp file in path " + temp + ". Error: " + ex.Message);
                }
            }
        }

        public static void SetProductTable(Connection connection, DataTable productTable)
        {
            try
            {
                using var sftp = GetSftpClient(connection);
                sftp.Connect();
                if (sftp.IsConnected)
                {
                    // The local archive is rewritten first and that same file is uploaded, so both
                    // hold the same content.
                    var databasePath = Path.Combine(Settings.Default.NormalizedOutputFolder, "dbase.csv");
                    try
                    {
                        DatabaseHelper.CreateCSVFile(productTable, databasePath);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // An access error on the archive is logged as fatal, then rethrown as a
                        // plain Exception that the outer catch logs; the upload is skipped.
                        EslController.LogFatalException($"Could not save '{databasePath}'. Please verify you have full read/write access in the configured Output folder!", "Warning", null);
                        throw new Exception(ex.Message);
                    }

                    var remotePath = DatabaseSettings.Default.Settings.Tables.Data;
                    using var file = File.OpenRead(databasePath);
                    try
                    {
                        UploadFile(sftp, file, remotePath);
                        // The remote write time goes through the LatestDbaseDownload setter, which
                        // resets the sync state so the next read downloads the uploaded file
                        // again.
                        LatestDbaseDownload = GetFileAttributes(sftp, remotePath).LastWriteTimeUtc;
                    }
                    catch (Exception ex)
                    {
                        // Upload failures are logged and not rethrown; every failure in this
                        // method ends as a log entry rather than an exception.
                        EslController.LogException($"SFTP CSV write-back failed for '{remotePath}' on {connection.Ssh.HostName}:{connection.Ssh.Port}: {ex.Message}");
                        Trace.WriteLine(ex.ToString());
                    }
                }
                else
                {
                    EslController.LogException($"SFTP CSV write-back could not connect to {connection.Ssh.HostName}:{connection.Ssh.Port}.");
                    Trace.WriteLine("Could not connect to SFTP server.");
                }
            }
            catch (Exception ex)
            {
                EslController.LogException($"SFTP CSV write-back failed on {connection?.Ssh?.HostName}:{connection?.Ssh?.Port}: {ex.Message}");
                Trace.WriteLine(ex.Message);
            }
        }

        public static bool TestConnection(Connection connection, out string SftpConnectionMessage)
        {
            // Null user name and password become empty strings, and a port outside 0 to 65535
            // becomes 22, on the passed connection itself, so the caller's object is changed.
            if (connection.Ssh.UserName == null)
                connection.Ssh.UserName = "";
            if (connection.Ssh.Password == null)
                connection.Ssh.Password = "";
            if (connection.Ssh.Port < 0 || connection.Ssh.Port > 65535)
                connection.Ssh.Port = 22;
            try
            {
                using var sftp = GetSftpClient(connection);
                sftp.Connect();
                SftpConnectionMessage = sftp.IsConnected ? "OK" : "Could not connect to SFTP server.";
                return sftp.IsConnected;
            }
            catch (Exception ex)
            {
                SftpConnectionMessage = ex.Message;
                // Any exception becomes the returned message; only timeouts are also logged.
                if (ex is SshOperationTimeoutException)
                    EslController.LogException($"SFTP connection test timed out on {connection.Ssh.HostName}:{connection.Ssh.Port}: {ex.Message}");
                return false;
            }
        }
    }
}
