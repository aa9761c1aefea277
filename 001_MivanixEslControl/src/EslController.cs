/*
 * Starts, runs and stops the ESL controller from one static class. Init finds the per-version
 * settings folders of earlier installs, imports settings from the newest of them, normalizes the
 * database format settings, encrypts the stored secrets and loads the database settings JSON.
 * Start then brings up logging, the status tables, the network controller, the file and database
 * watchers, the image updater and the timers, and relays watcher events through its own static
 * events. Stop tears these down and waits for the network controller's label list to empty before
 * the final status write. The logging helpers at the end route messages to EslNetworkController or
 * to subscribers of the two log events.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Configuration;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Mivanix.EslControl
{
    public static class EslController
    {
        /// <summary>
        /// Set by Init. It is forced to false whenever headless operation ended up enabled.
        /// </summary>
        public static bool License_Required { get; set; } = false;
        public static bool Designer_Mode { get; set; } = false;
        /// <summary>
        /// Start writes a new phase name at each step of startup, ending with "Ready". Volatile
        /// lets other threads poll the current value without seeing a cached one.
        /// </summary>
        public static volatile string BootPhase = "Starting";
        
        /// <summary>
        /// Raised only by the private forwarders below, which Start subscribes to
        /// EslImageGenerator.
        /// </summary>
        public static event ProductEventDelegate ProductChangedEvent;
        public static event ProductEventDelegate ProductDeletedEvent;
        /// <summary>
        /// Both data events are relayed from EslFileWatcher and, when the full controller starts,
        /// from EslDatabaseWatcher as well.
        /// </summary>
        public static event DataEventDelegate DatabaseChangedEvent;
        public static event DataEventDelegate LinkDataChangedEvent;
        public static event TemplateEventDelegate TemplateChangedEvent;
        /// <summary>
        /// Version folders sorted ascending by numeric version, so the last entry is the newest.
        /// Init fills this before InitSettings runs, and InitSettings reads it without a null
        /// check.
        /// </summary>
        public static List<string> OldConfigFiles { get; set; }

        /// <summary>
        /// Created only by a Start call with startController true. It stays null otherwise, which
        /// is why Stop uses ?. on it.
        /// </summary>
        private static EslActionEventWatcher ActionEventWatcher = null;

        /// <summary>
        /// Turning headless mode on only sticks if at least one Users row has a non-empty
        /// APIKEYHASH; otherwise the field stays false. If reading the table throws, the empty
        /// catch lets execution reach the final assignment, so the value true is stored. Turning it
        /// off is always accepted.
        /// </summary>
        public static bool Headless_Operation
        {
            get { return _headless_Operation; }
            set
            {
                if (value)
                {
                    try
                    {
                        var users_table = TableHelper.Users;
                        var api_key_found = false;
                        foreach (var user in users_table.Rows)
                        {
                            // A DBNull column converts to an empty string here, so a row with no
                            // hash counts as having no key.
                            if (!String.IsNullOrEmpty(((System.Data.DataRow)user)["APIKEYHASH"].ToString()))
                            {
                                api_key_found = true;
                                break;
                            }
                        }

                        if (!api_key_found)
                        {
                            _headless_Operation = false;
                            // Returning here skips the assignment below, so a request for headless
                            // mode with no API key leaves the mode off.
                            return;
                        }
                    }
                    catch
                    {
                    }
                }

                _headless_Operation = value;
            }
        }
        private static bool _headless_Operation = false;

        public static SortedSet<string> ControllerEndpoints { get; set; } = new SortedSet<string>();

        /// <summary>
        /// Both ports are stored by Init. HttpsPort is the port put into the HostInfo handed to the
        /// network controller.
        /// </summary>
        internal static int HttpPort { get; set; }
        internal static int HttpsPort { get; set; }

        /// <summary>
        /// The order matters. OldConfigFiles must be set before InitSettings reads it, and
        /// Headless_Operation is read from DisabledGUI only after InitSettings has imported and
        /// loaded the settings. License_Required is then forced false when headless mode was
        /// accepted.
        /// </summary>
        public static void Init(bool license_required, int httpPort = 80, int httpsPort = 443, bool designer = false)
        {
            OldConfigFiles = GetOldConfigFiles(designer);
            InitSettings();

            HttpPort = httpPort;
            HttpsPort = httpsPort;

            Designer_Mode = designer;
            Headless_Operation = Properties.Settings.Default.DisabledGUI;
            License_Required = Headless_Operation ? false : license_required;
            LicenseController.CheckLicense();
            ImportExportHelper.Init();
        }

        private static List<string> GetOldConfigFiles(bool designer)
        {
            List<string> old_files = new List<string>();

            try
            {
                var config_file = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                string company_path = config_file.FilePath.Substring(0, config_file.FilePath.LastIndexOf(Path.DirectorySeparatorChar));
                company_path = company_path.Substring(0, company_path.LastIndexOf(Path.DirectorySeparatorChar));
                string product_name_path = company_path.Substring(0, company_path.LastIndexOf(Path.DirectorySeparatorChar));

                if (Directory.Exists(product_name_path))
                {
                    List<string> product_paths = new List<string>();
                    foreach (string product_variant_dir in Directory.GetDirectories(product_name_path))
                    {
                        // Designer mode and server mode collect different folder families, each
                        // matched by substring against the whole lowercased path.
                        if (!designer)
                        {
                            if (product_variant_dir.ToLower().Contains("esl_server.exe") || product_variant_dir.ToLower().Contains("eslcorewebapplication"))
                            {
                                product_paths.Add(product_variant_dir);
                            }
                        }
                        else
                        {
                            if (product_variant_dir.ToLower().Contains("template_designer"))
                            {
                                product_paths.Add(product_variant_dir);
                            }
                        }
                    }

                    foreach (var product_path in product_paths)
                    {
                        if (Directory.Exists(product_path))
                        {
                            foreach (string version_dir in Directory.GetDirectories(product_path))
                            {
                                if (Regex.IsMatch(version_dir.Substring(version_dir.LastIndexOf(Path.DirectorySeparatorChar) + 1), @"^(\d+\.)(\d+\.)(\d+\.)\d+$"))
                                {
                                    if (File.Exists(Path.Combine(version_dir, Path.GetFileName(config_file.FilePath))))
                                    {
                                        old_files.Add(version_dir);
                                    }
                                }
                            }
                        }
                    }

                    old_files.Sort((path1, path2) =>
                    {
                        var version1 = path1.Substring(path1.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                        var version2 = path2.Substring(path2.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                        var split1 = version1.Split('.');
                        var split2 = version2.Split('.');

                        for (int i = 0; i < split1.Length; i++)
                        {
                            if (int.Parse(split1[i]) < int.Parse(split2[i]))
                            {
                                return -1;
                            }
                            else if (int.Parse(split1[i]) > int.Parse(split2[i]))
                            {
                                return 1;
                            }
                        }

                        return 0;
                    });
                }
            }
            catch (Exception err)
            {
                LogException("Getting old config files for licensing failed: " + err.Message);
            }

            return old_files;
        }

        /// <summary>
        /// Expects OldConfigFiles to be set, as Init does first. Afterwards, the secrets are stored
        /// encrypted and saved, DatabaseSettings.Default is loaded or a config file is created, and
        /// the format settings agree with each other.
        /// </summary>
        public static void InitSettings()
        {
            // Load settings from JSON if present (survives deployments)
            Properties.SettingsManager.LoadFromJsonIfPresent();

            // Takes the newest older version, or null when none was found.
            string last_config = OldConfigFiles.LastOrDefault();
            try
            {
                // Opened only to learn the config file's name. A ConfigurationErrorsException from
                // this call or from the import lands in the catch that renames the file.
                var config_file = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                // Settings from an older version are imported only while the store in use
                // (UserSettings.json or Mono's user.config, not the file named above) holds no
                // settings of this version: the first start saves NeedSettingsUpgrade false.
                if (Properties.Settings.Default.NeedSettingsUpgrade)
                {
                    // With no older version, nothing is imported and the flag stays true, so
                    // UpgradeApplicationSettingsIfNecessary below calls Upgrade(). When an older
                    // version exists, the flag is already false in memory whether or not the
                    // import succeeds, so Upgrade() is skipped.
                    if (!String.IsNullOrEmpty(last_config))
                    {
                        // Points at the file of the same name inside the newest version folder.
                        string last_config_path = Path.Combine(last_config, Path.GetFileName(config_file.FilePath));
                        // Saved before the import, so that a broken older file is not imported
                        // again: the next start runs with default settings.
                        Properties.Settings.Default.NeedSettingsUpgrade = false;
                        Properties.SettingsManager.Save();
                        if (ImportExportHelper.ImportBackup(last_config_path, true, true, out bool _))
                        {
                            Trace.WriteLine("Settings found:" + last_config_path);
                            // The import is the upgrade: Upgrade() would reload the settings from
                            // user.config, dropping the imported ones on the UserSettings.json store.
                            Properties.Settings.Default.NeedSettingsUpgrade = false;
                        }
                    }
                }
            }
            catch (ConfigurationErrorsException err)
            {
                // Renames the unreadable file aside, replacing any earlier ".corrupt" copy, and
                // throws so that Init stops here. On the next start the file is gone and defaults
                // are used.
                File.Move(err.Filename, err.Filename + ".corrupt", true);
                throw new Exception("Corrupted config-file found. Settings will be restored to default on next start-up!");
            }

            // Check for upgrade of application settings. (From older versions)
            UpgradeApplicationSettingsIfNecessary();

            // LogDbFormat follows DbFormat when it is unset (-1), or when DbFormat is set (>0) and
            // differs. For example, DbFormat 3 with LogDbFormat 2 gives LogDbFormat 3, while
            // DbFormat 0 leaves LogDbFormat as it was. A remaining 0 then falls back to SQLite.
            if (Properties.Settings.Default.LogDbFormat == -1 || (Properties.Settings.Default.DbFormat > 0 && Properties.Settings.Default.DbFormat != Properties.Settings.Default.LogDbFormat))
            {
                Properties.Settings.Default.LogDbFormat = Properties.Settings.Default.DbFormat;
            }
            if (Properties.Settings.Default.LogDbFormat == 0)
            {
                Properties.Settings.Default.LogDbFormat = (decimal)DBaseType.SQLite;
            }
            // Unless the data database uses ODBC, OdbcFormat simply mirrors LogDbFormat.
            if (Properties.Settings.Default.DbFormat != (decimal)DBaseType.ODBC)
            {
                Properties.Settings.Default.OdbcFormat = Properties.Settings.Default.LogDbFormat;
            }

            try
            {
                // Null, empty and extension-only values such as "/data/.db" all yield an empty
                // file name and are replaced by "esl". An exception from the path call is ignored
                // and leaves the value untouched.
                if (String.IsNullOrEmpty(Path.GetFileNameWithoutExtension(Properties.Settings.Default.SqlDatabase)))
                {
                    Properties.Settings.Default.SqlDatabase = "esl";
                }
            }
            catch
            {

            }

            // Each of the three secrets is encrypted only when it is non-empty and does not
            // already start with "AES:", so a value already carrying the prefix is left unchanged
            // on later starts.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.SqlPassword) && !Properties.Settings.Default.SqlPassword.StartsWith("AES:"))
            {
                Properties.Settings.Default.SqlPassword = SecureStringExt.EncryptString(SecureStringExt.ToSecureString(null, Properties.Settings.Default.SqlPassword));
            }
            if (!string.IsNullOrEmpty(Properties.Settings.Default.NfcPassword) && !Properties.Settings.Default.NfcPassword.StartsWith("AES:"))
            {
                Properties.Settings.Default.NfcPassword = SecureStringExt.EncryptString(SecureStringExt.ToSecureString(null, Properties.Settings.Default.NfcPassword));
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.LicensePassphrase) && !Properties.Settings.Default.LicensePassphrase.StartsWith("AES:"))
            {
                Properties.Settings.Default.LicensePassphrase = SecureStringExt.EncryptString(SecureStringExt.ToSecureString(null, Properties.Settings.Default.LicensePassphrase));
            }

            // Save encrypted values to JSON
            Properties.SettingsManager.Save();

            try
            {
                // A parse failure is logged and keeps the current DatabaseSettings.Default. A
                // missing file or folder makes a new config file. Any other IO or general error is
                // ignored, again leaving Default unchanged.
                using (var sr = new StreamReader(DatabaseSettings.FilePath))
                {
                    var json = sr.ReadToEnd();
                    try
                    {
                        DatabaseSettings.Default = DatabaseSettings.FromJson(json);
                    }
                    catch
                    {
                        LogException("Could not parse JSON config file");
                    }
                }
            }
            catch (FileNotFoundException)
            {
                Trace.WriteLine("File not found: " + DatabaseSettings.FilePath);
                ImportExportHelper.MakeConfigFile(true);
            }
            catch (DirectoryNotFoundException)
            {
                Trace.WriteLine("Directory not found: " + DatabaseSettings.FilePath);
                ImportExportHelper.MakeConfigFile(true);
            }
            catch (IOException)
            {
                // e.g. another process is accessing the file... just ignore this
            }
            catch (Exception)
            {
            }

            try
            {
                // On an EBS50 host, poll forwarding is switched off and saved when the
                // status-table update interval is below 180 and the logging database sits on the
                // EBS50 itself. For example, 60 disables it, while 180 keeps it. Any exception
                // leaves the setting as it was.
                if (SystemHelper.HostedOnEBS50)
                {
                    if (Properties.Settings.Default.ForwardPolls)
                    {
                        if (Properties.Settings.Default.SqlUpdateIntervalStatusTables < 180 && SystemHelper.DatabaseHostedOnEbs50(DatabaseSettings.Default.LoggingConnection))
                        {
                            Properties.Settings.Default.ForwardPolls = false;
                            Properties.Settings.Default.Save();
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Copies the logging and network settings into the Config statics that the rest of the
        /// controller reads. User-action logging is always switched on. Start calls this first.
        /// </summary>
        public static void UpdateConfigSettings()
        {
            Config.LogComm = Properties.Settings.Default.LogComm;
            Config.LogExceptions = Properties.Settings.Default.LogExceptions;
            Config.LogMessages = Properties.Settings.Default.LogMessages;
            // Without a persistent data root, the trace log goes to the application folder;
            // otherwise it goes to a "Log" folder under the normalized output folder.
            BleImageFlowTrace.LogDirectory = PathHelper.GetPersistentDataRoot() == null ? AppContext.BaseDirectory : Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, "Log");
            Config.BleImageFlowTraceEnabled = Properties.Settings.Default.BleImageFlowTraceEnabled;
            Config.LogUserActions = true;
            Config.RoamingEnabled = Properties.Settings.Default.RoamingEnabled;
            Config.Ebs50M4ConfigFile = "ebs_50_config.ini";
            Config.AllowRemoteConnections = Properties.Settings.Default.AllowRemoteConnections;
        }

        private static void ConfigureEslKeyResolver()
        {
            if (!SystemHelper.IsBleOnly)
                return;
        }

        public static void RefreshBleKeyStatuses()
        {
        }

        public static bool Start(bool startController)
        {
            return Start(startController, null);
        }

        /// <summary>
        /// In controller mode, everything is started. Otherwise, both connections are forced to
        /// SQLite in memory, data refresh is set to manual CSV, and only the file watcher runs.
        /// Handlers are added with += on every call, so each call adds another subscription.
        /// Exceptions propagate; when none occurs, the result is true.
        /// </summary>
        public static bool Start(bool startController, string applicationVersion)
        {
            bool first_init = false;
            // Makes legacy code-page encodings available on .NET Core, which ships only a few
            // encodings by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            BootPhase = "Loading configuration";
            UpdateConfigSettings();

            ConfigureEslKeyResolver();

            if (startController)
            {
                first_init = Properties.Settings.Default.CleanUpOnNextStartup; // a bit fuzzy: will create the TABLE according to the dbase-settings, but will only clean out the LOGFILES in 'InitLogging()'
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

            BootPhase = "Initializing logging";
            // Logging is set up before anything reads the status tables. Those tables are only
            // read, and logging recovery only finished, when the logging connection works.
            LogTableHelper.InitLogging(first_init);

            OutputFolderCleaner.RunCleanUpOutputRoutine(false);

            EslActionEventWatcher.InitLogging();

            if (LogTableHelper.LoggingConnectionOK)
            {
                BootPhase = "Reading ESL status tables";
                DatabaseHelper.ReadStatusTables();
                LogTableHelper.CompleteLoggingRecovery();
            }

            if (startController)
            {
                BootPhase = "Starting the ESL network controller";
                // Auto-balancing is configured before the network controller is initialized and
                // started.
                EslNetworkController.EnabledAutoBalancing(
                    Properties.Settings.Default.AutoBalancing,
                    Properties.Settings.Default.AutoBalancingInt,
                    Properties.Settings.Default.AutoBalancingTime
                );

                EslNetworkController.Init(
                    SystemHelper.HostedOnEBS50 ? GetEBS50Info() : GetHostInfo(applicationVersion)
                );

                EslNetworkController.Start();

                EbsController.Start(false);

                // first_init was read before InitLogging. The setting being false now means the
                // cleanup ran during this start, so it is logged once.
                if (first_init && !Properties.Settings.Default.CleanUpOnNextStartup)
                {
                    LogUserAction("Default user", "Database Clean up executed!");
                }

                BootPhase = "Starting file monitoring";
                EslFileWatcher.Start();
                EslFileWatcher.DatabaseChangedEvent += OnDatabaseChangedEvent;
                EslFileWatcher.LinkDataChangedEvent += OnLinkDataChangedEvent;
                EslFileWatcher.TemplateChangedEvent += OnTemplateChangedEvent;

                // The updater is initialized before the input folder is processed, but started
                // only afterwards, so the files already waiting are handled first.
                EslImageUpdater.Init();

                BootPhase = "Processing the input folder";
                EslFileWatcher.ProcessInputFolder();

                EslImageUpdater.Start();

                BootPhase = "Starting ESL key synchronization";

                // Returns at once; the sync runs in the background.
                StartEslKeySync();

                BootPhase = "Connecting to the product database";
                EslDatabaseWatcher.Start();
                EslDatabaseWatcher.DatabaseChangedEvent += OnDatabaseChangedEvent;
                EslDatabaseWatcher.LinkDataChangedEvent += OnLinkDataChangedEvent;
                EslImageGenerator.ProductDeletedEvent += OnProductDeletedEvent;
                EslImageGenerator.ProductChangedEvent += OnProductChangedEvent;

                ActionEventWatcher = new EslActionEventWatcher();
                EslActionEventWatcher.DailyMidnightEvent += LinkTableHelper.DailyBackupOfLinksTable;

                // Each timer starts only when enabled, the interval is positive and the unit text
                // parses as a TemplateHelper.IntervalUnits name. An unknown unit silently skips
                // the timer.
                if (Properties.Settings.Default.TemplatesSFTPAutoFetchEnabled &&
                    Properties.Settings.Default.TemplatesSFTPIntervalValue > 0 &&
                    Enum.TryParse(Properties.Settings.Default.TemplatesSFTPIntervalUnit, out TemplateHelper.IntervalUnits templates_interval_unit))
                {
                    TemplateHelper.InitAutoFetchTimer(Properties.Settings.Default.TemplatesSFTPIntervalValue, templates_interval_unit);
                }

                if (Properties.Settings.Default.BackupSFTPEnabled &&
                    Properties.Settings.Default.BackupSFTPIntervalValue > 0 &&
                    Enum.TryParse(Properties.Settings.Default.BackupSFTPIntervalUnit, out TemplateHelper.IntervalUnits backup_interval_unit))
                {
                    ImportExportHelper.InitPeriodicBackupTimer(Properties.Settings.Default.BackupSFTPIntervalValue, backup_interval_unit);
                }

                BootPhase = "Finishing up";
                NotificationsHandler.Start();
                // Runs last, once the data connection and the watchers are up.
                InitializeProductStaging();

                LogUserAction("Default user", "ESL Controller started (" + VersionInfo.AssemblyVersion + ")");
            }
            else
            {
                EslFileWatcher.Start();
                EslFileWatcher.DatabaseChangedEvent += OnDatabaseChangedEvent;
                EslFileWatcher.TemplateChangedEvent += OnTemplateChangedEvent;

                try
                {
                    // A reload failure is ignored, and Start still reports success.
                    ProductTableHelper.ReloadProductData();
                }
                catch
                {

                }
            }

            BootPhase = "Ready";
            return true;
        }

        /// <summary>
        /// Holds the product table lock for the whole setup. Staging work happens only when the
        /// Staging option bit is set and both the staging and data connections test OK. The staging
        /// table is created if missing, and outside Legacy mode old triggers are removed and
        /// current triggers created if absent. ResetStagingAndTriggerCheck runs even when staging
        /// is off. On any exception, ProductStagingOK is set false and ProductTriggersOK null, and
        /// startup continues.
        /// </summary>
        internal static void InitializeProductStaging()
        {
            lock (ProductTableHelper.DataTableLockObject)
            {
                try
                {
                    var conn = DatabaseHelper.GetConnection(DatabaseSettings.Default.Settings.Tables.DataStaging, null);
                    if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != 0 && DatabaseHelper.SqlTestConnection(conn) && DatabaseHelper.SqlTestConnection(DatabaseSettings.Default.DataConnection))
                    {
                        if (!DatabaseHelper.TableExists(DatabaseSettings.Default.Settings.Tables.DataStaging, null))
                        {
                            ProductTableHelper.CreateProductStagingTable(true, null, null);
                            LogException("Created product staging table '" + DatabaseSettings.Default.Settings.Tables.DataStaging + "' during startup.");
                        }

                        if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Legacy) == 0 && ProductTableHelper.TableHasOldProductTriggers(DatabaseSettings.Default))
                        {
                            ProductTableHelper.DeleteOldProductTriggers(DatabaseSettings.Default);
                        }

                        if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Legacy) == 0 && ProductTableHelper.TableHasOldProductUpdateTrigger(DatabaseSettings.Default))
                        {
                            ProductTableHelper.DeleteOldProductUpdateTrigger(DatabaseSettings.Default);
                        }

                        if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Legacy) == 0 && !ProductTableHelper.ProductTableHasTriggers(DatabaseSettings.Default))
                        {
                            ProductTableHelper.CreateProductTableTriggers(DatabaseSettings.Default.DataConnection);
                        }
                    }

                    ProductTableHelper.ResetStagingAndTriggerCheck();
                }
                catch (Exception ex)
                {
                    ProductTableHelper.ProductStagingOK = false;
                    ProductTableHelper.ProductTriggersOK = null;
                    LogException("Product staging setup failed; startup will continue. Product synchronization may be unavailable: " + ex);
                }
            }
        }

        /// <summary>
        /// Does nothing unless the system is BLE-only and the logging connection works. The sync
        /// runs on the thread pool and is not awaited. Its exceptions are caught inside, so the
        /// discarded task never faults. A result with zero requested keys logs nothing.
        /// </summary>
        public static void StartEslKeySync()
        {
            if (!SystemHelper.IsBleOnly)
                return;

            if (!LogTableHelper.LoggingConnectionOK)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await EslKeySyncHelper.SyncKnownBleEslKeysAsync();

                    if (result.RequestedCount == 0)
                        return;

                    if (result.Success)
                    {
                        LogMessage($"ESL key sync completed. Requested: {result.RequestedCount}, found: {result.FoundCount}, stored: {result.StoredCount}.");
                    }
                    else
                    {
                        LogException($"ESL key sync completed with errors. Requested: {result.RequestedCount}, found: {result.FoundCount}, stored: {result.StoredCount}. Errors: {string.Join("; ", result.Errors)}");
                    }
                }
                catch (Exception ex)
                {
                    LogException("ESL key sync failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Builds the host info from script output, trimming CR/LF from each value. The MAC loses
        /// its colons and is uppercased, for example "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF".
        /// The avahi script runs afterwards, and its output is ignored.
        /// </summary>
        private static HostInfo GetEBS50Info()
        {
            var hostname = Mivanix.EslControl.SystemHelper.ExecuteBashCommand("get_hostname.sh").Trim(new char[] { '\r', '\n' });
            var version = Mivanix.EslControl.SystemHelper.ExecuteBashCommand("get_version.sh").Trim(new char[] { '\r', '\n' });
            var mac = Mivanix.EslControl.SystemHelper.ExecuteBashCommand("get_mac.sh").Trim(new char[] { '\r', '\n' }).Replace(":", "").ToUpper();

            var host_info = new HostInfo(hostname, HttpsPort, version, mac, EslBaseStationVariant.ESL50_PI_32bit, LicenseController.Fingerprint);
            Mivanix.EslControl.SystemHelper.ExecuteBashCommand("update_avahi.sh");

            return host_info;
        }

        private static HostInfo GetHostInfo(string applicationVersion)
        {
            // A null or blank version falls back to the assembly version. Non-EBS50 hosts report
            // no MAC and an Unknown variant.
            string version = string.IsNullOrWhiteSpace(applicationVersion) ? VersionInfo.AssemblyVersion : applicationVersion;
            return new HostInfo("ESL Web Server (Linux)", HttpsPort, version, null, EslBaseStationVariant.Unknown, LicenseController.Fingerprint);
        }

        /// <summary>
        /// Upgrade() runs only while the flag is still true, meaning no older version was imported.
        /// If it throws, the flag stays true, so the next start tries again. The flag is not saved
        /// here; InitSettings saves it afterwards.
        /// </summary>
        private static void UpgradeApplicationSettingsIfNecessary()
        {
            // NOTE: 'UpgradeSettings' was done automatically when the app started
            // up until the app.config was added to the output dir in csproj
            if (Properties.Settings.Default.NeedSettingsUpgrade)
            {
                try
                {
                    Properties.Settings.Default.Upgrade();
                    Properties.Settings.Default.NeedSettingsUpgrade = false;
                }
                catch
                {
                }
            }
        }

        public static int FileWatcherProcessCsv(string path)
        {
            return EslFileWatcher.FileSystemWatcher_ProcessCsvFile(path, true);
        }

        public static int FileWatcherProcessLinks(string path)
        {
            return EslFileWatcher.FileSystemWatcher_ProcessLinkFile(path);
        }

        /// <summary>
        /// Stops the watchers and the controllers, then polls every 100 ms with no timeout until
        /// the network controller's label list is empty. Only then are the final status tables
        /// written, logging stopped and the SQL connections disposed, so the closing log entry is
        /// written while logging still runs.
        /// </summary>
        public static void Stop()
        {
            ActionEventWatcher?.Stop();

            EbsController.Stop();
            EslDatabaseWatcher.Stop();
            EslFileWatcher.Stop();
            EslNetworkController.Terminate();

            LogUserAction("Default user", "Application closed");


            while (EslNetworkController.EslList.Count > 0)
            {
                System.Threading.Thread.Sleep(100);
            }
            DatabaseHelper.UpdateStatusTables(true);
            LogTableHelper.StopLogging();
            DbConn.DisposeSqlConnections();
        }

        /// <summary>
        /// Changed product data is processed before subscribers hear of the change. They receive a
        /// fresh EventArgs, not the watcher's instance.
        /// </summary>
        static void OnDatabaseChangedEvent(EventArgs e)
        {
            LogMessage("Database Changed Event");
            ProductTableHelper.ProcessChangedProductData();
            DatabaseChangedEvent?.Invoke(new EventArgs());
        }

        static void OnLinkDataChangedEvent(EventArgs e)
        {
            LogMessage("Link Data Changed Event");
            LinkDataChangedEvent?.Invoke(new EventArgs());
        }

        static void OnTemplateChangedEvent(EventArgs e)
        {
            TemplateChangedEvent?.Invoke(new EventArgs());
        }

        static void OnProductChangedEvent(EslImageInfo EslInfo, UpdateFlags UpdateFlags)
        {
            ProductChangedEvent?.Invoke(EslInfo, UpdateFlags);
        }

        static void OnProductDeletedEvent(EslImageInfo EslInfo, UpdateFlags UpdateFlags)
        {
            ProductDeletedEvent?.Invoke(EslInfo, UpdateFlags);
        }

        public static event EslNetworkController.EslLogMessageDelegate EslLogUserActionEvent;
        public static event EslNetworkController.EslLogMessageDelegate EslFatalExceptionEvent;

        public static void LogFatalException(string message, string header, MAC_Address mac = null)
        {
            // For example, header "Db" and message "timeout" give "Db: timeout".
            LogFatalException(header + ": " + message, mac);
        }

        /// <summary>
        /// Does nothing at all, event or log, when exception logging is off. Copying the event to a
        /// local avoids a race where the last handler unsubscribes between the null check and the
        /// call. The message is then also logged with the MAC.
        /// </summary>
        public static void LogFatalException(string message, MAC_Address e_mac = null)
        {
            if (!Config.LogExceptions)
            {
                return;
            }
            var eslFatalExceptionEvent = EslFatalExceptionEvent;
            if (eslFatalExceptionEvent != null)
            {
                var args = new EslLogEventArgs()
                {
                    Ebs = null,
                    Esl = null,
                    Message = message,
                    TimeStamp = DateTime.Now
                };

                eslFatalExceptionEvent(args);
            }

            LogException(e_mac, message);
        }

        /// <summary>
        /// The typed null overloads funnel into the three-argument form, which hands the message to
        /// EslNetworkController. The explicit types keep the null calls unambiguous.
        /// </summary>
        public static void LogException(string message)
        {
            LogException(null, null, message);
        }

        public static void LogException(MAC_Address esl_a, string message)
        {
            EslNetworkController.LogException(esl_a, message);
        }

        public static void LogException(EslLabel esl, string message)
        {
            LogException(null, esl, message);
        }

        public static void LogException(EslBaseStation ebs, string message)
        {
            LogException(ebs, null, message);
        }

        public static void LogException(EslBaseStation ebs, EslLabel esl, string message)
        {
            EslNetworkController.LogException(ebs, esl, message);
        }


        /// <summary>
        /// Every overload builds one EslLogEventArgs stamped with the local time and passes it to
        /// the internal LogUserAction.
        /// </summary>
        public static void LogUserAction(string User, string message)
        {
            LogUserAction(User, null, null, message, null, null);
        }

        public static void LogUserAction(string User, string message, string from, string to = null)
        {
            LogUserAction(User, null, null, message, from, to);
        }

        public static void LogUserAction(string User, EslLabel esl, string message)
        {
            LogUserAction(User, null, esl, message, null, null);
        }

        public static void LogUserAction(string User, EslBaseStation ebs, string message)
        {
            LogUserAction(User, ebs, null, message, null, null);
        }

        public static void LogUserAction(string User, EslBaseStation ebs, EslLabel esl, string message)
        {
            LogUserAction(User, ebs, esl, message, null, null);
        }

        public static void LogUserAction(string User, EslBaseStation ebs, EslLabel esl, string message, string from, string to)
        {
            var args = new EslLogEventArgs()
            {
                User = User,
                Ebs = ebs,
                Esl = esl,
                Message = message,
                TimeStamp = DateTime.Now,
                From = from,
                To = to
            };

            LogUserAction(args);
        }

        internal static void LogUserAction(EslLogEventArgs Args)
        {
            if (!Config.LogUserActions) return;

            var eslLogUserActionEvent = EslLogUserActionEvent;
            if (eslLogUserActionEvent != null)
            {
                eslLogUserActionEvent(Args);
            }
            else
            {
                // Do minimal logging to file
                try
                {
                    if (Args.Ebs != null && Args.Ebs.IpAddress != null) // apparently possible (when closing application)... so just to be safe
                    {
                        Trace.WriteLine(Args.TimeStamp.ToString() + " " + Args.Ebs.IpAddress.ToString() + " : " + Args.User + " : " + Args.Message + (Args.From != null ? " (" + Args.From + ")" : "") + (Args.To != null ? " (" + Args.To + ")" : ""));
                    }
                    else if (Args.Esl != null)
                    {
                        Trace.WriteLine(Args.TimeStamp + " " + Args.Esl.MAC?.ToString() + " : " + Args.User + " : " + Args.Message + (Args.From != null ? " (" + Args.From + ")" : "") + (Args.To != null ? " (" + Args.To + ")" : ""));
                    }
                    else
                    {
                        Trace.WriteLine(Args.TimeStamp.ToString() + " " + Args.User + " : " + Args.Message + (Args.From != null ? " (" + Args.From + ")" : "") + (Args.To != null ? " (" + Args.To + ")" : ""));
                    }
                }
                catch
                { /* ignored */ }
            }
        }

        /// <summary>
        /// Same routing as LogException, but to EslNetworkController.LogMessage.
        /// </summary>
        public static void LogMessage(string message)
        {
            LogMessage(null, null, message);
        }

        public static void LogMessage(MAC_Address esl_a, string message)
        {
            EslNetworkController.LogMessage(esl_a, message);
        }

        public static void LogMessage(EslLabel esl, string message)
        {
            LogMessage(null, esl, message);
        }

        public static void LogMessage(EslBaseStation ebs, string message)
        {
            LogMessage(ebs, null, message);
        }

        public static void LogMessage(EslBaseStation ebs, EslLabel esl, string message)
        {
            EslNetworkController.LogMessage(ebs, esl, message);
        }

        /// <summary>
        /// Returns true only when $HOME/.local/share already existed. Creating it, successfully or
        /// not, returns false, and a failure to create it is also raised as a fatal exception.
        /// </summary>
        public static bool CreateLocalProfileIfNotAvailable()
        {
            string home_local_share = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            if (!Directory.Exists(home_local_share))
            {
                Trace.WriteLine("The $HOME/.local/share folder does not exist! (searching for " + home_local_share + ")");
                try
                {
                    Directory.CreateDirectory(home_local_share);
                    Trace.WriteLine("I just created the homeLocalShare directory for storing settings. It's located at " + home_local_share);
                }
                catch (Exception ex)
                {
                    string message = "Could not create the folder " + home_local_share + "! Exception: " + ex.Message;
                    Trace.WriteLine(message);
                    LogFatalException(message);
                }
            }
            else
            {
                return true;
            }

            return false;
        }
    }
}
