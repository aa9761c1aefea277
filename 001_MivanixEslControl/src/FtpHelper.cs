/*
 * Keeps one FluentFTP client shared by all calls, and uses it to check for, download and upload a
 * product CSV file whose remote directory and file name come from DatabaseSettings. GetFtpClient
 * reuses the cached client only while the connection's FTP settings match the ones it was built
 * with. Downloads keep a local copy named dbase.csv in the output folder. LatestDbaseDownload
 * holds the remote modification time of that copy, so an unchanged file is not fetched again. When
 * loading fails, the last local copy is used instead. The class also simplifies directory paths
 * and tests a connection.
 */
using FluentFTP;
using FluentFTP.Helpers;
using FluentFTP.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;



namespace Mivanix.EslControl
{
    public static class FtpHelper
    {
        /// <summary>
        /// Static state shared by every caller; the lastKnown fields hold the settings
        /// currentClient was created with.
        /// </summary>
        private static FtpClient currentClient = null;
        private static string lastKnownHost = null;
        private static string lastKnownUser = null;
        private static string lastKnownPassword = null;
        private static int lastKnownPort = 0;

        /// <summary>
        /// Returns the cached client only if it is authenticated and all four settings still match.
        /// Otherwise it disposes the cached client and builds a new, unconnected one, and callers
        /// must call AutoConnect. A client that was created but never authenticated is therefore
        /// replaced on the next call.
        /// </summary>
        public static FluentFTP.FtpClient GetFtpClient(Connection connection)
        {
            if (currentClient is not null)
            {
                // The password is compared in its stored encrypted form, so any change to that
                // string counts as a new setting.
                if (currentClient.IsAuthenticated &&
                    lastKnownHost == connection.Ftp.HostName &&
                    lastKnownUser == connection.Ftp.UserName &&
                    lastKnownPassword == connection.Ftp.Password &&
                    lastKnownPort == connection.Ftp.Port)
                {
                    return currentClient;
                }
                currentClient.Dispose();
                lastKnownPassword = null;
                lastKnownUser = null;
                lastKnownHost = null;
                lastKnownPort = 0;
            }


            lastKnownHost = connection.Ftp.HostName;
            lastKnownUser = connection.Ftp.UserName;
            lastKnownPassword = connection.Ftp.Password;
            lastKnownPort = connection.Ftp.Port;
            // The password is decrypted only to hand it to the client; the cached copy stays
            // encrypted. Auto encryption lets FluentFTP try TLS and continue without it when the
            // server does not offer it.
            currentClient = new FtpClient(lastKnownHost, lastKnownUser, lastKnownPassword.DecryptString().ToInsecureString(), lastKnownPort)
            {
                Config = new FtpConfig
                {
                    EncryptionMode = FtpEncryptionMode.Auto
                }
            };
            currentClient.ValidateCertificate += OnValidateCertificate;
            return currentClient;
        }


        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors is None; a name mismatch, a chain
        /// error or a missing certificate rejects the TLS session.
        /// </summary>
        private static void OnValidateCertificate(FluentFTP.Client.BaseClient.BaseFtpClient control, FtpSslValidationEventArgs e)
        {
            if (e.PolicyErrors != System.Net.Security.SslPolicyErrors.None)
            {
                e.Accept = false;
                return;
            }
            e.Accept = true;
        }

        /// <summary>
        /// Remote modification time of the file behind the local dbase.csv, set after a stored
        /// download or an upload. Null means nothing has been recorded in this process, which
        /// forces a download.
        /// </summary>
        public static DateTime? LatestDbaseDownload { get; set; }


        

        /// <summary>
        /// Reports false on failed authentication or on any exception, logging through Trace
        /// instead of throwing.
        /// </summary>
        public static bool DatabaseExists(Connection connection)
        {
            try
            {
                FtpClient client = GetFtpClient(connection);
                client.AutoConnect();

                if (client.IsAuthenticated)
                {
                    client.SetWorkingDirectory(DatabaseSettings.Default.Settings.Tables.Data.GetFtpDirectoryName());
                    return client.FileExists(DatabaseSettings.Default.Settings.Tables.Data.GetFtpFileName());
                }
                Trace.WriteLine("Credentials for FTP server incorrect. Connection was made, but authentication failed.");
                return false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("FTP Connection failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the product table, downloading it only when the remote file looks newer than the
        /// local copy. Any failure falls back to parsing the existing local dbase.csv, and returns
        /// null if there is none.
        /// </summary>
        public static DataTable GetProductTable(Connection connection)
        {
            FtpClient client = GetFtpClient(connection);

            try
            {
                client.AutoConnect();
                if (client.IsAuthenticated)
                {
                    DateTime? dbaseTime = null;
                    bool downloaded = false;
                    string filePath = Path.Combine(Properties.Settings.Default.OutputFolder, "dbase.csv");
                    bool fileExists = File.Exists(filePath);
                    // Only download new file if the age is not the same
                    try { dbaseTime = client.GetModifiedTime(DatabaseSettings.Default.Settings.Tables.Data); }
                    catch (Exception ex) { Trace.WriteLine("FTP Could not check file age. Error: " + ex.Message); }
                    // Example: a local copy exists, 10:00 is recorded, and the server reports
                    // 10:05, so the file is downloaded. If GetModifiedTime failed, dbaseTime stays
                    // null and the local copy is reused, as long as a time is recorded and the
                    // file exists.
                    if (!fileExists || LatestDbaseDownload is null || (dbaseTime.HasValue && LatestDbaseDownload != dbaseTime))
                    {
                        // Downloading to a unique temp file keeps a failed or partial transfer
                        // from overwriting the local copy.
                        string tempPath = Path.Combine(Path.GetTempPath(), $"dbase_{Guid.NewGuid()}.csv");
                        client.SetWorkingDirectory(DatabaseSettings.Default.Settings.Tables.Data.GetFtpDirectoryName());
                        // The finally block also runs when DownloadFile throws. The exception then
                        // reaches the outer catch and its local fallback.
                        try { downloaded = client.DownloadFile(tempPath, DatabaseSettings.Default.Settings.Tables.Data.GetFtpFileName()).IsSuccess(); }
                        finally { if (!downloaded && File.Exists(tempPath)) File.Delete(tempPath); }
                        // On success the fresh temp file is parsed; otherwise parsing uses the
                        // existing local copy.
                        if (downloaded) filePath = tempPath;
                    }
                    DatabaseHelper.DataObject result = DatabaseHelper.LoadCsvDataTable(filePath,
                                                                                       "products",
                                                                                       DatabaseSettings.Default.Settings.FieldSeparatorChar,
                                                                                       DatabaseSettings.Default.Settings.Data.PrimaryKey,
                                                                                       DatabaseSettings.Default.Settings.Data.Columns?.DisplayNames,
                                                                                       DatabaseSettings.Default.Settings.Data.Columns?.ParsedNames);
                    // Rows that failed to parse are only logged; the table holding the remaining
                    // rows is still returned.
                    if (result.LastException is not null) EslController.LogException($"Error parsing file, could not add {result.Exceptions} rows: {result.LastException}");
                    DataTable table = result.Table;
                    if (downloaded)
                    {
                        // filePath is the temp file here. The parsed table, not the raw download,
                        // is then written to dbase.csv.
                        if (File.Exists(filePath)) File.Delete(filePath);
                        try
                        {
                            DatabaseHelper.CreateCSVFile(table, Path.Combine(Properties.Settings.Default.OutputFolder, "dbase.csv"));
                            // The time is recorded only after the local copy is saved. If the save
                            // fails, the next call downloads again.
                            LatestDbaseDownload = dbaseTime;
                        }
                        catch (Exception ex) { Trace.WriteLine($"Downloaded FTP database could not be stored: {ex}"); }
                    }
                    return table;
                }
                else
                {
                    EslController.LogException("Credentials for FTP server incorrect. Connection was made, but authentication failed.");
                    // Thrown so that the catch below handles an authentication failure like any
                    // other error, by loading the local copy.
                    throw new Exception("FTP's GetProductTable() method failed.");
                }
            }
            catch (Exception ex)
            {
                EslController.LogException("Error loading file from FTP: " + ex.Message);

                string filePath = Path.Combine(Properties.Settings.Default.OutputFolder, "dbase.csv");
                
                if (!File.Exists(filePath)) return null;

                DatabaseHelper.DataObject result = DatabaseHelper.LoadCsvDataTable(filePath,
                                                                                        "products",
                                                                                        DatabaseSettings.Default.Settings.FieldSeparatorChar,
                                                                                        DatabaseSettings.Default.Settings.Data.PrimaryKey,
                                                                                        DatabaseSettings.Default.Settings.Data.Columns?.DisplayNames,
                                                                                        DatabaseSettings.Default.Settings.Data.Columns?.ParsedNames);


                EslController.LogMessage("Falling back to last known database from FTP server.");
                return result.Table;
            }
        }

        /// <summary>
        /// Writes the table to the local dbase.csv first and then uploads that same file, so the
        /// local copy and the server copy match. Errors inside the try are logged, not thrown to
        /// the caller.
        /// </summary>
        public static void SetProductTable(Connection connection, DataTable productTable)
        {
            FtpClient client = GetFtpClient(connection);
            try
            {
                client.AutoConnect();
                if (client.IsAuthenticated)
                {
                    string outputFile = Path.Combine(Properties.Settings.Default.OutputFolder, "dbase.csv");
                    try { DatabaseHelper.CreateCSVFile(productTable, outputFile); }
                    catch (UnauthorizedAccessException ex)
                    {
                        // An access error while saving is reported as fatal and rethrown. The
                        // outer catch logs it, and the upload is skipped.
                        EslController.LogFatalException("Could not save '" + outputFile + "'. Please verify you have full read/write access in the configured Output folder!", "Warning");
                        throw new Exception(ex.Message);
                    }
                    using (FileStream fileStream = File.OpenRead(outputFile))
                    {
                        client.SetWorkingDirectory(DatabaseSettings.Default.Settings.Tables.Data.GetFtpDirectoryName());
                        if (client.UploadStream(fileStream, DatabaseSettings.Default.Settings.Tables.Data.GetFtpFileName()).IsFailure())
                        {
                            EslController.LogException("Unknown error uploading file to FTP server.");
                        }
                        else
                        {
                            // Recording the server's new modification time keeps the next
                            // GetProductTable call from downloading the file that was just
                            // uploaded.
                            LatestDbaseDownload = client.GetModifiedTime(DatabaseSettings.Default.Settings.Tables.Data);
                        }
                    }
                }
                else EslController.LogException("Credentials for FTP server incorrect. Connection was made, but authentication failed.");
            }
            catch (Exception ex)
            {
                EslController.LogException("Error uploading file to FTP server: " + ex.Message +
                                           ex.InnerException?.Message);
            }
        }


        /// <summary>
        /// Splits the path on whichever separator yields more parts, then resolves ".." against the
        /// earlier segments. Example: "a/b/../c" splits into a, b, .., c and gives "a/c". A ".."
        /// with nothing before it is dropped, so "../x" gives "x". "." segments and empty segments,
        /// including a leading one, are kept.
        /// </summary>
        public static string SimplifyDirectoryPath(string path)
        {
            string[] linuxPath = path.Split('/');
            string[] windowsPath = path.Split('\\');
            string[] directoryTree;
            char delimiter;

            // Figure out which path is correct
            if (linuxPath.Length > windowsPath.Length)
            {
                directoryTree = linuxPath;
                delimiter = '/';
            }
            else if (linuxPath.Length < windowsPath.Length)
            {
                directoryTree = windowsPath;
                delimiter = '\\';
            }
            else
            {
                directoryTree = linuxPath;
                // On a tie, such as a path with no separators, the '/' split is used, and
                // backslash is the joining delimiter only if the path contains one.
                delimiter = path.Contains('\\') ? '\\' : '/';
            }


            // Simplify
            Stack<string> stack = new Stack<string>();
            foreach (string directory in directoryTree)
            {
                if (directory != "..") stack.Push(directory);
                else if (stack.Count > 0) stack.Pop();
            }
            // A Stack enumerates from the top, so Reverse puts the segments back in their original
            // order.
            return string.Join(delimiter, stack.Reverse().ToArray());
        }


        /// <summary>
        /// Success requires only a connection, not authentication. The client is returned through
        /// the out parameter whether or not the test succeeds.
        /// </summary>
        public static bool TestConnection(Connection connection, out string errorMessage, out FtpClient client)
        {
            errorMessage = "";
            client = GetFtpClient(connection);
            try
            {
                client.AutoConnect();
                // Being unconnected after AutoConnect is turned into an FtpException, so it is
                // reported with the same message prefix as FluentFTP's own errors.
                if (!client.IsConnected) throw new FtpException("Could not connect to FTP server. Is the port correct/open and the server available?");
                return true;
            }
            catch (FtpException ex)
            {
                errorMessage = "Connection to FTP server failed. Error: " + ex.Message;
                EslController.LogException(errorMessage);
            }
            catch (Exception ex)
            {
                errorMessage = "Connection to FTP server failed. Generic error: " + ex.Message;
                EslController.LogException(errorMessage);
            }
            return false;
        }
    }
}
