/*
 * Builds and restores complete system backups as zip archives. Export fills a temp folder with
 * templates and template fonts, the application settings, the database settings JSON, the license,
 * Input and Output data, SQLite databases, table definitions and CSV dumps of the account, event
 * and log tables, then zips that folder into memory. Import unpacks an archive and applies the two
 * settings sections, the database settings and the license. Unless only settings are wanted, it
 * then restores templates, folders and tables while the database and file watchers are paused.
 * Backups go to a USB mount at midnight or to an SFTP server on a repeating timer, and can be
 * listed and fetched back from that server.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Configuration;
using System.Text;
using System.Collections.Generic;
using System.Data;
using Renci.SshNet;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Timers;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Helps import and export of backup settings
    /// </summary>
    public static class ImportExportHelper
    {
        /// <summary>
        /// Top-level folder names inside the backup archive; export writes them and import looks
        /// for the same names, so the two sides must keep matching.
        /// </summary>
        private const string _folderInput = "Input";
        private const string _folderOutput = "Output";
        private const string _folderImages = "Images";
        private const string _folderTemplates = "Templates";
        private const string _folderTemplatesBackup = "Templates_Backup";
        private const string _folderTemplateFonts = "TemplateFonts";
        /// <summary>
        /// Absolute system font folder. Export copies it into Templates/TemplateFonts, and
        /// ImportTemplateFontsOnLinux installs font files back into it.
        /// </summary>
        private const string _folderTemplateFontsEbs = "/usr/share/fonts/TemplateFonts";
        /// <summary>
        /// Font file extensions, compared case-insensitively, so ".TTF" also counts as a font.
        /// </summary>
        private static readonly List<string> _extensionsFonts = new List<string> { ".ttf", ".otf", ".ttc" };


        private const string _folderWebApp = "WebApp-Full";
        /// <summary>
        /// Holds the CSV table dumps; ImportFolders skips it because ImportTableBackupFolder reads
        /// it separately.
        /// </summary>
        private const string _folderDBTableBackup = "Table-Backup";
        /// <summary>
        /// Archive folder for the VPN configuration, copied from and to _folderOpenVpnEbs only when
        /// HostedOnEBS50 is set.
        /// </summary>
        private const string _folderOpenVpnBackup = "openvpn";
        private const string _folderOpenVpnEbs = "/etc/openvpn/";

        /// <summary>
        /// Written at the archive root on export; on import the first file with this name anywhere
        /// below the config's folder is used.
        /// </summary>
        private const string _fileDatabaseSettings = "DatabaseSettings.json";
        /// <summary>
        /// File names inside Table-Backup. In this class only event actions, users and roles are
        /// read back; the status and log CSVs are written on export only.
        /// </summary>
        private const string _fileEventActions = "event_actions.csv";
        private const string _fileUsers = "users.csv";
        private const string _fileRoles = "roles.csv";
        private const string _fileBaseStationStatus = "basestations.csv";
        private const string _fileChangeLog = "changelog.csv";
        private const string _fileLogMessage = "esllog.csv";
        private const string _fileEventLog = "eventlog.csv";
        private const string _fileLabelStatus = "labelstatus.csv";

        public class BackUpSettings
        {
            public bool HasBackupRestorePermissions { get; set; }
            public bool DailyBackupToUsb { get; set; }
            public Connection SftpConnection { get; set; }
        }

        /// <summary>
        /// Only periodic SFTP backup timer, null while none is configured; InitPeriodicBackupTimer
        /// replaces it and DisposePeriodicBackupTimer clears it.
        /// </summary>
        private static System.Timers.Timer timer = null;

        /// <summary>
        /// Runs once, on first use of the class, and only then subscribes the midnight USB check; a
        /// later static call does not subscribe it a second time.
        /// </summary>
        static ImportExportHelper()
        {
            EslActionEventWatcher.DailyMidnightEvent += MidnightBackupToUsbCheck;
        }

        /// <summary>
        /// Detaches the Elapsed handler before disposal and nulls the field so the next Init builds
        /// a fresh timer; does nothing when no timer exists.
        /// </summary>
        public static void DisposePeriodicBackupTimer()
        {
            if (timer != null)
            {
                timer.Elapsed -= BackupToSftp;
                timer.Dispose();
                timer = null;
            }
        }
        /// <summary>
        /// Converts the interval to seconds through TemplateHelper, then to milliseconds for
        /// System.Timers.Timer, which repeats by default because AutoReset starts as true.
        /// </summary>
        public static void InitPeriodicBackupTimer(int intervalValue, TemplateHelper.IntervalUnits intervalUnit)
        {
            // Disposes any earlier timer first, so re-initialising never leaves two timers
            // uploading backups.
            DisposePeriodicBackupTimer();

            int interval_s = TemplateHelper.IntervalUnitToSeconds(intervalValue, intervalUnit);

            timer = new System.Timers.Timer();
            timer.Stop();
            
            // checked makes an oversized product throw instead of wrapping to a negative value: an
            // interval_s of 2,592,000 gives 2,592,000,000 ms, above 2,147,483,647, so the catch
            // below caps the interval at int.MaxValue, about 24.8 days.
            try
            {
                // interval * seconds * millisec
                timer.Interval = checked(interval_s * 1000);
            }
            catch (OverflowException)
            {
                EslController.LogException($"Requested SFTP backup interval of {intervalValue} {intervalUnit} overflows int32 max value.");
                timer.Interval = int.MaxValue;
            }

            // Subscribed only after the interval is set, and started last, so the first backup
            // comes one full interval after initialisation.
            timer.Elapsed += BackupToSftp;
            timer.Start();
        }

        /// <summary>
        /// Empty, but calling it forces the static constructor to run, which subscribes the
        /// midnight handler.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>
        /// Handler for the daily midnight event; it acts only when the DailyBackupToUsb setting is
        /// on, and triggerDate is not used.
        /// </summary>
        private static void MidnightBackupToUsbCheck(object sender, EventArgs e, DateTime triggerDate)
        {
            if (Properties.Settings.Default.DailyBackupToUsb)
            {
                try
                {
                    // A null device name is treated as no USB stick; the skip is logged through
                    // LogException and no file is written.
                    if (SystemHelper.GetUsbDeviceName() == null)
                    {
                        EslController.LogException("No USB device attached. Backup to USB skipped");
                        return;
                    }

                    using MemoryStream stream = ExportBackup();
                    // The name is stamped to the second, e.g. backup_yyyyMMdd_HHmmss.zip, so runs
                    // on different nights never collide.
                    string fileName = "backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
                    // Written straight into /mnt, so the code relies on the USB device being
                    // mounted there.
                    string reportPath = Path.Combine("/mnt", fileName);

                    using FileStream fs = new FileStream(reportPath, FileMode.Create, FileAccess.Write);
                    // ExportBackup returns the stream positioned at 0, so CopyTo writes the whole
                    // archive.
                    stream.CopyTo(fs);
                }
                catch (Exception ex)
                {
                    // Every failure, including export errors, is logged and swallowed so nothing
                    // propagates out of the midnight event.
                    EslController.LogException("Backup To USB failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Connects, exports a fresh backup, uploads it under BackupSFTPFolder and returns the
        /// remote path. Every failure is logged and rethrown as a new Exception that carries only
        /// the message.
        /// </summary>
        public static string BackupToSftp()
        {
            try
            {
                // An empty host name means SFTP backup is not configured; this surfaces to callers
                // as an exception, not a silent skip.
                if (string.IsNullOrEmpty(DatabaseSettings.Default.BackupConnection?.Ssh?.HostName))
                    throw new Exception("SFTP connection not configured");

                using SftpClient sftp = SftpHelper.GetSftpClient(DatabaseSettings.Default.BackupConnection);

                sftp.Connect();
                // Checked after Connect because the upload needs a live session; a failed connect
                // is turned into the same logged exception.
                if (!sftp.IsConnected) 
                    throw new Exception("Connection failed");

                using MemoryStream stream = ExportBackup();

                string backupFilename;

                // On HostedOnEBS50 the host name prefixes the file, giving
                // <hostname>_backup_yyyyMMdd_HHmmss.zip. Without a host name, or on other systems,
                // the plain backup_ prefix is used.
                if (SystemHelper.HostedOnEBS50)
                {
                    var edgeBoxType = EslNetworkController.HostInformation?.Hostname;
                    if (!string.IsNullOrEmpty(edgeBoxType))
                        backupFilename = $"{edgeBoxType}_backup_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.zip";
                    else backupFilename = "backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
                }
                else backupFilename = "backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";

                // CombineRemotePath joins the configured remote folder with the file name; the
                // upload reads the memory stream from position 0.
                string path = SftpHelper.CombineRemotePath(Properties.Settings.Default.BackupSFTPFolder, backupFilename);
                SftpHelper.UploadFile(sftp, stream, path);

                EslController.LogMessage("Backup successful: " + path);
                return path;
            }
            catch (Exception ex)
            {
                EslController.LogException("Backup failed: " + ex.Message);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Elapsed callback for the periodic timer. The public overload already logs failures, so
        /// the exception is dropped here and the timer keeps firing.
        /// </summary>
        private static void BackupToSftp(object source, ElapsedEventArgs e)
        {
            try
            {
                BackupToSftp();
            }
            catch { }
        }

        /// <summary>
        /// Returns the sorted names of .zip files in the remote backup folder. It returns an empty
        /// list when SFTP is unconfigured or the connection does not come up, while errors thrown
        /// by Connect or ListDirectory propagate.
        /// </summary>
        public static List<string> GetBackupsFromSftp()
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(DatabaseSettings.Default.BackupConnection?.Ssh?.HostName))
                return result;

            using SftpClient sftp = SftpHelper.GetSftpClient(DatabaseSettings.Default.BackupConnection);

            sftp.Connect();
            if (sftp.IsConnected)
            {
                // ListDirectory also returns the "." and ".." entries, which are filtered out
                // here.
                var files = sftp.ListDirectory(Properties.Settings.Default.BackupSFTPFolder)
                    .Where(file => file.Name != "." && file.Name != "..")
                    .ToList();
                foreach (var file in files)
                {
                    // Extension test ignores case through ToLower, so BACKUP.ZIP is listed too.
                    if(file.Name.ToLower().EndsWith(".zip"))
                        result.Add(file.Name);
                }
            }
            // Names that share a prefix sort in time order because the yyyyMMdd_HHmmss stamp has a
            // fixed width.
            result.Sort();
            return result;
        }

        /// <summary>
        /// Downloads one remote backup to the temp path and runs a full ImportBackup on it. It
        /// returns false when SFTP is unconfigured or not connected, otherwise it returns the
        /// import result; errors are logged with host and port and rethrown.
        /// </summary>
        public static bool FetchBackupFromSftp(string configFileName, bool importSystemSpecificSettings, out bool restartRequired)
        {
            restartRequired = false;
            if (string.IsNullOrEmpty(DatabaseSettings.Default.BackupConnection?.Ssh?.HostName))
                return false;

            string extractDir = null;
            string tempFile = null;

            try
            {
                using SftpClient sftp = SftpHelper.GetSftpClient(DatabaseSettings.Default.BackupConnection);
                sftp.Connect();
                if (sftp.IsConnected)
                {
                    // Path.GetFileName drops any remote folder part, so the download lands
                    // directly in the temp path under the backup's own name.
                    tempFile = Path.Combine(Properties.Settings.GetTempPath(), Path.GetFileName(configFileName));
                    // The stream is closed before ImportBackup runs, so the file is complete and
                    // released when the zip is opened.
                    using (FileStream fileStream = File.OpenWrite(tempFile))
                    {
                        SftpHelper.DownloadFile(sftp, configFileName, fileStream);
                        fileStream.Close();
                    }
                    // SettingsOnly is false here, so a fetched backup always goes through the full
                    // restore, and restartRequired reports a font install.
                    return ImportBackup(tempFile, false, importSystemSpecificSettings, out restartRequired);
                }
                return false;
            }
            catch (Exception ex)
            {
                EslController.LogException($"SFTP backup restore failed for '{configFileName}' on {DatabaseSettings.Default.BackupConnection?.Ssh?.HostName}:{DatabaseSettings.Default.BackupConnection?.Ssh?.Port}: {ex.Message}");
                throw;
            }
            finally
            {
                if (!string.IsNullOrEmpty(extractDir) && Directory.Exists(extractDir))
                    Directory.Delete(extractDir, true);
                // The finally block removes the downloaded zip whether the import returned or
                // threw.
                if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                    File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Zips every file under folder, recursively, into a new memory stream that the caller must
        /// dispose.
        /// </summary>
        private static MemoryStream CreateZipStreamFromFolder(string folder)
        {
            MemoryStream outputStream = new MemoryStream();
            // leaveOpen is true, so disposing the archive writes the zip directory but keeps
            // outputStream usable. Entry names are made relative with forward slashes, e.g.
            // "Templates\a.xml" becomes "Templates/a.xml", which is the form ImportTemplates tests
            // for.
            using (ZipArchive archive = new ZipArchive(outputStream, ZipArchiveMode.Create, true))
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    archive.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));

            // Reset stream position before returning
            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;
        }

        // Export templates, settings, data and table backups as a zip stream
        public static MemoryStream ExportBackup()
        {
            // A fixed "exported_settings" folder is reused between exports. If the old one cannot
            // be deleted, a random folder name is used instead of failing.
            string temp_folder = Path.Combine(Properties.Settings.GetTempPath(), "exported_settings");

            if (Directory.Exists(temp_folder))
            {
                try
                {
                    Directory.Delete(temp_folder, true);
                }
                catch
                {
                    temp_folder = Path.Combine(Properties.Settings.GetTempPath(), Path.GetRandomFileName());
                }
            }

            // Must run first: ExportTemplates deletes and recreates temp_folder and copies the
            // templates into it. Its own zip stream is disposed unused, and only the folder
            // contents are kept.
            ExportTemplates(temp_folder).Dispose();

            // export settings: those of the store in use (UserSettings.json or Mono's user.config,
            // which OpenExeConfiguration does not name), written as a user.config for ImportBackup.
            // Mono serializes only assigned values, so each one is assigned again first.
            string filename = Path.Combine(temp_folder, "ESL Server_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".config");
            foreach (SettingsPropertyValue value in Properties.Settings.Default.PropertyValues)
                value.PropertyValue = value.PropertyValue;
            // Builds configuration/userSettings/<section>/setting elements without a
            // configSections block; CopyConfigSettings adds that header again on import. Values
            // serialized as XML, such as a StringCollection's ArrayOfString, are parsed into child
            // elements instead of escaped text, which is the InnerXml form CopySettings
            // deserializes through ArrayOfString.
            new XElement("configuration", new XElement("userSettings", new XElement("Mivanix.EslControl.Properties.Settings",
                Properties.Settings.Default.PropertyValues.Cast<SettingsPropertyValue>().Select(value => new XElement("setting", new XAttribute("name", value.Name), new XAttribute("serializeAs", value.Property.SerializeAs),
                    new XElement("value", value.Property.SerializeAs == SettingsSerializeAs.Xml && value.SerializedValue is string xml ? XElement.Parse(xml) : value.SerializedValue)))))).Save(filename);

            // export license file
            if (File.Exists(Properties.Settings.Default.LicenseFile))
                File.Copy(Properties.Settings.Default.LicenseFile, Path.Combine(temp_folder, Path.GetFileName(Properties.Settings.Default.LicenseFile)));

            string filenameSettings = Path.Combine(temp_folder, _fileDatabaseSettings);
            // The live DatabaseSettings object is written as JSON; ImportBackup replaces
            // DatabaseSettings.Default from this file when it is present.
            File.WriteAllText(filenameSettings, Serialize.ToJson(DatabaseSettings.Default), Encoding.UTF8);

            // export input	
            string inputPath = Path.Combine(temp_folder, ImportExportHelper._folderInput);
            if (!Directory.Exists(inputPath))
                Directory.CreateDirectory(inputPath);
            // links.csv is written only when links are loaded, while dbase.csv is always written.
            // ImportInputFolder later tells them apart by whether the name contains "link".
            if(TableHelper.Links != null)
                LinkTableHelper.SaveCsvLinks(Path.Combine(inputPath, "links.csv"));
            DatabaseHelper.CreateCSVFile(TableHelper.Products, Path.Combine(inputPath, "dbase.csv"));

            // export output
            string exportPath = Path.Combine(temp_folder, ImportExportHelper._folderOutput);
            if (!Directory.Exists(exportPath))
                Directory.CreateDirectory(exportPath);

            // Status tables are flushed before Output is copied, and only *.csv files are copied
            // from it.
            DatabaseHelper.FlushStatusTables();
            PathHelper.CopyDirectory(Properties.Settings.Default.NormalizedOutputFolder, exportPath, false, "*.csv");
            // SQLite databases are copied one by one through DbConn.BackupSqliteDatabase, not as
            // plain files.
            string[] sqlite3_files = Directory.GetFiles(Properties.Settings.Default.NormalizedOutputFolder, "*.sqlite3");
            for (int i = 0; i < sqlite3_files.Length; i++)
            {
                string sourcePath = sqlite3_files[i];
                string destinationPath = Path.Combine(exportPath, Path.GetFileName(sourcePath));
                DbConn.BackupSqliteDatabase(sourcePath, destinationPath);
            }

            // backup local VPN files
            if (SystemHelper.HostedOnEBS50)
            {
                // VPN files are included only on HostedOnEBS50; import restores them only when
                // system-specific settings are requested as well.
                var vpnPath = Path.Combine(temp_folder, _folderOpenVpnBackup);
                PathHelper.CopyDirectory(_folderOpenVpnEbs, vpnPath, true);
            }

            // Table definitions are written into the archive root. The data staging table is
            // included only when the Staging flag is set in Data.Option, while the link staging
            // table is always included.
            DatabaseHelper.ShowCreateTable(temp_folder, DatabaseSettings.Default.Settings.Tables.Data);
            if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != DataOption.Default)
                DatabaseHelper.ShowCreateTable(temp_folder, DatabaseSettings.Default.Settings.Tables.DataStaging);

            DatabaseHelper.ShowCreateTable(temp_folder, DatabaseSettings.Default.Settings.Tables.Link);
            DatabaseHelper.ShowCreateTable(temp_folder, DatabaseSettings.Default.Settings.Tables.LinkStaging);

            // These five CSVs snapshot the in-memory tables held by TableHelper.
            string backupPath = Path.Combine(temp_folder, _folderDBTableBackup);
            if (!Directory.Exists(backupPath))
                Directory.CreateDirectory(backupPath);

            DatabaseHelper.CreateCSVFile(TableHelper.EventActions, Path.Combine(backupPath, _fileEventActions));
            DatabaseHelper.CreateCSVFile(TableHelper.Users, Path.Combine(backupPath, _fileUsers));
            DatabaseHelper.CreateCSVFile(TableHelper.Roles, Path.Combine(backupPath, _fileRoles));
            DatabaseHelper.CreateCSVFile(TableHelper.LabelStatus, Path.Combine(backupPath, _fileLabelStatus));
            DatabaseHelper.CreateCSVFile(TableHelper.BaseStations, Path.Combine(backupPath, _fileBaseStationStatus));

            // startRecord and blocksize go by ref into GetLog, which asks for a block of 10000
            // rows from record 0. The same variables feed all three log exports, so whatever the
            // first call leaves in them is what the next call gets.
            int maxRows;
            int startRecord = 0;
            int blocksize = 10000;

            DatabaseHelper.CreateCSVFile(LogTableHelper.GetLog(nameof(LogTableHelper.LoggingTables.ChangeLog), 0, false, ref startRecord, ref blocksize, out maxRows, out int totalRecords), Path.Combine(backupPath, _fileChangeLog));
            DatabaseHelper.CreateCSVFile(LogTableHelper.GetLog(nameof(LogTableHelper.LoggingTables.LogMessages), 0, false, ref startRecord, ref blocksize, out totalRecords, out maxRows), Path.Combine(backupPath, _fileLogMessage));
            DatabaseHelper.CreateCSVFile(LogTableHelper.GetLog(nameof(LogTableHelper.LoggingTables.EventLog), 0, false, ref startRecord, ref blocksize, out maxRows, out totalRecords), Path.Combine(backupPath, _fileEventLog));

            // The temp folder stays on disk after zipping and is deleted by the next export.
            return CreateZipStreamFromFolder(temp_folder);
        }

        /// <summary>
        /// Recreates temp_folder empty, copies the template folder into Templates and the system
        /// template fonts into Templates/TemplateFonts, and returns a zip of just that. Whatever
        /// was in temp_folder before is deleted.
        /// </summary>
        public static MemoryStream ExportTemplates(string temp_folder)
        {
            if (Directory.Exists(temp_folder))
                Directory.Delete(temp_folder, true);

            Directory.CreateDirectory(temp_folder);

            if (!PathHelper.IsDirectoryEmpty(temp_folder))
                throw new Exception("Selected folder must be empty");

            // export templates
            string path = Path.Combine(temp_folder, ImportExportHelper._folderTemplates);
            PathHelper.CopyDirectory(Properties.Settings.Default.NormalizedTemplateFolder, path, true);

            // Fonts are bundled only when the system font folder exists; on import
            // InstallTemplateFonts moves them back out of the template tree.
            if (Directory.Exists(_folderTemplateFontsEbs))
                PathHelper.CopyDirectory(_folderTemplateFontsEbs, Path.Combine(path, _folderTemplateFonts), true);

            return CreateZipStreamFromFolder(temp_folder);
        }

        /// <summary>
        /// Restores a backup in two phases. The settings phase always runs: config sections,
        /// database settings and license, with errors logged and rethrown. Unless SettingsOnly is
        /// set, the restore phase follows with connections, templates, folders and tables, and
        /// returns false if any database, logging, folder or template step failed.
        /// </summary>
        public static bool ImportBackup(string filename, bool SettingsOnly, bool importSystemSpecificSettings, out bool restartRequired)
        {
            // configFileName locates the extracted backup; every later step resolves its folders
            // relative to this file's directory.
            string configFileName = filename;

            try
            {
                restartRequired = false;

                // zip-file? Then extract
                if (Path.GetExtension(filename).ToLower().Equals(".zip"))
                {
                    try
                    {
                        // Each import unpacks to a new random folder, so a leftover extraction
                        // never mixes into this one.
                        string tempDir = Path.Combine(Properties.Settings.GetTempPath(), Path.GetRandomFileName());
                        ZipFile.ExtractToDirectory(filename, tempDir);
                        // The first .config found anywhere in the archive becomes the anchor.
                        // Without one, a "*" placeholder is used so that GetDirectoryName still
                        // yields tempDir, e.g. Path.Combine(tempDir, "*") gives back tempDir.
                        var configFiles = Directory.GetFiles(tempDir, "*.config", SearchOption.AllDirectories);
                        if (configFiles.Length > 0)
                            configFileName = configFiles[0];
                        else
                            configFileName = Path.Combine(tempDir, "*");
                    }
                    catch (Exception ex)
                    {
                        // An unreadable archive ends the import with false and is not rethrown,
                        // unlike the other settings-phase errors.
                        EslController.LogFatalException(ex.Message, "Error");
                        return false;
                    }
                }

                // If a config file is found, import it.
                bool found_config = false;
                // For a plain .config import this is the folder that holds the file, and its
                // sibling files and folders are treated as the rest of the backup.
                string backupExtractionDir = Path.GetDirectoryName(configFileName);
                if (File.Exists(configFileName) && Path.GetExtension(configFileName) == ".config")
                {
                    // Both settings sections are read from the same file; found_config ends up
                    // holding only CopySystemSettings' result, which is true when that section has
                    // four or fewer settings.
                    found_config = CopyConfigSettings(configFileName, importSystemSpecificSettings);
                    found_config = CopySystemSettings(configFileName, importSystemSpecificSettings);
                }

                // The search is recursive and takes the first match. The imported settings replace
                // DatabaseSettings.Default and are written to DatabaseSettings.FilePath.
                string[] settingsFileInfos = Directory.GetFiles(backupExtractionDir, _fileDatabaseSettings, SearchOption.AllDirectories);
                if (settingsFileInfos.Length > 0)
                {
                    DatabaseSettings.Default = DatabaseSettings.FromJson(File.ReadAllText(settingsFileInfos[0]));
                    SaveDatabaseSettingsToFile();
                }
                else if (File.Exists(configFileName) && Path.GetExtension(configFileName) == ".config" && !found_config) // no database config file found? create a new test one
                {
                    // Reached only when there is a .config but no database JSON and found_config
                    // is false; MakeConfigFile(false) installs the test database settings.
                    MakeConfigFile(false);
                }

                // copy license file
                string licFile = !string.IsNullOrEmpty(Properties.Settings.Default.LicenseFile) ? Path.Combine(backupExtractionDir, Path.GetFileName(Properties.Settings.Default.LicenseFile)) : "";
                // The license is copied only if it passes CheckLicenseFile with the current
                // passphrase, which the config import just above may have replaced.
                if (!string.IsNullOrEmpty(licFile) && File.Exists(licFile) && LicenseController.CheckLicenseFile(licFile, Properties.Settings.Default.LicensePassphrase))
                {
                    File.Copy(licFile, Properties.Settings.Default.LicenseFile, true);
                }
            }
            catch (Exception ex)
            {
                // restartRequired has already been set to false, so callers that catch this see no
                // restart request.
                EslController.LogException("Import settings error: " + ex.Message);
                throw;
            }

            // A settings-only import returns here, before the watchers are paused and before the
            // extraction folder cleanup in the finally block below.
            if (SettingsOnly)
            {         
                EslController.LogMessage("Settings imported: " + filename);
                return true;
            }
            
            try
            {
                bool loggingOk = true;
                bool databaseOk = true;

                // Both watchers stay paused while files and tables are replaced, and the finally
                // block resumes them on every exit path.
                EslDatabaseWatcher.Pause();
                EslFileWatcher.Pause();

                // keep current bases (if any)
                var allCurrentBases = LinkTableHelper.IndexedLinksByMac.Values.SelectMany(c => c).ToList();

                // With the network controller running, the imported connections are checked.
                // Otherwise both connections are forced to SQLite over TCP_IP and the refresh
                // method to ManualCSV, in memory only, because nothing here saves them again.
                if (EslNetworkController.IsRunning)
                {
                    DatabaseHelper.UpdateStatusTables(true);

                    // check connections
                    switch (DatabaseSettings.Default.Settings.Data.RefreshMethod)
                    {
                        // Only the SQL refresh method has a connection check and runs the backup's
                        // .sql files through ImportSqlQueries.
                        case DataRefreshMethod.SQL:
                            {
                                if (!ProductTableHelper.CheckDataConnection(out string error))
                                {
                                    EslController.LogException("SQL Connection to product database failed. Please verify that Database/SQL is online, the database exists, the username/password are correct and the access rights are sufficient!");
                                    databaseOk = false;
                                }
                                else
                                {
                                    if (!ImportSqlQueries(configFileName))
                                    {
                                        databaseOk = false;
                                    }
                                }                               
                                break;
                            }
                    }

                    // The result is discarded; the outcome is read later through LoggingEnabled
                    // and LoggingConnectionOK.
                    LogTableHelper.CheckLoggingConnection(out string error1);
                }
                else
                {
                    DatabaseSettings.Default.DataConnection.Sql.ConnectionMethod = ConnectionMethod.TCP_IP;
                    DatabaseSettings.Default.DataConnection.Sql.SqlFormat = DBaseType.SQLite;
                    DatabaseSettings.Default.DataConnection.Sql.SqlConnectionFormat = DBaseType.SQLite;

                    DatabaseSettings.Default.LoggingConnection.Sql.ConnectionMethod = ConnectionMethod.TCP_IP;
                    DatabaseSettings.Default.LoggingConnection.Sql.SqlFormat = DBaseType.SQLite;
                    DatabaseSettings.Default.LoggingConnection.Sql.SqlConnectionFormat = DBaseType.SQLite;

                    DatabaseSettings.Default.Settings.Data.RefreshMethod = DataRefreshMethod.ManualCSV;
                }

                try
                {
                    // CreateEssentialFolders rethrows, so a missing folder only marks the import
                    // as failed and the restore continues.
                    CreateEssentialFolders();
                }
                catch(Exception ex)
                {
                    EslController.LogFatalException("Could not create essential folders. Error: " + ex.Message);
                    databaseOk = false;
                }

                LogTableHelper.ReadLogMessageTable(true);
                // Logging that is enabled but has no working connection blocks the reload step
                // further down; disabled logging is only reported.
                if (LogTableHelper.LoggingEnabled && !LogTableHelper.LoggingConnectionOK)
                {
                    EslController.LogException("Could not create/alter SQL Logging tables, verify that the access rights are sufficient!");
                    loggingOk = false;
                    databaseOk = false;
                }
                else if (!LogTableHelper.LoggingEnabled)
                    EslController.LogFatalException("SQL Connection to logging database failed. Please verify that Database/SQL is online, the database exists, the username/password are correct and the access rights are sufficient!");

                // Passes the extraction folder, not a zip, with isReplacement true. A backup
                // without a Templates folder is skipped silently, and restartRequired becomes true
                // only when new fonts were installed.
                restartRequired = ImportTemplates(Path.GetDirectoryName(configFileName), out string templateError, true);
                if (!string.IsNullOrEmpty(templateError))
                    databaseOk = false;
                
                // Output is restored before Input, so the Output copies of links and products
                // already exist when ImportInputFolder archives them.
                ImportOutputFolder(configFileName);
                ImportInputFolder(configFileName);
                // & evaluates both operands, but the result matches &&: the VPN is restored only
                // on HostedOnEBS50 and only when system-specific settings are requested.
                if (SystemHelper.HostedOnEBS50 & importSystemSpecificSettings)
                    ImportVPNFolder(configFileName);
                // Skipped entirely when the logging connection is not OK.
                ImportTableBackupFolder(configFileName);

                CalendarHelper.ResetICalendarTable();

                // Local tables and staging state are reset before the reload below rebuilds
                // products and links from the restored data.
                ProductTableHelper.DeleteLocalTables();
                LinkTableHelper.ResetStagingAndTriggerCheck();
                ProductTableHelper.ResetStagingAndTriggerCheck();

                // Products, links and status are reloaded only with working logging; otherwise
                // they stay as left by the steps above.
                if (loggingOk)
                {
                    DatabaseHelper.ReloadProductsAndLinks();
                    DatabaseHelper.UpdateStatusTables();
                    DatabaseHelper.ReadStatusTables();
                    LogTableHelper.CompleteLoggingRecovery();
                }

                // Base stations linked before the import but missing from the restored links are
                // removed as ghosts from EslImageUpdater.EslList, matched by their Int64 MAC.
                foreach (var currentBase in allCurrentBases)
                {
                    if (!LinkTableHelper.IndexedLinksByMac.ContainsKey(currentBase.MAC.Int64))
                        EslImageUpdater.EslList.RemoveGhost(currentBase.MAC);
                }

                EbsController.ProcessBaseStationsFromConfig();

                EslController.LogUserAction("System", "Settings imported: " + Path.GetFileName(filename));

                // true only if the SQL check, the essential folders, logging and the template
                // import all succeeded.
                return databaseOk;
            }
            finally {
                // Cleanup errors are logged as a message and do not replace the method's result or
                // exception.
                try
                {
                    var backupExtractionDir = Path.GetDirectoryName(configFileName);
                    if (Directory.Exists(backupExtractionDir))
                    {
                        Trace.WriteLine("Deleting imported backup from temp path " + backupExtractionDir);
                        Directory.Delete(configFileName, true);
                    }
                }
                catch (Exception)
                {
                    EslController.LogMessage("Could not delete temp path of imported backup, will be removed on next restart.");
                }


                // Resumed last, after cleanup, so the watchers only see the finished restore.
                EslDatabaseWatcher.Resume(false);
                EslFileWatcher.Resume();
            }
        }

        // imports templates from a given zip file or from a folder.
        public static bool ImportTemplates(string importPath, out string error, bool isReplacement = false)
        {
            // Returns true only when new fonts need a restart, so a successful import can also
            // return false; callers tell failure apart by a non-empty error. A zip is unpacked to
            // a temp folder first, and a folder path is read in place.
            error = "";
            // Set only for zip input, and deleted again in the finally block.
            string? temporaryExtractDir = null;

            try
            {
                if (Path.GetExtension(importPath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // Extract ZIP into temporary folder
                    
                    temporaryExtractDir = Path.Combine(Properties.Settings.GetTempPath(), $"TemplateImport_{Guid.NewGuid():N}");
                    Directory.CreateDirectory(temporaryExtractDir);

                    using FileStream zipStream = File.OpenRead(importPath);
                    using ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: false);

                    // Check if the zip file is even valid (contains files).
                    var files = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                    // Entries with an empty Name are directories, so an archive holding only
                    // folders counts as having no templates.
                    if (files.Count == 0)
                    {
                        error = "Importing Templates: No templates found.";
                        return false;
                    }

                    // Check if the zip file has templates.
                    bool containsTemplatesFolder = archive.Entries
                        .Any(e => e.FullName.StartsWith("Templates/", StringComparison.OrdinalIgnoreCase)
                               || e.FullName.StartsWith("Templates\\", StringComparison.OrdinalIgnoreCase));

                    // A zip without a Templates/ root is treated as loose templates. It is
                    // rejected if it contains any .config, which marks a full backup, or if it
                    // holds no .xml file.
                    if (!containsTemplatesFolder )
                    {
                        if (files.Any(e => Path.GetExtension(e.Name).Equals(".config", StringComparison.OrdinalIgnoreCase)))
                        {
                            error = "Importing Templates: No template found.";
                            return false;
                        }
                        if (!files.Any(e => Path.GetExtension(e.Name).Equals(".xml", StringComparison.OrdinalIgnoreCase)))
                        {
                            error = "Importing Templates: No templates found";
                            return false;
                        }
                    }


                    // Set the target folder inside the zip's root
                    string candidateFolder = containsTemplatesFolder ? temporaryExtractDir : Path.Combine(temporaryExtractDir, _folderTemplates);

                    // Loose templates are extracted into Templates under the temp root, so the
                    // later Path.Combine(importPath, "Templates") finds them either way: "a.xml"
                    // and "Templates/a.xml" both end up at temp/Templates/a.xml.
                    Directory.CreateDirectory(candidateFolder);

                    // The trailing separator stops a sibling such as ".../Templates2" from passing
                    // the prefix test for ".../Templates".
                    var baseFull = Path.GetFullPath(candidateFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    foreach (var entry in archive.Entries)
                    {

                        var destFull = Path.GetFullPath(Path.Combine(candidateFolder, entry.FullName));
                        // Rejects any entry whose resolved path leaves the extraction folder, such
                        // as "../x.xml"; the import stops at that entry, and entries extracted
                        // before it are removed with the temp folder.
                        if (!destFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                        {
                            error = "Importing Templates: ZIP contains invalid paths.";
                            return false;
                        }

                        if (string.IsNullOrEmpty(entry.Name)) // Folder
                        {
                            Directory.CreateDirectory(destFull);
                        }
                        else
                        {
                            // Creates parent folders for entries whose directory has no entry of
                            // its own; overwrite lets a duplicate entry name win with the later
                            // copy.
                            Directory.CreateDirectory(Path.GetDirectoryName(destFull)); // Idempotent
                            entry.ExtractToFile(destFull, overwrite: true);
                        }
                    }
                    // From here on the zip case and the folder case both read
                    // importPath/Templates.
                    importPath = temporaryExtractDir;
                }

                // A single .xml path is refused; only a zip or a folder that contains Templates is
                // accepted.
                if(Path.GetExtension(importPath).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    error = "Importing Templates: no zip-file or folder called 'Templates' provided.";
                    EslController.LogException(error);
                    return false;
                }

                string templateImportFolder = Path.Combine(importPath, _folderTemplates);
                if (!Directory.Exists(templateImportFolder))
                {
                    // For a replacement, a backup without templates returns false with no error,
                    // so ImportBackup does not count it as a failure.
                    if (isReplacement)
                        return false;
                    error = "Importing Templates: no folder called 'Templates' provided.";
                    EslController.LogException(error);
                    return false;
                }

                string templateTargetPath = Properties.Settings.Default.NormalizedTemplateFolder;
                // Only on replacement is the current folder moved aside, to Templates_Backup under
                // the persistent data root, and that backup holds one copy only. With no data
                // root, Path.Combine("", name) gives a relative "Templates_Backup" in the current
                // directory.
                if (Directory.Exists(templateTargetPath) & isReplacement)
                {
                    // Move current template directory to Templates_Backup
                    string templateBackupPath = Path.Combine(PathHelper.GetPersistentDataRoot() ?? "", _folderTemplatesBackup);
                    if (Directory.Exists(templateBackupPath))
                        Directory.Delete(templateBackupPath, true);

                    PathHelper.MoveDirectory(templateTargetPath, templateBackupPath);

                }

                // Throws on failure, which the catch turns into error and a false result.
                PathHelper.CopyDirectoryOrThrow(templateImportFolder, templateTargetPath);

                // Fonts are moved out of the freshly copied templates before links are refreshed
                // against them.
                bool fontRestartNeeded = InstallTemplateFonts();

                LinkTableHelper.UpdateLinks();

                return fontRestartNeeded;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                EslController.LogException("Importing Templates failed: " + ex.Message);
                return false;
            }
            finally
            {
                // Cleanup failures are ignored, so an undeletable temp folder never changes the
                // result.
                if (temporaryExtractDir != null && Directory.Exists(temporaryExtractDir))
                {
                    try { Directory.Delete(temporaryExtractDir, recursive: true); } catch { }
                }
            }
        }

        /// <summary>
        /// Copies any font files from the template folder to the system template font folder,
        /// deletes them from the source, and if any new ones were detected,
        /// rebuilds the font cache.
        /// </summary>
        internal static bool InstallTemplateFonts()
        {
            // If font installation throws, the exception leaves this method before the
            // TemplateFonts folder is removed.
            bool restartRequired = ImportTemplateFontsOnLinux();

            // remove the font folder from the templates
            string folderTemplateFonts = Path.Combine(Properties.Settings.Default.NormalizedTemplateFolder, _folderTemplateFonts);
            // Deletes the whole TemplateFonts folder, including any non-font files in it.
            if (Directory.Exists(folderTemplateFonts))
                Directory.Delete(folderTemplateFonts, true);

            return restartRequired;
        }
        
        /// <summary>
        /// Scans the entire template tree, not only TemplateFonts, and moves every font file it
        /// finds into the system font folder. It returns true when at least one font was new, after
        /// clearing the cached fonts and running the cache rebuild script.
        /// </summary>
        private static bool ImportTemplateFontsOnLinux()
        {
            bool newFontFound = false;
            try
            {
                var targetDir = _folderTemplateFontsEbs;
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);

                var sourceDir = new DirectoryInfo(Properties.Settings.Default.NormalizedTemplateFolder);

                // Existing fonts are listed recursively and matched by file name only, so a
                // same-named file in any subfolder of the target counts as already installed.
                var targetFonts = new DirectoryInfo(targetDir).GetFiles("*", SearchOption.AllDirectories);
                var sourceFonts = sourceDir.GetFiles("*", SearchOption.AllDirectories);
                foreach (var file in sourceFonts)
                {
                    if (_extensionsFonts.Contains(file.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        // Exact, case-sensitive name match. A font already present is not copied
                        // and not counted as new, but the template copy is still deleted.
                        if (!targetFonts.Any(f => f.Name == file.Name)) // import if not present
                        {
                            // Also checks the top-level target path, since the recursive listing
                            // above was taken before this loop copied anything.
                            if (!File.Exists(Path.Combine(targetDir, file.Name)))
                                file.CopyTo(Path.Combine(targetDir, file.Name));
                            newFontFound = true;
                        }
                        // Each font file is removed from the templates whether it was installed or
                        // not.
                        file.Delete();
                    }
                }
                if (newFontFound)
                {
                    SystemHelper.ClearCachedFontFiles();
                    SystemHelper.ExecuteBashCommand("rebuild_font_cache.sh");
                }
            }
            catch(Exception ex)
            {
                // Errors are logged and rethrown, which stops InstallTemplateFonts and makes
                // ImportTemplates report failure.
                EslController.LogException("Importing of fonts failed: " + ex.Message);
                throw;
            }
            return newFontFound;
        }

        /// <summary>
        /// Runs every .sql file next to the backup's config file and copies every other top-level
        /// file to the persistent data root, falling back to the current directory. It returns
        /// false if any file failed, and reloads products and links when at least one .sql file was
        /// seen.
        /// </summary>
        internal static bool ImportSqlQueries(string filename)
        {
            bool foundSqlFile = false;
            bool success = true;
            try
            {
                var files = Directory.GetFiles(Path.GetDirectoryName(filename), "*.*");
                foreach (string file in files)
                {
                    // Skips the config file itself by exact path comparison; all other top-level
                    // files, such as DatabaseSettings.json, are copied as data files.
                    if (!file.Equals(filename))
                    {
                        if (Path.GetExtension(file).ToLower().Equals(".sql"))
                        {
                            // import static sql queries
                            try
                            {

                                EslController.LogUserAction("Default user", $"Importing of SQL-file", null, file);
                                DatabaseHelper.ExecuteQuery(file);
                            }
                            catch (Exception ex)
                            {
                                EslController.LogException($"Parsing of SQL-file failed: " + ex.Message);
                                success = false;
                            }

                            // Set even when execution failed, so a failed SQL file still triggers
                            // the trigger check and the reload.
                            foundSqlFile = true;
                        }
                        else
                        {
                            // Store other files in the persistent data root folder.
                            try
                            {
                                // GetPersistentDataRoot can be null; the current directory is used
                                // then, and the copy overwrites files of the same name.
                                string dataRoot = PathHelper.GetPersistentDataRoot() ?? Directory.GetCurrentDirectory();
                                Directory.CreateDirectory(dataRoot); // Idempotent
                                string targetpath = Path.Combine(dataRoot, Path.GetFileName(file));
                                File.Copy(file, targetpath, overwrite: true);
                            }
                            catch (Exception ex)
                            {
                                EslController.LogException("Importing backup file '" + Path.GetFileName(file) + "' failed: " + ex.Message);
                                success = false;
                            }
                        }
                    }
                }

                // With the Staging option on, product table triggers are created only when they
                // are missing, before products and links are reloaded.
                if (foundSqlFile)
                {
                    // SQL files imported: ensure staging triggers and reload products and links
                    if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != DataOption.Default && !ProductTableHelper.ProductTableHasTriggers(DatabaseSettings.Default))
                        ProductTableHelper.CreateProductTableTriggers(DatabaseSettings.Default.DataConnection);

                    DatabaseHelper.ReloadProductsAndLinks();
                }

            }
            catch(Exception ex)
            {
                EslController.LogException("Import error: " + ex.Message);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns whether the backup holds an Input folder. Other top-level folders are copied:
        /// Templates and Output go to the configured folders, anything else to a same-named folder
        /// under the current directory, while openvpn and Table-Backup are skipped. Errors are
        /// logged, not thrown.
        /// </summary>
        private static bool ImportFolders(string filename, out bool restartRequired)
        {
            restartRequired = false;
            bool foundInputFolder = false;
            try
            {
                if (!Directory.Exists(Properties.Settings.Default.NormalizedInputFolder))
                    Directory.CreateDirectory(Properties.Settings.Default.NormalizedInputFolder);
                if (!Directory.Exists(Properties.Settings.Default.NormalizedOutputFolder))
                    Directory.CreateDirectory(Properties.Settings.Default.NormalizedOutputFolder);
            }
            catch (Exception ex)
            {
                EslController.LogException(ex.Message);
            }
            try
            {
                var directories = Directory.GetDirectories(Path.GetDirectoryName(filename), "*", SearchOption.TopDirectoryOnly);
                foreach (string folder in directories)
                {
                    string folderName = Path.GetFileName(folder);
                    var targetPath = Path.Combine(Directory.GetCurrentDirectory(), folderName);
                    if (folderName.Equals(_folderInput))
                    {
                        foundInputFolder = true;
                        // do not copy or delete the input folder. The file imports have to be executetd one by one and move to the Done folder there
                    }
                    else
                    {
                        if (folderName.Equals(_folderTemplates))
                        {
                            targetPath = Properties.Settings.Default.NormalizedTemplateFolder;
                        }
                        else if (folderName.Equals(_folderOutput))
                        {
                            targetPath = Properties.Settings.Default.NormalizedOutputFolder;
                        }
                        else if (folderName.Equals(_folderOpenVpnBackup) || folderName.Equals(_folderDBTableBackup))
                        {
                            continue;
                        }

                        PathHelper.CopyDirectory(folder, targetPath);
                        if (folderName.Equals(_folderTemplates))
                        {
                            // Template fonts are moved out right after the Templates copy, and
                            // restartRequired reports whether any were new.
                            restartRequired = InstallTemplateFonts();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                EslController.LogException("Import folders error: " + ex.Message);
            }
            
            return foundInputFolder;
        }

        /// <summary>
        /// Creates the Output, Input and Template folders when missing and rethrows any error,
        /// which ImportBackup turns into a failed import.
        /// </summary>
        private static void CreateEssentialFolders()
        {
            try
            {
                if (!Directory.Exists(Properties.Settings.Default.NormalizedOutputFolder))
                    Directory.CreateDirectory(Properties.Settings.Default.NormalizedOutputFolder);
                if (!Directory.Exists(Properties.Settings.Default.NormalizedInputFolder))
                    Directory.CreateDirectory(Properties.Settings.Default.NormalizedInputFolder);
                if (!Directory.Exists(Properties.Settings.Default.NormalizedTemplateFolder))
                    Directory.CreateDirectory(Properties.Settings.Default.NormalizedTemplateFolder);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Restores the backup's Input folder: a CSV whose name contains "link" replaces the link
        /// table, the other CSV is processed as product data, and then the rest of the folder is
        /// copied into the input folder. Errors are logged and swallowed.
        /// </summary>
        private static void ImportInputFolder(string filename)
        {
            try
            {
                string importPath = Path.Combine(Path.GetDirectoryName(filename), _folderInput);
                if (!Directory.Exists(importPath))
                {
                    EslController.LogMessage("Importer; no Input folder in imported zip");
                    return;
                }

                var files = Directory.GetFiles(importPath, "*.csv");
                string dbaseCsvPath = null, linksCsvPath = null;

                // Detect Input file names
                foreach (var file in files)
                {
                    // Matching ignores case. Every CSV without "link" in its name is taken as
                    // products, and the last one listed wins; links.csv and dbase.csv fall into
                    // the two branches.
                    if (file.ToLower().Contains("link"))
                        linksCsvPath = file;
                    else dbaseCsvPath = file;
                }

                // Links 
                if (linksCsvPath != null)
                {
                    // The current links are first saved to Output under a timestamped name, so the
                    // previous state can be recovered.
                    if (TableHelper.Links != null)
                        LinkTableHelper.SaveCsvLinks(Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, $"{LinkTableHelper.CsvLinkFile}.{DateTime.Now:yyyyMMdd_HHmmss}"));

                    var table = LinkTableHelper.LoadCsvLinks(linksCsvPath);

                    // The link table is dropped and links are reloaded before the imported rows
                    // are written as Modified.
                    DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.Link);
                    LinkTableHelper.ReloadLinks(true, false);

                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Link, table, null, null, DataRowState.Modified);
                    
                    DatabaseHelper.MoveFileToProcessed(linksCsvPath);

                }
                // Products
                if (dbaseCsvPath != null)
                {
                    Trace.WriteLine("Going to import dbase.csv. Should persist to the product table called: " + DatabaseSettings.Default.Settings.Tables.Data);

                    var productOutputFile = Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, ProductTableHelper.ProductCsvFile);
                    // An existing Output product CSV is renamed with a .pre_import_ timestamp; if
                    // renaming fails, this is logged and the import still goes ahead.
                    if (File.Exists(productOutputFile))
                    {
                        try
                        {
                            File.Move(productOutputFile, $"{productOutputFile}.pre_import_{DateTime.Now:yyyyMMdd_HHmmss}");
                        }
                        catch(Exception ex)
                        {
                            EslController.LogException("Importer error renaming existing Output/dbase.csv: " + ex.Message);
                        }
                    }
                    try
                    {
                        // The product CSV goes through the file watcher's own CSV routine, and its
                        // errors are logged without stopping the rest of the Input import.
                        EslFileWatcher.FileSystemWatcher_ProcessCsvFile(dbaseCsvPath, true);
                    }
                    catch(Exception ex)
                    {
                        EslController.LogException("Error processing dbase.csv from backup file: " + ex.Message);
                    }                   
                }


                // import other files

                var exportInputTargetPath = Properties.Settings.Default.NormalizedInputFolder;
                // Runs after the CSV handling, so what is copied into the input folder is whatever
                // the steps above left in the extracted folder.
                PathHelper.CopyDirectory(importPath, exportInputTargetPath);
            }
            catch (Exception ex)
            {
                EslController.LogException("Error processing input folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the backup's Output folder over the configured output folder; a missing folder is
        /// only logged.
        /// </summary>
        private static void ImportOutputFolder(string filename)
        {
            try
            {
                string importPath = Path.Combine(Path.GetDirectoryName(filename), _folderOutput);
                if (Directory.Exists(importPath))
                {
                    // copy Output folder
                    var exportOutputTargetPath = Properties.Settings.Default.NormalizedOutputFolder;

                    PathHelper.CopyDirectory(importPath, exportOutputTargetPath);
                }
                else
                {
                    // do nothing - there may not have been an output folder
                    EslController.LogMessage("Importer; no Output folder in imported zip");
                }
            }
            catch (Exception ex)
            {
                EslController.LogException("Error processing output folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the backup's openvpn folder over /etc/openvpn/ and runs the enable script; it
        /// does nothing if the folder is absent, and errors are logged.
        /// </summary>
        private static void ImportVPNFolder(string filename)
        {
            try
            {
                string importPath = Path.Combine(Path.GetDirectoryName(filename), _folderOpenVpnBackup);
                if (Directory.Exists(importPath))
                {
                    // Overwrite ovpn files and enable the openvpn service.
                    var exportTargetPath = _folderOpenVpnEbs;

                    PathHelper.CopyDirectory(importPath, exportTargetPath, true);
                    SystemHelper.ExecuteBashCommand("enable_openvpn_service.sh");
                }
            }
            catch (Exception ex)
            {
                EslController.LogException("Error processing output folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores event actions, and users with roles, from Table-Backup, but only while the
        /// logging connection is OK.
        /// </summary>
        private static void ImportTableBackupFolder(string filename)
        {
            if (!LogTableHelper.LoggingConnectionOK)
                return;
            string importPath = Path.Combine(Path.GetDirectoryName(filename), _folderDBTableBackup);
            if (Directory.Exists(importPath))
            {
                string eventHandlerBackup = Path.Combine(importPath, _fileEventActions);
                if(File.Exists(eventHandlerBackup))
                    ImportEventHandlerBackup(eventHandlerBackup);

                string usersBackup = Path.Combine(importPath, _fileUsers);
                string rolesBackup = Path.Combine(importPath, _fileRoles);
                // Users and roles are imported only as a pair, because both tables are dropped and
                // rebuilt together.
                if (File.Exists(usersBackup) && File.Exists(rolesBackup))
                    ImportUsersAndRolesBackup(usersBackup, rolesBackup);
            }
        }

        /// <summary>
        /// Rebuilds the event action table from the CSV. Columns are matched by name against the
        /// current schema, and the table is then dropped, recreated and filled. Errors are logged,
        /// and the table may be left dropped if a later step fails.
        /// </summary>
        private static void ImportEventHandlerBackup(string eventHandlerBackup)
        {
            try
            {
                var importActions = DatabaseHelper.LoadCsvDataTableRaw(eventHandlerBackup, DatabaseSettings.Default.Settings.Tables.EventAction).Table;
                // Clone copies only the current table's schema, so imported rows follow today's
                // columns and types.
                var actionTable = EventActionHelper.ReadEventActionTable().Clone();

                // read only given columns & skip empty strings
                foreach (DataRow row in importActions.Rows)
                {
                    var newRow = actionTable.NewRow();
                    foreach (DataColumn column in actionTable.Columns)
                    {
                        if (importActions.Columns.Contains(column.ColumnName))
                        {
                            // Blank or whitespace values become DBNull when the column allows it,
                            // otherwise the column default; CSV columns unknown to the schema are
                            // ignored. The (string) cast expects the raw CSV load to give string
                            // cells.
                            newRow[column] = string.IsNullOrWhiteSpace((string)row[column.ColumnName])
                                ? column.AllowDBNull ? DBNull.Value : column.DefaultValue
                                : row[column.ColumnName];
                        }
                        else
                        {
                            // Schema columns missing from the CSV are filled the same way as blank
                            // values.
                            newRow[column] = column.AllowDBNull ? DBNull.Value : column.DefaultValue;
                        }
                    }
                    actionTable.Rows.Add(newRow);
                }

                // save to DB
                DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.EventAction);
                EventActionHelper.CreateEventActionTable();
                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.EventAction, actionTable, null, null, DataRowState.Modified);
            }
            catch(Exception ex)
            {
                EslController.LogException("Error importing event actions: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the role and user tables from their CSVs using the same per-column rules as
        /// event actions. Roles are written before RepairEmptyRoles runs and users after it; errors
        /// are logged and swallowed.
        /// </summary>
        private static void ImportUsersAndRolesBackup(string usersBackup, string rolesBackup)
        {
            try
            {
                var importUser = DatabaseHelper.LoadCsvDataTableRaw(usersBackup, DatabaseSettings.Default.Settings.Tables.User).Table;
                var importRole = DatabaseHelper.LoadCsvDataTableRaw(rolesBackup, DatabaseSettings.Default.Settings.Tables.Role).Table;

                // Schema-only clones of the live tables; the imported rows replace the old
                // contents entirely.
                var userTable = TableHelper.Users.Clone();
                var roleTable = TableHelper.Roles.Clone();


                foreach (DataRow row in importRole.Rows)
                {
                    var newRow = roleTable.NewRow();
                    foreach (DataColumn column in roleTable.Columns)
                    {
                        if (importRole.Columns.Contains(column.ColumnName))
                        {
                            newRow[column] = string.IsNullOrWhiteSpace((string)row[column.ColumnName])
                                ? column.AllowDBNull ? DBNull.Value : column.DefaultValue
                                : row[column.ColumnName];
                        }
                        else
                        {
                            newRow[column] = column.AllowDBNull ? DBNull.Value : column.DefaultValue;
                        }
                    }
                    roleTable.Rows.Add(newRow);
                }

                foreach (DataRow row in importUser.Rows)
                {
                    var newRow = userTable.NewRow();
                    foreach (DataColumn column in userTable.Columns)
                    {
                        if (importUser.Columns.Contains(column.ColumnName))
                        {
                            // Columns of type byte[] are stored in the CSV as text and converted
                            // back through TemplateHelper.HexStringToByteArray.
                            newRow[column] = string.IsNullOrWhiteSpace((string)row[column.ColumnName])
                                ? column.AllowDBNull ? DBNull.Value : column.DefaultValue
                                : column.DataType != typeof(byte[]) ? row[column.ColumnName] : TemplateHelper.HexStringToByteArray((string)row[column.ColumnName]);
                        }
                        else
                        {
                            newRow[column] = column.AllowDBNull ? DBNull.Value : column.DefaultValue;
                        }
                    }
                    userTable.Rows.Add(newRow);
                }

                DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.Role);
                DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.User);
                AccountTableHelper.CreateUserTable();    // will recreate the table if it doesn't exist
                AccountTableHelper.CreateRoleTable();    // will recreate the table if it doesn't exist
                // Roles are inserted, then repaired, before users, so users are added only after
                // the role table is filled.
                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Role, roleTable, null, null, DataRowState.Modified);

                // populate empty roles (inital bug)
                AccountTableHelper.RepairEmptyRoles();

                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, userTable, null, null, DataRowState.Modified);
            }
            catch (Exception ex)
            {
                EslController.LogException("Error importing users and roles: " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps a string in a readable memory stream at position 0. The writer is flushed but
        /// never disposed, because disposing it would close the stream.
        /// </summary>
        private static System.IO.Stream GenerateStreamFromString(string s)
        {
            var stream = new System.IO.MemoryStream();
            System.IO.StreamWriter writer = new System.IO.StreamWriter(stream);
            writer.NewLine = Environment.NewLine;
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Returns the XML declaration, an open configuration element and a configSections block
        /// that declares the userSettings group with one section named nameSpace. The caller must
        /// append the body and the closing configuration tag.
        /// </summary>
        private static string GetSectionGroupHeader(string nameSpace)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + "\r" +
                   "<configuration>" + "\r" +
                   "<configSections>" + "\r" +
                   "<sectionGroup name=\"userSettings\" type=\"System.Configuration.UserSettingsGroup, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" >" + "\r" +
                   "<section name=\"" + nameSpace + "\" type=\"System.Configuration.ClientSettingsSection, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" allowExeDefinition=\"MachineToLocalUser\" requirePermission=\"false\" />" + "\r" +
                   "</sectionGroup>" + "\r" +
                   "</configSections>" + "\r"
                   ;
        }

        /// <summary>
        /// Opens the file through OpenMappedMachineConfiguration, so it is read as a standalone
        /// file, and returns the settings of the userSettings section named nameSpace.
        /// </summary>
        private static SettingElementCollection GetSettingElementCollection(string filename, string nameSpace)
        {
            // Map the user configuration file.
            ConfigurationFileMap configMap = new ConfigurationFileMap(filename);

            // Open the configuration file and retrieve the userSettings section group.
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedMachineConfiguration(configMap);
            var sgCollection = config.GetSectionGroup("userSettings");

            var sCollection = ((ClientSettingsSection)sgCollection.Sections.Get(nameSpace)).Settings;
            return sCollection;
        }

        /// <summary>
        /// Copies each property of Settings from the parsed section. It is typed dynamic so that
        /// one method serves both settings classes through their indexer. A failure on one setting
        /// is logged and the loop moves on to the next.
        /// </summary>
        private static void CopySettings(dynamic Settings, SettingElementCollection sCollection, bool copySystemSpecificSettings)
        {
            foreach (SettingsProperty sett in Settings.Properties)
            {
                try
                {
                    if (sCollection.Get(sett.Name) != null)
                    {
                        // Unless system-specific settings are requested, CloudSystemApiKey,
                        // CloudSystemName and ActivationKey keep their local values.
                        if (!copySystemSpecificSettings)
                        {
                            if (sett.Name == "CloudSystemApiKey" || sett.Name == "CloudSystemName" || sett.Name == "ActivationKey")
                                continue;
                        }

                        // StringCollection values are stored as ArrayOfString XML and are rebuilt
                        // item by item through XmlSerializer.
                        if (sett.PropertyType.Name.Equals("StringCollection"))
                        {
                            // reconstruct string collections via XML deserialization
                            var serializer = new XmlSerializer(typeof(ArrayOfString));
                            using (Stream s = GenerateStreamFromString(sCollection.Get(sett.Name).Value.ValueXml.InnerXml))
                            {
                                var xmlStrings = ((ArrayOfString)serializer.Deserialize(s));
                                System.Collections.Specialized.StringCollection stringArray = new System.Collections.Specialized.StringCollection();
                                foreach (string date in xmlStrings.List)
                                    stringArray.Add(date);

                                Settings[sett.Name] = stringArray;
                            }
                        }
                        else
                        {
                            // Other types are parsed from the value's InnerXml with an en-US
                            // converter, e.g. "true" for a bool or "1.5" for a double, independent
                            // of the machine culture.
                            System.ComponentModel.TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(sett.PropertyType);
                            Settings[sett.Name] = converter.ConvertFrom(null, new System.Globalization.CultureInfo("en-US"), sCollection.Get(sett.Name).Value.ValueXml.InnerXml);
                        }
                    }
                    else if (sCollection.Count > 4) // may contain the Systemsettings section as well
                    {
                        // Copy default value
                        if (!sett.PropertyType.Name.Equals("StringCollection"))
                        {
                            // A setting missing from a section with more than four entries is
                            // reset to its default; in smaller sections it keeps its current
                            // value, and StringCollections are never reset.
                            System.ComponentModel.TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(sett.PropertyType);
                            Settings[sett.Name] = converter.ConvertFrom(null, new System.Globalization.CultureInfo("en-US"), sett.DefaultValue);
                        }
                    }
                }
                catch (Exception ex)
                {
                    EslController.LogException("Import settings error: " + sett.Name + " (" + ex.Message + ")");
                }
            }
        }
        
        /// <summary>
        /// Imports the SystemSettings section of a backup config into Properties.SystemSettings,
        /// saves it and re-applies it through ProcessSettings. Returns true when the section has
        /// four or fewer settings.
        /// </summary>
        private static bool CopySystemSettings(string filename, bool copySystemSpecificSettings)
        {
            string nameSpace = "Mivanix.EslControl.Properties.SystemSettings";
            var settingFile = filename;

            try
            {
                var text = File.ReadAllText(filename);
                string sectionGroupHeader = GetSectionGroupHeader(nameSpace);
                // Only the SystemSettings section is declared, so only it is kept of the body: Mono
                // rejects the undeclared Settings section.
                text = "<userSettings>" + Regex.Match(text, "<" + nameSpace + ">.*</" + nameSpace + ">", RegexOptions.Singleline).Value + "</userSettings></configuration>";

                // The rewritten config goes to a .tmp file next to the original. If reading or
                // writing throws, settingFile may still point at the original or at an unwritten
                // .tmp.
                settingFile = settingFile + ".tmp";

                File.WriteAllText(settingFile, sectionGroupHeader + text, Encoding.UTF8);
            }
            catch { }
            // Runs after the swallowed catch, so errors while opening or reading the section
            // propagate to ImportBackup.
            SettingElementCollection sCollection = GetSettingElementCollection(settingFile, nameSpace);

            CopySettings(Properties.SystemSettings.Default, sCollection, copySystemSpecificSettings);

            Properties.SystemSettings.Default.Save();


            SystemHelper.ProcessSettings();

            return sCollection.Count <= 4;
        }

        /// <summary>
        /// Imports the Settings section of a backup config into Properties.Settings, then adjusts
        /// values for compatibility and saves through SettingsManager. Returns true when the
        /// section has four or fewer settings.
        /// </summary>
        private static bool CopyConfigSettings(string filename, bool copySystemSpecificSettings)
        {
            string nameSpace = "Mivanix.EslControl.Properties.Settings";
            var settingFile = filename;

            try
            {
                var text = File.ReadAllText(filename);

                // Fixes lowercase namespace
                var lowercaseNamespace = "EslServer.Properties.Settings";
                // A config that uses the EslServer.Properties.Settings section name is renamed to
                // the current one before the section is extracted.
                if (text.Contains(lowercaseNamespace))
                    text = text.Replace(lowercaseNamespace, nameSpace);

                string sectionGroupHeader = GetSectionGroupHeader(nameSpace);
                // Only the Settings section is declared, so only it is kept of the body: Mono
                // rejects the undeclared SystemSettings section.
                text = "<userSettings>" + Regex.Match(text, "<" + nameSpace + ">.*</" + nameSpace + ">", RegexOptions.Singleline).Value + "</userSettings></configuration>";

                settingFile = settingFile + ".tmp";

                File.WriteAllText(settingFile, sectionGroupHeader + text, Encoding.UTF8);
            }
            catch { }
            // Reads the rewritten .tmp file, which declares only the Settings section.
            SettingElementCollection sCollection = GetSettingElementCollection(settingFile, "Mivanix.EslControl.Properties.Settings");

            CopySettings(Properties.Settings.Default, sCollection, copySystemSpecificSettings);

            // BACKWARDS COMPATIBILITY
            if (sCollection.Get("SqlPassword") != null && !string.IsNullOrEmpty(Properties.Settings.Default.SqlPassword) && !Properties.Settings.Default.SqlPassword.StartsWith("AES:"))
                Properties.Settings.Default.SqlPassword = SecureStringExt.ToSecureString(null, Properties.Settings.Default.SqlPassword).EncryptString();
            // Passwords without the "AES:" prefix are treated as plain text and encrypted in
            // place; values that already carry the prefix are left as they are.
            if (sCollection.Get("NfcPassword") != null && !string.IsNullOrEmpty(Properties.Settings.Default.NfcPassword) && !Properties.Settings.Default.NfcPassword.StartsWith("AES:"))
                Properties.Settings.Default.NfcPassword = SecureStringExt.ToSecureString(null, Properties.Settings.Default.NfcPassword).EncryptString();
            if (sCollection.Get("LicensePassphrase") != null && !string.IsNullOrEmpty(Properties.Settings.Default.LicensePassphrase) && !Properties.Settings.Default.LicensePassphrase.StartsWith("AES:"))
                Properties.Settings.Default.LicensePassphrase = SecureStringExt.ToSecureString(null, Properties.Settings.Default.LicensePassphrase).EncryptString();

            // Derives the log DB format: -1 means copy DbFormat, and 0 becomes 4. For example, -1
            // with a DbFormat of 0 becomes 0 and then 4; after that, OdbcFormat follows
            // LogDbFormat unless DbFormat is 6.
            if (Properties.Settings.Default.LogDbFormat == -1)
                Properties.Settings.Default.LogDbFormat = Properties.Settings.Default.DbFormat;
            if (Properties.Settings.Default.LogDbFormat == 0)
                Properties.Settings.Default.LogDbFormat = 4;
            // Log tables will be on MariaDB, odbc data tables on MySQL
            if (Properties.Settings.Default.DbFormat != 6)
                Properties.Settings.Default.OdbcFormat = Properties.Settings.Default.LogDbFormat;

            Properties.SettingsManager.Save();

            return sCollection.Count <= 4;
        }

        /// <summary>
        /// Replaces DatabaseSettings.Default with the test settings and saves them. With init on
        /// HostedOnEBS50 it also sets both DB formats to 2 first and turns on the Staging option;
        /// ImportBackup calls it with init false.
        /// </summary>
        public static void MakeConfigFile(bool init)
        {
            Trace.WriteLine(" ----  Generating Config File ----");

            if (init && SystemHelper.HostedOnEBS50)
            {
                // on first creation, db format is given by the POS system
                Properties.Settings.Default.LogDbFormat = Properties.Settings.Default.DbFormat = 2;
                Properties.SettingsManager.Save();
            }

            DatabaseSettingsHelper.InitializeDatabaseSettingsTest();
            DatabaseSettings.Default = DatabaseSettings.Test;
            if(init && SystemHelper.HostedOnEBS50)
                DatabaseSettings.Default.Settings.Data.Option |= DataOption.Staging;

            SaveDatabaseSettingsToFile();
        }

        /// <summary>
        /// Writes DatabaseSettings.Default as JSON to DatabaseSettings.FilePath, overwriting the
        /// file. When that file's folder is missing, Properties.Settings is saved first. Errors
        /// only go to Trace, so callers never see a failed save.
        /// </summary>
        public static void SaveDatabaseSettingsToFile()
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(DatabaseSettings.FilePath)))
                    Properties.Settings.Default.Save();

                var settings_json = Serialize.ToJson(DatabaseSettings.Default);

                using StreamWriter sw = new StreamWriter(DatabaseSettings.FilePath);
                sw.NewLine = Environment.NewLine;
                sw.Write(settings_json);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SaveDatabaseSettingsToFile: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches the &lt;ArrayOfString&gt;&lt;string&gt;…&lt;/string&gt;&lt;/ArrayOfString&gt;
        /// form in which StringCollection settings are serialized, so CopySettings can read them
        /// back.
        /// </summary>
        [XmlRoot("ArrayOfString", IsNullable = false)]
        public class ArrayOfString
        {
            [XmlElement("string")]
            public List<string> List;
        }
    }
}
