/*
 * Holds one process-wide product DataTable, loaded from CSV, SFTP, an API CSV feed or SQL, or left
 * empty under manual CMS, plus lookup indexes by key tuple, ID text and barcode text. It also
 * keeps two SQLite side tables: uncommitted local edits and a shadow copy of delivered values.
 * ReloadProductData loads a source and ProcessProductData installs it, rebuilds sorter and
 * indexes, diffs against the shadow, overlays local edits and attaches an observer whose handlers
 * keep the indexes current. Lookups try indexes first and query SQL when caching is off.
 * DataTableLockObject guards nearly all shared state; staging DDL and per-dialect capture triggers
 * are built here too.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileHelpers;
using Mivanix.EslControl.Languages;
using Mivanix.EslControl.Properties;

namespace Mivanix.EslControl
{
    /// <summary>
    /// All members are static, so the process holds a single product table, one set of indexes and
    /// one pair of local side tables; callers coordinate through DataTableLockObject rather than
    /// through instances.
    /// </summary>
    public class ProductTableHelper
    {
        /// <summary>
        /// Uncommitted local edits, loaded lazily from the local SQLite table by
        /// LocalChangesDataTable; null means not loaded yet or discarded, and the next read of that
        /// property loads or recreates it.
        /// </summary>
        private static DataTable _dtLocalChangesDataTable = null;
        /// <summary>
        /// Copy of the product values last delivered for linked products, loaded lazily by
        /// LocalShadowDataTable without a ROWSTATE column; ProcessChangedProductData compares
        /// reloaded data against it.
        /// </summary>
        private static DataTable _dtLocalShadowDataTable = null;
        /// <summary>
        /// Product IDs queued from any thread by QueueShadowSync; the concurrent queue lets
        /// producers add without taking the table lock, and only SyncMissingShadowRows drains it,
        /// while holding DataTableLockObject.
        /// </summary>
        private static readonly ConcurrentQueue<string> _pendingShadowSyncIds = new ConcurrentQueue<string>();

        /// <summary>
        /// Starts with a no-op handler so raising the event needs no subscriber;
        /// ForwardProductChangedEvent relays observer notifications through it.
        /// </summary>
        public static event Action<DataRow, string> ProductChangedEvent = (a, b) => { };

        /// <summary>
        /// Maps ID-column text to the rows carrying that ID, each keyed by its primary-key tuple in
        /// PrimaryKey-setting order; several rows share one ID when the key is composite or is not
        /// the ID. The inner dictionaries use ObjectArrayComparer so tuples compare by value. Null
        /// means stale: the IndexedIDs getter rebuilds it on its next read.
        /// </summary>
        private static Dictionary<string, Dictionary<object[], DataRow>> _indexedIDs = null;
        /// <summary>
        /// Same shape as _indexedIDs but keyed by barcode text; rebuilt alongside it in
        /// ReloadIndexedIDs and left empty when no barcode column is configured or present in
        /// ProductTable.
        /// </summary>
        private static Dictionary<string, Dictionary<object[], DataRow>> _indexedBarcodes = null;
        /// <summary>
        /// Maps each full primary-key tuple to its row; ReloadIndexedPrimaryKey fills it and the
        /// row-change handlers keep it current. GetRealRow uses it for exact, zero-trimmed and
        /// partial composite-key lookups.
        /// </summary>
        private static Dictionary<object[], DataRow> _indexedPrimaryKey = null;

        public static bool Synchronizing = false;

        // Maak de private instance van TableSorter
        private static TableSorter _productTableSorter = null;

        /// <summary>
        /// Guards ProductTable, the three indexes, the sorter and reloads. SyncMissingShadowRows
        /// takes this lock before LocalProductTableLockObject; code that needs both should keep
        /// that order.
        /// </summary>
        public static readonly object DataTableLockObject = new object();
        /// <summary>
        /// Serialises writes into the local shadow table during SyncMissingShadowRows.
        /// </summary>
        public static readonly object LocalProductTableLockObject = new object();

        /// <summary>
        /// Runs reachability checks against the captured product-source configuration; each
        /// snapshot can be tested with IsCurrent so a result produced under a since-changed
        /// configuration is discarded.
        /// </summary>
        private static readonly ConnectionChecker DataConnectionChecker = new ConnectionChecker(ConnectionHealthConfigurationHelper.CaptureProductConfiguration);
        /// <summary>
        /// Tri-state cache: null means unknown, so the next DataConnectionOK read runs a blocking
        /// check.
        /// </summary>
        private static bool? _dataConnectionOK = null;
        /// <summary>
        /// Cached staging-table existence result; null forces ProductStagingOK to re-evaluate, and
        /// ProductStagingTable sets it false when the staging table cannot be read.
        /// </summary>
        private static bool? _productStagingOK = null;
        /// <summary>
        /// Cached trigger check for ProductTriggersOK; ResetStagingAndTriggerCheck clears it
        /// together with _productStagingOK.
        /// </summary>
        private static bool? _productTriggersOK = null;
        /// <summary>
        /// Last full exception text logged by ProductStagingTable, so a failure repeating with
        /// identical text is written to the log once; a successful read clears it.
        /// </summary>
        private static string _lastProductStagingReadError;

        private static DataTable _productTable;

        /// <summary>
        /// The live product table. The setter is private, so only this class replaces it, through
        /// ProcessProductData, ReloadProductData and ClearProductsTable.
        /// </summary>
        public static DataTable ProductTable
        {
            get => _productTable;
            private set
            {
                // Reassigning the same instance returns early so its sorter and the prepared flag
                // survive; ProcessProductData depends on this when a source hands back the current
                // table.
                if (ReferenceEquals(_productTable, value))
                {
                    return;
                }

                // The sorter is built over a specific table, so installing another table disposes
                // it; the ProductTableSorter getter lazily builds a new one bound to the new
                // table.
                _productTableSorter?.Dispose();
                _productTableSorter = null;
                _productTable = value;
                // Cleared so the next ProcessProductData run rebuilds the indexes and reattaches
                // the change observer for the new table.
                _productTablePrepared = false;
            }
        }

        /// <summary>
        /// Single-letter states stored in the extra ROWSTATE column of the local changes table:
        /// ProcessProductUpdate writes them and AddLocalProductRowToProductTable reads them back;
        /// only RowDeleted is tested there, and any other value is applied as an add or modify.
        /// </summary>
        public static readonly string RowDeleted = "d";
        public static readonly string RowAdded = "a";
        public static readonly string RowModified = "m";
        
        /// <summary>
        /// Marker placed in DataRow.RowError for rows whose values come from local edits or
        /// incoming updates that have not been written to the source.
        /// </summary>
        public static string Overwritten => "overwritten";

        /// <summary>
        /// File name of the product CSV under the normalized output folder; ReloadCsvProductData
        /// reads it and SaveData rewrites it.
        /// </summary>
        public const string ProductCsvFile = "dbase.csv";

        /// <summary>
        /// Volatile because it is read and written from different threads outside the table lock;
        /// ApplyDataConnectionHealth resets it to false when the checker reports a configuration
        /// update.
        /// </summary>
        private static volatile bool _productSyncOutstanding;
        public static bool ProductSyncOutstanding
        {
            get => _productSyncOutstanding;
            internal set => _productSyncOutstanding = value;
        }

        /// <summary>
        /// Avoid freezing the UI when a Database connection does not resolve within the required time limits.
        /// This can happen when a networked database connection becomes unavailable.
        /// </summary>
        /// <param name="token">Allows cancelling the connection check operation</param>
        /// <returns></returns>
        public static Task<ConnectionHealthSnapshot> CheckDataConnectionHealthAsync(
            CancellationToken token)
        {
            // Only runs the check; the snapshot affects cached state once passed to
            // ApplyDataConnectionHealth, as CheckDataConnection does.
            return DataConnectionChecker.CheckAsync(token);
        }

        /// <summary>
        /// While true, the DataConnectionOK setter ignores writes and ProductStagingTable skips its
        /// own connection check on failure, leaving connection state to the monitoring path.
        /// </summary>
        public static bool ConnectionMonitoringActive =>
            EslDatabaseWatcher.ConnectionMonitoringEnabled
            && DataConnectionChecker.MonitoringSupported;

        /// <summary>
        /// Checks whether the staging table exists in the current connection. If yes, then the datatable will be retrieved from the staging table.
        /// </summary>
        public static bool? ProductStagingOK
        {
            // Order: the cached value; then a missing connection answers true without caching, so
            // a later call re-evaluates; CSV-based refresh, and any option lacking Staging or
            // including Legacy, cache true; only Staging without Legacy asks the database whether
            // the staging table exists.
            get
            {
                if (_productStagingOK.HasValue)
                    return _productStagingOK.Value;

                if (!DataConnectionOK)
                    return true;

                if (DatabaseSettings.Default.Settings.Data.DataRefreshMethodIsCsvBased)
                    _productStagingOK = true;
                else if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != 0 &&
                    (DatabaseSettings.Default.Settings.Data.Option & DataOption.Legacy) == 0)
                    _productStagingOK = DatabaseHelper.TableExists(DatabaseSettings.Default.Settings.Tables.DataStaging,
                        DatabaseSettings.Default.DataConnection);
                else
                    _productStagingOK = true;

                return _productStagingOK.Value;
            }
            set => _productStagingOK = value;
		}

        /// <summary>
        /// Checks whether a staging table is configured, and whether the product table has triggers
        /// </summary>
        public static bool? ProductTriggersOK
        {
            // Same evaluation order as ProductStagingOK; only the Staging-without-Legacy case
            // queries the database, here for capture triggers on the data table.
            get
            {
                if (_productTriggersOK.HasValue)
                    return _productTriggersOK.Value;

                if (!DataConnectionOK)
                    return true;

                if (DatabaseSettings.Default.Settings.Data.DataRefreshMethodIsCsvBased)
                    _productTriggersOK = true;
                else if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != 0 &&
                    (DatabaseSettings.Default.Settings.Data.Option & DataOption.Legacy) == 0)
                    _productTriggersOK = ProductTableHasTriggers(DatabaseSettings.Default);
                else
                    _productTriggersOK = true;

                return _productTriggersOK.Value;
            }

            set => _productTriggersOK = value;
        }

        /// <summary>
        /// In SQL refresh mode this holds the database COUNT set by the reload functions, which can
        /// exceed the rows actually loaded; HasDuplicates compares the two.
        /// </summary>
        private static int _productTableCount = 0;
        public static int ProductTableCount
        {
            // For every refresh method except SQL the stored count is replaced by the loaded row
            // count on each read (0 without a table); for SQL the last database count is returned
            // unchanged.
            get
            {
                // CMS controlled data refresh communicates directly
                // with EslController service, but EslBuilder queries
                // SQL database directly and does not have access to the service's loaded list of products via DataGateway
                if (DatabaseSettings.Default.Settings.Data.RefreshMethod != DataRefreshMethod.SQL)
                    _productTableCount = ProductTable?.Rows?.Count ?? 0;

                return _productTableCount;
            }
            internal set => _productTableCount = value;
        }
        
        public static TableSorter ProductTableSorter
        {
            // Built lazily with key, description, ID and barcode ordinals; after ProductTable is
            // replaced the setter has already nulled it, so the next read binds to the new table.
            // With no table loaded the column list passed in is null.
            get
            {
                if (_productTableSorter is null)
                {
                    _productTableSorter = new TableSorter(ProductTable, GetProductTablePrimaryColumns());
                }

                return _productTableSorter;
            }

            // Disposes the old sorter only when a different instance arrives, so reassigning the
            // current one doesn't dispose a sorter still in use; assigning null disposes it and
            // the getter rebuilds later.
            set
            {
                if (!ReferenceEquals(_productTableSorter, value))
                {
                    _productTableSorter?.Dispose();
                }

                _productTableSorter = value;
            }
        }
        
        /// <summary>
        /// local product table will always track changes the same way as product table does
        /// it is the "noncommitted" datatable
        /// </summary>
        public static DataTable LocalChangesDataTable
        {
            // Loads the DataLocal table with a ROWSTATE column on first read; GetLocalProductTable
            // may drop and recreate the SQLite table when its shape no longer matches
            // ProductTable.
            get
            {
                return _dtLocalChangesDataTable ?? (_dtLocalChangesDataTable =
                           GetLocalProductTable(LocalDataTableConnection, DatabaseSettings.Default.Settings.Tables.DataLocal));
            }

            // The previous table is disposed; assigning null makes the next read reload from
            // SQLite, which ProcessChangedProductData uses to discard a mismatched table.
            set
            {
                _dtLocalChangesDataTable?.Dispose();
                _dtLocalChangesDataTable = value;
            }
        }

        /// <summary>
        /// Returns the shadow table without loading it, so SyncMissingShadowRows never triggers a
        /// SQLite read or a table recreation.
        /// </summary>
        public static DataTable TryGetLocalShadowDataTable() => _dtLocalShadowDataTable;

        /// <summary>
        /// Blank IDs are dropped; repeated IDs may be queued since the drain collapses them into a
        /// set.
        /// </summary>
        internal static void QueueShadowSync(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId))
                return;

            _pendingShadowSyncIds.Enqueue(productId);
        }

        internal static void ProcessPendingShadowSync()
        {
            // Checking emptiness first avoids contending for the table lock when nothing is
            // queued.
            if (_pendingShadowSyncIds.IsEmpty)
                return;

            SyncMissingShadowRows();
        }

        /// <summary>
        /// 60000 ms, i.e. 60 seconds; if a reload holds the table lock longer, the sync is deferred
        /// and logged, and the queued IDs stay for the next call.
        /// </summary>
        private const int ShadowSyncProductLockTimeoutMs = 60000;

        /// <summary>
        /// Drains the queue into a set while holding the table lock, then for every indexed row of
        /// each queued ID whose key is absent from the shadow table, adds a copy. Existing shadow
        /// rows are not updated, only missing ones added, and only in memory; persisting the shadow
        /// is left to its other writers.
        /// </summary>
        private static void SyncMissingShadowRows()
        {
            // TryEnter with a timeout instead of lock, so a long reload can't block the caller
            // indefinitely; the Exit in the finally belongs to this successful path only.
            if (System.Threading.Monitor.TryEnter(
                    DataTableLockObject,
                    ShadowSyncProductLockTimeoutMs))
            {
                try
                {
                    // The ordinal set removes repeats: a queue holding "A", "A", "B" yields two
                    // lookups. Dequeuing happens before the mode and shape checks, so an early
                    // return below drops those IDs.
                    var pendingIds = new HashSet<string>(StringComparer.Ordinal);
                    while (_pendingShadowSyncIds.TryDequeue(out var productId))
                    {
                        pendingIds.Add(productId);
                    }

                    // Manual CMS mode returns here, after the IDs have already been dequeued.
                    if (pendingIds.Count == 0
                        || DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.ManualCMS)
                        return;

                    var shadow = TryGetLocalShadowDataTable();
                    // The shadow must match ProductTable's key count and every product column by
                    // name, without a ROWSTATE column; otherwise nothing is copied.
                    if (shadow == null || !ValidateProductDataColumns(shadow, false, true))
                        return;

                    // Taken while DataTableLockObject is already held, which fixes the lock order
                    // as table first, local tables second.
                    lock(LocalProductTableLockObject)
                    {
                        try
                        {
                            foreach (var productId in pendingIds)
                            {
                                // IndexIDs returns a list of Dictionary<object[], DataRow> pairs, where the object[] array contains the one or more primary key index/composite values
                                if (IndexedIDs.TryGetValue(productId, out var indexedRows))
                                {
                                    // Loop through all IndexIDs[id]
                                    foreach (var indexedItem in indexedRows)
                                    {
                                        // Find uses the shadow table's own primary key, so the
                                        // indexed tuple, built in PrimaryKey-setting order, must
                                        // line up with the shadow key columns.
                                        if (shadow.Rows.Find(indexedItem.Key) == null)
                                        {
                                            // New Update row
                                            var indexedItemvalue = indexedItem.Value;
                                            // Filled by column name, so the shadow column order
                                            // need not match the product table; shadow columns
                                            // missing from the product row keep their defaults.
                                            var updateRow = shadow.NewRow();
                                            foreach (DataColumn column in shadow.Columns)
                                            {
                                                if (indexedItemvalue.Table.Columns.Contains(column.ColumnName))
                                                {
                                                    // Make sure dates are stored in the correct format and culture, so that they can imported again
                                                    var obj = indexedItemvalue[column.ColumnName];
                                                    // A DateTime bound for a text column is formatted
                                                    // through ParseDateTime for SQLite so it can be read
                                                    // back and compared on a later load.
                                                    if (obj is DateTime dateTimeString && column.DataType == typeof(string))
                                                        obj = DatabaseHelper.ParseDateTime(dateTimeString, DBaseType.SQLite);

                                                    updateRow[column.ColumnName] = obj;
                                                }
                                            }
                                            shadow.Rows.Add(updateRow);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // One failing row ends the loop for all remaining IDs; they were
                            // already dequeued, so only a later QueueShadowSync brings them back.
                            Trace.WriteLine("Update LocalShadowDataTable failed: " + ex.Message);
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(DataTableLockObject);
                }

                return;
            }

            // Reached only when the lock was not obtained within the timeout.
            EslController.LogException(
                $"Shadow table sync was deferred: the product table stayed locked for more than {ShadowSyncProductLockTimeoutMs / 1000} seconds.");
        }

        /// <summary>
        /// Like TryGetLocalShadowDataTable, returns the field without loading.
        /// </summary>
        public static DataTable TryGetLocalChangesDataTable() => _dtLocalChangesDataTable;

        /// <summary>
        /// shadow tables will always have original versions of current DataRow, even if dataset has 100 changes but not synced to sql/csv/tsv/xlsx yet
        /// shadow is a copy of primary key columns - on retrieval of dataset, we check the shadow for anything that is different
        /// can track only explicit updates to rows/cells, not when group of rows have been deleted, for example manual csv, server file, xlsx file, etc
        /// also worth noting that identical newly added rows serve as the same primary key, same with updated, so we can't track duplicate changes unless
        /// stored in a database.
        /// manual calling of functions such as AcceptChanges and RejectChanges on a row will actually make them irretriviable unless when modifying the data,
        /// the AcceptChanges or RejectChanges is postponed until updating the local data tables
        /// </summary>
        public static DataTable LocalShadowDataTable
        {
            get
            {
                // Loaded with addRowState false: the shadow table has no ROWSTATE column, unlike
                // the local changes table.
                return _dtLocalShadowDataTable ?? (_dtLocalShadowDataTable =
                           GetLocalProductTable(LocalDataTableConnection, DatabaseSettings.Default.Settings.Tables.ShadowDataLocal, false));
            }
            set
            {
                _dtLocalShadowDataTable?.Dispose();
                _dtLocalShadowDataTable = value;
            }
        }

        public static Dictionary<string, Dictionary<object[], DataRow>> IndexedIDs
        {
            // Rebuilds on demand; still null afterwards when ProductTable is missing or fails
            // ValidateProductDataColumns, so callers check for null.
            get
            {
                if (_indexedIDs is null)
                    ReloadIndexedIDs();
                return _indexedIDs;
            }
        }

        /// <summary>
        /// With Layering on, uid is a semicolon-separated list and each part must be indexed: "A;B"
        /// is false when only A exists. Without Layering the whole uid is one lookup.
        /// </summary>
        public static bool CheckIndexedIds(string uid)
        {
            lock (DataTableLockObject)
            {
                var indexedIDs = IndexedIDs;
                if (indexedIDs == null)
                    return false;

                foreach (var id in (Settings.Default.Layering)
                             ? uid.Split(';')
                             : [uid])
                {
                    if (!indexedIDs.ContainsKey(id))
                        return false;
                }
                return true;
            }
        }

        private static bool _productTablePrepared;
        private static DataTableObserver _productTableObserver = null;

        /// <summary>
        /// Resolves an identifier to the ID-column value of the matching product row; a barcode
        /// that resolves to a row with ID "X1" returns "X1". Null returns null, the configured
        /// unlinked ID passes through, and anything unresolved, calendar rows included, returns the
        /// input unchanged.
        /// </summary>
        public static string GetRealID(string id)
        {
            if (id == null)
                return null;

            // The configured unlinked id is returned as is.
            if (!string.IsNullOrEmpty(Settings.Default.UnlinkedId)
                && string.Equals(id, Settings.Default.UnlinkedId, StringComparison.Ordinal))
                return id;

            var row = GetRealRow(id);
            // Only rows owned by ProductTable map to their ID column; a row GetRealRow returns
            // from its own SQL result table or a calendar temp table falls through to return the
            // input.
            if (row is not null && ReferenceEquals(row.Table, ProductTable))
                return row[DatabaseSettings.Default.Settings.Data.Columns.Id].ToString();

            if (row is not null && ReferenceEquals(row.Table, TableHelper.ICalendarData))
                return id;

            return id;
        }

        /// <summary>
        /// Only call this function for dedicated Ethernet server or EBS50, or you will loose all your currently loaded data!!
        /// </summary>
        public static void ClearProductsTable()
        {
            // Disposes the table and drops all three indexes under the lock; assigning null also
            // disposes the sorter through the setter, and the next ReloadProductData starts from
            // nothing.
            lock(DataTableLockObject)
            {
                ProductTable?.Dispose();
                ProductTable = null;
                ClearIndexedPrimaryKeyAndIds();
            }
        }

        /// <summary>
        /// The item array must have exactly the table's column count and satisfy its key
        /// constraint, or Rows.Add throws.
        /// </summary>
        private static void AddNewRow(DataTable tableToUpdate, object[] itemArray)
        {
            var newRow = tableToUpdate.NewRow();
            newRow.ItemArray = itemArray;
            tableToUpdate.Rows.Add(newRow);
        }

        /// <summary>
        /// Applies one incoming row change to tableToUpdate, either ProductTable or
        /// LocalChangesDataTable, locating the existing row by the configured key values. When the
        /// target has more columns than the source, a state code is appended so the local table
        /// records the kind of change; deletions on such a table are recorded as a 'd' row instead
        /// of simply vanishing.
        /// </summary>
        public static void ProcessProductUpdate(DataRow updatedRow, DataRowState rowState, DataTable tableToUpdate, bool isOverwritten = true)
        {
            lock (DataTableLockObject)
            {
                // Key values are taken in PrimaryKey-setting order; Rows.Find needs
                // tableToUpdate's key columns declared in that same order.
                var productId = DatabaseSettings.Default.Settings.Data.PrimaryKey
                    .Select(p => updatedRow[p])
                    .ToArray();

                var runtimeRow = tableToUpdate.Rows.Find(productId);

                object[] itemArray;
                var addRowStateColumn = false;

                // if searched for local-changes-data-table, csv/sql tables does not yet have the column info on the row state
                if (tableToUpdate.Columns.Count > updatedRow.ItemArray.Count())
                {
                    addRowStateColumn = true;
                    itemArray = new object[updatedRow.ItemArray.Count() + 1];
                    Array.Copy(updatedRow.ItemArray, itemArray, updatedRow.ItemArray.Count());
                    // Any state other than Deleted or Added, Unchanged included, is stored as
                    // RowModified.
                    itemArray[updatedRow.ItemArray.Count()] = rowState == DataRowState.Deleted ? RowDeleted : (rowState == DataRowState.Added ? RowAdded : RowModified);
                }
                else
                {
                    itemArray = updatedRow.ItemArray;
                }

                switch (rowState)
                {
                    case DataRowState.Deleted:
                        // The existing row is taken out of the collection, so it is gone rather
                        // than kept as a pending Deleted row.
                        if (runtimeRow != null)
                        {
                            tableToUpdate.Rows.Remove(runtimeRow);
                            runtimeRow.Delete();
                        }
                        // Only the local changes table, which has the ROWSTATE column, keeps a
                        // record of the delete; on ProductTable the removal is the whole effect.
                        if (addRowStateColumn)
                        {
                            AddNewRow(tableToUpdate, itemArray);
                        }
                        break;
                    case DataRowState.Added:
                        // An Added row whose key already exists is neither added again nor
                        // updated; only its RowError may be set below.
                        if (runtimeRow == null)
                        {
                            AddNewRow(tableToUpdate, itemArray);
                        }

                        // When the source isn't writeable or updates aren't immediate, the
                        // affected row is flagged Overwritten; with no prior row, the row just
                        // added is the last one in Rows.
                        if ((!DatabaseSettings.Default.Settings.Data.Writeable || !DatabaseSettings.Default.Settings.Data.ImmediateUpdates) && isOverwritten)
                            (runtimeRow ?? tableToUpdate.Rows[tableToUpdate.Rows.Count - 1]).RowError = Overwritten;
                        break;
                    case DataRowState.Modified:
                        if (runtimeRow != null)
                        {
                            var editingStarted = false; // to be able to track for changes in the data row, we need to track if BeginEdit has not been called yet
                            try
                            {
                                // Compares position j of itemArray with runtimeRow's column j;
                                // incoming DBNull values are skipped, so an update can't clear a
                                // field to null. Equals compares by value and type, so int 5
                                // against long 5 counts as a change.
                                for (int i = runtimeRow.Table.Columns.Count, j = 0; j < i; j++)
                                {
                                    var colName = runtimeRow.Table.Columns[j].ColumnName;
                                    if (!Convert.IsDBNull(itemArray[j]) && !itemArray[j].Equals(runtimeRow[colName]))
                                    {
                                        if (!editingStarted)
                                            runtimeRow.BeginEdit();
                                        editingStarted = true;
                                        // Key and ID columns may be read-only after
                                        // ConfigurePrimaryKeys; the flag is cleared before writing
                                        // and stays cleared afterwards.
                                        runtimeRow.Table.Columns[colName].ReadOnly = false;
                                        runtimeRow[colName] = itemArray[j];
                                    }
                                }
                            }
                            catch
                            {
                                // ignored
                            }
                            // EndEdit pairs with the single BeginEdit; after a swallowed
                            // exception, the values written so far are still committed here.
                            if (editingStarted)
                                runtimeRow.EndEdit();
                        }
                        else
                        {
                            // A modification for a key that isn't present is applied as an add.
                            AddNewRow(tableToUpdate, itemArray);
                        }

                        if ((!DatabaseSettings.Default.Settings.Data.Writeable || !DatabaseSettings.Default.Settings.Data.ImmediateUpdates) && isOverwritten)
                            (runtimeRow ?? tableToUpdate.Rows[tableToUpdate.Rows.Count - 1]).RowError = Overwritten;

                        break;
                }
            }
        }

        /// <summary>
        /// Pushes the whole product table to the SFTP target while holding the table lock, so no
        /// reload swaps the table during the transfer.
        /// </summary>
        public static void UpdateSFTP()
        {
            lock (DataTableLockObject)
            {
                SftpHelper.SetProductTable(DatabaseSettings.Default.DataConnection, ProductTable);
            }
        }

        /// <summary>
        /// Resolution order: a calendar link builds a temporary row; otherwise ID index, barcode
        /// index, then with caching off a SQL query on ID and barcode; then, unless unlinked, exact
        /// and zero-trimmed single-column keys, partial composite keys, a unique substring match
        /// over indexed IDs, and a SQL query on key columns. Returns null when nothing matches.
        /// </summary>
        public static DataRow GetRealRow(string id)
        {
            // Identifier shapes are mutually exclusive because every EAN has an exact shape.
            var unlinked = EslImageInfo.IsConfiguredUnlinkedId(id);
            // Calendar handling needs the ID not to be the unlinked ID; if parsing the link fails,
            // the method returns null without trying the product indexes.
            if (!unlinked && CalendarHelper.CalendarLinkingPossible && CalendarHelper.IsValidICalendarLink(id, false))
            {
                if (CalendarHelper.TryParseCalendarLink(id, out var firstRow, out int nrOfEvents))
                {
                    // Clone copies only the schema, so the returned row belongs to a throwaway
                    // table and edits to it don't reach ICalendarData.
                    var tempTable = TableHelper.ICalendarData.Clone();
                    tempTable.Rows.Add(firstRow.ItemArray);
                    tempTable.Rows[0]["NROFEVENTSTOSTORE"] = nrOfEvents;
                    tempTable.Rows[0]["URL"] = Mivanix.EslControl.Properties.Settings.Default.CalendarLinkTablePrefix;
                    return tempTable.Rows[0];
                }
            }
            else
            {
                var dataTableFull = DatabaseHelper.GetFullyQualifiedTableName(DatabaseSettings.Default.Settings.Tables.Data);
                lock (DataTableLockObject)
                {
                    // For the unlinked ID only the ID index is consulted; the barcode index is
                    // skipped.
                    var indexed = FindIndexedProductRow(id, IndexedIDs, _indexedBarcodes, unlinked);

                    if (indexed != null)
                    {
                        return indexed;
                    }
                }

                // With caching off ProductTable may hold only part of the data, so the database is
                // asked directly before the broader in-memory fallbacks.
                if (!DatabaseSettings.Default.Settings.Data.CachingEnabled)
                {
                    var queryColumns = new List<string> { DatabaseSettings.Default.Settings.Data.Columns.Id };
                    var barcodeColumn = DatabaseSettings.Default.Settings.Data.Columns.Barcode;
                    // The barcode column joins the query only if ProductTable knows it, keeping
                    // the SQL to columns that exist.
                    if (!unlinked && !string.IsNullOrWhiteSpace(barcodeColumn))
                    {
                        if (ProductTable?.Columns.Contains(barcodeColumn) == true && !queryColumns.Contains(barcodeColumn))
                            queryColumns.Add(barcodeColumn);
                    }

                    // Single quotes are doubled, so O'Neil becomes 'O''Neil'. With a barcode
                    // column the filter reads T.[Id] = 'x' OR T.[Barcode] = 'x', where T is the
                    // qualified table name.
                    var queryString = string.Join(" OR ", queryColumns.Select(column => dataTableFull + ".[" + column + "] = '" + id.Replace("'", "''") + "'"));
                    DataTable dtTable = null;
                    try
                    {
                        // Query failures are swallowed; dtTable stays null and resolution
                        // continues with the indexes below.
                        dtTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Data, "*", queryString);
                    }
                    catch
                    {
                        // ignored
                    }

                    if (dtTable?.Rows.Count > 0)
                    {
                        lock (DataTableLockObject)
                        {
                            // Only the first returned row is imported, and only if its key isn't
                            // loaded yet; the RowChanged handler is then called directly so the
                            // indexes and link descriptions include the imported row.
                            if (!ProductTable.Rows.Contains(DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => dtTable.Rows[0][p]).ToArray<object>()))
                            {
                                ProductTable.ImportRow(dtTable.Rows[0]);
                                var importedRow = ProductTable.Rows[ProductTable.Rows.Count - 1];
                                ProductTable_RowChanged(null, new DataRowChangeEventArgs(importedRow, DataRowAction.Add));
                            }
                        }
                        // Returns the query table's row, not the copy imported into ProductTable.
                        return dtTable.Rows[0];
                    }
                }

                if (unlinked)
                    return null;

                lock (DataTableLockObject)
                {
                    // Single-element tuples only match a one-column key; ObjectArrayComparer
                    // rejects tuples of different length, and the element must be a string equal
                    // to id.
                    if (IndexedPrimaryKey is not null && IndexedPrimaryKey.ContainsKey(new string[] { id }))
                    {
                        return IndexedPrimaryKey[new string[] { id }];
                    }

                    // Retries with leading zeros removed: "000123" is looked up as "123".
                    if (IndexedPrimaryKey is not null && IndexedPrimaryKey.ContainsKey(new string[] { id.TrimStart('0') }))
                    {
                        return IndexedPrimaryKey[new string[] { id.TrimStart('0') }];
                    }

                    // For composite keys, the first tuple containing id as any component wins;
                    // Contains uses Equals, so only string components can match, and the winner
                    // follows dictionary enumeration order.
                    if (IndexedPrimaryKey is not null && DatabaseSettings.Default.Settings.Data.PrimaryKey.Length > 1 && IndexedPrimaryKey.Any(p => p.Key.Contains(id)))
                    {
                        return IndexedPrimaryKey.First(p => p.Key.Contains(id)).Value;
                    }

                    if (IndexedPrimaryKey is not null && DatabaseSettings.Default.Settings.Data.PrimaryKey.Length > 1 && id.StartsWith("0") && IndexedPrimaryKey.Any(p => p.Key.Contains(id.TrimStart('0'))))
                    {
                        return IndexedPrimaryKey.First(p => p.Key.Contains(id.TrimStart('0'))).Value;
                    }

                    // at this point, the search string could not be found in the Indexed primary keys, so try google-style-search, which can include several rows:
                    if (IndexedIDs is not null)
                    {
                        // Substring search over indexed ID texts, both sides trimmed, stopping
                        // after two hits. "12" hitting "A12" and "B12" is ambiguous and returns
                        // null; a single hit returns that ID's first attached row.
                        var keys = IndexedIDs.Keys.Where(key => key.Trim().Contains(id.Trim())).Take(2).ToList();
                        if (keys.Count > 1)
                            return null;

                        if (keys.Count == 1 && IndexedIDs.TryGetValue(keys[0], out var indexedProducts))
                        {
                            return indexedProducts.Values.FirstOrDefault(row => row.RowState != DataRowState.Detached);
                        }
                    }
                }
                // Last resort with caching off, one OR term per key column: for key columns Store
                // and Sku and id 5 the filter is T.[Store] = '5' OR T.[Sku] = '5', each term
                // ending in a space.
                if (!DatabaseSettings.Default.Settings.Data.CachingEnabled)
                {
                    DataTable dtTable = null;

                    try
                    {
                        var queryString = String.Join("OR ", DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => dataTableFull + ".[" + p + "] = '" + id.Replace("'", "''") + "' "));
                        dtTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Data, "*", queryString);
                    }
                    catch
                    {
                        // ignored
                    }

                    if (dtTable?.Rows.Count > 0)
                    {
                        lock (DataTableLockObject)
                        {
                            if (!ProductTable.Rows.Contains(DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => dtTable.Rows[0][p]).ToArray()))
                            {
                                ProductTable.ImportRow(dtTable.Rows[0]);
                                var importedRow = ProductTable.Rows[ProductTable.Rows.Count - 1];
                                ProductTable_RowChanged(null, new DataRowChangeEventArgs(importedRow, DataRowAction.Add));
                            }
                        }
                        return dtTable.Rows[0];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Rows can linger in the indexes after being detached, so detached rows are skipped. When
        /// the ID entry exists but all its rows are detached, null is returned without consulting
        /// the barcode index; exactProductIdOnly suppresses the barcode lookup altogether.
        /// </summary>
        internal static DataRow FindIndexedProductRow(
            string id,
            Dictionary<string, Dictionary<object[], DataRow>> indexedIds,
            Dictionary<string, Dictionary<object[], DataRow>> indexedBarcodes,
            bool exactProductIdOnly)
        {
            if (indexedIds != null
                && indexedIds.TryGetValue(id, out var indexedById))
            {
                return indexedById.Values.FirstOrDefault(row => row.RowState != DataRowState.Detached);
            }

            if (!exactProductIdOnly
                && indexedBarcodes != null
                && indexedBarcodes.TryGetValue(id, out var indexedByBarcode))
            {
                return indexedByBarcode.Values.FirstOrDefault(row => row.RowState != DataRowState.Detached);
            }

            return null;
        }

        public static Dictionary<object[], DataRow> IndexedPrimaryKey
        {
            get
            {
                // Rebuilt on demand; remains null when ProductTable is missing or
                // HasValidPrimaryKey fails.
                if (_indexedPrimaryKey is null)
                    ReloadIndexedPrimaryKey();
                return _indexedPrimaryKey;
            }
        }

        /// <summary>
        /// Rebuilds both text indexes from every row of ProductTable, reusing existing dictionaries
        /// after clearing them. When the table is missing or fails column validation both indexes
        /// are set null, so IndexedIDs retries on its next read. Failures are logged, not thrown,
        /// which can leave the indexes partly filled.
        /// </summary>
        public static void ReloadIndexedIDs()
        {
            try
            {
                lock (DataTableLockObject)
                {
                    // Rebuild the indices of all loaded products table rows
                    if (ProductTable != null && HasValidColumns)
                    {
                        if (_indexedIDs is null)
                        {
                            // Sized to the row count up front so the outer dictionary doesn't
                            // rehash while filling.
                            _indexedIDs = new Dictionary<string, Dictionary<object[], DataRow>>(
                                            ProductTable.Rows.Count);
                        }
                        else
                        {
                            _indexedIDs.Clear();
                            // To avoid rehashing poor performance, let's optimistically resize the hash maps dictionary so no further resizes occur
                            _indexedIDs.EnsureCapacity(ProductTable.Rows.Count);
                        }

                        if (_indexedBarcodes is null)
                        {
                            _indexedBarcodes = new Dictionary<string, Dictionary<object[], DataRow>>(
                                ProductTable.Rows.Count);
                        }
                        else
                        {
                            _indexedBarcodes.Clear();
                            _indexedBarcodes.EnsureCapacity(ProductTable.Rows.Count);
                        }

                        // The barcode index is filled only when the configured barcode column
                        // exists in ProductTable; otherwise it stays empty.
                        var barcodeColumn = GetProductTableBarcodeColumnIndex() != null
                            ? DatabaseSettings.Default.Settings.Data.Columns.Barcode
                            : null;

                        // Iterate over every row, add a key-value pair to dictionaries, wher the key is the ID
                        foreach (DataRow row in ProductTable.Rows)
                        {
                            // Key tuples are built in PrimaryKey-setting order, the same order the
                            // row-change handlers use, so RemoveIndexedRow later finds these
                            // entries.
                            var productId = new List<object>();
                            foreach (string p in DatabaseSettings.Default.Settings.Data.PrimaryKey)
                            {
                                productId.Add(row[p]);
                            }

                            var keys = productId.ToArray();
                            // Rows with a blank ID are not indexed, because AddIndexedRow ignores
                            // blank values.
                            AddIndexedRow(
                                _indexedIDs,
                                row[DatabaseSettings.Default.Settings.Data.Columns.Id].ToString(),
                                keys,
                                row);

                            if (barcodeColumn != null)
                            {
                                AddIndexedRow(
                                    _indexedBarcodes,
                                    row[barcodeColumn].ToString(),
                                    keys,
                                    row);
                            }
                        }
                    }
                    else
                    {
                        _indexedIDs?.Clear();
                        _indexedIDs = null;
                        _indexedBarcodes?.Clear();
                        _indexedBarcodes = null;
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // Interruption while waiting during worker shutdown is only traced, leaving the
                // indexes as far as they were rebuilt.
                Trace.WriteLine("Reload indexed products interrupted during worker shutdown.");
            }
            catch (Exception e)
            {
                EslController.LogException("Reload Indexed Products: " + e.Message);
            }
        }

        /// <summary>
        /// Creates the inner dictionary for a value on first sight; a second row with the same key
        /// tuple replaces the first. Blank values are ignored so empty barcodes don't gather
        /// unrelated rows under one entry.
        /// </summary>
        private static void AddIndexedRow(
            Dictionary<string, Dictionary<object[], DataRow>> index,
            string value,
            object[] keys,
            DataRow row)
        {
            if (index == null || string.IsNullOrWhiteSpace(value))
                return;

            if (!index.TryGetValue(value, out var rows))
            {
                rows = new Dictionary<object[], DataRow>(new ObjectArrayComparer());
                index.Add(value, rows);
            }

            rows[keys] = row;
        }

        /// <summary>
        /// Removing the last row of a value drops the value itself, so substring and prefix
        /// searches over the keys don't find stale entries.
        /// </summary>
        private static void RemoveIndexedRow(
            Dictionary<string, Dictionary<object[], DataRow>> index,
            string value,
            object[] keys)
        {
            if (index == null
                || string.IsNullOrWhiteSpace(value)
                || !index.TryGetValue(value, out var rows))
            {
                return;
            }

            rows.Remove(keys);
            if (rows.Count == 0)
                index.Remove(value);
        }

        public static bool HasValidPrimaryKey => ValidatePrimaryKeys(ProductTable);

        /// <summary>
        /// True only when every configured key column exists and belongs to the table's PrimaryKey.
        /// A null or empty PrimaryKey setting returns false because the loop never runs; a null
        /// table returns false on the first column.
        /// </summary>
        public static bool ValidatePrimaryKeys(DataTable dataTable)
        {
            bool hasValidPKeys = false;

            foreach (var pKeyCol in DatabaseSettings.Default.Settings.Data.PrimaryKey ?? new string[0])
            {
                
                if (dataTable?.Columns?.Contains(pKeyCol) ?? false)
                {
                    if (dataTable?.PrimaryKey?.Contains(dataTable.Columns[pKeyCol]) ?? false)
                    {
                        hasValidPKeys = true;
                        continue;
                    }
                }
                hasValidPKeys = false;
                break;
            }

            return hasValidPKeys;
        }

        public static bool HasValidColumns => ValidateProductDataColumns(ProductTable);

        /// <summary>
        /// Staging and exact NoCaching options report no duplicates. Otherwise a stored count above
        /// the loaded row count means rows were dropped while loading: a database COUNT of 1000
        /// with 990 loaded gives true. Outside SQL mode ProductTableCount equals the loaded count,
        /// so the result is false there.
        /// </summary>
        public static bool HasDuplicates
        {
            get
            {
                if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != 0)
                    return false;

                if (DatabaseSettings.Default.Settings.Data.Option == DataOption.NoCaching)
                    return false;

                return ProductTableCount > (ProductTable?.Rows.Count ?? 0);
            }
        }

        /// <summary>
        /// Checks that dataTable is shaped like ProductTable: valid key, same key column count,
        /// same column count plus one when a ROWSTATE column is expected, ID and description
        /// columns present, and with CompareWithProductTable every product column by name. A null
        /// ProductTable fails.
        /// </summary>
        public static bool ValidateProductDataColumns(DataTable dataTable, bool HasRowStateColumn = false, bool CompareWithProductTable = false)
        {
            if (ValidatePrimaryKeys(dataTable) == false)
                return false;

            if (ProductTable == null)
                return false;

            if (ProductTable.PrimaryKey.Length != dataTable.PrimaryKey.Length)
                return false;

            if (dataTable.Columns.Count != ProductTable.Columns.Count + (HasRowStateColumn ? 1 : 0))
                return false;

            if (!dataTable.Columns.Contains(DatabaseSettings.Default.Settings.Data.Columns.Id))
                return false;

            if (!dataTable.Columns.Contains(DatabaseSettings.Default.Settings.Data.Columns.Description))
                return false;

            if (CompareWithProductTable)
            {
                foreach (var column in ProductTable.Columns)
                {
                    if (!dataTable.Columns.Contains(column.ToString()))
                        return false;
                }
            }

            return true;
        }

        public static void ClearIndexedPrimaryKeyAndIds()
        {
            lock (DataTableLockObject)
            {
                _indexedPrimaryKey?.Clear();
                _indexedPrimaryKey = null;
                _indexedIDs?.Clear();
                _indexedIDs = null;
                _indexedBarcodes?.Clear();
                _indexedBarcodes = null;
            }
        }

        /// <summary>
        /// Rebuilds the key index from ProductTable, keeping the first row for each tuple and
        /// skipping later duplicates. A missing table or invalid key sets the index null so
        /// IndexedPrimaryKey retries later.
        /// </summary>
        public static void ReloadIndexedPrimaryKey()
        {
            try
            {
                lock (DataTableLockObject)
                {
                    // Rebuild the indices of all loaded products table rows
                    if (ProductTable != null && HasValidPrimaryKey)
                    {
                        if (_indexedPrimaryKey is null)
                        {
                            _indexedPrimaryKey = new Dictionary<object[], DataRow>(
                                            ProductTable.Rows.Count,
                                            new ObjectArrayComparer());
                        }
                        else
                        {
                            _indexedPrimaryKey.Clear();
                            // To avoid rehashing poor performance, let's optimistically resize the hash maps dictionary so no further resizes occur
                            _indexedPrimaryKey.EnsureCapacity(ProductTable.Rows.Count);
                        }

                        // Iterate over every row, add a key-value pair to dictionaries, wher the key is the ID
                        foreach (DataRow row in ProductTable.Rows)
                        {
                            var productId = new List<object>();
                            foreach (string p in DatabaseSettings.Default.Settings.Data.PrimaryKey)
                            {
                                productId.Add(row[p]);
                            }

                            if (!_indexedPrimaryKey.ContainsKey(productId.ToArray()))
                            {
                                _indexedPrimaryKey.Add(productId.ToArray(), row);
                            }
                        }
                    }
                    else
                    {
                        _indexedPrimaryKey?.Clear();
                        _indexedPrimaryKey = null;
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                Trace.WriteLine("Reload indexed products interrupted during worker shutdown.");
            }
            catch (Exception e)
            {
                EslController.LogException("Reload Indexed Products: " + e.Message);
            }
        }

        public static string GetProductId(DataRow row)
        {
            return row[DatabaseSettings.Default.Settings.Data.Columns.Id].ToString();
        }

        /// <summary>
        /// Key values as strings, in PrimaryKey-setting order; passed to LinkTableHelper alongside
        /// the ID.
        /// </summary>
        public static string[] GetProductKeyStrings(DataRow row)
        {
            return DatabaseSettings.Default.Settings.Data.PrimaryKey
                .Select(p => row[p].ToString())
                .ToArray();
        }

        /// <summary>
        /// Observer handler, also called directly after imports. Under the lock it refreshes the
        /// key, ID and barcode index entries for the row; the link description update runs after
        /// the lock is released. Exceptions, including a null key index before the first build, are
        /// traced and swallowed.
        /// </summary>
        public static void ProductTable_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            try
            {
                string productId;
                string[] productKey;
                string productDescription;
                bool rowDeleted;

                lock(DataTableLockObject)
                {
                    var row = e.Row;

                    // if we're deleting the product table, we don't need to do anything
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                    {
                        // Current values of Deleted or Detached rows can't be read, so those rows
                        // are left to ProductTable_RowDeleted.
                        return;
                    }

                    // update the indices for any changed rows
                    var id = row[DatabaseSettings.Default.Settings.Data.Columns.Id].ToString();
                    var primaryKeyValues = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => row[p]).ToArray();
                    // Replacing an existing mapping lets a re-imported row take the place of the
                    // stale instance.
                    if (_indexedPrimaryKey.ContainsKey(primaryKeyValues))
                        _indexedPrimaryKey[primaryKeyValues] = row;
                    else
                        _indexedPrimaryKey.Add(primaryKeyValues, row);

                    AddIndexedRow(_indexedIDs, id, primaryKeyValues, row);
                    var barcodeColumnIndex = GetProductTableBarcodeColumnIndex();
                    if (barcodeColumnIndex != null)
                    {
                        // An accepted, then edited row has an Original version; its old barcode
                        // entry is removed first so a changed barcode stops resolving to this row.
                        // Added rows have no Original version and skip this step.
                        if (row.HasVersion(DataRowVersion.Original))
                        {
                            var originalProductId = DatabaseSettings.Default.Settings.Data.PrimaryKey
                                .Select(p => row[p, DataRowVersion.Original])
                                .ToArray();
                            RemoveIndexedRow(
                                _indexedBarcodes,
                                row[barcodeColumnIndex.Value, DataRowVersion.Original].ToString(),
                                originalProductId);
                        }

                        AddIndexedRow(_indexedBarcodes, row[barcodeColumnIndex.Value].ToString(), primaryKeyValues, row);
                    }

                    // The values for the link update are read while still under the lock, so they
                    // match what the indexes now hold.
                    rowDeleted = e.Action == DataRowAction.Delete;
                    productId = GetProductId(row);
                    productKey = GetProductKeyStrings(row);
                    productDescription = rowDeleted
                        ? null
                        : row[DatabaseSettings.Default.Settings.Data.Columns.Description].ToString();
                }

                if (rowDeleted)
                {
                    LinkTableHelper.RemoveLinkProductDescription(productId, productKey);
                }
                else
                {
                    LinkTableHelper.UpdateLinkProductDescription(productId, productKey, productDescription);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Update IndexedIds failed on replace: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the row's key, ID and barcode entries using its current values, then updates or
        /// removes link descriptions after releasing the lock. It checks column validity instead of
        /// row state; failures are traced only.
        /// </summary>
        public static void ProductTable_RowDeleted(object sender, DataRowChangeEventArgs e)
        {
            try
            {
                string productId;
                string[] productKey;
                string productDescription;
                bool rowDeleted;

                lock(DataTableLockObject)
                {
                    var row = e.Row;

                    if (!HasValidColumns)
                    {
                        return;
                    }

                    // update the indices for any changed rows
                    var id = row[DatabaseSettings.Default.Settings.Data.Columns.Id].ToString();
                    var primaryKeyValues = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => row[p]).ToArray();
                    if (_indexedPrimaryKey.ContainsKey(primaryKeyValues))
                        _indexedPrimaryKey.Remove(primaryKeyValues);

                    RemoveIndexedRow(_indexedIDs, id, primaryKeyValues);
                    var barcodeColumnIndex = GetProductTableBarcodeColumnIndex();
                    if (barcodeColumnIndex != null)
                    {
                        RemoveIndexedRow(_indexedBarcodes, row[barcodeColumnIndex.Value].ToString(), primaryKeyValues);
                    }

                    rowDeleted = e.Action == DataRowAction.Delete;
                    productId = id;
                    productKey = GetProductKeyStrings(row);
                    productDescription = rowDeleted
                        ? null
                        : row[DatabaseSettings.Default.Settings.Data.Columns.Description].ToString();
                }

                if (rowDeleted)
                {
                    LinkTableHelper.RemoveLinkProductDescription(productId, productKey);
                }
                else
                {
                    LinkTableHelper.UpdateLinkProductDescription(productId, productKey, productDescription);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Update IndexedIds failed on replace: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks whether the staging table exists in the current connection. If yes, then the datatable will be retrieved from the staging table.
        /// </summary>
        public static DataTable ProductStagingTable
        {
            // Reads the whole staging table on each access, so callers own and dispose the result,
            // as SaveData does. CSV refresh or no connection give null. A missing key is set from
            // settings; a null table or shape mismatch with ProductTable drops and recreates it.
            // Any unrecovered error marks staging as not OK and returns null.
            get
            {
                try
                {
                    if (DatabaseSettings.Default.Settings.Data.DataRefreshMethodIsCsvBased)
                        return null;

                    if (!DataConnectionOK)
                        return null;

                    // A blank staging name is written into settings as the data table name plus
                    // "_staging", so later calls and the trigger builders use it.
                    if (string.IsNullOrEmpty(DatabaseSettings.Default.Settings.Tables.DataStaging))
                        DatabaseSettings.Default.Settings.Tables.DataStaging = DatabaseSettings.Default.Settings.Tables.Data + "_staging";

                    DataTable stagingTable = null;
                    bool stagingTableRecreated = false;

                    try
                    {
                        stagingTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.DataStaging, "*");
                        if (stagingTable is not null
                            && stagingTable.PrimaryKey.Length == 0
                            && DatabaseSettings.Default.Settings.Data.PrimaryKey.Length != 0)
                        {
                            stagingTable.PrimaryKey = DatabaseSettings.Default.Settings.Data.PrimaryKey
                                .Select(p => stagingTable.Columns[p]).ToArray();
                        }
                        // The expected shape is ProductTable's key count and its columns plus one
                        // delete flag: an 8-column product table needs a 9-column staging table.
                        // The check is skipped while ProductTable is null.
                        if (stagingTable is null || (ProductTable is not null && (stagingTable.PrimaryKey.Length != ProductTable.PrimaryKey.Length
                        || stagingTable.Columns.Count != ProductTable.Columns.Count + 1)))
                        {
                            DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.DataStaging);
                            CreateProductStagingTable();
                            stagingTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.DataStaging, "*");
                            stagingTableRecreated = true;
                        }
                    }
                    catch
                    {
                        // A read failure creates the table without dropping first, then reads
                        // again; if that read also fails, the outer catch handles it.
                        CreateProductStagingTable();
                        stagingTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.DataStaging, "*");
                        stagingTableRecreated = true;
                    }

                    // Covers the recreated table too: the configured key is applied, or the ID
                    // column when no key is configured.
                    if (stagingTable.PrimaryKey == null || stagingTable.PrimaryKey.Length == 0)
                    {
                        if (DatabaseSettings.Default.Settings.Data.PrimaryKey.Length != 0)
                        {
                            stagingTable.PrimaryKey = DatabaseSettings.Default.Settings.Data.PrimaryKey
                                .Select(p => stagingTable.Columns[p]).ToArray();
                        }
                        else
                        {
                            stagingTable.PrimaryKey = new DataColumn[] { stagingTable.Columns[DatabaseSettings.Default.Settings.Data.Columns.Id] };
                        }
                    }

                    if (stagingTableRecreated)
                        EslController.LogException("Recreated product staging table '" + DatabaseSettings.Default.Settings.Tables.DataStaging + "'; the table was read successfully.");

                    _lastProductStagingReadError = null;
                    // Recovery after a failed read clears both cached checks so staging and
                    // triggers are re-evaluated.
                    if (_productStagingOK == false)
                        ResetStagingAndTriggerCheck();

                    return stagingTable;
                }
                catch (Exception ex)
                {
                    // With monitoring active the monitor owns connection state, so no extra check
                    // runs here.
                    if (!ConnectionMonitoringActive)
                        CheckDataConnection(out _);

                    var errorText = ex.ToString();
                    if (_lastProductStagingReadError != errorText && Config.LogExceptions)
                    {
                        _lastProductStagingReadError = errorText;
                        EslController.LogException("Could not load products staging table; product synchronization is unavailable: " + errorText);
                    }
                    // Makes ProductStagingAndTriggersOK false until ResetStagingAndTriggerCheck
                    // runs, which a later successful read does.
                    _productStagingOK = false;
                    Trace.WriteLine("Could not load products staging table: " + ex.Message);
                    return null;
                }
            }
        }

        public static bool DataConnectionOK
        {
            // The first read runs a blocking check and caches its result. If the check hit a stale
            // configuration the cache stays null, this returns false, and the next read checks
            // again.
            get
            {
                if (_dataConnectionOK.HasValue)
                    return _dataConnectionOK.Value;

                CheckDataConnection(out _);
                return Convert.ToBoolean(_dataConnectionOK);
            }
            // Ignored while monitoring is active, so only the monitor path can change the state
            // then.
            set
            {
                if (!ConnectionMonitoringActive)
                    _dataConnectionOK = value;
            }
        }

        /// <summary>
        /// Both must be true; trigger existence is evaluated only once staging is OK.
        /// </summary>
        public static bool ProductStagingAndTriggersOK =>
            ProductStagingOK == true
                ? ProductTriggersOK == true
                : false;

        public static void ResetStagingAndTriggerCheck()
        {
            // Both set null so the getters recompute on their next read.
            ProductStagingOK = null;
            ProductTriggersOK = null;
        }

        public static bool DataOk
        {
            get
            {
                if (!DataConnectionOK)
                    return false;

                return HasValidColumns;
            }
        }
        
        /// <summary>
        /// Runs the asynchronous check synchronously, blocking the caller. Reachable, or
        /// NotApplicable under Manual CMS, counts as success; Unsupported falls back to a direct
        /// SQL test in SQL mode and counts as failure otherwise. A stale snapshot returns false
        /// without touching state.
        /// </summary>
        public static bool CheckDataConnection(out string exMessage)
        {
            var result = CheckDataConnectionHealthAsync(CancellationToken.None)
                .GetAwaiter().GetResult();
            if (!DataConnectionChecker.IsCurrent(result))
            {
                exMessage = "Product connection configuration changed; check again";
                return false;
            }

            var success = result.Status == ConnectionHealthStatus.Reachable
                || (result.Status == ConnectionHealthStatus.NotApplicable
                    && DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.ManualCMS);
            // Detail from the checker takes precedence over the generic text.
            exMessage = result.Detail ?? (success ? "OK" : "Product source is unavailable");

            if (result.Status == ConnectionHealthStatus.Unsupported)
            {
                if (DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.SQL)
                {
                    success = DatabaseHelper.SqlTestConnection(
                        DatabaseSettings.Default.DataConnection,
                        out exMessage);
                }
            }

            // The computed result is passed as override, so an Unsupported status is stored as
            // well instead of being skipped.
            ApplyDataConnectionHealth(result, success);
            return success;
        }

        /// <summary>
        /// Returns false for a stale snapshot and leaves state unchanged. An Unsupported status
        /// without override also leaves state unchanged but returns true. Otherwise it stores
        /// success and clears ProductSyncOutstanding when the checker reports a configuration
        /// update.
        /// </summary>
        public static bool ApplyDataConnectionHealth(
            ConnectionHealthSnapshot result,
            bool? availabilityOverride = null)
        {
            if (!DataConnectionChecker.IsCurrent(result))
                return false;
            if (result.Status == ConnectionHealthStatus.Unsupported
                && !availabilityOverride.HasValue)
            {
                return true;
            }

            var success = availabilityOverride ?? (result.Status == ConnectionHealthStatus.Reachable
                || (result.Status == ConnectionHealthStatus.NotApplicable
                    && DatabaseSettings.Default.Settings.Data.RefreshMethod
                         == DataRefreshMethod.ManualCMS));

            // On recovery from a failed database connection, the cached SQL connection is disposed
            // so the next query opens a new one; currency is checked again afterwards before
            // anything is stored.
            if (success && _dataConnectionOK == false
                && result.SourceType == ConnectionSourceType.Database)
            {
                DbConn.DisposeSqlConnection(DatabaseSettings.Default.DataConnection);
                if (!DataConnectionChecker.IsCurrent(result))
                    return false;
            }

            _dataConnectionOK = success;
            if (DataConnectionChecker.UpdateConfiguration())
                ProductSyncOutstanding = false;
            return true;
        }

        /// <summary>
        /// Orders rows in up to four passes, each keeping input order: exact ID match, exact match
        /// on any key column, exact match on any column, then, unless exactMatch, everything else.
        /// For search "42" with rows ID "142", ID "42" and key Sku "42", the order is ID "42", Sku
        /// "42", then ID "142" only when not exact.
        /// </summary>
        private static List<DataRow> SortByBestMatchedRows(List<DataRow> foundRows, string searchString, bool exactMatch)
        {
            // Per-row flags record placement so each row is output at most once across the passes.
            var ConditionMet = Enumerable.Repeat(false, foundRows.Count).ToList();
            var sortedByBestMatch = new List<DataRow>();

            for (int i = 0; i < foundRows.Count; i++)
            {
                // 1st best - any rows with that match the ID column of the search string:
                if (foundRows[i][DatabaseSettings.Default.Settings.Data.Columns.Id].ToString() == searchString)
                {
                    ConditionMet[i] = true;
                    sortedByBestMatch.Add(foundRows[i]);
                }
            }
            for (int i = 0; i < foundRows.Count; i++)
            {
                if (!ConditionMet[i])
                {
                    // 2nd best - any rows that match the primary key columns of the search string:
                    foreach (DataColumn pkCol in foundRows[i].Table.PrimaryKey)
                    {
                        if (foundRows[i][pkCol].ToString() == searchString)
                        {
                            ConditionMet[i] = true;
                            sortedByBestMatch.Add(foundRows[i]);
                            break;
                        }
                    }
                }
            }
            for (int i = 0; i < foundRows.Count; i++)
            {
                if (!ConditionMet[i])
                {
                    // 3rd best - any rows that match any columns of the search string exactly:
                    foreach (var item in foundRows[i].ItemArray)
                    {
                        if (item.ToString() == searchString)
                        {
                            ConditionMet[i] = true;
                            sortedByBestMatch.Add(foundRows[i]);
                            break;
                        }
                    }
                }
            }
            // 4th best - any rows matching any conditions in the given where clause (depending if exact match is requested):
            if (!exactMatch)
            {
                for (int i = 0; i < foundRows.Count; i++)
                {
                    if (!ConditionMet[i])
                    {
                        sortedByBestMatch.Add(foundRows[i]);
                    }
                }
            }

            return sortedByBestMatch;
        }

        /// <summary>
        /// Returns product data table row from exact keys search string.
        /// </summary>
        ///<param name="keys">The primary keys of the datatable</param>
        /// <returns>Returns all matching rows</returns>
        public static DataRow GetProductDataByKeys(object[] keys)
        {
            // Keys must follow PrimaryKey-setting order. With caching off a one-row AND query runs
            // and local edits are overlaid on its result; a key count different from the number of
            // distinct key names returns null. With caching on the loaded table is searched.
            // Errors are logged and give null.
            lock (DataTableLockObject)
            {
                try
                {
                    if (!DatabaseSettings.Default.Settings.Data.CachingEnabled)
                    {
                        var dataTableFull = DatabaseHelper.GetFullyQualifiedTableName(DatabaseSettings.Default.Settings.Tables.Data);
                        var requiredKeys = new HashSet<string>(DatabaseSettings.Default.Settings.Data.PrimaryKey);
                        if (keys.Length != requiredKeys.Count)
                            return null;

                        string queryString = null;
                        var queryStrings = new List<string>();
                        for (int i = 0; i < keys.Length; i++)
                        {
                            // Quotes are doubled in each value: keys A=1 and B=x'y become T.[A] =
                            // '1' AND T.[B] = 'x''y'.
                            queryStrings.Add(dataTableFull + ".[" + DatabaseSettings.Default.Settings.Data.PrimaryKey[i] + "] = '" + keys[i].ToString().Replace("'", "''") + "'");
                        }
                        queryString = string.Join(" AND ", queryStrings.ToArray());

                        var dt = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Data, "*", queryString, 1);
                        // With maxRows 1, a local row can only be added while the query found
                        // nothing, and a local delete can't remove a found row; modifications are
                        // overlaid either way. Nothing is overlaid when data is writeable.
                        AddLocalProductDataToProductTable(dt, keys, 1); // only search for that product
                        if (dt?.Rows.Count > 0)
                        {
                            return dt.Rows[0];
                        }
                    }
                    else
                    {
                        return ProductTable.Rows.Find(keys);
                    }

                }
                catch (Exception e)
                {
                    EslController.LogException("GetProductDataByKeys: " + e.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns product data rows depending on supplied search string int DataTable
        /// </summary>
        /// <param name="searchString">The search string for the table</param>
        /// <param name="exactMatch">When false, the function returns all like matches</param>
        /// <param name="maxRows">Maximum number of rows to return</param>
        /// <returns>Returns all matching rows</returns>
        public static DataTable GetProductDataAsTable(string searchString, out int removedDuplicates, bool exactMatch = false, int maxRows = -1)
        {
            // Copies GetProductData results into an empty clone of ProductTable, skipping repeated
            // keys and keys containing DBNull; removedDuplicates counts both. Five found rows with
            // one repeated key and one null key give three rows and removedDuplicates 2. Local
            // edits are overlaid after counting, so they don't change that number.
            var foundRows = GetProductData(searchString: searchString, exactMatch: exactMatch, maxRows: maxRows, removeDuplicates: false);
            var newTable = ProductTable.Clone(); // keep all columns, just empty rows
            var primaryKeyColumns = newTable.PrimaryKey.Select(p => p.ColumnName).ToArray();

            foreach (var row in foundRows)
            {
                var primaryKeyValues = primaryKeyColumns.Select(p => row[p]).ToArray();
                if (!newTable.Rows.Contains(primaryKeyValues))
                {
                    if (!primaryKeyValues.Any(obj => Convert.IsDBNull(obj)))
                    {
                        newTable.ImportRow(row);
                    }
                }
            }

            removedDuplicates = foundRows.Count - newTable.Rows.Count;

            AddLocalProductDataToProductTable(newTable, null, maxRows);

            return newTable;
        }
        /// <summary>
        /// Returns product data rows depending on supplied search string int DataTable
        /// </summary>
        /// <param name="searchString">The search string for the table</param>
        /// <param name="exactMatch">When false, the function returns all like matches</param>
        /// <param name="maxRows">Maximum number of rows to return</param>
        /// <returns>Returns all matching rows</returns>
        public static List<DataRow> GetProductData(string searchString, bool exactMatch = false, int maxRows = -1, bool removeDuplicates = true)
        {
            // An exact trimmed hit in the ID or barcode index returns early. Otherwise, with
            // caching off, the database is queried with typed parameters and, for non-exact
            // searches without hits, a LIKE search; with caching on, non-exact searches scan the
            // loaded rows. Results may be deduplicated, then ranked by SortByBestMatchedRows.
            // Errors give an empty list.
            lock (DataTableLockObject)
            {
                try
                {
                    // A null search string throws here and ends in the catch below, returning an
                    // empty list.
                    searchString = searchString.Trim();

                    List<DataRow> resultRows = new List<DataRow>();
                    if (_indexedIDs != null)
                    {
                        if (_indexedIDs.TryGetValue(searchString, out var matchingIds))
                        {
                            resultRows.AddRange(matchingIds.Values);
                        }
                    }

                    if (_indexedBarcodes != null)
                    {
                        if (_indexedBarcodes.TryGetValue(searchString, out var matchingBarcodes))
                        {
                            resultRows.AddRange(matchingBarcodes.Values);
                        }
                    }

                    if (resultRows.Count > 0)
                    {
                        // Detached rows are dropped and rows grouped by ID value, so a row found
                        // through both ID and barcode appears once, as does an ID with several key
                        // tuples.
                        var results = resultRows.Where(p => p.RowState != DataRowState.Detached)
                            .GroupBy(p => p[DatabaseSettings.Default.Settings.Data.Columns.Id])
                            .Select(p => p.FirstOrDefault());
                        return maxRows > 0
                            ? results.Take(maxRows).ToList()
                            : results.ToList();
                    }
                    else
                    {
                        // Empty clone with ProductTable's schema; with caching on and exactMatch
                        // nothing is added to it, so an index miss returns an empty list.
                        var newTable = ProductTable.Clone();

                        if (!DatabaseSettings.Default.Settings.Data.CachingEnabled)
                        {
                            var dataTableFull = DatabaseHelper.GetFullyQualifiedTableName(DatabaseSettings.Default.Settings.Tables.Data);

                            // The parse results narrow the compared columns so each parameter has
                            // a fitting type: "123" is compared with text, integer and decimal
                            // columns, "1.5" with text and decimal, a date with text and DateTime,
                            // anything else with text only.
                            bool searchStringIsInt = int.TryParse(searchString, out int searchInt);
                            bool searchStringIsDecimal = decimal.TryParse(searchString, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal searchDouble);
                            // Dates are parsed with the current culture.
                            bool searchStringIsDate = DateTime.TryParse(searchString, out DateTime searchDateTime); // the date is automatically converted to accommodate current culture

                            // only search in a few columns:
                            var fieldsToSearchForText = new HashSet<string>(DatabaseSettings.Default.Settings.Data.PrimaryKey) { DatabaseSettings.Default.Settings.Data.Columns.Id, DatabaseSettings.Default.Settings.Data.Columns.Description };
                            var barcodeColumn = DatabaseSettings.Default.Settings.Data.Columns.Barcode;
                            if (!string.IsNullOrWhiteSpace(barcodeColumn) && ProductTable.Columns.Contains(barcodeColumn))
                                fieldsToSearchForText.Add(barcodeColumn);
                            // The column set dedups the ID when it is also a key column; columns
                            // unknown to ProductTable are removed so the type lookups below don't
                            // hit a missing column.
                            fieldsToSearchForText.RemoveWhere(column => !ProductTable.Columns.Contains(column));

                            // only compare columns that has the correct datatype:
                            if (searchStringIsInt)
                                fieldsToSearchForText = new HashSet<string>(fieldsToSearchForText.Where(p => ProductTable.Columns[p].DataType == typeof(string) || DatabaseHelper.IsInteger(ProductTable.Columns[p].DataType) || DatabaseHelper.IsDecimal(ProductTable.Columns[p].DataType)));
                            else if (searchStringIsDecimal)
                                fieldsToSearchForText = new HashSet<string>(fieldsToSearchForText.Where(p => ProductTable.Columns[p].DataType == typeof(string) || DatabaseHelper.IsDecimal(ProductTable.Columns[p].DataType)));
                            else if (searchStringIsDate)
                                fieldsToSearchForText = new HashSet<string>(fieldsToSearchForText.Where(p => ProductTable.Columns[p].DataType == typeof(string) || ProductTable.Columns[p].DataType == typeof(DateTime)));
                            else
                                fieldsToSearchForText = new HashSet<string>(fieldsToSearchForText.Where(p => ProductTable.Columns[p].DataType == typeof(string)));

                            // Values are passed as typed parameters here, unlike the concatenated
                            // filters elsewhere in this class.
                            var searchParameters = new SqlQueryParameters(DatabaseHelper.GetDatabaseType(DatabaseSettings.Default.Settings.Tables.Data));
                            string queryString = null;

                            // An empty search leaves queryString null, so the query is sent
                            // without a filter.
                            if (!String.IsNullOrEmpty(searchString))
                            {
                                queryString = String.Join(" OR ",
                                fieldsToSearchForText.Select(p =>
                                    ProductTable.Columns[p].DataType == typeof(string) || ProductTable.Columns[p].DataType == typeof(DateTime) ?
                                    dataTableFull + ".[" + p + "] = " + searchParameters.Add(searchString, System.Data.DbType.String) :
                                    (DatabaseHelper.IsInteger(ProductTable.Columns[p].DataType) ?
                                    dataTableFull + ".[" + p + "] = " + searchParameters.Add(searchInt, System.Data.DbType.Int32):
                                    (DatabaseHelper.IsDecimal(ProductTable.Columns[p].DataType) ?
                                    dataTableFull + ".[" + p + "] = " + searchParameters.Add(searchDouble, System.Data.DbType.Decimal) : ""))));
                            }

                            // before giving up, try to search all string columns for a match if nothing yet has been found:
                            try
                            {
                                newTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Data, "*", queryString, maxRows, null, searchParameters);
                                // The LIKE fallback runs only for non-exact searches whose typed
                                // query returned nothing.
                                if (!exactMatch)
                                {
                                    if (newTable == null || newTable.Rows.Count == 0)
                                    {
                                        if (!String.IsNullOrEmpty(searchString))
                                        {
                                            // Leading zeros are dropped only if at least three
                                            // characters remain: "000123" searches "123", while
                                            // "0012" is kept as it is because "12" is too short.
                                            var trimmedString = searchString.TrimStart('0').Length >= 3 ? searchString.TrimStart('0') : searchString;
                                            var likeParameters = new SqlQueryParameters(DatabaseHelper.GetDatabaseType(DatabaseSettings.Default.Settings.Tables.Data));
                                            // Each selected column gets a %text% LIKE parameter,
                                            // joined by OR, whatever the column's type.
                                            queryString = string.Join(" OR ", fieldsToSearchForText.Select(p =>
                                                dataTableFull + ".[" + p + "] LIKE " + likeParameters.Add("%" + trimmedString + "%", System.Data.DbType.String)
                                                ));
                                            newTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Data, "*", queryString, maxRows, null, likeParameters);
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                        else
                        {

                            // Case-insensitive substring match on ID, any key column, barcode and
                            // description, using invariant upper case.
                            if (!exactMatch)
                            {
                                var searchStringUpper = searchString.ToUpperInvariant();
                                var barcodeColumn = GetProductTableBarcodeColumnIndex() != null
                                    ? DatabaseSettings.Default.Settings.Data.Columns.Barcode
                                    : null;
                                var found = ProductTable?.Rows.Cast<DataRow>().Where(p =>
                                                (Convert.ToString(p[DatabaseSettings.Default.Settings.Data.Columns.Id]).ToUpperInvariant().Contains(searchStringUpper) ||
                                                DatabaseSettings.Default.Settings.Data.PrimaryKey.Any(k => Convert.ToString(p[k]).ToUpperInvariant().Contains(searchStringUpper)) ||
                                                    (barcodeColumn != null && Convert.ToString(p[barcodeColumn]).ToUpperInvariant().Contains(searchStringUpper)))
                                                || Convert.ToString(p[DatabaseSettings.Default.Settings.Data.Columns.Description]).ToUpperInvariant().Contains(searchStringUpper)).ToList()
                                            ?? new List<DataRow>();

                                // Second pass, only when the first found nothing: key and barcode
                                // values are also compared with leading zeros stripped on both
                                // sides, so "0042" finds key "42".
                                if (found.Count == 0)
                                {
                                    searchStringUpper = searchString.ToUpperInvariant();
                                    found = ProductTable?.Rows.Cast<DataRow>().Where(p =>
                                                    (Convert.ToString(p[DatabaseSettings.Default.Settings.Data.Columns.Id]).ToUpperInvariant().Contains(searchStringUpper) ||
                                                        DatabaseSettings.Default.Settings.Data.PrimaryKey.Any(k => Convert.ToString(p[k]).ToUpperInvariant().Contains(searchStringUpper)) ||
                                                        DatabaseSettings.Default.Settings.Data.PrimaryKey.Any(k => Convert.ToString(p[k]).ToUpperInvariant().TrimStart('0').Contains(searchStringUpper.TrimStart('0'))) ||
                                                        (barcodeColumn != null && Convert.ToString(p[barcodeColumn]).ToUpperInvariant().TrimStart('0').Contains(searchStringUpper.TrimStart('0'))))
                                                    || Convert.ToString(p[DatabaseSettings.Default.Settings.Data.Columns.Description]).ToUpperInvariant().Contains(searchStringUpper)).ToList()
                                                ?? new List<DataRow>();
                                }


                                if (found.Count > 0)
                                {
                                    // A maxRows above zero caps how many matches are imported.
                                    foreach (var foundRow in maxRows > 0 ? found.Take(maxRows) : found)
                                    {
                                        newTable.ImportRow(foundRow);
                                    }
                                }
                            }
                        }

                        // ConfigureSqlPrimaryKeys returns a new keyed copy without duplicate or
                        // null keys and disposes the previous table.
                        if (removeDuplicates)
                            newTable = ConfigureSqlPrimaryKeys(newTable); // Removes exact duplicates from the search results

                        if (String.IsNullOrEmpty(searchString))
                        {
                            // Without a search string there is nothing to rank by, so rows keep
                            // their query order.
                            return newTable.Rows.Cast<DataRow>().ToList();
                        }
                        else
                        {
                            return SortByBestMatchedRows(newTable.Rows.Cast<DataRow>().ToList(), searchString, exactMatch);
                        }

                    }
                }
                catch (Exception e)
                {
                    EslController.LogException("GetProductData: " + e.Message);
                    return new List<DataRow>();
                }
            }
        }

        /// <summary>
        /// Checks if the products table ID column contains the prefix given.
        /// It starts checking with the IndexedIDs dictionary, and if that fails or is not loaded,
        /// then check wether staging is enabled, and if so, then SQL is queried if it is based on the record count, because staging table is filled.
        /// Lastly, if nothing has yet been loaded, we load it all from the SQL database.
        /// </summary>
        public static bool ProductTableIdColumnContainsPrefix(string prefix)
        {
            // Blank input throws. Before the ID index is built this returns false without
            // querying. Otherwise an indexed ID starting with the prefix, ignoring case, answers
            // true; with caching off and no index hit, a LIKE query on the ID column decides.
            if (string.IsNullOrWhiteSpace(prefix))
                throw new ArgumentException("Argument 'prefix' cannot be null, empty or whitespace.");

            if (_indexedIDs == null) // faster if we check that indexed ids already have been loaded first!
                return false;

            prefix = prefix.Trim();

            var containsPrefix = _indexedIDs.Any(index => index.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

            if (!containsPrefix && !DatabaseSettings.Default.Settings.Data.CachingEnabled)
            {
                // Underscore and percent get a backslash and quotes are doubled: "A_1" yields the
                // pattern 'A\_1%'.
                var escapedPrefix = prefix.Replace("_", "\\_").Replace("%", "\\%").Replace("'", "''");
                var dataTableFull = DatabaseHelper.GetFullyQualifiedTableName(DatabaseSettings.Default.Settings.Tables.Data);
                // only test the Id column of the first row to see if wildcard search of the prefix is supported:
                string idColumnWithPrefixFilter = $"{dataTableFull}.[{DatabaseSettings.Default.Settings.Data.Columns.Id}] LIKE '{escapedPrefix}%'";

                var dtSingleRow = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Data, "*", idColumnWithPrefixFilter);
                // Only an empty result means no match; a null result table counts as a match.
                if (dtSingleRow != null && dtSingleRow.Rows.Count == 0)
                    return false;

                return true;
            }

            return containsPrefix;
        }

        public static int? GetProductTableIdColumnIndex(DataTable dataTable = null)
        {
            if (dataTable == null)
                dataTable = ProductTable;

            var idColumnName = DatabaseSettings.Default.Settings.Data.Columns.Id;
            // Null when there is no table or the ID column is missing.
            return dataTable?.Columns[idColumnName]?.Ordinal;
        }

        public static int? GetProductTableBarcodeColumnIndex(DataTable dataTable = null)
        {
            if (dataTable == null)
                dataTable = ProductTable;

            var barcodeColumnName = DatabaseSettings.Default.Settings.Data.Columns.Barcode;
            // A blank barcode setting means no barcode column; the index builders treat null as no
            // barcode.
            if (string.IsNullOrWhiteSpace(barcodeColumnName))
                return null;

            return dataTable?.Columns[barcodeColumnName]?.Ordinal;
        }

        /// <summary>
        /// Ordinals for the sorter: key columns first, then description, ID and barcode, each once.
        /// Keys at 0, description at 2, ID at 0 and barcode at 3 give [0, 2, 3]. Null without a
        /// table.
        /// </summary>
        public static List<int> GetProductTablePrimaryColumns()
        {
            if (ProductTable is null)
                return null;

            List<int> primaryKeyColumns = new List<int>();

            // Start with the primary keys
            var primaryKeys = ProductTable.PrimaryKey;
            if (primaryKeys != null)
            {
                primaryKeyColumns = primaryKeys.Select(k => k.Ordinal).ToList();
            }

            // Maybe there is also a description column, let's add that one also, as it will be sorted on when the user enables showing the product table in GUI

            var descriptionOrdinal = ProductTable.Columns[DatabaseSettings.Default.Settings.Data.Columns.Description]?.Ordinal;
            if (descriptionOrdinal.HasValue && !primaryKeyColumns.Contains(descriptionOrdinal.Value))
            {
                primaryKeyColumns.Add(descriptionOrdinal.Value);
            }

            var idOrdinal = GetProductTableIdColumnIndex();
            if (idOrdinal.HasValue && !primaryKeyColumns.Contains(idOrdinal.Value))
            {
                primaryKeyColumns.Add(idOrdinal.Value);
            }

            var barcodeOrdinal = GetProductTableBarcodeColumnIndex();
            if (barcodeOrdinal.HasValue && !primaryKeyColumns.Contains(barcodeOrdinal.Value))
            {
                primaryKeyColumns.Add(barcodeOrdinal.Value);
            }

            return primaryKeyColumns;
        }

        public static bool ProductTableHasTriggers(DatabaseSettings settings)
        {
            var db = settings.DataConnection.Sql.Database;
            var table = settings.Settings.Tables.Data;
            var stagingTable = settings.Settings.Tables.DataStaging;

            // Checks for capture triggers on the data table that belong to the configured staging
            // table.
            return DatabaseHelper.TableHasTriggers(settings.DataConnection, db, table, stagingTable);
        }
        /// <summary>
        /// Counts triggers named table_insert, table_update and table_delete in the catalog for the
        /// connection's dialect; Firebird names are compared in upper case. Any count above zero is
        /// true. For other dialects the query text stays empty.
        /// </summary>
        public static bool TableHasOldProductTriggers(DatabaseSettings settings)
        {
            var db = settings.DataConnection.Sql.Database;
            var table = settings.Settings.Tables.Data;

            using (var dbConn = new DbConn(settings.DataConnection))
            {
                var sqlStr = "";
                switch (dbConn.DbaseType)
                {
                    case DBaseType.MySQL:
                        sqlStr = "SELECT COUNT(*) FROM information_schema.triggers WHERE TRIGGER_SCHEMA = '" + db + "' AND EVENT_OBJECT_TABLE = '" + table + "' AND TRIGGER_NAME IN ('" + table + "_insert', '" + table + "_update', '" + table + "_delete')";
                        break;
                    case DBaseType.PgSQL:
                        sqlStr = "SELECT COUNT(*) FROM pg_trigger WHERE tgname in ('" + table + "_insert', '" + table + "_update', '" + table + "_delete')";
                        break;
                    case DBaseType.MsSql:
                        sqlStr = "SELECT COUNT(*) FROM [" + db + "].sys.triggers t join [" + db + "].sys.objects o on t.parent_id = o.object_id WHERE o.name = '" + table + "' and t.name in ('" + table + "_insert', '" + table + "_update', '" + table + "_delete')";
                        break;
                    case DBaseType.Oracle:
                        sqlStr = "select count(*) from sys.all_triggers where trigger_name in ('" + table + "_insert', '" + table + "_update', '" + table + "_delete');";
                        break;
                    case DBaseType.DB2:
                        sqlStr = "SELECT COUNT(*) FROM SYSCAT.TRIGGERS WHERE TRIGNAME IN('" + table + "_insert', '" + table + "_update', '" + table + "_delete');";
                        break;
                    case DBaseType.Firebird:
                        sqlStr = "SELECT COUNT(*) FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME IN ('" + table.ToUpper() + "_INSERT', '" + table.ToUpper() + "_UPDATE', '" + table.ToUpper() + "_DELETE')";
                        break;
                }

                return dbConn.ExecuteScalar(sqlStr) > 0;
            }
        }

        /// <summary>
        /// Drops the three old trigger names of the data table for the configured SQL format. Each
        /// drop ignores errors, so a missing trigger doesn't stop the remaining drops.
        /// </summary>
        public static void DeleteOldProductTriggers(DatabaseSettings databaseSettings)
        {
            Connection conn = databaseSettings.DataConnection;
            var table = databaseSettings.Settings.Tables.Data;
            var db = databaseSettings.DataConnection.Sql.Database;
            // Becomes "[schema]." only when a schema is configured, otherwise an empty string.
            var mssqlSchema = !string.IsNullOrEmpty(DatabaseHelper.GetSchema(databaseSettings.DataConnection)) ? $"[{DatabaseHelper.GetSchema(databaseSettings.DataConnection)}]." : "";
            var productsFull = DatabaseHelper.GetFullyQualifiedTableName(table, conn);

            string _trigger_insert = "[" + table + "_insert]";
            string _trigger_update = "[" + table + "_update]";
            string _trigger_delete = "[" + table + "_delete]";

            var sqlQueries = new List<string>();

            switch (conn.Sql.SqlFormat)
            {
                case DBaseType.MySQL:
                    sqlQueries.Add($"DROP TRIGGER IF EXISTS [{db}].{_trigger_insert};");
                    sqlQueries.Add($"DROP TRIGGER IF EXISTS [{db}].{_trigger_update};");
                    sqlQueries.Add($"DROP TRIGGER IF EXISTS [{db}].{_trigger_delete};");
                    break;
                case DBaseType.PgSQL:
                    sqlQueries.Add($"DROP TRIGGER IF EXISTS {_trigger_insert} ON {productsFull};");
                    sqlQueries.Add($"DROP TRIGGER IF EXISTS {_trigger_update} ON {productsFull};");
                    sqlQueries.Add($"DROP TRIGGER IF EXISTS {_trigger_delete} ON {productsFull};");
                    break;
                case DBaseType.MsSql:
                    sqlQueries.Add($"USE [{db}] DROP TRIGGER IF EXISTS {mssqlSchema}{_trigger_insert};");
                    sqlQueries.Add($"USE [{db}] DROP TRIGGER IF EXISTS {mssqlSchema}{_trigger_update};");
                    sqlQueries.Add($"USE [{db}] DROP TRIGGER IF EXISTS {mssqlSchema}{_trigger_delete};");
                    break;
                case DBaseType.Oracle:
                    sqlQueries.Add($"DROP TRIGGER {databaseSettings.DataConnection.Sql.UserName}.{_trigger_insert};");
                    sqlQueries.Add($"DROP TRIGGER {databaseSettings.DataConnection.Sql.UserName}.{_trigger_update};");
                    sqlQueries.Add($"DROP TRIGGER {databaseSettings.DataConnection.Sql.UserName}.{_trigger_delete};");
                    break;
                case DBaseType.DB2:
                    sqlQueries.Add("DROP TRIGGER " + _trigger_insert + ";");
                    sqlQueries.Add("DROP TRIGGER " + _trigger_update + ";");
                    sqlQueries.Add("DROP TRIGGER " + _trigger_delete + ";");
                    break;
                case DBaseType.Firebird:
                    sqlQueries.Add("DROP TRIGGER " + table.ToUpper() + "_INSERT;");
                    sqlQueries.Add("DROP TRIGGER " + table.ToUpper() + "_UPDATE;");
                    sqlQueries.Add("DROP TRIGGER " + table.ToUpper() + "_DELETE;");
                    break;
            }

            using (var dbConn = new DbConn(conn))
            {
                foreach (var sqlStr in sqlQueries)
                {
                    dbConn.ExecuteNonQuery(sqlStr, ignoreExceptions: true);
                }
            }
        }

        /// <summary>
        /// Looks for the old single update trigger belonging to the staging table.
        /// </summary>
        public static bool TableHasOldProductUpdateTrigger(DatabaseSettings settings)
        {
            return DatabaseHelper.TableHasOldUpdateTrigger(
                settings.DataConnection,
                settings.DataConnection.Sql.Database,
                settings.Settings.Tables.Data,
                settings.Settings.Tables.DataStaging);
        }

        public static void DeleteOldProductUpdateTrigger(DatabaseSettings databaseSettings)
        {
            Connection conn = databaseSettings.DataConnection;
            var db = databaseSettings.DataConnection.Sql.Database;
            var mssqlSchema = !string.IsNullOrEmpty(DatabaseHelper.GetSchema(databaseSettings.DataConnection)) ? $"[{DatabaseHelper.GetSchema(databaseSettings.DataConnection)}]." : "";
            var productsFull = DatabaseHelper.GetFullyQualifiedTableName(databaseSettings.Settings.Tables.Data, conn);
            // The old trigger is named after the staging table plus "_update".
            var _trigger_update = "[" + databaseSettings.Settings.Tables.DataStaging + "_update]";

            DatabaseHelper.DeleteTrigger(conn, databaseSettings, db, mssqlSchema, productsFull, _trigger_update);
        }

        /// <summary>
        /// Three cases: with both rows the database values are copied over the runtime row; with
        /// only a database row a new ProductTable row is added; with only a runtime row it is
        /// marked deleted. With neither nothing happens. Both rows need the same column layout.
        /// </summary>
        public static void ReplaceRuntimeProductRowByDatabaseProductRow(DataRow runtimeProductRow, DataRow databaseRow)
        {
            if (runtimeProductRow != null && databaseRow != null)
            {
                runtimeProductRow.ItemArray = databaseRow.ItemArray;
            }
            else if (runtimeProductRow == null && databaseRow != null)
            {
                runtimeProductRow = ProductTable.NewRow();
                runtimeProductRow.ItemArray = databaseRow.ItemArray;
                ProductTable.Rows.Add(runtimeProductRow);
            }
            else if (runtimeProductRow != null && databaseRow == null)
            {
                runtimeProductRow.Delete();
            }
        }

        /// <summary>
        /// Deprecated: use importrow in this scenario as well instead of all these new entries of data
        /// </summary>
        /// <param name="rowToBeRemoved"></param>
        /// <param name="deletedRowsTable"></param>
        public static void AddRowToDeletionTable(DataRow rowToBeRemoved, DataTable deletedRowsTable, bool deleteFromTable = true)
        {
            // Copies the row into deletedRowsTable and, when deleteFromTable is true, removes it
            // from its own table. Errors are traced, so a failed copy leaves the source row in
            // place.
            try
            {
                if (rowToBeRemoved != null)
                {
                    DataRow newRow = deletedRowsTable.NewRow();
                    newRow.ItemArray = rowToBeRemoved.ItemArray;
                    deletedRowsTable.Rows.Add(newRow);

                    if (deleteFromTable)
                    {
                        rowToBeRemoved.Table.Rows.Remove(rowToBeRemoved);
                        rowToBeRemoved.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("RemoveRowAndAddToDeletionTable error occured: " + e.Message);
            }
        }

        /// <summary>
        /// Applies one local changes row, whose last column is ROWSTATE, to table. 'd' removes the
        /// matching row if allowed; otherwise a missing row is imported if allowed, and an existing
        /// one receives the local values. Rows that end up present are flagged Overwritten and
        /// accepted, so they don't show as pending changes.
        /// </summary>
        private static void AddLocalProductRowToProductTable(DataTable table, DataRow localDataRow, bool allowAddRemove)
        {
            var productId = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => localDataRow[p]).ToArray();
            var productRow = table.Rows.Find(productId);

            if (localDataRow["ROWSTATE"].ToString() == RowDeleted)
            {
                if (productRow != null && allowAddRemove)
                {
                    table.Rows.Remove(productRow);
                    productRow.Delete();
                    productRow = null;
                }
            }
            else
            {
                if (productRow == null)
                {
                    if (allowAddRemove)
                    {
                        // this new row does not exist in master table, so we need to create it:
                        localDataRow.RowError = Overwritten;
                        // The local row was flagged first, and is accepted just after import,
                        // which also resets its state in the local changes table.
                        table.ImportRow(localDataRow);
                        localDataRow.AcceptChanges();

                        // calls a variety of functions that store the changes into the local original, update the local change table, etc
                        var importedRow = table.Rows[table.Rows.Count - 1];
                        // Only ProductTable has indexes to maintain; search-result tables skip the
                        // handler.
                        if (ReferenceEquals(table, ProductTable))
                            ProductTable_RowChanged(null, new DataRowChangeEventArgs(importedRow, DataRowAction.Add));
                    }
                }
                else
                {
                    // The ROWSTATE column must be last: local [Id, Desc, Price, "m"] becomes [Id,
                    // Desc, Price].
                    productRow.ItemArray = localDataRow.ItemArray.Take(localDataRow.ItemArray.Length - 1).ToArray(); // cut off rowstate as table does not have one
                    productRow.AcceptChanges();
                }
            }

            if (productRow != null)
            {
                // mark the row as temporarily edited since it's a localchange after all, but not committed to the database:
                productRow.RowError = ProductTableHelper.Overwritten;
                productRow.AcceptChanges();
            }
        }

        /// <summary>
        /// Overlays local edits on table, ProductTable by default, only when data isn't writeable.
        /// All columns are made writable first; afterwards only key columns become read-only again.
        /// With maxRows -1 adds and removes are unlimited; with maxRows 10 and 10 rows loaded,
        /// local adds and deletes are skipped while modifications still apply.
        /// </summary>
        public static void AddLocalProductDataToProductTable(DataTable table = null, object[] keys = null, int maxRows = -1)
        {
            if (table == null)
                table = ProductTable;

            if (table == null ||
                table.Columns.Count == 0)
                return;

            if (DatabaseSettings.Default.Settings.Data.Writeable)
                return;

            // set all columns to readonly = false, to allow adding of rows from external source
            foreach (DataColumn column in table.Columns)
            {
                column.ReadOnly = false;
            }

            if (keys != null)
            {
                bool allowAddRemove = maxRows == -1 || table.Rows.Count < maxRows;
                // Reading LocalChangesDataTable may load or recreate the SQLite table on first
                // use.
                var localDataRow = LocalChangesDataTable.Rows.Find(keys);
                if (localDataRow != null)
                    AddLocalProductRowToProductTable(table, localDataRow, allowAddRemove);
            }
            else
            {
                foreach (DataRow localDataRow in LocalChangesDataTable.Rows)
                {
                    // Rechecked per row, so adds stop once the table reaches maxRows.
                    bool allowAddRemove = maxRows == -1 || table.Rows.Count < maxRows;
                    AddLocalProductRowToProductTable(table, localDataRow, allowAddRemove);
                }
            }

           foreach (DataColumn column in table.PrimaryKey)
            {
                column.ReadOnly = true;
            }
        }

        /// <summary>
        /// Forces a CSV reload whatever refresh method is configured.
        /// </summary>
        public static void ReloadCsvDbaseFile()
        {
            ReloadProductData(DataRefreshMethod.ManualCSV, out _);
        }

        // No longer only used from EslController, but also EslControlBuilder
        public static DataTable ReloadProductData()
        {
            // Returns the current table even when the load failed, possibly an empty one.
            ReloadProductData(DatabaseSettings.Default.Settings.Data.RefreshMethod, out DataTable dataTable);
            return dataTable;
        }

        /// <summary>
        /// Under the table lock: loads from the chosen source, accepts the loaded rows when they
        /// form a new table, installs it through ProcessProductData and records the outcome; Manual
        /// CMS skips recording. A null method loads nothing, so installation reports false.
        /// Exceptions are recorded and rethrown.
        /// </summary>
        public static bool ReloadProductData(DataRefreshMethod? refreshMethod, out DataTable dataTable)
        {
            DataTable returnedData = null;
            SftpCsvSyncMarker? sftpCsvSyncMarker = null;
            var loadSucceeded = false;
            lock (DataTableLockObject)
            {
                var recordSyncResult = refreshMethod != DataRefreshMethod.ManualCMS;
                // Begin pairs with the Complete in the finally, which runs whether the load
                // succeeds or throws.
                if (recordSyncResult)
                    ProductSyncResult.Begin();
                try
                {
                    // memory on the dedicated device is limited, so clear the product table once it holds more than 20k rows
                    if (SystemHelper.HostedOnEBS50)
                    {
                        // On the host flagged by SystemHelper, more than 20000 rows clears the
                        // rows, indexes and sorter before reloading; the schema stays.
                        if ((ProductTable?.Rows.Count ?? 0) > 20000)
                        {
                            // explicitly clear since SFTP stores updates to the products table, and such updates will not prune unused datarows.
                            ProductTable?.Clear();
                            ClearIndexedPrimaryKeyAndIds();
                            ProductTableSorter = null;
                        }
                    }

                    if (refreshMethod.HasValue)
                        switch (refreshMethod.Value)
                        {
                            case DataRefreshMethod.ManualCSV:
                                returnedData = ReloadCsvProductData();
                                break;
                            case DataRefreshMethod.ApiCsv:
                                returnedData = ApiCsvHelper.GetFullProductTable(DatabaseSettings.Default.DataConnection);
                                break;
                            case DataRefreshMethod.SFTP:
                                returnedData = SftpHelper.GetProductTable(DatabaseSettings.Default.DataConnection, out sftpCsvSyncMarker);
                                break;
                            case DataRefreshMethod.SQL:
                                returnedData = ReloadSqlProductData();
                                break;
                            case DataRefreshMethod.ManualCMS:
                                // Manual CMS drops the table; with no returned data
                                // ProcessProductData installs an empty table and reports false.
                                ProductTable = null;
                                break;
                        }

                    // Some sources hand back the current ProductTable instance itself. Calling
                    // AcceptChanges on it would erase the pending row states that later steps use
                    // to detect edits, so only a different table is accepted. A reused table is
                    // reported as Unchanged instead of Succeeded.
                    var leaveTableAcceptedAndNotProcessed = returnedData != null && ReferenceEquals(returnedData, ProductTable);
                    if (!ReferenceEquals(returnedData, ProductTable))
                    {
                        returnedData?.AcceptChanges();
                    }

                    loadSucceeded = ProcessProductData(returnedData);
                    // The SFTP sync marker is recorded only after a successful load with no
                    // recorded errors.
                    if (loadSucceeded && !ProductSyncResult.HasErrors && sftpCsvSyncMarker.HasValue)
                        SftpHelper.RecordSuccessfulSync(sftpCsvSyncMarker.Value, ProductTable);

                    if (recordSyncResult)
                    {
                        // Failed if errors were recorded, the load failed, or data is missing or
                        // has no columns; Unchanged when the source returned the current table;
                        // Succeeded otherwise.
                        ProductSyncResult.Record(
                            ProductSyncResult.HasErrors
                                || !loadSucceeded
                                || returnedData is null
                                || returnedData.Columns.Count == 0
                                    ? ProductSyncStatus.Failed
                                    : leaveTableAcceptedAndNotProcessed
                                        ? ProductSyncStatus.Unchanged
                                        : ProductSyncStatus.Succeeded,
                            "Product synchronization did not complete successfully. See the application log for details.");
                    }
                }
                catch
                {
                    if (recordSyncResult)
                        ProductSyncResult.Record(
                            ProductSyncStatus.Failed,
                            "Product synchronization failed. See the application log for details.");
                    throw;
                }
                finally
                {
                    if (recordSyncResult)
                        ProductSyncResult.Complete();
                }
                // Assigned inside the lock so the caller sees the table installed by this run.
                dataTable = ProductTable;
            }

            return loadSucceeded;
        }

        /// <summary>
        /// Installs data as ProductTable: the same instance is kept and reported true; a new table
        /// replaces and disposes the old one, getting a key when it had none; null keeps the
        /// current table, or an empty one, and reports false. When the network controller is
        /// running it then prepares sorter, indexes, shadow diff, local overlay and observer.
        /// </summary>
        private static bool ProcessProductData(DataTable data)
        {
            bool returnValue;
            var reusingCachedTable = data != null && ReferenceEquals(data, ProductTable);
            
            if (reusingCachedTable)
            {
                // Data options cannot change while this product data lock is held
                returnValue = true;
            }
            else if (data != null)
            {
                // The old table is disposed before the swap; the setter also disposes its sorter
                // and clears the prepared flag.
                ProductTable?.Dispose();
                ProductTable = null;
                if (data.PrimaryKey.Length == 0)
                    ProductTable = ConfigureSqlPrimaryKeys(data);
                else
                    ProductTable = data;

                returnValue = true;
            }
            else
            {
                // Existing data is kept when nothing was loaded; an empty table is created only
                // when none exists.
                ProductTable ??= new DataTable();
                returnValue = false;
            }

            // Without the running controller the table is installed unprepared; the indexes still
            // build lazily through their getters.
            if (!EslNetworkController.IsRunning)
                return returnValue;

            // A reused table is prepared again only when some piece of a previous preparation is
            // missing.
            var attachObserver = !reusingCachedTable
                || !_productTablePrepared
                || _productTableSorter is null
                || _indexedPrimaryKey is null
                || _indexedIDs is null
                || _indexedBarcodes is null;
            if (attachObserver)
            {
                ProductTableSorter = new TableSorter(ProductTable, GetProductTablePrimaryColumns());
                ProcessPrimaryKeysProductTable();
            }

            // Runs before the local overlay, while ProductTable still holds source values for
            // comparison with the shadow table.
            ProcessChangedProductData();

            AddLocalProductDataToProductTable(); // add local data to newly loaded product data table

            if (attachObserver)
            {
                // Attached last, after indexes are rebuilt and local data merged; from then on the
                // handlers keep indexes and link descriptions in step with row edits.
                DatabaseHelper.AttachObserver(
                    "products-changes",
                    ref _productTableObserver,
                    ProductTable,
                    ForwardProductChangedEvent,
                    ProductTable_RowChanged,
                    ProductTable_RowDeleted);
                _productTablePrepared = true;
            }
            return returnValue;
        }

        private static void ForwardProductChangedEvent(DataRow row, string changeType)
        {
            // Relays observer notifications to ProductChangedEvent subscribers.
            ProductChangedEvent?.Invoke(row, changeType);
        }

        /// <summary>
        /// Reads the configured linked-products table; any failure falls back to building the data
        /// from the link table.
        /// </summary>
        private static DataTable ReloadLinkedProductsTable()
        {
            try
            {
                return DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.LinkedData); // fill the products datatable with a copy of the linked products view
            }
            catch
            {
                return ReloadDataFromLinkTable();
            }
        }

        public static void CreateProductTableTriggers(Connection connection, DatabaseSettings settings, DataTable tableToTrigger)
        {
            DoCreateProductTableTriggers(connection, settings, tableToTrigger);
        }

        public static void CreateProductTableTriggers(Connection connection)
        {
            // Reads ProductStagingTable, which may create the staging table, to obtain its column
            // list.
            DoCreateProductTableTriggers(connection, DatabaseSettings.Default, ProductStagingTable);
        }

        private static void DoCreateProductTableTriggers(Connection connection, DatabaseSettings databaseSettings, DataTable stagingTableToTrigger)
        {
            using (var dbConn = new DbConn(connection))
            {
                foreach (var sqlStr in BuildProductTableTriggerQueries(connection, databaseSettings, stagingTableToTrigger))
                {
                    // Errors are ignored per statement, so one failing trigger doesn't stop the
                    // others.
                    dbConn.ExecuteNonQuery(sqlStr, ignoreExceptions: true);
                }
            }
        }

        /// <summary>
        /// Builds SQL for four triggers on the data table that copy rows into staging: insert and
        /// post-update triggers write new values with a null delete flag; update-old and delete
        /// triggers write old values with flag 1. With StagingLinked only rows whose ID is in the
        /// link table are staged. Unknown formats give an empty list.
        /// </summary>
        public static List<string> BuildProductTableTriggerQueries(Connection connection, DatabaseSettings databaseSettings, DataTable stagingTableToTrigger)
        {
            var sqlQueries = new List<string>();
            var stagingTable = databaseSettings.Settings.Tables.DataStaging;
            var db = databaseSettings.DataConnection.Sql.Database;
            var mssqlSchema = !string.IsNullOrEmpty(DatabaseHelper.GetSchema(databaseSettings.DataConnection)) ? $"[{DatabaseHelper.GetSchema(databaseSettings.DataConnection)}]." : "";
            var dataTableFull = DatabaseHelper.GetFullyQualifiedTableName(databaseSettings.Settings.Tables.Data, connection);
            var stagingTableFull = DatabaseHelper.GetFullyQualifiedTableName(stagingTable, databaseSettings.DataConnection);
            var linkTableFull = DatabaseHelper.GetFullyQualifiedTableName(databaseSettings.Settings.Tables.Link, connection);

            string _trigger_insert = "[" + stagingTable + "_insert]";
            string _trigger_update_drop_old = "[" + stagingTable + "_updatedropold]";
            string _trigger_update_insert_new = "[" + stagingTable + "_updateinsertnew]";
            string _trigger_delete = "[" + stagingTable + "_delete]";

            string _procedure_insert = stagingTable + "_insert_procedure";
            string _procedure_update_drop_old = stagingTable + "_updatedropold_procedure";
            string _procedure_update_insert_new = stagingTable + "_updateinsertnew_procedure";
            string _procedure_delete = stagingTable + "_delete_procedure";

            switch (databaseSettings.DataConnection.Sql.SqlFormat)
            {
                case DBaseType.MySQL:
                    // One equality per key column against the NEW value, joined with "AND ";
                    // StagingLinked appends an ID filter against the link table.
                    string whereClauseMySQL = " WHERE " + String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"{dataTableFull}.[{p}] = NEW.[{p}]"));
                    if (databaseSettings.Settings.Data.Option == DataOption.StagingLinked)
                        whereClauseMySQL += $" AND [{databaseSettings.Settings.Data.Columns.Id}] IN (SELECT ID FROM {linkTableFull})";
                    whereClauseMySQL += "; ";

                    // One string holds all four drop-and-create pairs. REPLACE INTO with SELECT *,
                    // flag writes positionally, so the staging columns must be the data columns in
                    // order followed by the flag.
                    sqlQueries.Add($"DROP TRIGGER IF EXISTS [{db}].{_trigger_insert}; CREATE TRIGGER [{db}].{_trigger_insert} AFTER INSERT ON {dataTableFull} " +
                                   $"FOR EACH ROW REPLACE INTO {stagingTableFull} select *, null from {dataTableFull}{whereClauseMySQL}" +
                                   $"DROP TRIGGER IF EXISTS [{db}].{_trigger_update_drop_old}; CREATE TRIGGER [{db}].{_trigger_update_drop_old} BEFORE UPDATE ON {dataTableFull} " +
                                   $"FOR EACH ROW REPLACE INTO {stagingTableFull} select *, 1 from {dataTableFull}{whereClauseMySQL.Replace("NEW", "OLD")}" +
                                   $"DROP TRIGGER IF EXISTS [{db}].{_trigger_update_insert_new}; CREATE TRIGGER [{db}].{_trigger_update_insert_new} AFTER UPDATE ON {dataTableFull} " +
                                   $"FOR EACH ROW REPLACE INTO {stagingTableFull} select *, null from {dataTableFull}{whereClauseMySQL}" +
                                   $"DROP TRIGGER IF EXISTS [{db}].{_trigger_delete}; CREATE TRIGGER [{db}].{_trigger_delete} BEFORE DELETE ON {dataTableFull} " +
                                   $"FOR EACH ROW REPLACE INTO {stagingTableFull} select *, 1 from {dataTableFull}{whereClauseMySQL.Replace("NEW", "OLD")}"
                        );
                    break;
                case DBaseType.PgSQL:
                    // Postgres need complex trigger with function

                    var whereClausePgSQLDeleteNew = " WHERE " + String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"{stagingTableFull}.[{p}] = NEW.[{p}]"));
                    if (databaseSettings.Settings.Data.Option == DataOption.StagingLinked)
                        whereClausePgSQLDeleteNew += $"AND [{databaseSettings.Settings.Data.Columns.Id}] IN (SELECT ID FROM {linkTableFull})";
                    whereClausePgSQLDeleteNew += "; ";

                    var whereClausePgSQLWithNew = " WHERE " + String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"{dataTableFull}.[{p}] = NEW.[{p}]"));
                    if (databaseSettings.Settings.Data.Option == DataOption.StagingLinked)
                        whereClausePgSQLWithNew += $"AND [{databaseSettings.Settings.Data.Columns.Id}] IN (SELECT ID FROM {linkTableFull})";
                    whereClausePgSQLWithNew += "; ";

                    // Each plpgsql function deletes the staging row with the same key, then
                    // inserts the current data row with its flag.
                    sqlQueries.Add($"DROP TRIGGER IF EXISTS {_trigger_insert} ON {dataTableFull}; " +
                                   $"CREATE OR REPLACE FUNCTION {_procedure_insert}() RETURNS trigger AS ${_procedure_insert}$ BEGIN DELETE FROM {stagingTableFull}{whereClausePgSQLDeleteNew} " +
                                   $"INSERT INTO {stagingTableFull} select *, null from {dataTableFull}{whereClausePgSQLWithNew} RETURN NEW; END; " +
                                   $"${_procedure_insert}$ LANGUAGE plpgsql; CREATE TRIGGER {_trigger_insert} AFTER INSERT ON {dataTableFull} FOR EACH ROW EXECUTE PROCEDURE {_procedure_insert}(); " +
                                   $"DROP TRIGGER IF EXISTS {_trigger_update_drop_old} ON {dataTableFull}; " +
                                   $"CREATE OR REPLACE FUNCTION {_procedure_update_drop_old}() RETURNS trigger AS ${_procedure_update_drop_old}$ BEGIN DELETE FROM {stagingTableFull}{whereClausePgSQLDeleteNew.Replace("NEW", "OLD")} " +
                                   $"INSERT INTO {stagingTableFull} select *, 1 from {dataTableFull}{whereClausePgSQLWithNew.Replace("NEW", "OLD")} RETURN NEW; END; " +
                                   $"${_procedure_update_drop_old}$ LANGUAGE plpgsql; CREATE TRIGGER {_trigger_update_drop_old} BEFORE UPDATE ON {dataTableFull} FOR EACH ROW EXECUTE PROCEDURE {_procedure_update_drop_old}(); " +
                                   $"DROP TRIGGER IF EXISTS {_trigger_update_insert_new} ON {dataTableFull}; " +
                                   $"CREATE OR REPLACE FUNCTION {_procedure_update_insert_new}() RETURNS trigger AS ${_procedure_update_insert_new}$ BEGIN DELETE FROM {stagingTableFull}{whereClausePgSQLDeleteNew} " +
                                   $"INSERT INTO {stagingTableFull} select *, null from {dataTableFull}{whereClausePgSQLWithNew} RETURN NEW; END; " +
                                   $"${_procedure_update_insert_new}$ LANGUAGE plpgsql; CREATE TRIGGER {_trigger_update_insert_new} AFTER UPDATE ON {dataTableFull} FOR EACH ROW EXECUTE PROCEDURE {_procedure_update_insert_new}(); " +
                                   $"DROP TRIGGER IF EXISTS {_trigger_delete} ON {dataTableFull}; " +
                                   $"CREATE OR REPLACE FUNCTION {_procedure_delete}() RETURNS trigger AS ${_procedure_delete}$ BEGIN DELETE FROM {stagingTableFull}{whereClausePgSQLDeleteNew.Replace("NEW", "OLD")} " +
                                   $"INSERT INTO {stagingTableFull} select *, 1 from {dataTableFull}{whereClausePgSQLWithNew.Replace("NEW", "OLD")} RETURN OLD; END; " +
                                   $"${_procedure_delete}$ LANGUAGE plpgsql; CREATE TRIGGER {_trigger_delete} BEFORE DELETE ON {dataTableFull} FOR EACH ROW EXECUTE PROCEDURE {_procedure_delete}();"
                        );

                    break;
                case DBaseType.MsSql:
                    // Support LINK=programs (StagingLinked): must not stage products changed outside the EBS EDP link set.
                    string msSqlLinkedGate = "";
                    // The StagingLinked gate joins the MERGE match condition, requiring the source
                    // ID to appear in the link table.
                    if (databaseSettings.Settings.Data.Option == DataOption.StagingLinked)
                        msSqlLinkedGate = $"AND (SELECT COUNT(*) FROM {linkTableFull} WHERE SRC.[{databaseSettings.Settings.Data.Columns.Id}] = {linkTableFull}.[ID]) >= 1";

                    // Each DROP and CREATE is a separate statement because SQL Server requires
                    // CREATE TRIGGER to start its own batch.
                    sqlQueries.Add($"USE [{db}] DROP TRIGGER IF EXISTS {mssqlSchema}{_trigger_insert};");
                    // The column list comes from the staging table, including the delete column,
                    // which the source select supplies as [DELETE].
                    sqlQueries.Add($"CREATE TRIGGER {mssqlSchema}{_trigger_insert} ON {dataTableFull} AFTER INSERT AS BEGIN MERGE INTO {stagingTableFull} AS TARGET USING (SELECT inserted.*, null AS [DELETE] FROM inserted) " +
                                        $"AS SRC ON ({ String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"TARGET.[{p}] = SRC.[{p}] "))}{msSqlLinkedGate}) WHEN MATCHED THEN UPDATE SET {String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"TARGET.[{p.ColumnName}] = SRC.[{p.ColumnName}]"))} WHEN NOT MATCHED BY TARGET THEN INSERT " +
                                        $"({String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"[{p.ColumnName}]"))}) VALUES ({String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"SRC.[{p.ColumnName}]"))}); END");

                    sqlQueries.Add($"USE [{db}] DROP TRIGGER IF EXISTS {mssqlSchema}{_trigger_update_drop_old};");
                    // Unlike the other dialects, the update-old trigger here runs after the update
                    // and reads the deleted pseudo-table, writing flag 1.
                    sqlQueries.Add($"CREATE TRIGGER {mssqlSchema}{_trigger_update_drop_old} ON {dataTableFull} AFTER UPDATE AS BEGIN MERGE INTO {stagingTableFull} AS TARGET USING (SELECT deleted.*, 1 AS [DELETE] FROM deleted) " +
                                        $"AS SRC ON ({String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"TARGET.[{p}] = SRC.[{p}] "))}{msSqlLinkedGate}) WHEN MATCHED THEN UPDATE SET {String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"TARGET.[{p.ColumnName}] = SRC.[{p.ColumnName}]"))} WHEN NOT MATCHED BY TARGET THEN INSERT " +
                                        $"({String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"[{p.ColumnName}]"))}) VALUES ({String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"SRC.[{p.ColumnName}]"))}); END");

                    sqlQueries.Add($"USE [{db}] DROP TRIGGER IF EXISTS {mssqlSchema}{_trigger_update_insert_new};");
                    sqlQueries.Add($"CREATE TRIGGER {mssqlSchema}{_trigger_update_insert_new} ON {dataTableFull} AFTER UPDATE AS BEGIN MERGE INTO {stagingTableFull} AS TARGET USING (SELECT inserted.*, null AS [DELETE] FROM inserted) " +
                                        $"AS SRC ON ({ String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"TARGET.[{p}] = SRC.[{p}] "))}{msSqlLinkedGate}) WHEN MATCHED THEN UPDATE SET {String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"TARGET.[{p.ColumnName}] = SRC.[{p.ColumnName}]"))} WHEN NOT MATCHED BY TARGET THEN INSERT " +
                                        $"({String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"[{p.ColumnName}]"))}) VALUES ({String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"SRC.[{p.ColumnName}]"))}); END");

                    sqlQueries.Add($"USE [{db}] DROP TRIGGER IF EXISTS {mssqlSchema}{_trigger_delete};");
                    sqlQueries.Add($"CREATE TRIGGER {mssqlSchema}{_trigger_delete} ON {dataTableFull} AFTER DELETE AS BEGIN MERGE INTO {stagingTableFull} AS TARGET USING (SELECT deleted.*, 1 AS [DELETE] FROM deleted) " +
                                        $"AS SRC ON ({ String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"TARGET.[{p}] = SRC.[{p}] "))}{msSqlLinkedGate}) WHEN MATCHED THEN UPDATE SET {String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"TARGET.[{p.ColumnName}] = SRC.[{p.ColumnName}]"))} WHEN NOT MATCHED BY TARGET THEN INSERT " +
                                        $"({String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"[{p.ColumnName}]"))}) VALUES ({String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"SRC.[{p.ColumnName}]"))}); END");

                    break;
                case DBaseType.Oracle:
                    // The last staging column is left out of the lists and written explicitly as
                    // DEL = NULL or 1.
                    var dataTableColumnNames = stagingTableToTrigger.Columns.Cast<DataColumn>().Take(stagingTableToTrigger.Columns.Count - 1); // skip deleted: it is malformed
                    var dataTableColumnNamesExceptPrimary = stagingTableToTrigger.Columns.Cast<DataColumn>().Take(stagingTableToTrigger.Columns.Count - 1).Where(s => !databaseSettings.Settings.Data.PrimaryKey.Contains(s.ColumnName));

                    // Support LINK=programs (StagingLinked): must not stage products changed outside the EBS EDP link set.
                    string oracleLinkedGate = "";
                    if (databaseSettings.Settings.Data.Option == DataOption.StagingLinked)
                        oracleLinkedGate = $"AND (SELECT COUNT(*) FROM {linkTableFull} WHERE SRC.[{databaseSettings.Settings.Data.Columns.Id}] = {linkTableFull}.[ID]) >= 1";

                    // Row-level MERGE from dual: the matching staging row is updated, otherwise a
                    // new one is inserted.
                    sqlQueries.Add($"CREATE OR REPLACE TRIGGER {databaseSettings.DataConnection.Sql.UserName}.{_trigger_insert} AFTER INSERT ON {dataTableFull} " +
                                    $"FOR EACH ROW BEGIN MERGE INTO {stagingTableFull} y USING (SELECT {String.Join(", ", dataTableColumnNames.Select(p => $":NEW.[{p}] AS [{p}]"))} FROM dual) new_data " +
                                    $"ON ({ String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"y.[{p}] = new_data.[{p}]"))}) " +
                                    $"WHEN MATCHED THEN UPDATE SET {String.Join(", ", dataTableColumnNamesExceptPrimary.Select(p => $"y.[{p.ColumnName}] = new_data.[{p.ColumnName}]"))}, y.[DEL] = NULL " +
                                    $"WHEN NOT MATCHED THEN INSERT VALUES ({String.Join(", ", dataTableColumnNames.Select(p => $"new_data.[{p.ColumnName}]"))}, NULL); END;");
                    sqlQueries.Add($"CREATE OR REPLACE TRIGGER {databaseSettings.DataConnection.Sql.UserName}.{_trigger_update_drop_old} BEFORE UPDATE ON {dataTableFull} " +
                                    $"FOR EACH ROW BEGIN MERGE INTO {stagingTableFull} y USING (SELECT {String.Join(", ", dataTableColumnNames.Select(p => $":OLD.[{p}] AS [{p}]"))} FROM dual) old_data " +
                                    $"ON ({ String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"y.[{p}] = old_data.[{p}]"))}) " +
                                    $"WHEN MATCHED THEN UPDATE SET {String.Join(", ", dataTableColumnNamesExceptPrimary.Select(p => $"y.[{p.ColumnName}] = old_data.[{p.ColumnName}]"))}, y.[DEL] = 1 " +
                                    $"WHEN NOT MATCHED THEN INSERT VALUES ({String.Join(", ", dataTableColumnNames.Select(p => $"old_data.[{p.ColumnName}]"))}, 1); END;");
                    sqlQueries.Add($"CREATE OR REPLACE TRIGGER {databaseSettings.DataConnection.Sql.UserName}.{_trigger_update_insert_new} AFTER UPDATE ON {dataTableFull} " +
                                    $"FOR EACH ROW BEGIN MERGE INTO {stagingTableFull} y USING (SELECT {String.Join(", ", dataTableColumnNames.Select(p => $":NEW.[{p}] AS [{p}]"))} FROM dual) new_data " +
                                    $"ON ({ String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"y.[{p}] = new_data.[{p}]"))}) " +
                                    $"WHEN MATCHED THEN UPDATE SET {String.Join(", ", dataTableColumnNamesExceptPrimary.Select(p => $"y.[{p.ColumnName}] = new_data.[{p.ColumnName}]"))}, y.[DEL] = NULL " +
                                    $"WHEN NOT MATCHED THEN INSERT VALUES ({String.Join(", ", dataTableColumnNames.Select(p => $"new_data.[{p.ColumnName}]"))}, NULL); END;");
                    sqlQueries.Add($"CREATE OR REPLACE TRIGGER {databaseSettings.DataConnection.Sql.UserName}.{_trigger_delete} BEFORE DELETE ON {dataTableFull} " +
                                    $"FOR EACH ROW BEGIN MERGE INTO {stagingTableFull} y USING (SELECT {String.Join(", ", dataTableColumnNames.Select(p => $":OLD.[{p}] AS [{p}]"))} FROM dual) old_data " +
                                    $"ON ({ String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"y.[{p}] = old_data.[{p}]"))}) " +
                                    $"WHEN MATCHED THEN UPDATE SET {String.Join(", ", dataTableColumnNamesExceptPrimary.Select(p => $"y.[{p.ColumnName}] = old_data.[{p.ColumnName}]"))}, y.[DEL] = 1 " +
                                    $"WHEN NOT MATCHED THEN INSERT VALUES ({String.Join(", ", dataTableColumnNames.Select(p => $"old_data.[{p.ColumnName}]"))}, 1); END;");
                    break;
                case DBaseType.DB2:
                    // Support LINK=programs (StagingLinked): the all-column replace/delete patterns below
                    // must not stage products changed outside the EBS EDP link set.
                    var whereClauseDB2 = " WHERE " + String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"{stagingTableFull}.[{p}] = NEWTABLE.[{p}]"));
                    if (databaseSettings.Settings.Data.Option == DataOption.StagingLinked)
                        whereClauseDB2 += $"AND [{databaseSettings.Settings.Data.Columns.Id}] IN (SELECT ID FROM {linkTableFull})";
                    whereClauseDB2 += "; ";

                    var whereClauseDB2OldTable = " WHERE " + String.Join("AND ", databaseSettings.Settings.Data.PrimaryKey.Select(p => $"{dataTableFull}.[{p}] = NEWTABLE.[{p}]"));
                    if (databaseSettings.Settings.Data.Option == DataOption.StagingLinked)
                        whereClauseDB2OldTable += $"AND [{databaseSettings.Settings.Data.Columns.Id}] IN (SELECT ID FROM {linkTableFull})";
                    whereClauseDB2OldTable += "; ";

                    // DB2 triggers delete the staging row with the same key, then insert the data
                    // row with its flag, using the REFERENCING aliases; the trigger names reuse
                    // the schema prefix built for SQL Server.
                    sqlQueries.Add($"CREATE OR REPLACE TRIGGER {mssqlSchema}{_trigger_insert} AFTER INSERT ON {dataTableFull} REFERENCING NEW AS NEWTABLE FOR EACH ROW BEGIN ATOMIC DELETE FROM {stagingTableFull}{whereClauseDB2} " +
                                    $"INSERT INTO {stagingTableFull} select *, null from {dataTableFull}{whereClauseDB2OldTable} END");
                    sqlQueries.Add($"CREATE OR REPLACE TRIGGER {mssqlSchema}{_trigger_update_drop_old} BEFORE UPDATE ON {dataTableFull} REFERENCING OLD AS OLDTABLE FOR EACH ROW BEGIN DELETE FROM {stagingTableFull}{whereClauseDB2.Replace("NEWTABLE", "OLDTABLE")} " +
                                    $"INSERT INTO {stagingTableFull} select *, 1 from {dataTableFull}{whereClauseDB2OldTable.Replace("NEWTABLE", "OLDTABLE")} END");
                    sqlQueries.Add($"CREATE OR REPLACE TRIGGER {mssqlSchema}{_trigger_update_insert_new} AFTER UPDATE ON {dataTableFull} REFERENCING NEW AS NEWTABLE FOR EACH ROW BEGIN ATOMIC DELETE FROM {stagingTableFull}{whereClauseDB2} " +
                                    $"INSERT INTO {stagingTableFull} select *, null from {dataTableFull}{whereClauseDB2OldTable} END");
                    sqlQueries.Add($"CREATE OR REPLACE TRIGGER {mssqlSchema}{_trigger_delete} BEFORE DELETE ON {dataTableFull} REFERENCING OLD AS OLDTABLE FOR EACH ROW BEGIN DELETE FROM {stagingTableFull}{whereClauseDB2.Replace("NEWTABLE", "OLDTABLE")} " +
                                    $"INSERT INTO {stagingTableFull} select *, 1 from {dataTableFull}{whereClauseDB2OldTable.Replace("NEWTABLE", "OLDTABLE")} END");

                    break;
                case DBaseType.Firebird:
                    // Support LINK=programs (StagingLinked): gate staging trigger SQL to EDP link rows.
                    string idCol = databaseSettings.Settings.Data.Columns.Id;
                    // Firebird triggers name every column explicitly; the DELETE column receives
                    // NULL for new values and 1 for old ones.
                    string pkCols = String.Join(" AND ", databaseSettings.Settings.Data.PrimaryKey.Select(pk => $"{stagingTableFull}.[{pk}] = NEW.[{pk}]"));
                    string colList = String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]"));

                    string gateCond = "";
                    if (databaseSettings.Settings.Data.Option == DataOption.StagingLinked)
                        gateCond = $"AND EXISTS (SELECT 1 FROM {linkTableFull} WHERE {linkTableFull}.[ID] = NEW.[{idCol}])";

                    string colValues = String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(c => c.ColumnName == "DELETE" ? "NULL" : "NEW.[" + c.ColumnName + "]"));
                    string colValuesOld = String.Join(", ", stagingTableToTrigger.Columns.Cast<DataColumn>().Select(c => c.ColumnName == "DELETE" ? "1" : "OLD.[" + c.ColumnName + "]"));

                    // Each DROP runs before its CREATE; through DoCreateProductTableTriggers a
                    // missing trigger only raises an ignored error.
                    sqlQueries.Add($"DROP TRIGGER {_trigger_insert}");
                    // {1} interpolates the literal 1, so without a gate the condition is IF (1=1),
                    // always true; StagingLinked appends AND EXISTS on the link table.
                    sqlQueries.Add($@"
                        CREATE TRIGGER {_trigger_insert} FOR {dataTableFull}
                        AFTER INSERT
                        AS
                        BEGIN
                          IF ({1}=1 {gateCond}) THEN
                          BEGIN
                            DELETE FROM {stagingTableFull} WHERE {pkCols};
                            INSERT INTO {stagingTableFull} ({colList}) VALUES ({colValues});
                          END
                        END;");

                    sqlQueries.Add($"DROP TRIGGER {_trigger_update_drop_old}");
                    sqlQueries.Add($@"
                        CREATE TRIGGER {_trigger_update_drop_old} FOR {dataTableFull}
                        BEFORE UPDATE
                        AS
                        BEGIN
                          IF ({1}=1 {gateCond.Replace("NEW", "OLD")}) THEN
                          BEGIN
                            DELETE FROM {stagingTableFull} WHERE {pkCols.Replace("NEW", "OLD")};
                            INSERT INTO {stagingTableFull} ({colList}) VALUES ({colValuesOld});
                          END
                        END;");

                    sqlQueries.Add($"DROP TRIGGER {_trigger_update_insert_new}");
                    sqlQueries.Add($@"
                        CREATE TRIGGER {_trigger_update_insert_new} FOR {dataTableFull}
                        AFTER UPDATE
                        AS
                        BEGIN
                          IF ({1}=1 {gateCond}) THEN
                          BEGIN
                            DELETE FROM {stagingTableFull} WHERE {pkCols};
                            INSERT INTO {stagingTableFull} ({colList}) VALUES ({colValues});
                          END
                        END;");

                    sqlQueries.Add($"DROP TRIGGER {_trigger_delete}");
                    sqlQueries.Add($@"
                        CREATE TRIGGER {_trigger_delete} FOR {dataTableFull}
                        BEFORE DELETE
                        AS
                        BEGIN
                          IF ({1}=1 {gateCond.Replace("NEW", "OLD")}) THEN
                          BEGIN
                            DELETE FROM {stagingTableFull} WHERE {pkCols.Replace("NEW", "OLD")};
                            INSERT INTO {stagingTableFull} ({colList}) VALUES ({colValuesOld});
                          END
                        END;");
                    break;
            }

            return sqlQueries;
        }

        /// <summary>
        /// Reads the product CSV with the configured separator, key and column names. Parse errors
        /// are recorded but the table is still returned; a null table is recorded as an error and
        /// null returned. Key columns become read-only.
        /// </summary>
        private static DataTable ReloadCsvProductData()
        {
            try
            {
                var dataObject = DatabaseHelper.LoadCsvDataTable(
                    Path.Combine(Settings.Default.NormalizedOutputFolder, ProductCsvFile),
                    "products",
                    DatabaseSettings.Default.Settings.FieldSeparatorChar,
                    DatabaseSettings.Default.Settings.Data.PrimaryKey,
                    DatabaseSettings.Default.Settings.Data.Columns?.DisplayNames,
                    DatabaseSettings.Default.Settings.Data.Columns?.ParsedNames);

                if (dataObject.LastException != null)
                {
                    ProductSyncResult.RecordError($"Error parsing file, could not add {dataObject.Exceptions.ToString()} rows: {dataObject.LastException}");
                    EslController.LogException($"Error parsing file, could not add {dataObject.Exceptions.ToString()} rows: {dataObject.LastException}");
                }

                var data = dataObject.Table;

                if (data == null)
                    throw new Exception("Empty or invalid");

                // With no configured key, the CSV's detected key columns are adopted into the
                // settings.
                if (DatabaseSettings.Default.Settings.Data.PrimaryKey is null && data.PrimaryKey is not null && data.PrimaryKey.Length != 0)
                {
                    DatabaseSettings.Default.Settings.Data.PrimaryKey = new string[data.PrimaryKey.Length];
                    var pKeyNames = new List<string>();
                    foreach (var pKey in data.PrimaryKey)
                    {
                        pKeyNames.Add(pKey.ColumnName);
                    }
                    DatabaseSettings.Default.Settings.Data.PrimaryKey = pKeyNames.ToArray();
                }

                // primary key column will always be readonly because it can't be changed
                foreach (DataColumn column in data.Columns.Cast<DataColumn>().Where(p => DatabaseSettings.Default.Settings.Data.PrimaryKey.Contains(p.ColumnName)))
                {
                    column.ReadOnly = true;
                }

                return data;

            }
            catch (Exception ex)
            {
                ProductSyncResult.RecordError("CSV Reload error: " + ex.Message);
                EslController.LogException("CSV Reload error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a new table with input's schema and a key from settings, or the ID column when
        /// none is configured; rows are copied except those with null or repeated keys, and only
        /// the first problem is logged. On success input is disposed, so callers must use the
        /// returned table; on failure input is returned.
        /// </summary>
        internal static DataTable ConfigureSqlPrimaryKeys(DataTable input)
        {
            try
            {
                if (input is null)
                    return null;
                var output = input.Clone();

                if (DatabaseSettings.Default.Settings.Data.PrimaryKey.Length != 0)
                    output.PrimaryKey = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => output.Columns[p]).ToArray();
                else
                    output.PrimaryKey = new DataColumn[] { output.Columns[DatabaseSettings.Default.Settings.Data.Columns.Id] };

                // fallback to csv #ID or #Barcode and csv integer columns; not for sql, where nvarchar(max) columns would be used if they are missing
                if (output.PrimaryKey.Length == 0)
                {
                    try
                    {
                        var setPrimaryKey = false;
                        // Fallback when no key column was resolved: CSV uses positional ID and
                        // barcode field numbers, SQL uses the named ID and barcode fields; a
                        // chosen key is saved to the settings file.
                        if (DatabaseSettings.Default.Settings.Data.DataRefreshMethodIsCsvBased)
                        {
                            // A negative barcode position means the ID position keys the table:
                            // BarcodeFieldNr -1 with IdFieldNr 0 keys on column 0.
                            var fallbackId = Settings.Default.BarcodeFieldNr < 0
                                ? Convert.ToInt32(Settings.Default.IdFieldNr)
                                : Convert.ToInt32(Settings.Default.BarcodeFieldNr);
                            if (Settings.Default.IdFieldNr < output.Columns.Count && fallbackId < output.Columns.Count)
                            {
                                DatabaseSettings.Default.Settings.Data.Columns.Id = output.Columns[(int)Settings.Default.IdFieldNr].ToString();
                                DatabaseSettings.Default.Settings.Data.PrimaryKey = new string[] { output.Columns[fallbackId].ToString() };
                                setPrimaryKey = true;
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(Settings.Default.SqlIdField) && output.Columns.Contains(Settings.Default.SqlIdField))
                            {
                                DatabaseSettings.Default.Settings.Data.Columns.Id = Settings.Default.SqlIdField;
                                if (!string.IsNullOrEmpty(Settings.Default.SqlBarcodeField) && output.Columns.Contains(Settings.Default.SqlBarcodeField))
                                {
                                    DatabaseSettings.Default.Settings.Data.PrimaryKey = new string[] { output.Columns[Settings.Default.SqlBarcodeField].ToString() };
                                }
                                else
                                    DatabaseSettings.Default.Settings.Data.PrimaryKey = new string[] { output.Columns[Settings.Default.SqlIdField].ToString() };

                                setPrimaryKey = true;
                            }
                        }
                        if (setPrimaryKey)
                        {
                            output.PrimaryKey = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => output.Columns[p]).ToArray();
                            ImportExportHelper.SaveDatabaseSettingsToFile();
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }

                var pKeyColNames = output.PrimaryKey.Select(p => p.ColumnName).ToArray();
                var firstException = true;

                // The first row per key wins: rows (A, 1) and (A, 2) keyed on the first column
                // keep only the first, logging "Duplicate Primary key error: A".
                foreach (DataRow row in input.Rows)
                {
                    var keys = pKeyColNames.Select(p => row[p]).ToArray();
                    if (!output.Rows.Contains(keys))
                    {
                        if (!keys.Any(obj => Convert.IsDBNull(obj)))
                        {
                            try
                            {
                                // A constraint or type failure skips just this row; only the first
                                // such error is logged.
                                output.ImportRow(row);
                            }
                            catch (Exception e)
                            {
                                if (firstException)
                                {
                                    firstException = false;
                                    EslController.LogException("Primary key error: " + e.Message);
                                }
                            }
                        }
                        else
                        {
                            if (firstException)
                            {
                                firstException = false;
                                EslController.LogException("Primary key column can not be NULL");
                            }
                        }
                    }
                    else
                    {
                        if (firstException)
                        {
                            firstException = false;

                            if (!keys.Any(obj => Convert.IsDBNull(obj)))
                            {
                                StringBuilder sb = new StringBuilder();
                                foreach (var item in keys)
                                {
                                    sb.Append(item + ",");
                                }
                                EslController.LogException("Duplicate Primary key error: " + sb.ToString().TrimEnd(','));
                            }
                            else
                            {
                                EslController.LogException("Primary key column can not be NULL");
                            }
                        }
                    }
                }
                // Imported rows are accepted so they start Unchanged.
                output.AcceptChanges();
                input.Dispose();
                return output;
            }
            catch (Exception ex)
            {
                EslController.LogException("Primary key error: " + ex.Message);
            }

            return input;
        }

        /// <summary>
        /// Returns the active SQL product data.
        /// </summary>
        /// <returns>active product (SQL) database</returns>
        private static DataTable ReloadDataTable()
        {
            // Without a connection, records an error and returns a copy of the shadow table when
            // staging is off, else null. NoCaching loads at most 100 rows; otherwise the whole
            // table. The database COUNT is stored first for HasDuplicates.
            try
            {
                if (!DataConnectionOK)
                {
                    ProductSyncResult.RecordError("SQL source is unavailable; using previous product data when available.");
                    // The shadow copy holds the values last delivered, so products keep showing
                    // those while the source is down.
                    if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) == 0 && LocalShadowDataTable != null)
                        return LocalShadowDataTable.Copy(); // = recover to what was actually delivered to the EDPs
                    return null;
                }

                try
                {
                    ProductTableCount = DatabaseHelper.Count(DatabaseSettings.Default.Settings.Tables.Data); // the count is computed in the database...
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Product data count error: " + ex.Message);
                }
                if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.NoCaching) != 0)
                    return DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Data, "*", null, 100);
                return DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Data); // fill the products datatable with a copy of the sql offline database
            }
            catch (Exception ex)
            {
                ProductSyncResult.RecordError("Products table could not be loaded: " + ex.Message);
                EslController.LogException("Products table could not be loaded: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Chooses the loader by the exact option value: LegacyLinked reads the linked table,
        /// NoCaching and StagingLinked build from the link table, all others read the data table.
        /// </summary>
        private static DataTable ReloadSqlProductData()
        {
            return DatabaseSettings.Default.Settings.Data.Option switch
            {
                DataOption.LegacyLinked => ReloadLinkedProductsTable(),
                DataOption.NoCaching or DataOption.StagingLinked => ReloadDataFromLinkTable(),
                _ => ReloadDataTable(),
            };
        }

        /// <summary>
        /// Ensures a key on TableHelper.Products, then rebuilds the key index before the ID and
        /// barcode indexes, all under the table lock.
        /// </summary>
        public static void ProcessPrimaryKeysProductTable()
        {
            lock (DataTableLockObject)
            {
                var table = TableHelper.Products;
                if (table != null)
                {
                    // Make sure we got a product table with a valid primary key:
                    table = ConfigurePrimaryKeys(table);
                    // Rebuild the lookup table indexes:
                    ReloadIndexedPrimaryKey();
                    ReloadIndexedIDs();
                }
            }
        }

        /// <summary>
        /// Makes every column writable, then read-only again for key columns and the ID column. A
        /// table without a key goes through ConfigureSqlPrimaryKeys, which returns a new table and
        /// disposes data, so the return value must be used.
        /// </summary>
        public static DataTable ConfigurePrimaryKeys(DataTable data)
        {
            foreach (DataColumn column in data.Columns)
                column.ReadOnly = false; // allow modifications temporarily

            if (data.PrimaryKey == null || data.PrimaryKey.Length == 0)
                data = ConfigureSqlPrimaryKeys(data); // create primary keys from data where they are missing
            else
                foreach (DataColumn column in data.PrimaryKey)
                    column.ReadOnly = true;

            if (!string.IsNullOrEmpty(DatabaseSettings.Default.Settings.Data.Columns.Id) && data.Columns.Contains(DatabaseSettings.Default.Settings.Data.Columns.Id))
                data.Columns[DatabaseSettings.Default.Settings.Data.Columns.Id].ReadOnly = true;

            return data;
        }

        private static Connection _localDataTableConnection = null;
        /// <summary>
        /// SQLite connection whose database is the DataLocal name, created once and cached until
        /// DeleteLocalTables disposes it.
        /// </summary>
        public static Connection LocalDataTableConnection
        {
            get
            {
                if (_localDataTableConnection == null)
                {
                    var localFileName = DatabaseSettings.Default.Settings.Tables.DataLocal;
                    _localDataTableConnection = new Connection { Sql = new Sql { SqlFormat = DBaseType.SQLite, SqlConnectionFormat = DBaseType.SQLite, Database = localFileName } };
                }
                return _localDataTableConnection;
            }
        }

        /// <summary>
        /// Reads the local table; when ProductTable is loaded and the local table lacks a key or
        /// doesn't match its shape, drops and recreates it from ProductTable's schema. On read
        /// failure it recreates when ProductTable is loaded; if recreation fails an empty table is
        /// returned. A missing key is set in finally.
        /// </summary>
        public static DataTable GetLocalProductTable(Connection connection, string tableName, bool addRowState = true)
        {
            DataTable localTable = null;
            bool recreatedMissingTable = false;
            try
            {
                localTable = DatabaseHelper.GetSqlTable(tableName, "*", connection: connection);
                if (ProductTable is not null && (localTable.PrimaryKey == null || localTable.PrimaryKey.Length == 0
                || !ValidateProductDataColumns(localTable, addRowState, true)))
                {
                    localTable?.Dispose();
                    // Not possible to add a new primary key to existing datatable in Sqlite
                    DatabaseHelper.DropTable(tableName, connection: connection);
                    CreateLocalTable(connection, ProductTable.Clone(), tableName, addRowState);
                    localTable = DatabaseHelper.GetSqlTable(tableName, "*", connection: connection);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    localTable?.Dispose();
                    if (ProductTable is not null)
                    {
                        // A missing table is recognised from the error text; the cached connection
                        // is then disposed before recreating, and a successful recreation is
                        // logged.
                        recreatedMissingTable = IsMissingSqliteTable(ex, tableName, connection);
                        if (recreatedMissingTable)
                            DbConn.DisposeSqlConnection(connection);
                        CreateLocalTable(connection, ProductTable.Clone(), tableName, addRowState);
                        localTable = DatabaseHelper.GetSqlTable(tableName, "*", connection: connection);
                        if (recreatedMissingTable)
                            EslController.LogMessage($"Local SQLite table '{tableName}' was missing and has been recreated.");
                    }
                }
                catch (Exception recreateException)
                {
                    if (recreatedMissingTable)
                        EslController.LogException($"Failed to recreate missing local SQLite table '{tableName}': {recreateException.Message}");
                    return new DataTable();
                }
            }
            finally
            {
                // Runs after success or recreation; a failure to set the key is swallowed.
                if (ProductTable is not null && localTable?.PrimaryKey?.Length == 0)
                {
                    try
                    {
                        if (DatabaseSettings.Default.Settings.Data.PrimaryKey.Length != 0)
                            localTable.PrimaryKey = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => localTable.Columns[p]).ToArray();
                        else
                            localTable.PrimaryKey = new DataColumn[] { localTable.Columns[DatabaseSettings.Default.Settings.Data.Columns.Id] };
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            return localTable;
        }

        /// <summary>
        /// Walks the exception chain for a message containing both "no such table" and the table
        /// name, ignoring case; only SQLite connections with a table name qualify.
        /// </summary>
        internal static bool IsMissingSqliteTable(Exception exception, string tableName, Connection connection)
        {
            if (connection?.Sql?.SqlFormat != DBaseType.SQLite || string.IsNullOrWhiteSpace(tableName))
                return false;

            while (exception != null)
            {
                var message = exception.Message;
                if (!string.IsNullOrEmpty(message)
                    && message.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0
                    && message.IndexOf(tableName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                exception = exception.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Builds products from the link table while holding the link lock. On the same server a
        /// JOIN query is used; otherwise link IDs are read and listed in an OR filter, recreating
        /// link tables if unreadable. Fill errors are recorded and may leave null; the database
        /// count is refreshed either way.
        /// </summary>
        internal static DataTable ReloadDataFromLinkTable()
        {
            lock (LinkTableHelper.LinkTableLockObject)
            {
                DataTable productsData = null;
                string sqlQuery = null;
                DatabaseHelper.CheckCollation(false);

                if (DatabaseHelper.SameServer(DatabaseSettings.Default.DataConnection, DatabaseHelper.GetConnection(DatabaseSettings.Default.Settings.Tables.Link)))
                {
                    // link table exists on same server, so create a query based on that table:
                    if (!DatabaseHelper.TableExists(DatabaseSettings.Default.Settings.Tables.Link))
                        LinkTableHelper.ReloadLinks(false);

                    sqlQuery = BuildLinkedProductQuery();
                }
                else
                {
                    // link table is on a different server or database management system, so retrieve the table (contents) first:

                    DataTable links = null;
                    try
                    {
                        links = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Link);
                    }
                    catch
                    {
                        try
                        {
                            LinkTableHelper.CreateLinkTable();
                            LinkTableHelper.CreateLinkStagingTable();
                            links = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Link);
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    if (links == null)
                    {
                        ProductSyncResult.RecordError("Product data reload from link table error: link table could not be read.");
                        return null;
                    }

                    sqlQuery = BuildLinkedProductQuery(links);
                }

                try
                {
                    using (var dbConn = new DbConn(DatabaseSettings.Default.DataConnection))
                    {
                        dbConn.Fill(ref productsData, sqlQuery);
                    }

                    // Tables without a key get one, which also drops duplicate or null keys.
                    if (productsData.PrimaryKey == null || productsData.PrimaryKey.Length == 0)
                        productsData = ConfigureSqlPrimaryKeys(productsData);
                }
                catch (Exception ex)
                {
                    ProductSyncResult.RecordError("Product data reload from link table error: " + ex.Message);
                    Trace.WriteLine("Product data reload from link table error: " + ex.Message);
                }

                try
                {
                    ProductTableCount = DatabaseHelper.Count(DatabaseSettings.Default.Settings.Tables.Data); // the count is computed in the database...
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Product data count error: " + ex.Message);
                }

                return productsData;
            }
        }

        /// <summary>
        /// DISTINCT keeps a product linked several times from appearing more than once.
        /// </summary>
        private static string BuildLinkedProductQuery()
        {
            var dataTableFull = DatabaseHelper.GetFullyQualifiedTableName(DatabaseSettings.Default.Settings.Tables.Data);
            var linkTableFull = DatabaseHelper.GetFullyQualifiedTableName(DatabaseSettings.Default.Settings.Tables.Link);
            var idColumn = DatabaseSettings.Default.Settings.Data.Columns.Id;
            return "SELECT DISTINCT p.* FROM " + dataTableFull + " p JOIN " + linkTableFull + " links ON p.[" + idColumn + "] = links.[ID]";
        }

        /// <summary>
        /// One OR term per link ID with quotes doubled; links "A" and "B" give WHERE [Id] = 'A' OR
        /// [Id] = 'B'. No links give WHERE 0 = 1, which returns no rows.
        /// </summary>
        private static string BuildLinkedProductQuery(DataTable links)
        {
            var dataTableFull = DatabaseHelper.GetFullyQualifiedTableName(DatabaseSettings.Default.Settings.Tables.Data);
            var idColumn = DatabaseSettings.Default.Settings.Data.Columns.Id;
            var queryString = "SELECT * FROM " + dataTableFull + " WHERE ";
            if (links.Rows.Count > 0)
                queryString += string.Join(" OR ", links.Rows.Cast<DataRow>().Select(p => "[" + idColumn + "] = '" + Convert.ToString(p["ID"]).Replace("'", "''") + "'"));
            else
                queryString += "0 = 1";
            return queryString;
        }

        public static void CreateProductStagingTable(DatabaseSettings databaseSettings = null, Connection connection = null)
        {
            CreateProductStagingTable(false, databaseSettings, connection);
        }

        /// <summary>
        /// Executes the staging DDL, throwing on SQL errors only when throwOnSqlError is set, then
        /// creates the capture triggers if the data table lacks them, using the newly read staging
        /// schema.
        /// </summary>
        internal static void CreateProductStagingTable(bool throwOnSqlError, DatabaseSettings databaseSettings = null, Connection connection = null)
        {
            databaseSettings ??= DatabaseSettings.Default;
            connection ??= DatabaseHelper.GetConnection(databaseSettings.Settings.Tables.DataStaging, databaseSettings);
            var sqlQueries = BuildCreateProductStagingTableQueries(databaseSettings, connection);

            using (var dbConn = new DbConn(connection))
            {
                foreach (var sqlStr in sqlQueries)
                {
                    dbConn.ExecuteNonQuery(sqlStr, ignoreExceptions: !throwOnSqlError);
                }
            }

            if (!ProductTableHasTriggers(databaseSettings))
            {
                CreateProductTableTriggers((connection ?? DatabaseHelper.GetConnection(databaseSettings.Settings.Tables.Data)), databaseSettings, DatabaseHelper.GetSqlTable(databaseSettings.Settings.Tables.DataStaging, "*", connection: connection));
            }
        }

        /// <summary>
        /// The default staging name is the data table name plus "_STAGING" for Oracle and
        /// "_staging" otherwise, written back into settings. SQL Server copies an empty shape with
        /// SELECT INTO, Firebird gets an explicit CREATE TABLE, others CREATE TABLE AS SELECT
        /// without rows. A key constraint and a one-character DELETE column follow.
        /// </summary>
        public static List<string> BuildCreateProductStagingTableQueries(DatabaseSettings databaseSettings, Connection connection)
        {
            var _staging = databaseSettings.DataConnection.Sql.SqlFormat == DBaseType.Oracle ? "_STAGING" : "_staging";
            if (string.IsNullOrWhiteSpace(databaseSettings.Settings.Tables.DataStaging))
                databaseSettings.Settings.Tables.DataStaging = databaseSettings.Settings.Tables.Data + _staging;

            var stagingTable = databaseSettings.Settings.Tables.DataStaging;
            var dataTableFull = DatabaseHelper.GetFullyQualifiedTableName(databaseSettings.Settings.Tables.Data, connection);
            var stagingTableFull = DatabaseHelper.GetFullyQualifiedTableName(stagingTable, connection);

            var sqlQueries = new List<string>();

            if (connection.Sql.SqlFormat == DBaseType.MsSql)
            {
                sqlQueries.Add($"SELECT * INTO {stagingTableFull} FROM {dataTableFull} WHERE 0 = 1;");
            }
            else if (connection.Sql.SqlFormat == DBaseType.Firebird)
            {
                // Firebird does not support CREATE TABLE AS SELECT. Build an equivalent
                // static shape from the source schema instead of copying staged data.
                var sourceSchema = DatabaseHelper.GetSqlTable(databaseSettings.Settings.Tables.Data, "*", null, 0, connection: connection);
                var primaryKeys = new HashSet<string>(sourceSchema.PrimaryKey.Select(p => p.ColumnName), StringComparer.OrdinalIgnoreCase);
                var columns = new List<string>();
                foreach (DataColumn column in sourceSchema.Columns)
                {
                    // Unlimited text becomes VARCHAR(255); types outside the mapped ones become
                    // text blobs.
                    var typeName = column.DataType.Name switch
                    {
                        nameof(String) => $"VARCHAR({(column.MaxLength == -1 ? 255 : column.MaxLength)})",
                        nameof(Int32) => "INTEGER",
                        nameof(Int64) => "BIGINT",
                        nameof(Decimal) => "DECIMAL(18, 4)",
                        nameof(Double) => "DOUBLE PRECISION",
                        nameof(DateTime) => "TIMESTAMP",
                        nameof(Boolean) => "SMALLINT",
                        _ => "BLOB SUB_TYPE TEXT"
                    };
                    // Key columns and non-nullable columns are declared NOT NULL.
                    var nullable = primaryKeys.Contains(column.ColumnName) || !column.AllowDBNull ? " NOT NULL" : "";
                    columns.Add($"[{column.ColumnName}] {typeName}{nullable}");
                }
                sqlQueries.Add($"CREATE TABLE {stagingTableFull} ({string.Join(", ", columns)});");
            }
            else
            {
                var sourceShape = connection.Sql.SqlFormat == DBaseType.DB2
                    ? ") WITH NO DATA"
                    : " WHERE 0 = 1)";
                var sourceSelect = $"AS (SELECT * FROM {dataTableFull}{sourceShape}";
                sqlQueries.AddRange(DatabaseHelper.BuildCreateSqlTableQueries(stagingTable, sourceSelect, connection));
            }
            // One row is read only to learn the source key; a staging table named products_staging
            // gets the constraint PK_PRODUCTS_STAGING.
            var pKeys = DatabaseHelper.GetSqlTable(databaseSettings.Settings.Tables.Data, "*", null, 1, connection);
            if (pKeys.PrimaryKey.Length != 0)
            {
                var primaryKeyColumns = string.Join("],[", pKeys.PrimaryKey.Select(p => p.ColumnName).ToArray());
                sqlQueries.Add($"ALTER TABLE {stagingTableFull} ADD CONSTRAINT PK_{stagingTable.ToUpperInvariant()} PRIMARY KEY([{primaryKeyColumns}]);");
            }
            sqlQueries.Add($"ALTER TABLE {stagingTableFull} ADD [DELETE] VARCHAR(1);");

            return sqlQueries;
        }

        /// <summary>
        /// Skipped under staging. Each product row is compared with its shadow copy; Writeable and
        /// OverwriteLocalChanges decide which links to refresh and whether local edits are
        /// discarded, and linked changed rows update the shadow. Shadow rows whose product is gone
        /// or unlinked are pruned and saved as deletions, the shadow is saved, and links updated
        /// once.
        /// </summary>
        public static void ProcessChangedProductData() // if product csv file is overwritten, and product table reloaded, we need to include local edited data also
        {
            var updateLinks = new List<EslLink>();

            // Any changes are tracked by SQL DB and main tool imports only latest data anyway
            if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != 0)
                return;

            if (ProductTable == null ||
                ProductTable.Columns.Count == 0 ||
                (LocalShadowDataTable is null))
                return;

            if (!HasValidColumns)
                return;

            // A mismatched table is set null, so the next property read reloads or recreates it
            // from the current schema.
            if (!ValidateProductDataColumns(LocalShadowDataTable, false, true))
                LocalShadowDataTable = null;
            if (!ValidateProductDataColumns(LocalChangesDataTable, true, true))
                LocalChangesDataTable = null;

            foreach (DataRow currentRow in ProductTable.Rows)
            {
                var productId = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => currentRow[p]).ToArray();

                var links = LinkTableHelper.GetLinksToProduct(currentRow);

                var sameAsCurrentEdp = LocalShadowDataTable
                    .Rows.Find(productId);

                // Unchanged means a shadow row and links both exist and every value pair is equal,
                // or neither exists. A shadow row without links, or links without one, counts as
                // changed. Zip stops at the shorter item array.
                var unchangedProduct = sameAsCurrentEdp is not null && links is not null
                    ? currentRow.ItemArray.Zip(sameAsCurrentEdp.ItemArray, ValuesEqual).All(x => x)
                    : sameAsCurrentEdp is null && links is null;

                var updateAllLinks = false;
                List<EslLink> undetectedLinkChanges = null;

                if (unchangedProduct)
                {
                    if (links is not null)
                    {
                        // Changed product affects one or several link(s, otherwise there won't be any errors in shadow file)
                        foreach (var link in links)
                        {
                            // Even an unchanged product may have a link needing redelivery; such
                            // links are collected.
                            if (LinkTableHelper.CheckForUndetectedLinkChanges(link))
                            {
                                if (undetectedLinkChanges == null)
                                    undetectedLinkChanges = new List<EslLink>();
                                undetectedLinkChanges.Add(link);
                            }
                        }
                    }

                    if (undetectedLinkChanges == null)
                    {
                        // An unchanged product with no pending link changes is skipped unless data
                        // is read-only and the policy is Always.
                        if (DatabaseSettings.Default.Settings.Data.Writeable ||
                            DatabaseSettings.Default.Settings.OverwriteLocalChanges != OverwriteLocalChanges.Always)
                        {
                            continue; // product is writeable and changes not from csv so don't overwrite or link change
                        }
                    }
                }

                // After this we undeniably need to deliver an update to the EDPs, UNLESS if the edited product id does not affect any linkage

                if (undetectedLinkChanges == null)
                {
                    // Writeable data refreshes all of the product's links.
                    updateAllLinks |= DatabaseSettings.Default.Settings.Data.Writeable;
                }

                // Read-only data: Always refreshes links when linked and either changed or locally
                // edited; Never refreshes only without a local edit; any other policy refreshes.
                if (!DatabaseSettings.Default.Settings.Data.Writeable)
                {
                    var localChange = LocalChangesDataTable?.Rows.Find(productId);
                    if (DatabaseSettings.Default.Settings.OverwriteLocalChanges == OverwriteLocalChanges.Always)
                    {
                        if (links is not null && (!unchangedProduct || localChange is not null))
                        {
                            // Always overwrite in this scenario, triggered by place holder picture update from csv/sql file
                            updateAllLinks = true;
                        }
                    }
                    else if (DatabaseSettings.Default.Settings.OverwriteLocalChanges == OverwriteLocalChanges.Never)
                    {
                        if (localChange is null)
                        {
                            updateAllLinks = true;
                        }
                    }
                    else // ask each time, default to always for this use case
                    {
                        updateAllLinks = true;
                    }

                    // Except under Never, a local edit is deleted from SQLite and from memory,
                    // since the source value replaces it.
                    if (DatabaseSettings.Default.Settings.OverwriteLocalChanges != OverwriteLocalChanges.Never)
                    {
                        if (localChange is not null)
                        {
                            DatabaseHelper.UpdateData(
                                DatabaseSettings.Default.Settings.Tables.DataLocal,
                                localChange,
                                DataRowState.Deleted,
                                localChange.Table.PrimaryKey,
                                LocalDataTableConnection);
                            LocalChangesDataTable.Rows.Remove(localChange);
                            localChange.Delete();
                        }
                    }
                }

                // If edited product id does not affect linkage, then there is no need to deliver update to EDP:
                if (links is not null)
                {
                    if (updateAllLinks)
                    {
                        foreach (var link in links)
                        {
                            if (!updateLinks.Contains(link))
                            {
                                updateLinks.Add(link);
                            }
                        }
                    }
                    else
                    {
                        if (undetectedLinkChanges != null)
                        {
                            foreach (var link in undetectedLinkChanges)
                            {
                                if (!updateLinks.Contains(link))
                                {
                                    updateLinks.Add(link);
                                }
                            }
                        }
                    }
                }

                // Only linked, changed products update the shadow, in memory.
                if ((links?.Count ?? 0) > 0 && !unchangedProduct)
                    // we save to shadow table
                    UpdateShadowTable(currentRow, sameAsCurrentEdp);
            }

            // Without metadata types, the same CSV or XLSX export can read back with different
            // CLI cultures. Compare convertible values by meaning, while preserving DBNull and text.
            bool HasValue(object value)
            {
                // Null, DBNull and blank strings all count as empty, so "" and DBNull compare
                // equal.
                if (value == null || value == DBNull.Value)
                    return false;

                return value is not string text || !string.IsNullOrWhiteSpace(text);
            }

            // Same types use Equals; otherwise two dates compare to the second, two numbers as
            // decimals, and anything else as invariant text. 12.50m and "12.5" are equal; a value
            // that throws during conversion counts as equal.
            bool ValuesEqual(object current, object shadow)
            {
                var currentHasValue = HasValue(current);
                var shadowHasValue = HasValue(shadow);
                if (!currentHasValue && !shadowHasValue)
                    return true;
                if (currentHasValue != shadowHasValue)
                    return false;

                if (ReferenceEquals(current, DBNull.Value))
                    current = null;
                if (ReferenceEquals(shadow, DBNull.Value))
                    shadow = null;

                if (current?.GetType() == shadow?.GetType())
                    return current.Equals(shadow);

                try
                {
                    if (DatabaseHelper.TryParseToDateTime(current, out var currentDate)
                        && DatabaseHelper.TryParseToDateTime(shadow, out var shadowDate))
                    {
                        // ACE/CSV date export and reimport can differ below one second.
                        // Treat that export resolution difference as the same stored date.
                        return TruncateToSeconds(currentDate) == TruncateToSeconds(shadowDate);
                    }
                    if (decimal.TryParse(
                            Convert.ToString(current, CultureInfo.InvariantCulture),
                            NumberStyles.Number,
                            CultureInfo.InvariantCulture,
                            out var currentNumber)
                        && decimal.TryParse(
                            Convert.ToString(shadow, CultureInfo.InvariantCulture),
                            NumberStyles.Number,
                            CultureInfo.InvariantCulture,
                            out var shadowNumber))
                    {
                        return currentNumber == shadowNumber;
                    }

                    return string.Equals(
                        Convert.ToString(current, CultureInfo.InvariantCulture),
                        Convert.ToString(shadow, CultureInfo.InvariantCulture),
                        StringComparison.Ordinal);
                }
                catch
                {
                    // Values that cannot be converted are not treated as a difference.
                    return true;
                }
            }

            DateTime TruncateToSeconds(DateTime dateTime)
            {
                // Drops sub-second ticks and keeps Kind: 12:00:00.900 becomes 12:00:00.
                return new DateTime(dateTime.Ticks - (dateTime.Ticks % TimeSpan.TicksPerSecond), dateTime.Kind);
            }

            // This clears the shadow table with products that can no longer be linked, and
            // stores the removed data to persistent link table, so that if the db connection was
            // lost when this function triggered, it will poll product change event to store this removed linked data.
            if (DatabaseSettings.Default.Settings.OverwriteLocalChanges != OverwriteLocalChanges.Never)
            {
                // Shadow rows that are linked and still in ProductTable are kept; linked rows
                // whose product is gone add their links to the update list; every row not kept
                // moves into migratedRows and is removed, with index-- compensating for the
                // removal.
                using (var migratedRows = LocalShadowDataTable.Clone())
                {
                    // if user changes explicitly the contents of an edp which is not writeable, we'll let the user do it, but we'll update the shadow file so that the change is not detected again
                    for (int index = 0; index < LocalShadowDataTable.Rows.Count; index++)
                    {
                        var shadowRow = LocalShadowDataTable.Rows[index];
                        var productId = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => shadowRow[p]).ToArray();
                        var links = LinkTableHelper.GetLinksToProduct(shadowRow);
                        if (links is not null)
                        {
                            // this function will exit if current product id exists, so if not exists, then this should not be processed, because this product id is already processed:
                            if (ProductTable.Rows.Find(productId) is not null) // quick approach to return if this particular product is not the target, as every change invokes this loop
                            {
                                continue;
                            }

                            foreach (var link in links)
                            {
                                if (!updateLinks.Contains(link))
                                {
                                    updateLinks.Add(link);
                                }
                            }
                        }
                        {
                            var migratedRow = migratedRows.NewRow();
                            migratedRow.ItemArray = shadowRow.ItemArray;
                            migratedRows.Rows.Add(migratedRow);
                            LocalShadowDataTable.Rows.Remove(shadowRow);
                            index--;
                        }

                    }

                    // Save removed changes to link table, so at next main tool run, those rows will register as newly created rows
                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.ShadowDataLocal, migratedRows, null, true, LocalDataTableConnection, DataRowState.Deleted);
                }
            }

            // Instead of deliver update to all edps on every change, the comparison only compares that edited product row
            DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.ShadowDataLocal, LocalShadowDataTable, null, LocalDataTableConnection);

            // Links collected across all rows are updated once, each appearing once.
            LinkTableHelper.UpdateLinks(updateLinks);
        }

        /// <summary>
        /// This keeps a shadow copy so that changes in csv-file again can be detected to stop overwriting essential content
        /// </summary>

        public static void UpdateShadowTable(DataTable productData)
        {
            // Only rows returned by GetChanges are copied; a null table or no changes does
            // nothing.
            try
            {
                var changed = productData?.GetChanges();
                if (changed == null || changed.Rows.Count == 0)
                    return;

                foreach (DataRow currentRow in changed.Rows)
                {
                    UpdateShadowTable(currentRow);
                }
            }
            catch (Exception e)
            {
                EslController.LogException("Error Updating shadow table: " + e.Message);
            }
        }

        /// <summary>
        /// Skipped under staging. Finds the shadow row by key unless given, then overwrites it with
        /// the current values or adds a new one. The change stays in memory until a caller saves
        /// the shadow table.
        /// </summary>
        public static void UpdateShadowTable(DataRow currentRow, DataRow previousRow = null)
        {
            try
            {
                // for SQL based, changes are tracked in DB instead, for CSV they are tracked seperate
                if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != 0)
                    return;

                if (previousRow is null)
                {
                    // As staging may involve complex formats, it is safer to always use ID column for syncing anyway
                    var productId = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => currentRow[p]).ToArray();

                    previousRow = LocalShadowDataTable.Rows.Find(productId);
                }
                if (previousRow is not null)
                {
                    previousRow.ItemArray = GetShadowRowItemArray(previousRow.Table);
                }
                else
                {
                    var shadowEpdRow = LocalShadowDataTable.NewRow();
                    shadowEpdRow.ItemArray = GetShadowRowItemArray(shadowEpdRow.Table);
                    LocalShadowDataTable.Rows.Add(shadowEpdRow);
                }

                object[] GetShadowRowItemArray(DataTable shadowTable)
                {
                    var itemArray = currentRow.ItemArray.ToArray(); // make a copy to keep current values intact so we don't confuse the copy with the original
                    // Bounded by both lengths, so a shorter shadow table ignores extra product
                    // values.
                    for (var i = 0; i < itemArray.Length && i < shadowTable.Columns.Count; i++)
                    {
                        if (itemArray[i] is DateTime dateTimeString)
                        {
                            if (shadowTable.Columns[i].DataType == typeof(string))
                            {
                                // Make sure dates are stored in the correct format and culture, so that they can be imported again
                                itemArray[i] = DatabaseHelper.ParseDateTime(dateTimeString, DBaseType.SQLite);
                            }
                        }
                    }

                    return itemArray;
                }
            }
            catch (Exception e)
            {

                EslController.LogException("Error Updating shadow table: " + e.Message);
            }
        }

        #region LINK=products

        // Ensure LINK=programs process any deletions and additions that has occured since last poll

        public static void ProcessUpdateTableForDefaultSchema(DataTable tableWithUpdates, bool addRow)  // this function is run whenever a data or staging table has updated rows in product scenario
        {
            // No other data refresh methods are considered on LINK=programs scenario
            var refreshMethod = DatabaseSettings.Default.Settings.Data.RefreshMethod;
            // Applies incoming rows to ProductTable, then writes through to the source when
            // writeable, or to local changes when not. Deleted rows are restored so values can be
            // read but processed as deletions; Added rows are processed as modifications unless
            // addRow is true or the table has exactly two rows. Links are collected and updated
            // after all rows.
            if (refreshMethod == DataRefreshMethod.ManualCMS)
                return; // Data refresh is managed externally via EslController module

            var updatedProductRows = new List<DataRow>();
            // we only have sql servers so far
            var updateLinks = new List<EslLink>();
            try
            {
                foreach (DataRow updatedRow in tableWithUpdates.Rows)
                {
                    DataRowState runtimeState = updatedRow.RowState;
                    // reject deleted rows
                    if (updatedRow.RowState == DataRowState.Deleted)
                    {
                        updatedProductRows.Add(updatedRow);
                        // Restoring the row lets its values be read; runtimeState still holds
                        // Deleted, so ProcessProductUpdate deletes it.
                        updatedRow.RejectChanges(); // Undo delete
                        updatedRow.SetModified(); // Queue removal of product staging table
                    }

                    // reject added rows, don't delete them properly
                    if (updatedRow.RowState == DataRowState.Added && !addRow && tableWithUpdates.Rows.Count != 2)
                    {
                        updatedRow.AcceptChanges();
                        updatedRow.SetModified();
                        runtimeState = DataRowState.Modified;
                    }

                    // Enable safe functioning of product table
                    ProcessProductUpdate(updatedRow, runtimeState, ProductTable, true);

                    // queue the change for update
                    if (DatabaseSettings.Default.Settings.Data.Writeable)
                    {
                        // In SQL mode the main table is updated, and with staging the staging copy
                        // of the row is deleted.
                        if (DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.SQL)
                        {
                            // try update SQL server
                            DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Data, updatedRow, tableWithUpdates.PrimaryKey, null, null, null, runtimeState);

                            if ((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != 0)
                                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.DataStaging, updatedRow, DataRowState.Deleted); // we don't need the staging as we have updated main instead                                            
                        }
                        else if (DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.SFTP)
                        {
                            UpdateSFTP(); // can't reject all of dataset, as there is no csv file to restore: each SFTP application is using its own DataGateway's loaded dataset though!!
                        }
                        else if (DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.ManualCSV)
                        {
                            // otherwise try to write out to CSV
                            try
                            {
                                // A timestamped change file is written into Processed with
                                // failures ignored; then the whole CSV is rewritten.
                                DatabaseHelper.CreateCSVFile(ProductTable?.GetChanges(), Path.Combine(Settings.Default.NormalizedOutputFolder, "Processed", $"api_changefile_{DateTime.Now:yyyyMMdd_HHmmss}.csv"));
                            }
                            catch
                            {
                            }
                            SaveData(Settings.Default.NormalizedOutputFolder, ProductTable);
                        }
                    }
                    else
                    {
                        ProcessProductUpdate(updatedRow, runtimeState, LocalChangesDataTable, true);
                    }

                    var links = LinkTableHelper.GetLinksToProduct(updatedRow);
                    if (links != null)
                    {
                        foreach (var link in links)
                        {
                            if (!updateLinks.Contains(link))
                            {
                                updateLinks.Add(link);
                            }
                        }

                        // we don't have access to DataGateways' shadow row data, so we'll just let this link's ID alone
                        UpdateShadowTable(updatedRow);
                    }
                }
            }
            finally
            {
                // Every row is accepted even after an exception, leaving no pending states; the
                // exception still propagates, skipping the link and local updates below.
                foreach (DataRow updatedRow in tableWithUpdates.Rows)
                {
                    updatedRow.AcceptChanges();
                }
            }

            LinkTableHelper.UpdateLinks(updateLinks);

            // Local changes are persisted to SQLite only when data isn't writeable.
            if (!DatabaseSettings.Default.Settings.Data.Writeable)
            {
                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.DataLocal, LocalChangesDataTable, null, LocalDataTableConnection);
            }
        }

        /// <summary>
        /// CSV and API CSV: the current file becomes .tmp, replacing an older .tmp, and the table
        /// is written fresh. SFTP pushes the table. SQL Legacy refuses while staging has rows,
        /// otherwise writes changes to staging and rejects them locally; other SQL options write
        /// ProductTable's changes under the lock. Tables without columns are ignored.
        /// </summary>
        public static void SaveData(string folder, DataTable productData)
        {
            if (productData == null
                || productData.Columns == null
                || productData.Columns.Count == 0)
            {
                return;
            }

            if (DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.ManualCSV
                || DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.ApiCsv)
            {
                var filePath = Path.Combine(folder, ProductCsvFile);
                if (File.Exists(filePath))
                {
                    // File.Delete doesn't throw on a missing file, so the first save works without
                    // an earlier .tmp.
                    File.Delete(filePath + ".tmp");
                    File.Move(filePath, filePath + ".tmp");
                }

                try
                {
                    DatabaseHelper.WriteTableToCSVFile(filePath, productData);
                }
                catch (UnauthorizedAccessException ex)
                {
                    EslController.LogFatalException("Could not save '" + filePath + "'. Please verify you have full read/write access in the configured Input-folder!");
                    // Access denial is logged and rethrown with only the message kept.
                    throw new Exception(ex.Message);
                }
            }
            else if (DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.SFTP)
            {
                UpdateSFTP();
            }
            else if (DatabaseSettings.Default.Settings.Data.RefreshMethod == DataRefreshMethod.SQL)
            {
                if (DatabaseSettings.Default.Settings.Data.Option == DataOption.Legacy)
                {
                    // The staging table is freshly read and disposed after the check.
                    using (DataTable stagingTable = ProductStagingTable)
                    {
                        if (stagingTable != null && stagingTable.Rows.Count > 0)
                        {
                            EslController.LogFatalException("Could not save data, because the product staging table was not empty. Please wait a few seconds before trying again!");
                            return;
                        }

                        // from within main program, we need to wait a little bit, so the staging table is updated from database instead of refreshing main database directly
                        var productChangedRows = productData.GetChanges();
                        if (productChangedRows != null) // prevent unnecessarily clearing the staging table etc.
                        {
                            // GetChanges returned a copy, so rejecting here doesn't affect the
                            // rows handed to staging.
                            productData.RejectChanges(); // reset temporary rowstate to null on our data, since finally the database contents is updated normally

                            DatabaseHelper.SaveToStagingTable(productChangedRows, DatabaseSettings.Default.Settings.Tables.DataStaging);

                            return;
                        }
                    }
                }
                else
                {
                    // Here, user has modified and saved data, so we should update database content with the modified rows
                    if (productData.GetChanges() != null)
                    {
                        lock (DataTableLockObject)
                        {
                            // The whole ProductTable is passed, not productData.
                            DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Data, ProductTable);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the cached SQLite connection, backs up and deletes the first non-.tmp file
        /// named after DataLocal, then discards both local tables so they reload or recreate on
        /// next access.
        /// </summary>
        public static void DeleteLocalTables()
        {
            if (_localDataTableConnection != null)
            {
                DbConn.DisposeSqlConnection(_localDataTableConnection);
                _localDataTableConnection = null;
            }

            var localFiles = Directory.GetFiles(Settings.Default.NormalizedOutputFolder, DatabaseSettings.Default.Settings.Tables.DataLocal + ".*", SearchOption.TopDirectoryOnly);
            if (localFiles.Length > 0)
            {
                foreach (var file in localFiles)
                {
                    if (Path.GetExtension(file) != ".tmp")
                    {
                        DatabaseHelper.BackupAndDelete(Path.Combine(Mivanix.EslControl.Properties.Settings.Default.NormalizedOutputFolder, Path.GetFileName(file)));
                        break;
                    }
                }
            }

            LocalChangesDataTable = null;
            LocalShadowDataTable = null;
        }

        /// <summary>
        /// Creates the table only for SQLite connections or connections on a different server than
        /// the product data.
        /// </summary>
        public static void CreateLocalTable(Connection connection, DataTable data, string tableName, bool addRowState)
        {
            if (connection.Sql.SqlFormat == DBaseType.SQLite || !DatabaseHelper.SameServer(connection, DatabaseSettings.Default.DataConnection))
            {
                lock (DataTableLockObject)
                {
                    CreateLocalSqlTableFromDataTable(tableName, data, connection, addRowState);
                }
            }
        }

        /// <summary>
        /// Builds a column list: C# types map to SQL types, decimal as double, others to VARCHAR or
        /// text; optional ROWSTATE and the key follow. Id (max 20, no nulls) as key plus decimal
        /// Price give " [Id] VARCHAR(20) NOT NULL, [Price] double, [ROWSTATE] VARCHAR(1), PRIMARY
        /// KEY( [Id])". Without a key, logs and creates nothing.
        /// </summary>
        public static void CreateLocalSqlTableFromDataTable(string tableName, DataTable table, Connection connection, bool addRowState)
        {
            StringBuilder sb = new StringBuilder();
            for (int col = 0; col < table.Columns.Count; col++)
            {
                sb.Append(" [" + table.Columns[col].ColumnName + "] ");

                // first we map basic C# datatypes into SQL datatypes, otherwise default to nvarchar(maxlen) or nvarchar(max):
                switch (table.Columns[col].DataType.ToString())
                {
                    case "System.Byte": sb.Append("tinyint"); break;
                    case "System.Float": sb.Append("float"); break;
                    case "System.Boolean": sb.Append("BOOLEAN"); break;
                    case "System.Decimal": sb.Append("double"); break;
                    case "System.Double": sb.Append("double"); break;
                    case "System.String": sb.Append(table.Columns[col].MaxLength != -1 ? "VARCHAR(" + table.Columns[col].MaxLength + ")" : "text"); break;
                    case "System.Int16": sb.Append("smallint"); break;
                    case "System.Int32": sb.Append("int"); break;
                    case "System.Int64": sb.Append("bigint"); break;
                    case "System.DateTime": sb.Append("datetime"); break;
                    default:
                        sb.Append(table.Columns[col].MaxLength != -1 ? "VARCHAR(" + table.Columns[col].MaxLength + ")" : "text");
                        break;
                }

                if (table.Columns[col].AutoIncrement)
                    sb.Append(" IDENTITY(" + table.Columns[col].AutoIncrementSeed + "," + table.Columns[col].AutoIncrementStep + ")");
                if (!table.Columns[col].AllowDBNull)
                    sb.Append(" NOT NULL");

                sb.Append(",");
            }

            // Add save state
            if (addRowState)
                sb.Append(" [ROWSTATE] VARCHAR(1),");

            // Add PrimaryKey to the query
            var primaryKey = table.PrimaryKey.Select(p => p.ColumnName).ToArray();
            if (primaryKey.Length == 0)
            {
                EslController.LogException("There were no key fields found in table " + tableName + ". Cannot create a local SQLite table from this table.");
                return;
            }
            sb.Append(" PRIMARY KEY(");
            for (int i = 0; i < primaryKey.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(" [" + primaryKey[i] + "]");
            }
            sb.Append(")");
            DatabaseHelper.CreateSqlTable(tableName, sb.ToString(), connection);
        }

        /// <summary>
        /// Upserts staged rows whose delete flag is null into the data table using ProductTable's
        /// column list. The flag column is DEL when present, else DELETE. Rows flagged for deletion
        /// are not removed by this statement. Errors are ignored.
        /// </summary>
        public static void UpdateProductTableFromStaging()
        {
            Connection conn = DatabaseSettings.Default.DataConnection;
            var tableData = DatabaseSettings.Default.Settings.Tables.Data;
            var stagingTable = DatabaseSettings.Default.Settings.Tables.DataStaging;
            string dataTableFull = DatabaseHelper.GetFullyQualifiedTableName(tableData);
            string fullStagingTable = DatabaseHelper.GetFullyQualifiedTableName(stagingTable);

            var sqlStr = "";
            string deleteColumn = null;
            // Each ProductStagingTable read queries the database again.
            if (ProductStagingTable.Columns.Contains("DELETE"))
                deleteColumn = "DELETE";
            if (ProductStagingTable.Columns.Contains("DEL"))
                deleteColumn = "DEL";

            var sourceColumns = ProductTable.Columns.Cast<DataColumn>().ToList();
            var primaryKey = DatabaseSettings.Default.Settings.Data.PrimaryKey;
            switch (conn.Sql.SqlFormat)
            {
                case DBaseType.MySQL:
                    sqlStr = "REPLACE INTO " + dataTableFull + " SELECT " + String.Join(", ", sourceColumns.Select(p => $"[{p.ColumnName}]")) + " FROM " + fullStagingTable + " WHERE [" + deleteColumn + "] IS NULL";
                    break;
                case DBaseType.SQLite:
                    sqlStr = "INSERT OR REPLACE INTO " + dataTableFull + " SELECT " + String.Join(", ", sourceColumns.Select(p => $"[{p.ColumnName}]")) + " FROM " + fullStagingTable + " WHERE [" + deleteColumn + "] IS NULL";
                    break;
                case DBaseType.PgSQL:
                    // https://stackoverflow.com/questions/15939902/is-select-or-insert-in-a-function-prone-to-race-conditions
                    sqlStr = "INSERT INTO " + dataTableFull + " SELECT " + String.Join(", ", sourceColumns.Select(p => $"[{p.ColumnName}]")) + " FROM " + fullStagingTable + " WHERE [" + deleteColumn + "] IS NULL ON CONFLICT (" + string.Join(", ", primaryKey) + ") DO UPDATE SET ";
                    // Every source column is assigned from the staging row on conflict.
                    sqlStr += String.Join(", ", sourceColumns.Select(p => $"{dataTableFull}.[{p.ColumnName}] = {fullStagingTable}.[{p.ColumnName}]")) + ";";
                    break;
                case DBaseType.MsSql:
                case DBaseType.Oracle:
                case DBaseType.DB2:
                    // SQL Server, Oracle and DB2 share one MERGE: matched keys update every
                    // column, unmatched staged rows are inserted.
                    sqlStr = "MERGE INTO " + dataTableFull + " AS TARGET USING (SELECT * FROM " + fullStagingTable + " WHERE [" + deleteColumn + "] IS NULL) AS SRC ON ("
                        + String.Join(" AND ", primaryKey.Select(p => $"TARGET.[{p}] = SRC.[{p}]"))
                        + ") WHEN MATCHED THEN UPDATE SET " + String.Join(", ", sourceColumns.Select(p => $"TARGET.[{p.ColumnName}] = SRC.[{p.ColumnName}]"))
                        + " WHEN NOT MATCHED BY TARGET THEN INSERT (" + String.Join(", ", sourceColumns.Select(p => $"[{p.ColumnName}]")) + ") VALUES (" + String.Join(", ", sourceColumns.Select(p => $"SRC.[{p.ColumnName}]")) + ");";
                    break;
                case DBaseType.Firebird:
                    // Firebird 2.5 has no MERGE (added in Firebird 3.0), so emulate the upsert as an UPDATE-then-INSERT pair.
                    var updateSetClause = string.Join(", ", sourceColumns.Where(c => !primaryKey.Contains(c.ColumnName)).Select(c => $"T.{c.ColumnName} = S.{c.ColumnName}"));
                    // Firebird runs an update of existing rows from staging, then inserts staged
                    // rows whose key is not yet present.
                    var pkMatch = string.Join(" AND ", primaryKey.Select(k => $"T.{k} = S.{k}"));
                    var updateStmt = $"UPDATE {dataTableFull} T SET {updateSetClause} " +
                        $"FROM {dataTableFull} T JOIN {fullStagingTable} S ON {pkMatch} " +
                        $"WHERE S.{deleteColumn} IS NULL";
                    var insertStmt = $"INSERT INTO {dataTableFull} ({string.Join(", ", sourceColumns.Select(c => c.ColumnName))}) " +
                        $"SELECT {string.Join(", ", sourceColumns.Select(c => "S." + c.ColumnName))} " +
                        $"FROM {fullStagingTable} S " +
                        $"WHERE S.{deleteColumn} IS NULL AND NOT EXISTS (" +
                        $"SELECT 1 FROM {dataTableFull} T WHERE {String.Join(" AND ", primaryKey.Select(k => $"T.{k} = S.{k}"))})";
                    sqlStr = updateStmt + "; " + insertStmt + ";";
                    break;
            }

            using (var dbConn = new DbConn(conn))
            {
                dbConn.ExecuteNonQuery(sqlStr, ignoreExceptions: true);
            }
        }

        /// <summary>
        /// Returns the description of the first row under an indexed ID; a calendar link gets its
        /// long form; anything else gets the localized not-found or unlinked text. A failing read
        /// yields "". Reading IndexedIDs may rebuild the index.
        /// </summary>
        public static string GetProductDescription(string id)
        {
            var unlinked = EslImageInfo.IsConfiguredUnlinkedId(id);
            string description;
            if (IndexedIDs?.ContainsKey(id) == true)
            {
                var dict = IndexedIDs[id];

                try
                {
                    description = dict.FirstOrDefault().Value[DatabaseSettings.Default.Settings.Data.Columns.Description].ToString();
                }
                catch
                {
                    description = "";
                }
            }
            else if (CalendarHelper.IsValidICalendarLink(id, true))
            {
                description = CalendarHelper.UidToLongString(id);
            }
            else
            {
                description = unlinked
                    ? Strings.UnassignedUnlinked
                    : Strings.ProductNotFound;
            }

            return description;
        }

        #endregion LINK=programs

        /// <summary>
        /// Compares key tuples element by element with Equals after checking length, so "5" and 5
        /// differ. The hash starts at 17 and multiplies by 23 per element, null adding 0: a
        /// one-element tuple hashes to 391 plus its element's hash, wrapping on overflow in the
        /// default unchecked context.
        /// </summary>
        public class ObjectArrayComparer : IEqualityComparer<object[]>
        {
            public bool Equals(object[] x, object[] y)
            {
                if (x.Length != y.Length)
                    return false;

                for (int i = 0; i < x.Length; i++)
                {
                    if (!x[i].Equals(y[i]))
                        return false;
                }
                return true;
            }

            public int GetHashCode(object[] obj)
            {
                int hash = 17;
                for (int i = 0; i < obj.Length; i++)
                {
                    hash = hash * 23 + (obj[i] != null ? obj[i].GetHashCode() : 0);
                }
                return hash;
            }
        }
    }
}
