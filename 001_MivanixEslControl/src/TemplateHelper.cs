using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Timers;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Helper class for Templates.
    /// Houses the methods for downloading and using templates
    /// </summary>
    public static class TemplateHelper
    {
        private static System.Timers.Timer timer;


        /// <summary>
        /// Stops the repeatedly running time and removes the Event function
        /// </summary>
        public static void DisposeAutoFetchTimer()
        {
            if (timer != null)
            {
                timer.Elapsed -= FetchNewTemplates;
                timer.Dispose();
                timer = null;
            }
        }
        /// <summary>
        /// Used to express the auto-fetch interval.
        /// </summary>
        public enum IntervalUnits
        {
            Seconds,
            Minutes,
            Hours,
            Days,
            Weeks,
        }
        /// <summary>
        /// converts the amount of upload desired to seconds (smallest unit for the timer to work, effectively a waiting period between calls)
        /// </summary>
        /// <param name="intervalValue"></param>
        /// <param name="intervalUnit"></param>
        /// <returns> the amount of seconds that was inputted (for example: inputting 1 hour returns 3600 seconds (1 hour)</returns>
        public static int IntervalUnitToSeconds(int intervalValue, IntervalUnits intervalUnit)
        {
            // Out-of-range enum values fall back to one day. The products are not checked: 3551
            // weeks or more wraps past int.MaxValue.
            return intervalUnit switch
            {
                IntervalUnits.Seconds => intervalValue,
                IntervalUnits.Minutes => intervalValue * 60,
                IntervalUnits.Hours => intervalValue * 60 * 60,
                IntervalUnits.Days => intervalValue * 24 * 60 * 60,
                IntervalUnits.Weeks => intervalValue * 7 * 24 * 60 * 60,
                _ => 24 * 60 * 60,
            };
        }

        /// <summary>
        /// Starts a timer at a given interval to fetch templates from the cloud
        /// </summary>
        /// <param name="intervalValue">The amount of time inbetween fetches</param>
        /// <param name="intervalUnit">The units that the time is in </param>
        public static void InitAutoFetchTimer(int intervalValue, IntervalUnits intervalUnit)
        {
            // Ensure that there isn't an existing timer
            DisposeAutoFetchTimer();
            // Timer is set for the requested interval to fetch the latest templates
            int intervalInSeconds = IntervalUnitToSeconds(intervalValue, intervalUnit);

            timer = new System.Timers.Timer();
            // Stop the session from starting a silent timer.
            // This timer shouldn't start until all else is finished.
            timer.Stop();
            // Set an interval to periodically update templates (1000 = 1 second)
            try
            {
                // Intervals above 2147483 seconds (about 24.8 days) overflow when converted to
                // milliseconds. For example, 4 weeks is 2419200 s. Such values are capped at
                // int.MaxValue ms. System.Timers.Timer rejects an interval of zero or less.
                timer.Interval = checked(intervalInSeconds * 1000);
            }
            catch (OverflowException)
            {
                EslController.LogException(($"Requested Template fetch interval of {intervalValue} {intervalUnit} overflows int32 max value."));
                timer.Interval = int.MaxValue;
            }

            // We add an event to the timer which runs the FetchNewTemplates method
            timer.Elapsed += FetchNewTemplates;

            // Start the clock!
            timer.Start();
        }

        /// <summary>
        /// Fetches new templates and applies them to the current running session
        /// </summary>
        private static void FetchNewTemplates(object source, ElapsedEventArgs e)
        {
            // Nothing is fetched until a template host is configured.
            if (string.IsNullOrEmpty(DatabaseSettings.Default.TemplateConnection?.Ssh?.HostName)) {
                return;
            }
            string zipFilePath = null, extractPath = null;
            try
            {
                // Both watchers stay paused for the whole fetch. The finally block resumes them
                // whatever the outcome.
                EslFileWatcher.Pause();
                EslDatabaseWatcher.Pause();
                using SftpClient client = SftpHelper.GetSftpClient(DatabaseSettings.Default.TemplateConnection, true);
                client.Connect();
                if (client.IsConnected)
                {
                    // Only the newest .zip by last write time is considered. The extension check
                    // ignores case.
                    var file = client.ListDirectory(Properties.Settings.Default.TemplatesSFTPFolder)?
                        .Where(p => p.Name.ToLower().EndsWith(".zip"))
                        .OrderBy(p => p.LastWriteTimeUtc).LastOrDefault();
                    if (file != null)
                    {
                        // A file is imported again only when its timestamp or size differs from
                        // the last import. A replacement with the same time and size is ignored.
                        if (file.LastWriteTimeUtc.Ticks != Properties.Settings.Default.TemplatesSFTPTicksLatestImportedZIP
                            || file.Attributes.Size != Properties.Settings.Default.TemplatesSFTPSizeLatestImportedZIP)
                        {
                            zipFilePath = Path.Combine(Properties.Settings.GetTempPath(), $"templates_{Guid.NewGuid()}.zip");
                            using (var stream = File.OpenWrite(zipFilePath))
                            {
                                SftpHelper.DownloadFile(client, file.FullName, stream);
                                // The stream is closed before extraction so the archive on disk is
                                // complete.
                                stream.Close();
                            }
                            extractPath = Path.Combine(Properties.Settings.GetTempPath(), Path.GetRandomFileName());
                            ZipFile.ExtractToDirectory(zipFilePath, extractPath);

                            ImportExportHelper.ImportTemplates(extractPath, out _, false);
                            if (Directory.Exists(extractPath))
                            {
                                Directory.Delete(extractPath, true);
                            }
                            // The markers are stored only after a successful import, so a failed
                            // import is retried on the next tick.
                            Properties.Settings.Default.TemplatesSFTPTicksLatestImportedZIP = file.LastWriteTimeUtc.Ticks;
                            Properties.Settings.Default.TemplatesSFTPSizeLatestImportedZIP = file.Attributes.Size;
                            Properties.SettingsManager.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EslController.LogException($"SFTP template fetch failed on {DatabaseSettings.Default.TemplateConnection?.Ssh?.HostName}:{DatabaseSettings.Default.TemplateConnection?.Ssh?.Port}: {ex.Message}");
                Trace.WriteLine(ex.Message);
            }
            finally
            {
                // Temporary files are removed here as well, covering a failure partway through.
                if (!string.IsNullOrEmpty(extractPath) && Directory.Exists(extractPath))
                    Directory.Delete(extractPath, true);
                if (!string.IsNullOrEmpty(zipFilePath) && File.Exists(zipFilePath))
                    File.Delete(zipFilePath);
                EslFileWatcher.Resume();
                EslDatabaseWatcher.Resume(false);
            }
        }


        /// <summary>
        /// Two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            return string.Concat(data.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Reverse of ByteArrayToHexString, e.g. "0AFF" gives {0x0A, 0xFF}. Text that is not hex
        /// (or has an odd length) gives null.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            try
            {
                // A null string also ends in the catch and gives null.
                return Enumerable.Range(0, (hex.Length + 1) / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
            catch
            {
                return null;
            }
        }

        public class TemplateSettings
        {
            public bool ShowDefaultImageAfterUnlink { get; set; }
            public string CurrencySymbol { get; set; }
            public string UnlinkedId { get; set; }
            public bool HasTemplateSettingsEditPermissions { get; set; }
        }
    }
}
