/*
 * Downloads a product CSV from a configured HTTP API and feeds it into the product data.
 * DownloadCsv builds a GET request, adding a modified_since query and header for incremental
 * pulls, and reports failure as a string beginning with "ERROR", which TestConnection turns into a
 * bool. GetLatestProductTable writes each download to a timestamped temp file and hands it to the
 * CSV file processor. GetFullProductTable loads a complete table and keeps the last good copy as
 * dbase.csv to fall back on. The static CurrentReloadCounter and LatestDownload are shared across
 * calls and decide whether the next download is full or incremental.
 */
using Mivanix.EslControl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.ComponentModel.DataAnnotations;

namespace Mivanix.EslControl
{
    public static class ApiCsvHelper
    {
        /// <summary>
        /// Time of latest post
        /// </summary>
        public static DateTimeOffset? LatestDownload
        {
            get => latestDownload; set => latestDownload = value;
        }
        /// <summary>
        /// This parameter is increased on each download
        /// This parameter is used to determine if a full database reload is needed.
        /// Setting it to -1 will force a full table reload.
        /// Only use this for testing.
        /// </summary>
        public static int CurrentReloadCounter { get; set; } = -1;

        /// <summary>
        /// Returns true when the counter is -1 or equals CompleteReloadInterval; with an interval
        /// of 3 the counter runs -1, 0, 1, 2, 3, 0, so the values -1 and 3 count as full reloads.
        /// </summary>
        public static bool IsFullReload(Connection dataConnection)
        {
            /* Check if we're doing a full reload */
            return CurrentReloadCounter == dataConnection.ApiCsv.CompleteReloadInterval || CurrentReloadCounter == -1;
        }

        /// <summary>
        /// Returns the response body on success, or a message beginning with "ERROR" on a
        /// non-success status or any exception, so callers go through TestConnection to tell the
        /// two apart. It also advances CurrentReloadCounter and records the server's Date header in
        /// LatestDownload.
        /// </summary>
        private static string DownloadCsv(Connection connection)
        {
            try
            {
                /* Prepare request towards API endpoint */
                var client = HttpClientHelper.GetHttpClient(HttpClientHelper.ClientName.EWSClient);
                HttpRequestMessage request = null;
                string requestedUri = connection.ApiCsv.HostName;

                /* Setup request type */
                switch (connection.ApiCsv.RequestVerb)
                {
                    case HttpVerbs.GET:
                        request = new HttpRequestMessage(HttpMethod.Get, requestedUri);
                        break;
                    default:
                        // Only GET is built; any other configured verb lands in the catch below
                        // and comes back as an ERROR string.
                        throw new FormatException("Unsupported HTTP verb");
                }
                using var requestMessage = request;

                /* Setup special parameters for Incremental reload if applicable */
                if (CurrentReloadCounter > -1 && CurrentReloadCounter < connection.ApiCsv.CompleteReloadInterval)
                {
                    // The timestamp uses the sortable "s" pattern, which drops the offset; with no
                    // earlier download the URL stays unchanged and no header is added.
                    request.RequestUri = new Uri(connection.ApiCsv.HostName + (LatestDownload.HasValue ? $"?modified_since={LatestDownload.Value:s}" : ""));

                    if (LatestDownload.HasValue)
                    {
                        request.Headers.Add("modified_since", LatestDownload.Value.ToString("s"));
                    }
                }

                /* Setup remaining request headers */
                foreach (var requestHeader in connection.ApiCsv.RequestHeaders ?? new Dictionary<string, string>())
                {
                    request.Headers.Add(requestHeader.Key, requestHeader.Value);
                }

                /* Do request and check for success / failure */
                var response = client.SendAsync(request).GetAwaiter().GetResult();
                // Taken from the server's Date header rather than the local clock, and null when
                // the server sends none, which makes the next incremental request go out without
                // modified_since.
                LatestDownload = response.Headers.Date;

                /* Increase the CurrentReloadCounter */
                CurrentReloadCounter = CurrentReloadCounter >= connection.ApiCsv.CompleteReloadInterval ? 0 : CurrentReloadCounter + 1;

                var resultFromServer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return resultFromServer;
                }
                else
                {
                    // A failed status forces the next download to be a full reload, overriding the
                    // increment above.
                    CurrentReloadCounter = -1;
                    return $"ERROR: HttpCode {response.StatusCode}, server information: {resultFromServer}";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                // An exception from building or sending the request leaves CurrentReloadCounter
                // and LatestDownload unchanged.
                return "ERROR: Downloading CSV through API failed. Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Pulls the next table, full or incremental according to the counter, and processes it as
        /// a change file; DataConnectionOK ends true only when download, write and processing all
        /// succeed.
        /// </summary>
        public static void GetLatestProductTable(Connection dataConnection)
        {
            /* Download CSV file to disk and process the file. */
            if (!TestConnection(dataConnection, out string table))
            {
                ProductTableHelper.DataConnectionOK = false;
                ProductSyncResult.RecordError("Downloading latest product table from API CSV failed: " + table);
                EslController.LogException("Downloading latest product table from API CSV failed: " + table);
                return;
            }

            // The second-resolution timestamp gives each run its own file name; the delete below
            // only matters if two runs fall in the same second.
            string fileName = $"products_apicsv_{DateTime.Now:yyyyMMdd_HHmmss}.csv";

            string outPath = Path.Combine(Properties.Settings.GetTempPath(), fileName);

            try
            {
                if (File.Exists(outPath))
                    File.Delete(outPath);

                /* Write the downloaded csv-database to disk */
                File.WriteAllText(outPath, table, System.Text.Encoding.UTF8);

            }
            catch (Exception ex)
            {
                ProductTableHelper.DataConnectionOK = false;
                ProductSyncResult.RecordError("Could not write API-CSV changefile to disk. Error: " + ex.Message);
                EslController.LogException("Could not write API-CSV changefile to disk. Error: " + ex.Message);
                return;
            }

            /* Process the file */
            int result = EslFileWatcher.FileSystemWatcher_ProcessCsvFile(outPath, false, false);
            if (result < 0)
            {
                ProductTableHelper.DataConnectionOK = false;
                ProductSyncResult.RecordError("Could not process the latest product table from API CSV.");
                EslController.LogException("Could not process the latest product table from API CSV.");
                return;
            }
            ProductTableHelper.DataConnectionOK = true;
        }

        /// <summary>
        /// Forces a full download and returns the parsed products table, falling back to the stored
        /// dbase.csv when the download fails or yields no columns, and returning null when no
        /// usable copy exists.
        /// </summary>
        public static System.Data.DataTable GetFullProductTable(Connection dataConnection)
        {
            /* Initialize full table reload */
            CurrentReloadCounter = -1;
            LatestDownload = null;
            // The download goes to a unique temp file first so the stored copy is only replaced
            // after the new file has parsed.
            string tempOutPath = Path.Combine(Properties.Settings.GetTempPath(), $"dbase_{Guid.NewGuid()}.csv");
            string outPath = Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, "dbase.csv");

            DataObject dataObject = null;
            bool connectionSuccess;

            // When DownloadCsv fails, table holds the error text, which is logged in the else
            // branch.
            if ((connectionSuccess = TestConnection(dataConnection, out string table)))
            {
                File.WriteAllText(tempOutPath, table, System.Text.Encoding.UTF8);
                dataObject = DatabaseHelper.LoadCsvDataTable(tempOutPath, "products", DatabaseSettings.Default.Settings.FieldSeparatorChar, DatabaseSettings.Default.Settings.Data.PrimaryKey, DatabaseSettings.Default.Settings.Data.Columns?.DisplayNames, DatabaseSettings.Default.Settings.Data.Columns?.ParsedNames);

                /* Incorrectly formatted CSV-file */
                if (dataObject.Table == null || dataObject.Table.Columns.Count == 0)
                {
                    ProductSyncResult.RecordError("Downloading full product table from API CSV failed, file with incorrect formatting received.");
                    EslController.LogException("Downloading full product table from API CSV failed, file with incorrect formatting received.");
                    // Clearing the flag routes this case into the fallback below and keeps the
                    // malformed file from replacing dbase.csv.
                    connectionSuccess = false;
                }
                else
                    ProductTableHelper.DataConnectionOK = true;
            }
            else
            {
                ProductSyncResult.RecordError("Downloading product table from API CSV failed: " + table);
                EslController.LogException("Downloading product table from API CSV failed: " + table);
            }
            if (!connectionSuccess)
            {
                ProductTableHelper.DataConnectionOK = false;
                if (File.Exists(outPath) == false)
                {
                    ProductSyncResult.RecordError("API CSV download failed but there is no existing database to fall back on");
                    EslController.LogException("API CSV download failed but there is no existing database to fall back on");
                    return null;
                }
                EslController.LogMessage("Falling back to last known database from API CSV");
                dataObject = DatabaseHelper.LoadCsvDataTable(outPath, "products", DatabaseSettings.Default.Settings.FieldSeparatorChar, DatabaseSettings.Default.Settings.Data.PrimaryKey, DatabaseSettings.Default.Settings.Data.Columns?.DisplayNames, DatabaseSettings.Default.Settings.Data.Columns?.ParsedNames);

                /* Incorrectly formatted CSV-file */
                if (dataObject.Table == null || dataObject.Table.Columns.Count == 0)
                {
                    ProductSyncResult.RecordError("Could not fall back on the existing database, file is corrupted");
                    EslController.LogException("Could not fall back on the existing database, file is corrupted");
                    return null;
                }
            }
            /* Log errors if needed */
            if (dataObject != null && dataObject.LastException != null)
            {
                ProductSyncResult.RecordError(dataObject.LastException);
                EslController.LogException("Error parsing API-CSV database, could not add " + dataObject.Exceptions + " rows: " + dataObject.LastException);
            }

            /* Replace database file with latest downloaded version */
            if (connectionSuccess)
            {
                try
                {
                    // The previous database is kept as dbase.csv.tmp, replacing any older backup,
                    // before the new download takes its place.
                    string currentBackupPath = Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, "dbase.csv.tmp");
                    if (File.Exists(outPath))
                    {
                        if (File.Exists(currentBackupPath))
                            File.Delete(currentBackupPath);
                        File.Move(outPath, currentBackupPath);
                    }
                    File.Move(tempOutPath, outPath);
                }
                catch (Exception ex)
                {
                    ProductSyncResult.RecordError($"Downloaded API CSV database could not be stored: {ex}");
                    EslController.LogException($"Downloaded API CSV database could not be stored: {ex}");
                }
            }

            /* Remove temporary download */
            try
            {
                // After a successful move the temp file no longer exists; it is only left behind
                // on failure or when storing it threw.
                if (File.Exists(tempOutPath))
                    File.Delete(tempOutPath);
            }
            catch (Exception ex)
            {
                ProductSyncResult.RecordError("Could not delete API-CSV temp file in path " + tempOutPath + ". Error: " + ex.Message);
                EslController.LogException("Could not delete API-CSV temp file in path " + tempOutPath + ". Error: " + ex.Message);
            }

            /* Return datatable or null, depending on success or failure */
            return dataObject.Table;
        }

        /// <summary>
        /// A body that itself begins with "ERROR" is read as a failure. Each call performs a real
        /// download and moves CurrentReloadCounter.
        /// </summary>
        public static bool TestConnection(Connection connection, out string resultFromServer)
        {
            resultFromServer = DownloadCsv(connection);
            return !resultFromServer.StartsWith("ERROR", StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Backing field for LatestDownload; null means no modified_since filter on the next
        /// incremental request.
        /// </summary>
        private static DateTimeOffset? latestDownload = null;
    }
}
