using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace Mivanix.EslControl
{
    /// <summary>
    /// SQL-side counterpart of EslFileWatcher: refreshes products on the data refresh schedule,
    /// processes the product and link staging tables, applies link changes and watches the data
    /// and logging connections while it runs.
    /// </summary>
    public static class EslDatabaseWatcher
    {
        private static System.Threading.Timer RefreshTimer;
        private static readonly object RefreshLock = new object();
        private static readonly object StagingLock = new object();
        private static volatile bool Paused = false;
        private static volatile bool running = false;
        private static DateTime NextRefresh = DateTime.MinValue;
        private static DateTime NextConnectionCheck = DateTime.MinValue;
        private static DateTime LastStatusUpdate = DateTime.MinValue;
        private static bool? DataConnectionState, LoggingConnectionState;

        private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan ConnectionCheckInterval = TimeSpan.FromSeconds(30);

        public static event DataEventDelegate DatabaseChangedEvent;
        public static event DataEventDelegate LinkDataChangedEvent;

        /// <summary>
        /// While true, this watcher checks the data and logging connections and owns their
        /// availability state (see ProductTableHelper/LogTableHelper.ConnectionMonitoringActive).
        /// </summary>
        public static bool ConnectionMonitoringEnabled { get; private set; }

        public static void Start()
        {
            lock (RefreshLock)
            {
                if (running)
                    return;
                running = true;
                NextRefresh = FirstRefresh(DateTime.Now);
                NextConnectionCheck = DateTime.MinValue;
                // the boot has already reported a failed logging connection (LogTableHelper.InitLogging)
                (DataConnectionState, LoggingConnectionState) = (null, LogTableHelper.LoggingConnectionOK);
                ConnectionMonitoringEnabled = true;
                RefreshTimer = new System.Threading.Timer(OnTick, null, TickInterval, TickInterval);
            }
        }

        public static void Stop()
        {
            System.Threading.Timer timer;
            lock (RefreshLock)
            {
                running = false;
                ConnectionMonitoringEnabled = false;
                timer = RefreshTimer;
                RefreshTimer = null;
            }
            timer?.Dispose();
        }

        /// <summary>
        /// Holds the periodic work, and waits for a refresh that is running to finish.
        /// </summary>
        public static void Pause()
        {
            Paused = true;
            // a refresh in progress holds RefreshLock; wait for it, but not forever
            if (Monitor.TryEnter(RefreshLock, TimeSpan.FromSeconds(10)))
            {
                Monitor.Exit(RefreshLock);
            }
        }

        /// <summary>
        /// Lets the periodic work go on. With refreshNow, a refresh runs at once (in the
        /// background) instead of at the next scheduled time.
        /// </summary>
        public static void Resume(bool refreshNow)
        {
            Paused = false;
            if (refreshNow && running)
            {
                Task.Run(() => Refresh());
            }
        }

        private static DateTime FirstRefresh(DateTime now)
        {
            DataRefreshSchedule schedule = DatabaseSettings.Default?.Settings?.Data?.RefreshSchedule;
            TimeSpan interval = RefreshInterval;
            if (schedule == null || schedule.Initial == default(DateTimeOffset))
                return now + interval;
            DateTime next = schedule.Initial.LocalDateTime;
            if (next <= now)
            {
                // the next point of the schedule after now
                long steps = (now - next).Ticks / interval.Ticks + 1;
                next = next.AddTicks(steps * interval.Ticks);
            }
            return next;
        }

        private static TimeSpan RefreshInterval
        {
            get
            {
                TimeSpan? interval = DatabaseSettings.Default?.Settings?.Data?.RefreshSchedule?.Interval;
                return interval.HasValue && interval.Value > TimeSpan.Zero ? interval.Value : DefaultRefreshInterval;
            }
        }

        private static void OnTick(object state)
        {
            if (!running || Paused)
                return;
            // skip this tick when the previous one is still busy
            if (!Monitor.TryEnter(RefreshLock))
                return;
            try
            {
                DateTime now = DateTime.Now;
                if (now >= NextConnectionCheck)
                {
                    NextConnectionCheck = now + ConnectionCheckInterval;
                    LogConnectionState("Product data", ProductTableHelper.CheckDataConnection(out string message), message, ref DataConnectionState);
                    // a successful check reads the status tables again, so the changes held in memory are written first
                    DatabaseHelper.UpdateStatusTables();
                    LogConnectionState("Logging", LogTableHelper.CheckLoggingConnection(out message), message, ref LoggingConnectionState);
                    // rows kept in memory while the logging database was down are written before
                    // the recovery reloads the tables from it
                    if (LogTableHelper.LoggingRecoveryDue)
                        DatabaseHelper.UpdateStatusTables();
                    // once recovered, the labels get the images of the links read now, as at the start,
                    // and those of product rows changed meanwhile (still marked changed) new ones
                    if (LogTableHelper.TryRecoverLoggingConnection())
                    {
                        EslImageUpdater.ReadImages();
                        LinkTableHelper.UpdateLinks(TableHelper.Products?.GetChanges(DataRowState.Added | DataRowState.Modified)?.Rows.Cast<DataRow>().SelectMany(row => LinkTableHelper.GetLinksToProduct(row) ?? new List<EslLink>()).ToList());
                    }
                }
                // status and log tables are kept in memory and written every SqlUpdateIntervalStatusTables seconds
                if (now >= LastStatusUpdate.AddSeconds(Properties.Settings.Default.SqlUpdateIntervalStatusTables))
                {
                    LastStatusUpdate = now;
                    DatabaseHelper.UpdateStatusTables();
                }
                if (now >= NextRefresh)
                {
                    NextRefresh = now + RefreshInterval;
                    RefreshInternal();
                }
            }
            catch (Exception ex)
            {
                EslController.LogException("Database refresh: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(RefreshLock);
            }
        }

        /// <summary>
        /// Logs the state of a connection, with the check's message, when it differs from the last one.
        /// </summary>
        private static void LogConnectionState(string connection, bool ok, string message, ref bool? state)
        {
            if (state != ok)
                EslController.LogException(connection + " connection " + (ok ? "OK" : "failed: " + message));
            state = ok;
        }

        /// <summary>
        /// One refresh: product data from the source (or its staging table) and the link staging
        /// table. Runs even when the watcher is not started.
        /// </summary>
        public static void Refresh()
        {
            lock (RefreshLock)
            {
                try
                {
                    RefreshInternal();
                }
                catch (Exception ex)
                {
                    EslController.LogException("Database refresh: " + ex.Message);
                }
            }
        }

        private static void RefreshInternal()
        {
            RefreshProducts();
            ProcessLinkStagingTable(LinkTableHelper.LinkStagingTable, false);
        }

        private static void RefreshProducts()
        {
            Data data = DatabaseSettings.Default.Settings.Data;
            switch (data.RefreshMethod)
            {
                case DataRefreshMethod.SQL:
                    if ((data.Option & DataOption.Staging) != 0)
                    {
                        if (ProcessProductStagingTable())
                            OnDatabaseChangedEvent();
                        return;
                    }
                    // Legacy: the rows SaveData staged reach the product table first, and the
                    // reload below brings them in
                    if (data.Option == DataOption.Legacy)
                        ApplyLegacyStagingTable();
                    break;
                case DataRefreshMethod.ApiCsv:
                    // only the changes since the last download, but all of it every CompleteReloadInterval refreshes
                    if (!ApiCsvHelper.IsFullReload(DatabaseSettings.Default.DataConnection))
                    {
                        ApiCsvHelper.GetLatestProductTable(DatabaseSettings.Default.DataConnection);
                        return;
                    }
                    break;
                case DataRefreshMethod.SFTP:
                    break;
                default:
                    // ManualCSV comes through the file watcher, ManualCMS is managed externally
                    return;
            }

            if (ProductTableHelper.ReloadProductData(data.RefreshMethod, out _))
                OnDatabaseChangedEvent();
        }

        /// <summary>
        /// Applies the rows of the product staging table to the product table. Rows with the
        /// delete flag set remove the product. Returns true when rows were processed.
        /// </summary>
        private static bool ProcessProductStagingTable()
        {
            using (DataTable staging = ProductTableHelper.ProductStagingTable)
            {
                if (staging == null || staging.Rows.Count == 0)
                    return false;

                string deleteColumn = DeleteColumn(staging);
                List<bool> deleted = staging.Rows.Cast<DataRow>().Select(r => deleteColumn != null && IsSet(r[deleteColumn])).ToList();
                if (deleteColumn != null)
                    staging.Columns.Remove(deleteColumn);
                staging.AcceptChanges();
                for (int i = 0; i < staging.Rows.Count; i++)
                {
                    if (deleted[i])
                        staging.Rows[i].Delete();
                    else
                        staging.Rows[i].SetModified();
                }

                ProductTableHelper.ProcessUpdateTableForDefaultSchema(staging, false);

                // a writeable source already removed the staged rows there
                if (!DatabaseSettings.Default.Settings.Data.Writeable)
                {
                    foreach (DataRow row in staging.Rows.Cast<DataRow>().ToList())
                    {
                        DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.DataStaging, row, DataRowState.Deleted);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Legacy: writes the staged rows to the product table (rows with the delete flag are
        /// not written) and removes them from the staging table.
        /// </summary>
        private static void ApplyLegacyStagingTable()
        {
            using (DataTable staging = ProductTableHelper.ProductStagingTable)
            {
                if (staging == null || staging.Rows.Count == 0)
                    return;

                ProductTableHelper.UpdateProductTableFromStaging();
                foreach (DataRow row in staging.Rows.Cast<DataRow>().ToList())
                {
                    row.Delete();
                }
                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.DataStaging, staging);
            }
        }

        /// <summary>
        /// The delete flag column of a staging table: DEL (used on some engines) before DELETE.
        /// </summary>
        private static string DeleteColumn(DataTable staging)
        {
            return staging.Columns.Contains("DEL") ? "DEL" : staging.Columns.Contains("DELETE") ? "DELETE" : null;
        }

        private static bool IsSet(object value)
        {
            return value != null && !Convert.IsDBNull(value) && !string.IsNullOrEmpty(value.ToString()) && value.ToString() != "0";
        }

        /// <summary>
        /// Applies the rows of the link staging table (ID, Variant, MAC, [Layer], DELETE) to the
        /// link table and removes them from the staging table. While paused, nothing is done
        /// unless force is set.
        /// </summary>
        public static void ProcessLinkStagingTable(DataTable linkStagingTable, bool force)
        {
            if (linkStagingTable == null || linkStagingTable.Rows.Count == 0 || (Paused && !force))
                return;

            lock (StagingLock)
            {
                string deleteColumn = DeleteColumn(linkStagingTable);
                DataTable changes = linkStagingTable.Clone();
                foreach (DataRow row in linkStagingTable.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                        continue;
                    DataRow change = changes.NewRow();
                    change.ItemArray = row.ItemArray;
                    changes.Rows.Add(change);
                    if (deleteColumn != null && IsSet(row[deleteColumn]))
                    {
                        change.AcceptChanges();
                        change.Delete();
                    }
                }

                ProcessLinkTable(changes, fromEslControl: false, defaultImageOnUnlink: null);

                // the staged rows are done
                linkStagingTable.AcceptChanges();
                foreach (DataRow row in linkStagingTable.Rows.Cast<DataRow>().ToList())
                {
                    row.Delete();
                }
                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.LinkStaging, linkStagingTable);
            }
        }

        /// <summary>
        /// Applies link changes to the link table and the database: added rows link (or relink)
        /// a label, deleted rows and rows without an ID unlink it. Changed labels get new images,
        /// unlinked ones lose theirs; for unlinked labels in defaultImageOnUnlink the default
        /// image is requested.
        /// </summary>
        public static void ProcessLinkTable(DataTable changes, bool fromEslControl, HashSet<ulong> defaultImageOnUnlink)
        {
            if (changes == null || changes.Rows.Count == 0)
                return;

            List<EslLink> updated = new List<EslLink>();
            List<EslLink> removed = new List<EslLink>();

            lock (LinkTableHelper.LinkTableLockObject)
            {
                DataTable linkTable = LinkTableHelper.LinkTable;
                if (linkTable == null)
                {
                    EslController.LogException("Link changes not processed: no link table loaded");
                    return;
                }

                // Rows to write to the database, in the layout of the SQL link table
                DataTable dbChanges = linkTable.Clone();
                if (dbChanges.Columns.Contains("Description"))
                    dbChanges.Columns.Remove("Description");
                foreach (DataColumn column in dbChanges.Columns)
                    column.ReadOnly = false;
                int linkColumns = dbChanges.Columns.Count;
                List<DataRow> changedRows = new List<DataRow>();

                foreach (DataRow row in changes.Rows)
                {
                    bool unlink = row.RowState == DataRowState.Deleted;
                    object[] items = unlink
                        ? changes.Columns.Cast<DataColumn>().Select(c => row[c, DataRowVersion.Original]).ToArray()
                        : row.ItemArray;
                    unlink |= Convert.IsDBNull(items[0]);
                    EslLink link = new EslLink(items, 0);
                    if (!link.MAC.IsValid)
                        continue;

                    object[] values = new object[linkColumns];
                    for (int i = 0; i < linkColumns; i++)
                        values[i] = i < items.Length ? items[i] : DBNull.Value;
                    values[2] = link.MAC.ToString();
                    if (linkColumns > 3)
                        values[3] = link.Layer ?? "";

                    DataRow existing = LinkTableHelper.FindLinkRow(link);
                    if (unlink)
                    {
                        if (existing == null)
                            continue;
                        DataRow dbRow = dbChanges.Rows.Add(existing.ItemArray.Take(linkColumns).ToArray());
                        dbRow.AcceptChanges();
                        dbRow.Delete();
                        existing.Delete();
                        changedRows.Add(existing);
                        removed.Add(link);
                    }
                    else if (existing == null)
                    {
                        dbChanges.Rows.Add(values);
                        DataRow newRow = linkTable.NewRow();
                        for (int i = 0; i < linkColumns; i++)
                            newRow[i] = values[i];
                        if (linkTable.Columns.Contains("Description"))
                            newRow["Description"] = ProductTableHelper.GetProductDescription(link.UniqueId);
                        linkTable.Rows.Add(newRow);
                        changedRows.Add(newRow);
                        updated.Add(link);
                    }
                    else if (!Equals(existing[0]?.ToString(), values[0]?.ToString()) || !Equals(existing[1]?.ToString(), values[1]?.ToString()))
                    {
                        DataRow dbRow = dbChanges.Rows.Add(values);
                        dbRow.AcceptChanges();
                        dbRow.SetModified();
                        existing[0] = values[0];
                        existing[1] = values[1];
                        changedRows.Add(existing);
                        updated.Add(link);
                    }
                    else if (fromEslControl)
                    {
                        // same link, but the caller found the label out of date: regenerate only
                        updated.Add(link);
                    }
                }

                if (dbChanges.Rows.Count > 0)
                {
                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Link, dbChanges);
                }
                foreach (DataRow changedRow in changedRows)
                {
                    if (changedRow.RowState != DataRowState.Detached)
                        changedRow.AcceptChanges();
                }
                if (changedRows.Count > 0)
                {
                    LinkTableHelper.ReloadIndexedLinks(linkTable);
                }
            }

            if (updated.Count > 0 || removed.Count > 0)
            {
                LinkTableHelper.UpdateLinks(updated);
            }
            foreach (EslLink link in removed)
            {
                if (defaultImageOnUnlink?.Contains(link.MAC.Int64) == true)
                {
                    EslImageInfo eslInfo = EslImageUpdater.EslList.GetItem(link.MAC);
                    if (eslInfo?.Esl != null)
                        EslAction.RequestDefaultImage(eslInfo);
                }
            }
            if (updated.Count > 0 || removed.Count > 0)
            {
                OnLinkDataChangedEvent();
            }
        }

        /// <summary>
        /// Uploads the NFC redirect links of the given labels to the NFC redirect server. The
        /// server's interface is not part of this project, so nothing is uploaded here.
        /// </summary>
        public static void UploadNfcRedirectLinks(List<EslLink> links, string redirectUrl, bool force)
        {
        }

        static void OnDatabaseChangedEvent()
        {
            DatabaseChangedEvent?.Invoke(new EventArgs());
        }

        static void OnLinkDataChangedEvent()
        {
            LinkDataChangedEvent?.Invoke(new EventArgs());
        }
    }
}
