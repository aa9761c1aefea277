/*
 * Keeps the application's three SQL log tables (log messages, change log, event log) as in-memory
 * DataTables and serves paged views of them and of the label status, base station, image and ESL
 * key tables. New records are appended to the cached tables under one lock per table, and the
 * Update methods later push them to the database with DatabaseHelper.UpdateData, clearing the
 * cache afterwards unless logs are kept in memory. Connection state lives in two nullable flags
 * that are filled lazily by CheckLoggingConnection and moved by a shared ConnectionChecker, which
 * ignores health snapshots taken under settings that are no longer current. When a table cannot be
 * read, a local table named with a " (disconnected)" suffix and the known column names replaces
 * it, so readers and writers still get a usable table. InitLogging checks the connection, cleans
 * up or trims the tables, reloads the log message table and only then attaches the database event
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Every member is static, so the cached tables, flags and timers are shared by all callers and
    /// all threads of the process.
    /// </summary>
    public class LogTableHelper
    {
        /// <summary>
        /// GetLog parses the member name of this enum case-insensitively, not its Display label, so
        /// a caller asking for "eventlog" gets EventLog.
        /// </summary>
        public enum LoggingTables
        {
            [Display(Name = "Event Log")]
            EventLog,
            [Display(Name = "Change Log")]
            ChangeLog,
            [Display(Name = "Log Messages")]
            LogMessages,
            [Display(Name = "Label Status")]
            LabelStatus,
            [Display(Name = "Base Station Status")]
            BaseStationStatus,
            [Display(Name = "Images")]
            Images,
            [Display(Name = "ESL Keys")]
            EslKeys
        }

        /// <summary>
        /// Only starts the probe. The snapshot it yields changes the shared flags only when it is
        /// passed to ApplyLoggingConnectionHealth, which drops it if the settings changed in the
        /// meantime.
        /// </summary>
        public static Task<ConnectionHealthSnapshot> CheckLoggingConnectionHealthAsync(
            CancellationToken token)
        {
            return LoggingConnectionChecker.CheckAsync(token);
        }

        /// <summary>
        /// The ESL keys view is available only when SystemHelper.IsBleOnly is true; every other
        /// table is always visible. For example, EventLog gives true whatever the mode, and EslKeys
        /// gives false outside BLE-only mode.
        /// </summary>
        public static bool IsLogTableVisible(LoggingTables table)
        {
            return table != LoggingTables.EslKeys || SystemHelper.IsBleOnly;
        }

        #region Logging table variables

        /// <summary>
        /// Shared limit for log message text: LimitLogMessage cuts to it, CreateLogMessageTable
        /// uses it as the MESSAGE column width, and ReadLogMessageTable widens an existing column
        /// to it.
        /// </summary>
        internal const int LogMessageMaxLength = 2048;

        /// <summary>
        /// Column subset copied into the ESL keys view by ProjectLogTable; names missing from the
        /// source table are left out.
        /// </summary>
        public static string[] EslKeysLogColumns = { "MAC", "UPDATED_AT" };
        /// <summary>
        /// Positions in these arrays are the column numbers that GetLog receives for sorting and
        /// searching, and they also name the columns of the local disconnected tables, so their
        /// order has to match the Create*Table definitions below.
        /// </summary>
        public static string[] LogMessageColumns = { "ID", "BASESTATION", "ESL", "TIME", "MESSAGE" };
        public static string[] ChangeLogColumns = { "ID", "USER", "TIME", "MESSAGE", "FROM", "TO", "BASESTATION", "ESL" };
        public static string[] EventLogColumns = { "ID", "MAC", "TRIGGER", "EVENT", "VALUE", "MESSAGE", "USER", "TIME" };

        /// <summary>
        /// AsyncLocal keeps the flag per async flow, so a log call that starts while a record is
        /// being written on the same flow returns at once, while other threads keep logging.
        /// </summary>
        private static readonly AsyncLocal<bool> _writingLog = new();
        internal static bool WritingLog
        {
            get => _writingLog.Value;
            set => _writingLog.Value = value;
        }
        /// <summary>
        /// Cached tables stay null until first read and are replaced by a local " (disconnected)"
        /// table when the database read fails.
        /// </summary>
        private static DataTable _dtLogMessages = null;
        private static DataTable _dtChangeLog = null;
        private static DataTable _dtEventLog = null;
        /// <summary>
        /// Public so that code outside this class can take the same locks before touching the
        /// cached tables.
        /// </summary>
        public static readonly object LogMessageTableLockObject = new object();
        public static readonly object ChangeLogTableLockObject = new object();
        public static readonly object EventLogTableLockObject = new object();
        /// <summary>
        /// Null means "not checked yet"; the property getters treat null as a reason to run a full
        /// connection check.
        /// </summary>
        private static bool? _loggingEnabled = null;
        private static bool? _loggingConnectionOK = null;
        /// <summary>
        /// Default DateTime.MinValue lets the first save go ahead; after a failed save it is moved
        /// one minute ahead.
        /// </summary>
        private static DateTime _nextLogSaveAttemptUtc;
        /// <summary>
        /// Default DateTime.MinValue makes the first successful log message save also trim the
        /// tables.
        /// </summary>
        private static DateTime _nextLogCleanupUtc;
        #endregion

        #region Logging methods

        // Whether logging is enabled
        public static bool LoggingEnabled
        {
            // The first read runs the whole connection check, which may read tables from the
            // database. If the check leaves the flag unset, GetValueOrDefault reports false and
            // the next read checks again.
            get
            {
                if (_loggingEnabled.HasValue)
                {
                    return _loggingEnabled.Value;
                }
                CheckLoggingConnection(out _);
                return _loggingEnabled.GetValueOrDefault();
            }
            set => _loggingEnabled = value;
        }

        // Whether the logging connection is active and if it works
        public static bool LoggingConnectionOK
        {
            // When the flag is unknown, the check's own result is returned; if the check could not
            // settle the flag it stays null, so the next read repeats the check.
            get => _loggingConnectionOK ?? CheckLoggingConnection(out _);
            set
            {
                // While the checker monitors the connection, outside writes are ignored so the
                // flag follows only the monitored health.
                if (!ConnectionMonitoringActive)
                {
                    _loggingConnectionOK = value;
                }
            }
        }

        /// <summary>
        /// Monitoring needs both the database watcher setting and a checker that supports
        /// monitoring for the current configuration.
        /// </summary>
        public static bool ConnectionMonitoringActive =>
            EslDatabaseWatcher.ConnectionMonitoringEnabled &&
            LoggingConnectionChecker.MonitoringSupported;

        /// <summary>
        /// These three members only pass through the checker's recovery state.
        /// </summary>
        internal static bool LoggingRecoveryDue =>
            LoggingConnectionChecker.RecoveryDue;

        public static bool LoggingRecoveryPending =>
            LoggingConnectionChecker.RecoveryPending;
        public static string? LoggingRecoveryError =>
            LoggingConnectionChecker.RecoveryError;
        /// <summary>
        /// One checker instance serves every health probe, apply and recovery call in this class.
        /// </summary>
        private static readonly ConnectionChecker LoggingConnectionChecker = new(
            ConnectionHealthConfigurationHelper.CaptureLoggingConfiguration);
        /// <summary>
        /// Public entry point that never prepares a local database file; only the internal overload
        /// called from InitLogging does that.
        /// </summary>
        public static bool CheckLoggingConnection(out string exMessage)
        {
            return CheckLoggingConnection(out exMessage, false);
        }

        /// <summary>
        /// Works in a fixed order: optionally open a SQLite file, probe health synchronously,
        /// reject a stale snapshot, turn the status into ok, fall back to a direct test when
        /// probing is unsupported, apply the result to the flags, and finally read the logging
        /// tables. The return value is the connection flag, so a probe that failed before the table
        /// read gives false.
        /// </summary>
        internal static bool CheckLoggingConnection(out string exMessage,
            bool initializeLocalDatabase)
        {
            try
            {
                // A file-backed SQLite database is opened and closed once so the file is in place
                // before the table reads below; ":memory:" is skipped because an in-memory
                // database disappears when its connection closes.
                var sqlSettings = DatabaseSettings.Default.LoggingConnection.Sql;
                // Prepare a file-backed database before any table check, and only at an
                // explicit user/logging initialization point.
                if (initializeLocalDatabase &&
                    sqlSettings.SqlConnectionFormat == DBaseType.SQLite &&
                    sqlSettings.Database != ":memory:")
                {
                    using (var connection = SqlHelper.MakeConnection(sqlSettings))
                    {
                        connection.Open();
                    }
                }

                // Blocks on the asynchronous probe without cancellation; GetAwaiter().GetResult
                // rethrows the original exception rather than an AggregateException, and the catch
                // below handles it.
                var health = CheckLoggingConnectionHealthAsync(
                    CancellationToken.None).GetAwaiter().GetResult();
                // A snapshot taken under older settings returns false without touching the flags,
                // so the previously known state stays.
                if (!LoggingConnectionChecker.IsCurrent(health))
                {
                    exMessage = "Logging connection configuration changed; check again";
                    return false;
                }
                // Text from the probe wins over the default, e.g. a Reachable probe with no detail
                // gives "OK".
                bool ok = health.Status == ConnectionHealthStatus.Reachable;
                exMessage = health.Detail ?? (ok ?
                    "OK" : "Logging database is unavailable");
                // When the checker cannot probe this database type, a direct test connection
                // decides ok and also replaces exMessage.
                if (health.Status == ConnectionHealthStatus.Unsupported)
                {
                    ok = DatabaseHelper.SqlTestConnection(
                        DatabaseSettings.Default.LoggingConnection, out exMessage);
                }
                // ok is passed as an override so that an Unsupported probe still moves the flags
                // according to the direct test; an unreachable result sets both flags false here.
                ApplyLoggingConnectionHealth(health, ok);

                // See if we can open the connection
                if (ok)
                {
                    // Then try to read the log tables
                    _loggingConnectionOK = ReadLoggingConnectionTables();
                    // ReadLoggingConnectionTables has just set the connection flag; only a failed
                    // read replaces the message text.
                    if (_loggingConnectionOK == false)
                    {
                        // whoops!
                        exMessage = "Logging tables could not be read/created (check database access rights)";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the probe, turns logging off and tells the
                // checker the database is unavailable; the exception text is returned to the
                // caller.
                exMessage = ex.Message;
                _loggingEnabled = _loggingConnectionOK = false;
                LoggingConnectionChecker.UpdateAvailability(false, false);
            }

            // A flag still null here, for instance after an unreachable probe, is reported as
            // false.
            return _loggingConnectionOK.GetValueOrDefault();
        }

        // Applies an asynchronous probe to shared flags only after its captured
        // settings generation is still current.
        public static bool ApplyLoggingConnectionHealth(
            ConnectionHealthSnapshot result, bool? availabilityOverride = null)
        {
            // The return value means "applied"; a stale snapshot changes nothing and gives false.
            if (!LoggingConnectionChecker.IsCurrent(result))
            {
                return false;
            }

            // An unsupported probe keeps the already-known local flags.
            if (result.Status == ConnectionHealthStatus.Unsupported &&
                availabilityOverride == null)
            {
                // Returns true although nothing changed, because the snapshot was still current.
                return true;
            }

            // The override wins over the probe, e.g. an Unsupported probe with override true
            // counts as an available database.
            var database = availabilityOverride ?? result.Status == ConnectionHealthStatus.Reachable;
            // While enabled, unavailable SQL marks the local flags. Interrupted
            // table-read recovery keeps its pending state until repair succeeds.
            var restorable = _loggingConnectionOK == false || _loggingEnabled == false;
            // Clears both flags for an unavailable database; an available one leaves them for the
            // table read or recovery to set.
            if (!database)
            {
                _loggingEnabled = _loggingConnectionOK = false;
            }
            // When the checker answers true, the connection flag is forced false even for a
            // reachable database, so only a later table read or recovery can set it true again.
            if (LoggingConnectionChecker.UpdateAvailability(database, restorable))
            {
                _loggingConnectionOK = false;
            }
            return true;
        }

        /// <summary>
        /// Disposes the cached logging connection so the following reads open a fresh one, then
        /// loads the label status table and decides both flags from it.
        /// </summary>
        private static bool ReadLoggingConnectionTables()
        {
            // Free any existing connections
            DbConn.DisposeSqlConnection(DatabaseSettings.Default.LoggingConnection);

            // Now try to read what is needed
            _loggingEnabled = true;
            // Log messages are loaded at the end of InitLogging, after the
            // local DDL/upgrade has completed on the final connection.

            // Support tables for logging
            LabelStatusHelper.ReadLabelStatusTable(true);

            // Check whether all reads succeeded
            var error = TableHelper.LabelStatus == null || TableHelper.LabelStatus.TableName.Contains("disconnected");
            // Success means the label status table exists and is not a local fallback; the word
            // "disconnected" in a table name is the marker this class gives its own fallback
            // tables.
            _loggingEnabled = error == false;

            // Return the result
            return error == false;
        }

        /// <summary>
        /// Runs only when the checker says a recovery is due and holds a current health snapshot.
        /// The repair delegate is given to the checker with a 30-second span, and any exception
        /// from it or from the checker turns logging off and returns false.
        /// </summary>
        internal static bool TryRecoverLoggingConnection()
        {
            if (!LoggingRecoveryDue || !LoggingConnectionChecker.HasCurrentHealth) return false;
            try
            {
            bool restored = LoggingConnectionChecker.TryRecover(() =>
            {
                // Logging stays off for the whole repair, so records are not pushed to a
                // half-restored connection.
                _loggingConnectionOK = false;
                // Each step must succeed in order: logging tables, a readable log message table,
                // links, status tables; the first failure ends the attempt with false.
                if (!ReadLoggingConnectionTables()) return false;
                if (!EnsureLogMessageTableAvailable()) return false;
                LinkTableHelper.ReloadLinks(true);
                DatabaseHelper.ReadStatusTables();
                // The repair counts as complete only when the user and role tables came from the
                // database and not from disconnected fallbacks.
                var ready = TableHelper.Users != null && TableHelper.Roles != null &&
                    !TableHelper.Users.TableName.Contains("disconnected") &&
                    !TableHelper.Roles.TableName.Contains("disconnected");
                _loggingEnabled = _loggingConnectionOK = ready;
                return ready;
            }, TimeSpan.FromSeconds(30));
                if (restored)
                {
                    // Reported through EslController.LogException so the restore shows up
                    // alongside other connection messages.
                    EslController.LogException("Logging connection restored");
                }
                return restored;
            }
            catch
            {
                // An exception anywhere in recovery leaves both flags false, so the next due
                // attempt starts from a disabled state.
                _loggingEnabled = _loggingConnectionOK = false;
                return false;
            }
        }

        /// <summary>
        /// Ends the checker's recovery only when the connection flag is true, a current snapshot
        /// exists and the users and roles tables are real; otherwise it does nothing and the
        /// recovery stays open.
        /// </summary>
        public static void CompleteLoggingRecovery()
        {
            if (_loggingConnectionOK == true &&
                LoggingConnectionChecker.HasCurrentHealth &&
                TableHelper.Users != null &&
                TableHelper.Roles != null &&
                !TableHelper.Users.TableName.Contains("disconnected") &&
                !TableHelper.Roles.TableName.Contains("disconnected"))
            {
                LoggingConnectionChecker.CompleteRecovery();
            }
        }

        // Trial reads and creates are used to resynchronize long-lived
        // connections after SQL restarts or long idle periods.
        private static bool EnsureLogMessageTableAvailable()
        {
            try
            {
                using var trial = DatabaseHelper.GetSqlTable(
                    DatabaseSettings.Default.Settings.Tables.LogMessage, "*", null, 1);
                return trial != null;
            }
            catch
            {
                CreateLogMessageTable();
                using var retry = DatabaseHelper.GetSqlTable(
                    DatabaseSettings.Default.Settings.Tables.LogMessage, "*", null, 1);
                return retry != null;
            }
        }

        /// <summary>
        /// Called with cleanup true, a connected start runs the full cleanup chosen in settings;
        /// with false it only trims each log table to MaxLogRecords.
        /// </summary>
        public static void InitLogging(bool cleanup)
        {
            // Open the logging connection. Startup and explicit settings
            // reloads require every configured base table.
            if (CheckLoggingConnection(out var exMessage, true))
            {
                // Clean up
                if (cleanup)
                {
                    // Cleanup logging table based on the options in Settings
                    Properties.Settings.Default.CleanUpOnNextStartup = false;
                    // CleanUpOptions is read as bit flags: bit value 2 gives the first argument
                    // and bit value 1 the second, so 3 sets both, 2 only the first and 1 only the
                    // second.
                    DatabaseHelper.CleanUpDatabase(((int)Properties.Settings.Default.CleanUpOptions & 2) != 0, ((int)Properties.Settings.Default.CleanUpOptions & 1) != 0);
                }
                else
                {
                    // Just trim it to size
                    CleanUpLogTables((int)Properties.Settings.Default.MaxLogRecords);
                }
                // Cleanup options are cleared and saved only after a working connection; when the
                // check fails they stay set.
                Properties.Settings.Default.CleanUpOptions = 0;

                // Save settings just in case they need to be saved
                Properties.SettingsManager.Save();
            }

            // Always populate the log table in memory; a local wrapper is
            // used when the connection failed.
            ReadLogMessageTable(true);

            // Subscribe to all DB changes now that the local log table has been
            // initialized and verified against the final logging connection.
            DatabaseHelper.AttachEventHandlers();

            // Report a failed logging connection
            if (!LoggingEnabled || !LoggingConnectionOK)
            {
                // exMessage is the text left by the connection check, such as probe detail, a
                // table read failure or an exception message.
                EslController.LogException("Logging connection failed: " + exMessage);
            }
        }

        /// <summary>
        /// Only detaches the database event handlers; pending rows in the cached tables are not
        /// saved here.
        /// </summary>
        public static void StopLogging()
        {
            DatabaseHelper.DetachEventHandlers();
        }

        /// <summary>
        /// Returns null, with both counts zero, for an unknown table name or a hidden table. A
        /// negative sort column throws ArgumentException, while one past the column list fails when
        /// the column array or the table is indexed. The three SQL logs try a SQL query first and
        /// fall back to the cached table; on that fallback totalRecordCount stays zero and only
        /// filteredRecordCount is set. Reading LoggingConnectionOK here can itself start a
        /// connection check.
        /// </summary>
        public static DataTable GetLog(string logToGet, int sortColumnNumber, bool sortAscending, ref int pageNr, ref int itemsPerPage, out int totalRecordCount, out int filteredRecordCount, string searchWord = null, int searchColumn = -1)
        {
            // No result yet
            DataTable result = null;
            // pageNr and itemsPerPage are ref because the paging helpers clip pageNr to the last
            // page that has rows.
            totalRecordCount = 0;
            filteredRecordCount = 0;

            // Find which log event to return
            if (Enum.TryParse(logToGet, true, out LogTableHelper.LoggingTables table))
            {
                if (!IsLogTableVisible(table))
                {
                    return null;
                }

                // Determine and check the column to sort on
                if (sortColumnNumber < 0)
                    throw new ArgumentException($"Column number ({sortColumnNumber}) lower than zero");

                // Convert sort direction
                string sortColumnDir = sortAscending ? "ASC" : "DESC";

                // Create query parameters similar to DataTable
                string searchCriteria = null;

                // Sort text is built from the column arrays, e.g. EventLog with column 7
                // descending gives "[TIME] DESC".
                switch (table)
                {
                    case LoggingTables.EventLog:
                        if (!string.IsNullOrEmpty(searchWord))
                        {
                            // The SQL search uses positions in EventLogColumns; -1 searches every
                            // column.
                            searchCriteria = BuildSearchString(searchWord, searchColumn, EventLogColumns);
                        }

                        // Perform main filter and sort based on a SQL call.
                        result = LoggingConnectionOK
                            ? SortAndSearchSqlTable(DatabaseSettings.Default.Settings.Tables.EventLog, $"[{EventLogColumns[sortColumnNumber]}] {sortColumnDir}", ref pageNr, ref itemsPerPage, out totalRecordCount, out filteredRecordCount, searchCriteria)
                            : null;

                        // On failure, use the local wrapper
                        if (result == null)
                        {
                            // The cached fallback gets the raw search word, not the SQL criteria,
                            // and searches by column position in the cached table.
                            result = SortAndSearchDataTable(_dtEventLog, sortColumnNumber, sortColumnDir, ref pageNr, ref itemsPerPage, out filteredRecordCount, searchWord, searchColumn);
                        }
                        break;

                    case LoggingTables.ChangeLog:
                        if (!string.IsNullOrEmpty(searchWord))
                        {
                            // Prepare query
                            searchCriteria = BuildSearchString(searchWord, searchColumn, ChangeLogColumns);
                        }

                        // Perform main filter and sort based on a SQL call.
                        result = LoggingConnectionOK
                            ? SortAndSearchSqlTable(DatabaseSettings.Default.Settings.Tables.ChangeLog, $"[{ChangeLogColumns[sortColumnNumber]}] {sortColumnDir}", ref pageNr, ref itemsPerPage, out totalRecordCount, out filteredRecordCount, searchCriteria)
                            : null;

                        // On failure, use the local wrapper
                        if (result == null)
                        {
                            // Same fallback as the event log, using the cached change log table.
                            result = SortAndSearchDataTable(_dtChangeLog, sortColumnNumber, sortColumnDir, ref pageNr, ref itemsPerPage, out filteredRecordCount, searchWord, searchColumn);
                        }
                        break;

                    case LoggingTables.LogMessages:
                        if (!string.IsNullOrEmpty(searchWord))
                        {
                            searchCriteria = BuildSearchString(searchWord, searchColumn, LogMessageColumns);
                        }

                        // Perform main filter and sort based on a SQL call.
                        result = LoggingConnectionOK
                            ? SortAndSearchSqlTable(DatabaseSettings.Default.Settings.Tables.LogMessage, $"[{LogMessageColumns[sortColumnNumber]}] {sortColumnDir}", ref pageNr, ref itemsPerPage, out totalRecordCount, out filteredRecordCount, searchCriteria)
                            : null;

                        // On failure, use the local wrapper
                        if (result == null)
                        {
                            // Same fallback, using the cached log message table, which holds at
                            // most the newest 100 rows plus new unsaved rows.
                            result = SortAndSearchDataTable(_dtLogMessages, sortColumnNumber, sortColumnDir, ref pageNr, ref itemsPerPage, out filteredRecordCount, searchWord, searchColumn);
                        }
                        break;

                    case LoggingTables.LabelStatus:
                        // Label status has no SQL path; a null table gives a null result and zero
                        // counts.
                        if (TableHelper.LabelStatus != null)
                        {
                            totalRecordCount = TableHelper.LabelStatus.Rows.Count;
                            result = SortAndSearchDataTable(TableHelper.LabelStatus, sortColumnNumber, sortColumnDir, ref pageNr, ref itemsPerPage, out filteredRecordCount, searchWord, searchColumn);
                        }
                        break;

                    case LoggingTables.BaseStationStatus:
                        // A null base station table gives total 0, and SortAndSearchDataTable
                        // returns null with filtered count 0.
                        totalRecordCount = TableHelper.BaseStations?.Rows.Count ?? 0;
                        result = SortAndSearchDataTable(TableHelper.BaseStations, sortColumnNumber, sortColumnDir, ref pageNr, ref itemsPerPage, out filteredRecordCount, searchWord, searchColumn);
                        break;

                    case LoggingTables.Images:
                        // Images and ESL keys are projected to a fixed column set before paging,
                        // so the column numbers refer to that projection.
                        var imagesTable = GetImagesLogTable();
                        if (imagesTable != null)
                        {
                            totalRecordCount = imagesTable.Rows.Count;
                            result = SortAndSearchDataTable(imagesTable, sortColumnNumber, sortColumnDir, ref pageNr, ref itemsPerPage, out filteredRecordCount, searchWord, searchColumn);
                        }
                        break;
                    case LoggingTables.EslKeys:
                        // Counts are taken from the projection, which leaves out deleted and
                        // detached rows.
                        var eslKeysTable = GetEslKeysLogTable();
                        if (eslKeysTable != null)
                        {
                            totalRecordCount = eslKeysTable.Rows.Count;
                            result = SortAndSearchDataTable(eslKeysTable, sortColumnNumber, sortColumnDir, ref pageNr, ref itemsPerPage, out filteredRecordCount, searchWord, searchColumn);
                        }
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the column list that ImageTableHelper defines for images.
        /// </summary>
        private static DataTable GetImagesLogTable()
        {
            return ProjectLogTable(TableHelper.Images, ImageTableHelper.ImagesColumns);
        }

        private static DataTable GetEslKeysLogTable()
        {
            return ProjectLogTable(TableHelper.EslKeys, EslKeysLogColumns);
        }

        /// <summary>
        /// Builds a new table holding only the listed columns that exist in the source, in list
        /// order and with the source data types. A null source or list gives null.
        /// </summary>
        private static DataTable ProjectLogTable(DataTable source, string[] columns)
        {
            if (source == null || columns == null)
            {
                return null;
            }

            var result = new DataTable(source.TableName);
            foreach (var column in columns)
            {
                if (source.Columns.Contains(column))
                {
                    result.Columns.Add(column, source.Columns[column]!.DataType);
                }
            }

            foreach (DataRow row in source.Rows)
            {
                // Deleted rows are skipped because reading their current values throws; detached
                // rows are not part of the view.
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                {
                    continue;
                }

                var resultRow = result.NewRow();
                foreach (DataColumn column in result.Columns)
                {
                    resultRow[column.ColumnName] = row[column.ColumnName];
                }
                result.Rows.Add(resultRow);
            }

            return result;
        }

        /// <summary>
        /// Counts all rows, counts the filtered rows when a condition is given, clips the page,
        /// then fetches one sorted page over the same connection. Any exception gives null with
        /// both counts zero, which GetLog treats as a signal to use the cached table.
        /// </summary>
        public static DataTable SortAndSearchSqlTable(string tableToSortAndSearch, string orderBy, ref int pageNr, ref int itemsPerPage, out int totalRecordCount, out int filteredCount, string condition = null)
        {
            try
            {
                // The connection is taken once so the page query can reuse it.
                var connection = DatabaseHelper.GetConnection(tableToSortAndSearch);

                // Find unfiltered count
                totalRecordCount = DatabaseHelper.Count(tableToSortAndSearch, "");

                // Find filtered row count
                if (!string.IsNullOrEmpty(condition))
                {
                    // Find filtered count
                    filteredCount = DatabaseHelper.Count(tableToSortAndSearch, condition);
                }
                else
                {
                    // Only table count
                    filteredCount = totalRecordCount;
                }

                // Clip current page
                var skip = pageNr * itemsPerPage;
                // Example: 25 rows, 10 per page, page 5 gives skip 50 > 25, so pageNr becomes (25
                // - 1) / 10 = 2 and skip 20. With 0 rows, (0 - 1) / 10 truncates to 0, so page 0
                // is used.
                if (skip > filteredCount)
                {
                    // Clip also pageNr when out of range
                    pageNr = (filteredCount - 1) / itemsPerPage;
                    skip = pageNr * itemsPerPage;
                }

                // Clip itemsPerPage
                var take = itemsPerPage;
                // Continuing the example, skip 20 plus take 10 exceeds 25, so take becomes 5. A
                // skip exactly equal to the count is not clipped above and yields take 0.
                if (skip + take > filteredCount)
                {
                    take = filteredCount - skip;
                }

                // Request sorted and search filtered page
                return DatabaseHelper.GetSqlTable(
                    tableToSortAndSearch,
                    condition : condition,
                    orderBy: orderBy, limit : skip,
                    countLimit : take, connection : connection);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch
            {
                // Both counts are reset on failure so callers do not use partial values.
                filteredCount = 0;
                totalRecordCount = 0;
                return null;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Searches, sorts and pages a copy of a DataTable.
        /// </summary>
        public static DataTable SortAndSearchDataTable(DataTable tableToSortAndSearch, int sortColumnNumber, string sortColumnDir, ref int pageNr, ref int itemsPerPage, out int filteredCount, string searchWord = null, int searchColumn = -1)
        {
            // Do not search/sort on nulls
            if (tableToSortAndSearch == null)
            {
                // A null table gives null and a zero count, which GetLog passes straight through.
                filteredCount = 0;
                return null;
            }

            // Make a copy of the table to prevent changes to original
            var dtSortAndSearch = tableToSortAndSearch.Copy();

            // Collect columns list
            var columns = dtSortAndSearch.Columns.Cast<DataColumn>().Select(p => p.ColumnName).ToArray();

            // Perform search filter
            if (!string.IsNullOrEmpty(searchWord))
            {
                // Work with a copy of the dataTable
                var returnTable = dtSortAndSearch.Copy();
                // Matching compares upper-invariant text, so "err" finds "ERROR"; with -1 the loop
                // stops at the first matching column so each row is collected once.
                var listRows = new List<DataRow>();

                foreach (DataRow row in returnTable.Rows)
                {
                    if (searchColumn == -1) // search all columns
                    {
                        foreach (string col in columns)
                        {
                            if (row[col].ToString().ToUpperInvariant().Contains(searchWord.ToUpperInvariant()))
                            {
                                listRows.Add(row);
                                break;
                            }
                        }
                    }
                    else if (searchColumn < columns.Length) // only search on valid column
                    {
                        if (row[searchColumn].ToString().ToUpperInvariant().Contains(searchWord.ToUpperInvariant()))
                        {
                            listRows.Add(row);
                        }
                    }
                    else
                    {
                        // An out-of-range column is logged on the first row and the scan stops
                        // there, so no rows are kept.
                        EslController.LogException($"DBHelper, SortSearchDataTable: invalid column {searchColumn} requested from {tableToSortAndSearch}, {tableToSortAndSearch.Columns.Count} cols available");
                        break;
                    }
                }

                // Remove all rows not matching
                dtSortAndSearch.Rows.Clear();
                foreach (var row in listRows)
                {
                    // Values are added through ItemArray because a DataRow that belongs to another
                    // table cannot be added directly.
                    dtSortAndSearch.Rows.Add(row.ItemArray);
                }
            }

            // Perform sorting
            var view = dtSortAndSearch.DefaultView;
            // The column is chosen by position in this copy, so for a table read from SQL the
            // numbers follow the database column order.
            view.Sort = columns[sortColumnNumber] + " " + sortColumnDir;
            // ToTable turns the view into a new table in sorted order, which the paging below
            // relies on.
            dtSortAndSearch = view.ToTable();

            // Count total filtered items
            filteredCount = dtSortAndSearch.Rows.Count;

            // Get current page items
            int skip = pageNr * itemsPerPage;
            // Same clipping as the SQL version: 7 rows, 5 per page, page 3 gives skip 15 > 7, so
            // pageNr becomes 6 / 5 = 1, skip 5 and take 2.
            if (skip > filteredCount)
            {
                // Clip also pageNr when out of range
                pageNr = (filteredCount - 1) / itemsPerPage;
                skip = pageNr * itemsPerPage;
            }
            int take = itemsPerPage;
            if (skip + take > filteredCount)
            {
                // Clip when at end of collection
                take = filteredCount - skip;
            }

            // Keep only the rows of the current page
            var pageRows = dtSortAndSearch.Copy().Rows.Cast<DataRow>().Select(row => row).Skip(skip).Take(take).ToList();
            dtSortAndSearch.Rows.Clear();
            foreach (var row in pageRows)
            {
                try
                {
                    // A row that cannot be added back is left out of the page instead of failing
                    // the whole request.
                    dtSortAndSearch.Rows.Add(row.ItemArray);
                }
#pragma warning disable CA1031 // Do not catch general exception types
                catch (Exception)
                {
                    // Do nothing
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }

            // Return sorted and filtered DataTable page
            return dtSortAndSearch;
        }

        #endregion

        #region Table maintenance

        /// <summary>
        /// Loads the table on first use and otherwise returns the cached one without reloading.
        /// </summary>
        public static DataTable LogMessageTable
        {
            get { return ReadLogMessageTable(false); }
        }

        /// <summary>
        /// With reload true or no cached table, the old table is released and the newest 100 rows
        /// are read, newest first. On a read error, a ConstraintException at the base leads to
        /// dropping the table; it is then recreated and read in full. Whatever happens, a local
        /// fallback with the known columns is used when nothing was read, and the primary ID column
        /// is checked.
        /// </summary>
        public static DataTable ReadLogMessageTable(bool reload)
        {
            // Read the complete table
            if (reload || _dtLogMessages == null)
            {
                // Clear any existing data before reaching for a new table
                if (_dtLogMessages != null)
                {
                    // The lock guards only the release of the old table; the new read happens
                    // outside it, and writers skip logging while the field is null.
                    lock (LogMessageTableLockObject)
                    {
                        // Clear the table anyway
                        _dtLogMessages.Clear();
                        _dtLogMessages.Dispose();
                        _dtLogMessages = null;
                    }
                }

                try
                {
                    // log anyway, could still be unsuccessful
                    if (LoggingEnabled)
                    {
                        // Reload table - limit to 100 to prevent clogging up the program
                        _dtLogMessages = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.LogMessage, "*", "1=1 ORDER BY [ID] DESC", 100);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        // Is it possible the table schema does not match? Check for primary ID column!
                        if (e.GetBaseException().GetType() == typeof(ConstraintException))
                        {
                            // Drop the log message table
                            DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.LogMessage);
                        }

                        // Now try to recreate it and reload
                        CreateLogMessageTable();

                        // Reload table
                        _dtLogMessages = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.LogMessage);
                    }
                    catch (Exception)
                    {
                        // Traces the first failure, not the one from the recovery attempt.
                        Trace.WriteLine("SQL Log Message Table: " + e.Message);
                    }
                }
                finally
                {
                    // Still no value, create a local wrapper
                    if (_dtLogMessages == null)
                    {
                        // The suffix marks a local table; ReadLogMessageTable checks it with
                        // EndsWith, and other code in this class looks for "disconnected". Its
                        // columns get the DataTable default type string, so TIME is written as
                        // formatted text.
                        _dtLogMessages = new DataTable(DatabaseSettings.Default.Settings.Tables.LogMessage + " (disconnected)");
                        for (int i = 0; i < LogMessageColumns.Length; i++)
                        {
                            _dtLogMessages.Columns.Add(LogMessageColumns[i]);
                        }
                    }

                    // Always check primary ID column!
                    DatabaseHelper.CheckPrimaryIDColumn(_dtLogMessages);
                }

                // Make sure the message column can hold the maximum log message length.
                if (LoggingEnabled && !_dtLogMessages.TableName.EndsWith(" (disconnected)"))
                {
                    try
                    {
                        // The column upgrade runs on its own wrapped connection for the log
                        // message table and is skipped for the local fallback.
                        using var logMessageConnection = new DbConn(
                            DatabaseHelper.GetConnection(
                                DatabaseSettings.Default.Settings.Tables.LogMessage));
                        if (logMessageConnection.EnsureLogMessageLength(
                            DatabaseSettings.Default.Settings.Tables.LogMessage,
                            LogMessageMaxLength))
                        {
                            // MaxLength is set only when the upgrade reports success;
                            // StoreLogRecord then cuts messages to it, while a MaxLength of -1,
                            // the DataColumn default, means no cut.
                            _dtLogMessages.Columns["MESSAGE"].MaxLength =
                                LogMessageMaxLength;
                        }
                    }
                    catch (Exception columnEx)
                    {
                        Trace.WriteLine(
                            "SQL Log Message column upgrade failed: " +
                            columnEx.Message);
                    }
                }
            }

            // Return the retrieved data
            return _dtLogMessages;
        }

        /// <summary>
        /// Under the table lock it skips a missing table or an active one-minute back-off, pushes
        /// the rows, clears the cache unless logs are kept in memory, and schedules trimming no
        /// more than once per minute. The trim runs after the lock is released, so log writers are
        /// not held up by three table trims.
        /// </summary>
        public static void UpdateLogMessageTable()
        {
            var cleanup = false;
            lock (LogMessageTableLockObject)
            {
                // Skip when nothing is loaded or a failed save is still backing off
                if (_dtLogMessages == null || DateTime.UtcNow < _nextLogSaveAttemptUtc)
                {
                    return;
                }

                try
                {
                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.LogMessage, _dtLogMessages);

                    // Clear the table if memory saving is enabled
                    if (!Properties.Settings.Default.KeepLogsInMemory)
                    {
                        _dtLogMessages.Clear();
                    }

                    // Only prune the log tables occasionally
                    if (DateTime.UtcNow >= _nextLogCleanupUtc)
                    {
                        // The next cleanup time is set before returning, so a slow trim does not
                        // start a second one within the minute.
                        _nextLogCleanupUtc = DateTime.UtcNow.AddMinutes(1);
                        cleanup = true;
                    }
                }
                catch (Exception e)
                {
                    // After a failed save the cached rows stay in place and the next attempt waits
                    // one minute; no exception leaves this method.
                    _nextLogSaveAttemptUtc = DateTime.UtcNow.AddMinutes(1);
                    try
                    {
                        Trace.WriteLine("Saving Log Messages: " + e.Message);
                    }
#pragma warning disable CA1031 // Do not catch general exception types
                    catch
                    {
                        // never throw from here!
                    }
#pragma warning restore CA1031 // Do not catch general exception types
                }
            }
            if (cleanup)
            {
                CleanUpLogTables((int)Properties.Settings.Default.MaxLogRecords);
            }
        }

        /// <summary>
        /// Skips an unloaded table; a save failure is thrown again as a new Exception carrying only
        /// the message text, and the cached rows stay for the next attempt.
        /// </summary>
        public static void UpdateChangeLogTable()
        {
            try
            {
                if (_dtChangeLog == null)
                {
                    return;
                }
                lock (ChangeLogTableLockObject)
                {
                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.ChangeLog, _dtChangeLog!);

                    // Clear the table if memory saving is enabled
                    if (!Properties.Settings.Default.KeepLogsInMemory)
                    {
                        _dtChangeLog.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Saving Change Log Messages: " + e.Message);
            }
        }

        /// <summary>
        /// Same pattern as the change log, but a failure is logged through
        /// EslController.LogException instead of being thrown.
        /// </summary>
        public static void UpdateEventLogTable()
        {
            // Do nothing if none loaded
            try
            {
                if (_dtEventLog == null)
                {
                    return;
                }
                lock (EventLogTableLockObject)
                {
                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.EventLog, _dtEventLog!);

                    // Clear the table if memory saving is enabled
                    if (!Properties.Settings.Default.KeepLogsInMemory)
                    {
                        _dtEventLog.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                EslController.LogException("Saving Event Log: " + e.Message);
            }
        }

        /// <summary>
        /// Null or text up to 2048 characters is returned as is. Longer text keeps its first 2033
        /// characters plus the 15-character suffix, so a 3000-character message becomes exactly
        /// 2048.
        /// </summary>
        internal static string LimitLogMessage(string message)
        {
            if (message == null || message.Length <= LogMessageMaxLength)
            {
                return message;
            }

            const string suffix = "... [truncated]";
            return message.Substring(0,
                LogMessageMaxLength - suffix.Length) + suffix;
        }

        #endregion

        #region Log handling

        /// <summary>
        /// Normal messages and exceptions take the same path into the log message table.
        /// </summary>
        public static void LogMessage(EslLogEventArgs args)
        {
            StoreLogRecord(args, false);
        }

        public static void LogException(EslLogEventArgs args)
        {
            StoreLogRecord(args, false);
        }

        /// <summary>
        /// User actions go to the change log when it is loaded; otherwise they land in the log
        /// message table with the user name in front.
        /// </summary>
        public static void LogUserAction(EslLogEventArgs args)
        {
            StoreLogRecord(args, true);
        }

        /// <summary>
        /// Writes one record, always to Trace and then to the change log or the log message table.
        /// An empty message is dropped, a call on a flow already writing a record returns at once,
        /// and every exception inside is swallowed.
        /// </summary>
        private static void StoreLogRecord(EslLogEventArgs args, bool userAction)
        {
            {
                // A base station given directly is used only if it has a MAC; otherwise the
                // label's own base station is taken.
                EslBaseStation ebs = args.Ebs?.MAC != null ? args.Ebs : args.Esl?.BaseStation;
                EslLabel esl = args.Esl;
                string message = args.Message;
                // "-" stands in for a missing user in the trace text only; the USER column and the
                // message prefix depend on args.User itself.
                string user = args.User ?? "-";
                string from = args.From;
                string to = args.To;
                // The formatted time feeds the trace lines and any TIME column typed as string,
                // such as the local fallback tables.
                string time = args.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss");

                if (string.IsNullOrEmpty(message)) return;

                // Change log actions are screen information and must not be
                // truncated before they reach the table.
                bool changeLogRecord = userAction && _dtChangeLog != null;
                // The guard is checked and set outside the try, and the finally below clears it,
                // so a re-entrant call never resets the outer call's flag.
                if (WritingLog) return;

                WritingLog = true;

                try
                {
                    // Change log text skips the 2048 limit but is still cut to the MESSAGE column
                    // length below when that column has one.
                    if (!changeLogRecord)
                    {
                        message = LimitLogMessage(message);
                    }
                    // In case of logging problems, write to trace
                    if (esl != null)
                    {
                        // Trace lines always come before the table write, so a message reaches
                        // Trace even when the table write fails or no table is loaded.
                        if (ebs != null && ebs.MAC != null)
                        {
                            Trace.WriteLine(time + " " + esl.MAC + " (" + ebs.MAC.ToHex48String() + ") : " + user + ": " + message);
                        }
                        else
                        {
                            Trace.WriteLine(time + " " + esl.MAC + " : " + user + ": " + message);
                        }
                    }
                    else
                    {
                        if (ebs != null && ebs.MAC != null)
                        {
                            Trace.WriteLine(time + " " + ebs.MAC.ToHex48String() + " : " + user + ": " + message);
                        }
                        else
                        {
                            Trace.WriteLine(time + " " + user + ": " + message);
                        }
                    }

                    // New row to log
                    DataRow newRecord = null;

                    if (changeLogRecord)
                    {
                        // Write to Change Log
                        lock (ChangeLogTableLockObject)
                        {
                            newRecord = _dtChangeLog.NewRow();
                            _dtChangeLog.Rows.Add(newRecord);
                            // USER is set only when the caller supplied a user, leaving the column
                            // empty otherwise.
                            if (args.User != null) newRecord["USER"] = user;
                            // Base station MACs are stored as 48-bit hex text, ESL MACs with their
                            // own ToString.
                            if (ebs != null && ebs.MAC != null) newRecord["BASESTATION"] = ebs.MAC != null ? ebs.MAC.ToHex48String() : "";
                            if (esl != null) newRecord["ESL"] = esl.MAC.ToString();

                            // "From" and "To" reach the FROM and TO columns because DataTable
                            // column lookup by name falls back to a case-insensitive match.
                            if (from != null) newRecord["From"] = from;
                            if (to != null) newRecord["To"] = to;

                            // Database tables can have a DateTime TIME column while local
                            // fallbacks use strings, so the value type follows the column.
                            if (_dtChangeLog.Columns["TIME"].DataType == typeof(string))
                            {
                                newRecord["TIME"] = time;
                            }
                            else
                            {
                                newRecord["TIME"] = args.TimeStamp;
                            }

                            // Cuts only when the column declares a positive MaxLength, e.g. 255
                            // for a database change log column.
                            if (message != null && _dtChangeLog.Columns["MESSAGE"].MaxLength > 0 && message.Length > _dtChangeLog.Columns["MESSAGE"].MaxLength)
                            {
                                newRecord["MESSAGE"] = message.Substring(0, _dtChangeLog.Columns["MESSAGE"].MaxLength);
                            }
                            else
                            {
                                newRecord["MESSAGE"] = message;
                            }
                        }
                    }
                    else
                    {
                        // Write to Log Messages
                        if (_dtLogMessages != null)
                        {
                            lock (LogMessageTableLockObject)
                            {
                                newRecord = _dtLogMessages.NewRow();
                                _dtLogMessages.Rows.Add(newRecord);
                                if (ebs != null && ebs.MAC != null) newRecord["BASESTATION"] = ebs.MAC != null ? ebs.MAC.ToHex48String() : "";
                                if (esl != null) newRecord["ESL"] = esl.MAC.ToString();
                                if (_dtLogMessages.Columns["TIME"].DataType == typeof(string))
                                {
                                    newRecord["TIME"] = time;
                                }
                                else
                                {
                                    newRecord["TIME"] = args.TimeStamp;
                                }
                                // Check if part of Change Log
                                if (args.User != null)
                                {
                                    // User and from/to values are folded into the text, e.g. user
                                    // "op", message "Reset", from "1" and to "2" give "op: Reset
                                    // (1 -> 2)".
                                    message = user + ": " + message;
                                }

                                if (from != null || to != null)
                                {
                                    message += " (";
                                    if (from != null) message += from;
                                    if (from != null && to != null) message += " -> ";
                                    if (to != null) message += to;
                                    message += ")";
                                }

                                // The limit is applied after the prefix and suffix are added, so
                                // the combined text stays within 2048 characters.
                                message = LimitLogMessage(message);

                                // Check length and if fits above
                                if (message != null && _dtLogMessages.Columns["MESSAGE"].MaxLength > 0 && message.Length > _dtLogMessages.Columns["MESSAGE"].MaxLength)
                                {
                                    // After LimitLogMessage this cut matters only when the column
                                    // is shorter than 2048 characters.
                                    newRecord["MESSAGE"] = message.Substring(0, _dtLogMessages.Columns["MESSAGE"].MaxLength);
                                }
                                else
                                {
                                    newRecord["MESSAGE"] = message;
                                }
                            }
                        }
                    }

                }
#pragma warning disable CA1031 // Do not catch general exception types
                catch
                {
                    // Do nothing
                }
#pragma warning restore CA1031 // Do not catch general exception types
                finally
                {
                    WritingLog = false;
                }
            }
        }
        #endregion

        #region Event Log

        /// <summary>
        /// Add to event string (called from UI if display is active)
        /// </summary>
        /// <param name="Source"></param>
        /// <param name="Event"></param>
        /// <param name="Value"></param>
        /// <param name="Message"></param>
        /// <param name="Ebs"></param>
        /// <param name="Esl"></param>
        public static DataRow AddEventLogRecord(TriggerSource Source, ActionEvent Event, string Value, string Message, string User, EslBaseStation Ebs, EslLabel Esl, bool Add = true)
        {
            // Uses the cached image info for the label's MAC when present, otherwise wraps the
            // label in a new one, and hands off to the overload below.
            EslImageInfo eslInfo = null;
            if (Esl != null)
            {
                eslInfo = EslImageUpdater.EslList.GetItem(Esl.MAC);
                if (eslInfo == null)
                {
                    eslInfo = new EslImageInfo(Esl);
                }
            }

            // Add the new row
            return AddEventLogRecord(Source, Event, Value, Message, User, Ebs, eslInfo, Add);
        }

        /// <summary>
        /// Add to event string (called from UI if display is active)
        /// </summary>
        /// <param name="Source"></param>
        /// <param name="Event"></param>
        /// <param name="Value"></param>
        /// <param name="Message"></param>
        /// <param name="Ebs"></param>
        /// <param name="Esl"></param>
        public static DataRow AddEventLogRecord(TriggerSource Source, ActionEvent Event, string Value, string Message, string User, EslBaseStation Ebs, EslImageInfo EslInfo, bool Add)
        {
            // Returns null when the event log is not loaded. With Add false the row is created and
            // filled but left detached from the table.
            DataRow record = null;
            try
            {
                if (_dtEventLog != null)
                {
                    lock (EventLogTableLockObject)
                    {
                        record = EventLogTable.NewRow();
                        if (Add) _dtEventLog.Rows.Add(record);
                        if (record != null)
                        {
                            record["TRIGGER"] = Source.ToString();
                            record["EVENT"] = Event.ToString();
                            if (User != null) record["USER"] = User;
                            if (EslInfo != null)
                            {
                                record["MAC"] = EslInfo.MAC.ToString();
                                // With label info, MAC holds the label's MAC; only without label
                                // info does the base station's MAC go there.
                                if (Ebs == null) Ebs = EslInfo.Esl?.BaseStation;
                            }
                            else if (Ebs?.MAC != null)
                            {
                                // The 48-bit hex MAC fits the VARCHAR(17) MAC column of the
                                // created table.
                                record["MAC"] = Ebs.MAC.ToHex48String();
                            }
                            if (_dtEventLog.Columns["TIME"].DataType == typeof(string))
                            {
                                // TIME is the current local time at this call, not a time supplied
                                // by the caller.
                                record["TIME"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else
                            {
                                record["TIME"] = System.DateTime.Now;
                            }
                            // Same column-length cut as the other logs, applied only for a
                            // positive MaxLength.
                            if (Message != null && _dtEventLog.Columns["MESSAGE"].MaxLength > 0 && Message.Length > _dtEventLog.Columns["MESSAGE"].MaxLength)
                            {
                                record["MESSAGE"] = Message.Substring(0, _dtEventLog.Columns["MESSAGE"].MaxLength);
                            }
                            else
                            {
                                record["MESSAGE"] = Message;
                            }
                            if (Value != null)
                            {
                                record["VALUE"] = Value;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are only traced; the caller gets null or the row as far as it was
                // filled.
                Trace.WriteLine("AddEventLogRecord failed: " + e.Message);
            }

            return record;
        }

        public static DataTable ChangeLogTable
        {
            get
            {
                // Reads the table only on first use; later calls return the cached table, which
                // may be a fallback.
                _dtChangeLog = _dtChangeLog ?? ReadChangeLogTable();
                return _dtChangeLog;
            }
        }

        /// <summary>
        /// With logging enabled, replaces the cache with the newest 100 rows; with logging disabled
        /// it keeps any cached table. Read errors lead to a drop on ConstraintException, a
        /// re-create and a full read, and a local fallback is built when nothing is cached.
        /// </summary>
        public static DataTable ReadChangeLogTable()
        {
            try
            {
                if (LoggingEnabled)
                {
                    // Reload table - limit to 100 to prevent clogging up the program
                    _dtChangeLog = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.ChangeLog, "*", "1=1 ORDER BY [ID] DESC", 100);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Is it possible the table schema does not match? Check for primary ID column!
                    if (ex.GetBaseException().GetType() == typeof(ConstraintException))
                    {
                        // Dropping deletes the stored change log rows before the table is
                        // recreated empty.
                        DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.ChangeLog);
                    }

                    // Now try to recreate it and reload
                    CreateChangeLogTable();

                    // Reload table
                    _dtChangeLog = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.ChangeLog);
                }
                catch (Exception e)
                {
                    // A failed recovery keeps any earlier cached table; the finally block builds a
                    // fallback only when none exists.
                    EslController.LogException(e.Message);
                }
            }
            finally
            {
                // Still no value, create a local wrapper
                if (_dtChangeLog == null)
                {
                    _dtChangeLog = new DataTable(DatabaseSettings.Default.Settings.Tables.ChangeLog + " (disconnected)");
                    _dtChangeLog.Clear();
                    for (int i = 0; i < ChangeLogColumns.Length; i++)
                    {
                        _dtChangeLog.Columns.Add(ChangeLogColumns[i]);
                    }
                }

                // Always check primary ID column!
                DatabaseHelper.CheckPrimaryIDColumn(_dtChangeLog);
            }

            // Return the retrieved data
            return _dtChangeLog;
        }

        public static DataTable EventLogTable
        {
            get
            {
                _dtEventLog = _dtEventLog ?? ReadEventLogTable();
                return _dtEventLog;
            }
        }

        /// <summary>
        /// Same read, recovery and fallback order as ReadChangeLogTable, for the event log.
        /// </summary>
        public static DataTable ReadEventLogTable()
        {
            try
            {
                if (LoggingEnabled)
                {
                    // Reload table - limit to 100 to prevent clogging up the program
                    _dtEventLog = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EventLog, "*", "1=1 ORDER BY [ID] DESC", 100);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Is it possible the table schema does not match? Check for primary ID column!
                    if (ex.GetBaseException().GetType() == typeof(ConstraintException))
                    {
                        // Dropping deletes the stored event log rows before the table is recreated
                        // empty.
                        DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.EventLog);
                    }

                    // Now try to recreate it and reload
                    CreateEventLogTable();

                    // Reload table
                    _dtEventLog = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EventLog);
                }
                catch (Exception e)
                {
                    // A table cached before this call stays in place, since only a successful read
                    // reassigns the field.
                    EslController.LogException("Reloading event log table failed; cached data is retained when available: " + e.Message);
                }
            }
            finally
            {
                // Still no value, create a local wrapper
                if (_dtEventLog == null)
                {
                    _dtEventLog = new DataTable(DatabaseSettings.Default.Settings.Tables.EventLog + " (disconnected)");
                    _dtEventLog.Clear();
                    for (int i = 0; i < EventLogColumns.Length; i++)
                    {
                        _dtEventLog.Columns.Add(EventLogColumns[i]);
                    }
                }

                // Always check primary ID column!
                DatabaseHelper.CheckPrimaryIDColumn(_dtEventLog);
            }

            // Return the retrieved data
            return _dtEventLog;
        }
        #endregion
        #region Table creation and cleanup

        /// <summary>
        /// Builds a WHERE fragment that matches searchWord anywhere in one column, or in every
        /// column when searchColumn is -1. Single quotes are doubled, so "it's" becomes "it''s"; %
        /// and _ are not escaped and act as LIKE wildcards. An index past the array throws to
        /// GetLog's caller.
        /// </summary>
        private static string BuildSearchString(string searchWord, int searchColumn, string[] columnsToSearch)
        {
            var connection = DatabaseSettings.Default.LoggingConnection;
            var pgsql = connection.Sql.SqlConnectionFormat == DBaseType.PgSQL;

            // Quote the search word for use inside an SQL string literal
            searchWord = searchWord?.Replace("'", "''");

            // Perform all-columns search
            if (searchColumn == -1)
            {
                // For PostgreSQL each column is cast to text so LIKE works on non-text columns;
                // other databases get the bracketed name.
                var searchColumnName = pgsql ? CastColumnAsText(columnsToSearch![0]) : $"[{columnsToSearch![0]}]";
                var sql = new StringBuilder($"{searchColumnName} LIKE '%{searchWord}%'");

                // Append clauses for the remaining columns.
                for (int i = 1; i < columnsToSearch.Length; ++i)
                {
                    searchColumnName = pgsql ? CastColumnAsText(columnsToSearch[i]) : $"[{columnsToSearch[i]}]";
                    // With EventLogColumns this yields eight clauses joined by OR.
                    sql.Append($" OR {searchColumnName} LIKE '%{searchWord}%'");
                }

                return sql.ToString();
            }
            else
            {
                // Perform selected column search
                var searchColumnName = pgsql ? CastColumnAsText(columnsToSearch[searchColumn]) : $"[{columnsToSearch[searchColumn]}]";
                // searchColumn is a position in the given array, e.g. 4 in LogMessageColumns
                // searches [MESSAGE].
                return $"{searchColumnName} LIKE '%{searchWord}%'";
            }
        }

        /// <summary>
        /// Using native PgSQL column, "CAST(column AS text)" in order to avoid errors when attempting to use % operator with non-text column (and without enclosing brackets).
        /// </summary>
        /// <param name="column">Column to cast to text.</param>
        /// <returns>String on form: CAST([column] AS text).</returns>
        private static string CastColumnAsText(string column)
        {
            // "MAC" becomes "CAST([MAC] AS text)".
            return $"CAST([{column}] AS text)";
        }

        /// <summary>
        /// Column order matches LogMessageColumns, and MESSAGE is VARCHAR(2048) through
        /// LogMessageMaxLength.
        /// </summary>
        private static void CreateLogMessageTable()
        {
            // Create a new table
            string columns = string.Format("[ID] INT IDENTITY(1,1) PRIMARY KEY," +
                "[BASESTATION] VARCHAR(25)," +
                "[ESL] VARCHAR(16)," +
                "[TIME] DATETIME," +
                "[MESSAGE] VARCHAR("
                + LogMessageMaxLength + ")");

            // Create a skeleton table
            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.LogMessage, columns);
        }

        /// <summary>
        /// Column order matches ChangeLogColumns, so index-based sorting and searching line up with
        /// a freshly created table.
        /// </summary>
        private static void CreateChangeLogTable()
        {
            // Create a new table
            string columns = string.Format("[ID] INT IDENTITY(1,1) PRIMARY KEY," +
                "[USER] VARCHAR(80)," +
                "[TIME] DATETIME," +
                "[MESSAGE] VARCHAR(255)," +
                "[FROM] VARCHAR(255)," +
                "[TO] VARCHAR(255)," +
                "[BASESTATION] VARCHAR(25)," +
                "[ESL] VARCHAR(16)");

            // Create a skeleton table
            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.ChangeLog, columns);
        }

        /// <summary>
        /// Column order matches EventLogColumns; MESSAGE is 255 characters, which AddEventLogRecord
        /// respects through the column MaxLength.
        /// </summary>
        private static void CreateEventLogTable()
        {
            // Create a new table
            string columns = string.Format("[ID] INT IDENTITY(1,1) PRIMARY KEY," +
                "[MAC] VARCHAR(17)," +
                "[TRIGGER] VARCHAR(20)," +
                "[EVENT] VARCHAR(64)," +
                "[VALUE] VARCHAR(64)," +
                "[MESSAGE] VARCHAR(255)," +
                "[USER] VARCHAR(80)," +
                "[TIME] DATETIME");

            // Create a skeleton table
            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.EventLog, columns);
        }

        /// <summary>
        /// All three log tables are capped at the same record count.
        /// </summary>
        private static void CleanUpLogTables(int maxRecordCount)
        {
            DatabaseHelper.LimitTableSize(DatabaseSettings.Default.Settings.Tables.LogMessage, maxRecordCount);
            DatabaseHelper.LimitTableSize(DatabaseSettings.Default.Settings.Tables.ChangeLog, maxRecordCount);
            DatabaseHelper.LimitTableSize(DatabaseSettings.Default.Settings.Tables.EventLog, maxRecordCount);
        }
        #endregion
    }
}
