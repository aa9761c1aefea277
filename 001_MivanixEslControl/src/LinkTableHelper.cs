/*
 * Holds the link table, the rows that tie a product ID and variant to an ESL MAC address and, with
 * layering on, a layer, as an in-memory DataTable loaded from SQL. Two dictionaries, one keyed by
 * product ID and one by the MAC's 64-bit value, are derived from it: ReloadIndexedLinks builds
 * them in bulk and LinkTable_RowChanged keeps them in step with row edits. ReloadLinks loads and
 * normalizes the table, writes its own corrections to the staging table, checks triggers once and
 * then post-processes (Description column, indexes, sorter). Edits leave through SaveLinks or
 * SaveCsvLinks, and UpdateLinks snapshots per-MAC link lists into a serialized batch processor
 * that regenerates images. Where locks are nested, LinkTableLockObject is taken before an index
 * lock.
 */
using EslNetworkController;
using FileHelpers;
using Mivanix.EslControl.Languages;
using Mivanix.EslControl.Properties;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Mivanix.EslControl
{
    // a set of routines for access to the link table.
    public class LinkTableHelper
    {
        // The DataTable contents is listed in IndexedLinksByMAC
        private static volatile Dictionary<string, List<EslLink>> _indexedLinksByID = null;
        /// <summary>
        /// MAC index: each key is MAC.Int64 and each value holds one link per layer for that label.
        /// Both index fields are volatile and null until first built. ReloadIndexedLinks replaces
        /// them whole, while LinkTable_RowChanged edits them in place. ReloadIndexedLinks adds the
        /// same EslLink instance to both dictionaries.
        /// </summary>
        private static volatile Dictionary<ulong, List<EslLink>> _indexedLinksByMac = null;

        /// <summary>
        /// Each index has its own lock, and ReloadIndexedLinks swaps the two references one after
        /// the other. A reader holding only one lock can therefore briefly see a new ID index next
        /// to the old MAC index.
        /// </summary>
        private static readonly object IndexedLinksByIdLockObject = new object();
        private static readonly object IndexedLinksByMacLockObject = new object();

        /// <summary>
        /// Created lazily from LinkTable by the LinkTableSorter getter. It is disposed and cleared
        /// whenever LinkTable is replaced, so it never wraps a table that is no longer current.
        /// </summary>
        private static TableSorter _linkTableSorter = null;
        /// <summary>
        /// Base name for CSV backups. ReloadLinks and RunDailyBackupOfLinksTable append "." plus a
        /// fixed-width yyyyMMdd_HHmmss stamp, so sorting the names as strings also sorts them by
        /// time.
        /// </summary>
        public const string CsvLinkFile = "links.csv";
        /// <summary>
        /// Guards the content of LinkTable and the row-change handling. It is public so other code
        /// can take the same lock before it reads or edits rows.
        /// </summary>
        public static readonly object LinkTableLockObject = new object();
        private static DataTable _linkTable;
        /// <summary>
        /// Passed by ref to DatabaseHelper.AttachObserver on each ReloadLinks, which attaches it to
        /// the current LinkTable with the two change handlers.
        /// </summary>
        private static DataTableObserver _linkTableObserver; 

        /// <summary>
        /// Runs ProcessLinks on each batch handed over by TryUpdateLinks. The processor serializes
        /// the calls, so two batches never generate images at the same time.
        /// </summary>
        internal static SerializedBatchProcessor<Dictionary<ulong, List<EslLink>>> UpdateLinksProcessor { get; set; } = new SerializedBatchProcessor<Dictionary<ulong, List<EslLink>>>(ProcessLinks);

        /// <summary>
        /// Setting the same instance again does nothing. A different instance disposes and clears
        /// the sorter so LinkTableSorter rebuilds it. The setter neither disposes the old table nor
        /// rebuilds the indexes; ReloadLinks disposes the table itself and PostProcessLinksTable
        /// rebuilds the indexes.
        /// </summary>
        public static DataTable LinkTable
        {
            get => _linkTable;
            internal set
            {
                if (ReferenceEquals(_linkTable, value))
                {
                    return;
                }

                _linkTableSorter?.Dispose();
                _linkTableSorter = null;
                _linkTable = value;
            }
        }


        internal static void DailyBackupOfLinksTable(object sender, EventArgs e, DateTime triggerDate)
        {
            // Run the backup check whenever the daily tick fires. The
            // method internally skips when the link table content equals
            // the most recent backup file, so firing every day does not
            // produce duplicate snapshots.
            RunDailyBackupOfLinksTable();
        }

        /// <summary>
        /// Each read queries the database again and returns a new DataTable, so callers that read
        /// it twice get two separate tables. It returns null when no staging table name is
        /// configured or when logging is disabled.
        /// </summary>
        public static DataTable LinkStagingTable
        {
            get
            {
                if (string.IsNullOrEmpty(DatabaseSettings.Default.Settings.Tables.LinkStaging))
                {
                    return null;
                }

                if (!LogTableHelper.LoggingEnabled)
                {
                    return null;
                }

                DataTable table = null;
                try
                {
                    table = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.LinkStaging, "*");
                    // The primary key is set by position rather than by name. This matches the
                    // layout from BuildCreateLinkStagingTableQueries: ID, Variant, MAC, optional
                    // Layer, then the DELETE flag. Index 2 is MAC, and index 3 is Layer when
                    // layering is on.
                    if (table.PrimaryKey is not { Length: > 0 })
                    {
                        if (EslControl.Properties.Settings.Default.Layering)
                        {
                            DataColumn[] keyColumns = new DataColumn[] { table.Columns[table.Columns[2].ColumnName], table.Columns[table.Columns[3].ColumnName] };
                            table.PrimaryKey = keyColumns;
                        }
                        else
                        {
                            DataColumn[] keyColumns = new DataColumn[] { table.Columns[table.Columns[2].ColumnName] };
                            table.PrimaryKey = keyColumns;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Turning LoggingEnabled off makes later reads of this property, and
                    // ReloadLinks, return without touching the database. If the query itself
                    // threw, table is still null here; if only the key assignment threw, the
                    // loaded table is returned without a key.
                    LogTableHelper.LoggingEnabled = false;
                    EslController.LogException("Could not load link staging table: " + ex.Message);
                }
                return table;
            }
        }

        /// <summary>
        /// Built lazily over the current LinkTable. The setter disposes the previous sorter only
        /// when a different instance is assigned. PostProcessLinksTable assigns a fresh one after
        /// every load.
        /// </summary>
        public static TableSorter LinkTableSorter
        {
            get
            {
                if (_linkTableSorter is null)
                {
                    _linkTableSorter = new TableSorter(LinkTable); 
                }
                return _linkTableSorter;
            }
            set
            {
                if (!ReferenceEquals(_linkTableSorter, value))
                {
                    _linkTableSorter?.Dispose();
                }
                _linkTableSorter = value;
            }
        }

        /// <summary>
        /// Builds both indexes from LinkTable on first use. It returns the shared dictionary, not a
        /// copy, which is why GetLinksToProduct copies the list it finds.
        /// </summary>
        public static Dictionary<string, List<EslLink>> IndexedLinksByID
        {
            get
            {
                if (_indexedLinksByID is null)
                {
                    ReloadIndexedLinks(LinkTable);
                }
                return _indexedLinksByID;
            }
        }

        /// <summary>
        /// Rebuilds both indexes from every row. Example: rows (A, MAC1, L1), (A, MAC1, L2) and (B,
        /// MAC2) give byId {A:[2 links], B:[1]} and byMac {MAC1:[2], MAC2:[1]}. The dictionaries
        /// are filled as locals and swapped in only after all rows are converted, so readers see
        /// either the complete old index or the complete new one.
        /// </summary>
        public static void ReloadIndexedLinks(DataTable Links)
        {
            // A null table leaves existing indexes as they are and only creates empty ones when
            // none exist yet. Property getters therefore never return null after this call.
            if (Links == null)
            {
                // No (new) table yet: keep the existing indexes (or empty
                // placeholders) instead of nulling them, so concurrent
                // readers never dereference a null dictionary.
                EnsureIndexesExist();
                return;
            }

            Dictionary<string, List<EslLink>> byId = new Dictionary<string, List<EslLink>>(Links.Rows.Count);
            Dictionary<ulong, List<EslLink>> byMac = new Dictionary<ulong, List<EslLink>>(Links.Rows.Count);

            try
            {
                // Reading ItemArray of a row in Deleted state throws. Such a row lands in the
                // catch below and leaves the previous indexes in place.
                foreach (DataRow Row in Links.Rows)
                {
                    EslLink Link = new EslLink(Row.ItemArray, 0);

                    if (byId.TryGetValue(Link.UniqueId, out List<EslLink> linksToEslsWithId))
                    {
                        linksToEslsWithId.Add(Link);
                    }
                    else
                    {
                        byId.Add(Link.UniqueId, new List<EslLink>() { Link });
                    }

                    // Several rows can share a MAC when layering is on, so each key holds a list
                    // rather than a single link.
                    if (byMac.TryGetValue(Link.MAC.Int64, out List<EslLink> linksToEslsWithMac))
                    {
                        linksToEslsWithMac.Add(Link);
                    }
                    else
                    {
                        byMac.Add(Link.MAC.Int64, new List<EslLink>() { Link });
                    }
                }
            }
            catch (Exception e)
            {
                // On a failed conversion the half-built dictionaries are discarded. The old
                // indexes, or empty ones if none existed, stay in use.
                EslController.LogException("Reload Indexed List: " + e.Message);
                EnsureIndexesExist();
                return;
            }

            // Each field is assigned under its own lock, so code holding that lock never sees the
            // reference change part-way through an iteration.
            lock (IndexedLinksByIdLockObject)
            {
                _indexedLinksByID = byId;
            }
            lock (IndexedLinksByMacLockObject)
            {
                _indexedLinksByMac = byMac;
            }
        }

        /// <summary>
        /// Only replaces a null index with an empty one and never discards a populated index.
        /// </summary>
        private static void EnsureIndexesExist()
        {
            lock (IndexedLinksByIdLockObject)
            {
                if (_indexedLinksByID is null)
                {
                    _indexedLinksByID = new Dictionary<string, List<EslLink>>();
                }
            }
            lock (IndexedLinksByMacLockObject)
            {
                if (_indexedLinksByMac is null)
                {
                    _indexedLinksByMac = new Dictionary<ulong, List<EslLink>>();
                }
            }
        }

        // Snapshot of the MAC addresses that have a live link. Can be
        // consumed outside LinkTableLockObject.
        public static HashSet<ulong> LinkedMacsSnapshot()
        {
            // The lazy build runs outside the MAC lock because ReloadIndexedLinks takes that lock
            // itself when it swaps the dictionaries.
            if (_indexedLinksByMac is null)
            {
                ReloadIndexedLinks(LinkTable);
            }
            HashSet<ulong> Result = new HashSet<ulong>();
            lock (IndexedLinksByMacLockObject)
            {
                if (_indexedLinksByMac is not null)
                {
                    foreach (KeyValuePair<ulong, List<EslLink>> Pair in _indexedLinksByMac)
                    {
                        // Only the first link of each MAC's list decides. A MAC whose list is
                        // empty, or whose first link has variant UNKNOWN, is left out. Example:
                        // MAC1 → [variant UNKNOWN, variant X] is excluded, even though a later
                        // link has a known variant.
                        if (Pair.Value.Count > 0 && Pair.Value[0].eVariant != EslVariant.UNKNOWN)
                        {
                            Result.Add(Pair.Key);
                        }
                    }
                }
            }
            // The set is newly built, so callers can use it after the lock is released.
            return Result;
        }

        // indexed by MAC. To send link to an ESL or to resend a link use this table
        public static Dictionary<ulong, List<EslLink>> IndexedLinksByMac
        {
            // Lazily built like the ID index. It returns the live dictionary that
            // LinkTable_RowChanged edits under IndexedLinksByMacLockObject.
            get
            {
                if (_indexedLinksByMac is null)
                {
                    ReloadIndexedLinks(LinkTable);
                }
                return _indexedLinksByMac;
            }
        }

        // reload the link table from the SQL source
        public static DataTable ReloadLinks(bool recheckCollation = false, bool createBackupWhenDone = false)
        {
            // The whole reload runs under LinkTableLockObject. The steps are: dispose the old
            // table, load from SQL, set the key, fix a layering mismatch, normalize MACs and
            // variants, send those corrections to staging, check that staging exists, make an
            // optional backup, reset for ManualCMS, do a one-time trigger setup, post-process, and
            // attach the observer. With logging disabled it returns the current table untouched.
            lock (LinkTableLockObject)
            {
                if (!LogTableHelper.LoggingEnabled)
                    return LinkTable;

                // From here until the assignment further down, LinkTable is null, except in the
                // layering-mismatch case. Code that reads it without taking the lock, such as
                // FindLinkRow, then finds nothing.
                LinkTable?.Dispose();
                LinkTable = null;

                try
                {
                    DataTable linkTable = null;
                    try
                    {
                        linkTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Link, "*");
                        // The key is MAC, or MAC plus Layer. Duplicate key values make the
                        // constraint assignment throw. The rethrown duplicate message is caught
                        // below, which tries to create the tables and load again; the message is
                        // only rethrown if that attempt also fails.
                        if (linkTable.PrimaryKey is not { Length: > 0 })
                        {
                            try
                            {
                                linkTable.PrimaryKey = Settings.Default.Layering ? new DataColumn[] { linkTable.Columns["MAC"], linkTable.Columns["Layer"] } :
                                                                                   new DataColumn[] { linkTable.Columns["MAC"] };
                            }
                            catch
                            {
                                throw new Exception(string.Format(" Table {0} contains duplicate MAC addresses!", DatabaseSettings.Default.Settings.Tables.Link));
                            }
                        }
                        // Both mismatch directions, Layering on without a Layer column and
                        // Layering off with one, call EnableLayering. EnableLayering sets the
                        // Layering setting to true, rebuilds the SQL tables and reassigns
                        // LinkTable from SQL. The local linkTable is still the one processed
                        // below.
                        if ((Settings.Default.Layering && !linkTable.Columns.Contains("Layer")) ||
                            (!Settings.Default.Layering && linkTable.Columns.Contains("Layer")))
                        {
                            LinkTable = linkTable;
                            EnableLayering();
                        }
                        try
                        {
                            // The loop runs by index while rows are deleted and appended. A
                            // deleted row stays in Rows in Deleted state, so the indexes do not
                            // shift. Appended replacement rows raise Rows.Count, so the loop
                            // visits them too. Their MAC is already canonical, so they go to the
                            // variant branch.
                            for (int i = 0; i < linkTable.Rows.Count; i++)
                            {
                                // checking validity of the mac address
                                DataRow row = linkTable.Rows[i];
                                // MAC_Address parses the stored text, and a row with an
                                // unparseable address is marked deleted. When the canonical text
                                // differs from the stored text, the row is replaced rather than
                                // edited. GetChanges then holds a Deleted row for the old spelling
                                // and an Added row with the canonical MAC at position 2.
                                MAC_Address macAddress = new MAC_Address(row["MAC"].ToString());
                                if (!macAddress.IsValid)
                                {
                                    row.Delete();
                                }
                                else
                                {
                                    if (!row["MAC"].ToString().Equals(macAddress.ToString()))
                                    {
                                        object[] newRow = new object[row.ItemArray.Length];
                                        row.ItemArray.CopyTo(newRow, 0);
                                        newRow[2] = macAddress.ToString();
                                        row.Delete();
                                        linkTable.Rows.Add(newRow);
                                    }
                                    else
                                    {
                                        // the addresses matched
                                        EslVariant foundVariant = EslNetworkController.EslVariantByAddress(macAddress);
                                        if (foundVariant != EslVariant.UNKNOWN)
                                        {
                                            if (linkTable.Columns[1].MaxLength == 1)
                                            {
                                                if (!row[1].ToString().Equals(foundVariant.ToShortString()))
                                                    row[1] = foundVariant.ToShortString();
                                            }
                                            else
                                            {
                                                if (!row[1].ToString().Equals(foundVariant.ToString()))
                                                    row[1] = foundVariant.ToString();
                                            }
                                        }
                                    }
                                }
                            }
                            // GetChanges gathers every deletion, replacement and variant fix made
                            // above. RejectChanges then returns the in-memory table to what SQL
                            // holds, and the corrections are written to the staging table.
                            DataTable changes = linkTable.GetChanges();
                            if (changes is not null)
                            {
                                linkTable.RejectChanges();
                                try
                                {
                                    DatabaseHelper.SaveToStagingTable(changes, DatabaseSettings.Default.Settings.Tables.LinkStaging);
                                }
                                catch (Exception ex)
                                {
                                    // On failure the staging table is recreated and the save
                                    // retried once. A second failure escapes to the catch below,
                                    // which only logs it, and the corrections are then lost.
                                    EslController.LogException($"Error updating links: {ex.Message}");
                                    // try to recreate the staging table
                                    CreateLinkStagingTable();
                                    DatabaseHelper.SaveToStagingTable(changes, DatabaseSettings.Default.Settings.Tables.LinkStaging);
                                }
                            }
                            try
                            {
                                // check that the staging table exists, if not try to recreate
                                DataTable linkStaging = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.LinkStaging, "*");
                            }
                            catch
                            {
                                CreateLinkStagingTable();
                            }
                        }
                        catch (Exception ex)
                        {
                            EslController.LogException($"Error updating links: {ex.Message}");
                        }
                        // The backup is written after RejectChanges and before
                        // PostProcessLinksTable adds Description. It therefore holds the table as
                        // loaded from SQL, without the in-memory Description column.
                        if (createBackupWhenDone)
                        {
                            try
                            {
                                string path = Path.Combine(Settings.Default.NormalizedOutputFolder, "Log");
                                if (!Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }
                                // The name pattern is the same as the daily backup's, so this file
                                // can become the latest backup that RunDailyBackupOfLinksTable
                                // compares against.
                                DatabaseHelper.CreateCSVFile(linkTable, Path.Combine(path, CsvLinkFile + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss")));
                            }
                            catch (Exception e)
                            {
                                EslController.LogException("ReloadLinks: Attempt to create links backup failed. Reason: " + e.Message);
                            }
                        }
                        // With ManualCMS both tables are dropped and recreated empty, and
                        // linkTable is reloaded empty. This runs after the backup step, so an
                        // optional backup still holds the earlier content.
                        if (DatabaseSettings.Default.Settings.Data.RefreshMethod.GetValueOrDefault() == DataRefreshMethod.ManualCMS)
                        {
                            // to simplify things drop the tables and create empty versions
                            DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.Link);
                            DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.LinkStaging);
                            CreateLinkTable();
                            CreateLinkStagingTable();
                            linkTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Link, "*");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the load above ends here. The method creates both tables
                        // and loads again, and only if that fails does it log the creation error
                        // and rethrow the original message to the outer catch. That catch logs it
                        // as fatal and leaves LinkTable null.
                        try
                        {
                            // can't open existing tables, so create them.
                            CreateLinkTable();
                            CreateLinkStagingTable();
                            linkTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Link, "*");
                        }
                        catch (Exception createEx)
                        {
                            EslController.LogException($"Error creating link table: {createEx.Message}");
                            throw new Exception(ex.Message);
                        }
                    }

                    // The setter disposes the old sorter. PostProcessLinksTable below assigns a
                    // new one over this table.
                    LinkTable = linkTable;
                    // Runs only while _linkTriggersOK is unset, that is on the first reload and
                    // after ResetStagingAndTriggerCheck. Reading LinkTriggersOK at the end caches
                    // a value, so later reloads skip this block.
                    if (!_linkTriggersOK.HasValue)
                    {
                        // Triggers are always switched off for an SQLite logging connection. The
                        // setting stays on only when it was already on.
                        DatabaseSettings.Default.Settings.Data.TriggersOnLinkTable = DatabaseSettings.Default.Settings.Data.TriggersOnLinkTable && DatabaseSettings.Default.LoggingConnection.Sql.SqlFormat != DBaseType.SQLite;
                        if (DatabaseSettings.Default.Settings.Data.TriggersOnLinkTable)
                        {
                            // For options below Staging, an old update trigger from the earlier
                            // two-column staging scheme is removed, and the four link triggers are
                            // created when they are missing. With triggers switched off, any link
                            // triggers found are deleted.
                            if (DatabaseSettings.Default.Settings.Data.Option < DataOption.Staging)
                            {
                                // for backwards compatibility. remove 2 column staging method trigger code
                                if (TableHasOldLinkUpdateTrigger(DatabaseSettings.Default))
                                {
                                    DeleteOldLinkUpdateTrigger(DatabaseSettings.Default);
                                }
                            }
                            if (DatabaseSettings.Default.Settings.Data.Option < DataOption.Staging && !LinkTableHasTriggers(DatabaseSettings.Default))
                            {
                                // for backwards compatibility. create the link table triggers when missing
                                CreateLinkTableTriggers(DatabaseHelper.GetConnection(DatabaseSettings.Default.Settings.Tables.Link));
                            }
                        }
                        else
                        {
                            if (LinkTableHasTriggers(DatabaseSettings.Default))
                            {
                                DeleteAllLinkTriggers(DatabaseSettings.Default);
                            }
                        }
                        _ = LinkTriggersOK;
                    }
                    // Adds and fills Description, makes the key columns read-only, rebuilds both
                    // indexes and accepts changes, so the Description fill does not count as a
                    // pending edit.
                    PostProcessLinksTable(linkTable, recheckCollation);
                }
                catch (Exception ex)
                {
                    EslController.LogFatalException(ex.Message, "Error loading links");
                }

                // Attached on every call, including after a failed load, with the public change
                // event and the index-maintaining handler.
                DatabaseHelper.AttachObserver(
                    "links-changes",
                    ref _linkTableObserver,
                    LinkTable,
                    ForwardLinkChangedEvent,
                    LinkTable_RowChanged);
                return LinkTable;
            }
        }

        // Daily backup of the links CSV. A new backup file is only written
        // when the current link table contents differ from the most recent
        // existing backup, so the routine can run several times a day
        // without producing duplicate backup files.
        public static void RunDailyBackupOfLinksTable()
        {
            // Reads LinkTable without the lock for this quick exit. SaveCsvLinks below takes the
            // lock itself. Empty tables and ManualCMS setups are never backed up.
            if (LinkTable is null || LinkTable.Rows.Count == 0)
                return;

            if (DatabaseSettings.Default.Settings.Data.RefreshMethod.GetValueOrDefault() == DataRefreshMethod.ManualCMS)
                return;

            string backupFolder = Path.Combine(Settings.Default.NormalizedOutputFolder, "Log");
            try
            {
                if (!Directory.Exists(backupFolder))
                {
                    Directory.CreateDirectory(backupFolder);
                }
            }
            catch (Exception e)
            {
                EslController.LogException("DailyBackup: Attempt to create folder at location '" + backupFolder + "' failed. Reason: " + e.Message);
                return;
            }

            try
            {
                // Pick the most recent existing backup, and only write a
                // new one when the current table content differs.
                string latest = Directory.GetFiles(backupFolder)
                    .Where(n => Path.GetFileName(n).StartsWith(CsvLinkFile + "."))
                    .OrderByDescending(n => n)
                    .FirstOrDefault();

                // The stamp has one-second resolution. If a file with the same name already
                // exists, File.Move below throws and the catch logs it.
                string newFile = Path.Combine(
                    backupFolder,
                    CsvLinkFile + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

                if (latest == null)
                {
                    // No prior backup: write the first one regardless.
                    SaveCsvLinks(newFile, false);
                }
                else
                {
                    // Snapshot the current table to a temp file, and
                    // only promote it when its hash differs from the
                    // most recent backup's hash.
                    string tempFile = Path.Combine(Settings.GetTempPath(), Path.GetRandomFileName());
                    SaveCsvLinks(tempFile, false);

                    byte[] latestHash = FileHelper.GetFileMD5Hash(latest);
                    byte[] tempHash = FileHelper.GetFileMD5Hash(tempFile);

                    // Byte-wise MD5 comparison. A failed hash (null) counts as a difference, so
                    // the new snapshot is kept rather than discarded. Identical content deletes
                    // the temporary file.
                    if (latestHash == null || tempHash == null || !latestHash.SequenceEqual(tempHash))
                    {
                        File.Move(tempFile, newFile);
                    }
                    else
                    {
                        File.Delete(tempFile);
                    }
                }
            }
            catch (Exception e)
            {
                EslController.LogException("DailyBackup: Attempt to check for link backups at location '" + backupFolder + "' failed. Reason: " + e.Message);
            }
        }

        // find all the links to the product
        public static List<EslLink> GetLinksToProduct(DataRow row)
        {
            // Maps a product row to its ID and key strings and looks up by those.
            return GetLinksToProduct(ProductTableHelper.GetProductId(row), ProductTableHelper.GetProductKeyStrings(row));
        }

        /// <summary>
        /// The ID is tried first. If it finds nothing, a single key is tried as an ID, and two or
        /// more keys never match. The result is a new list, so later edits to the index list do not
        /// change it. No match returns null, not an empty list.
        /// </summary>
        public static List<EslLink> GetLinksToProduct(string id, string[] keys)
        {
            lock (LinkTableLockObject)
            {
                List<EslLink> matches = null;
                // first test the id
                if (id is not null && IndexedLinksByID.TryGetValue(id, out matches))
                {
                    return new List<EslLink>(matches);
                }

                // now test the keys for matches
                if (keys?.Length == 1 && IndexedLinksByID.TryGetValue(Convert.ToString(keys[0]), out matches))
                {
                    return new List<EslLink>(matches);
                }
                return null;
            }
        }

        /// <summary>
        /// The lookup takes LinkTableLockObject by itself, before this method takes it; Monitor
        /// locks are reentrant. Each link's row is found by MAC and Layer. Assigning Description
        /// marks the row Modified and raises RowChanged, so LinkTable_RowChanged runs for it.
        /// </summary>
        public static void UpdateLinkProductDescription(string id, string[] keys, string description)
        {
            // collate all the links that match the id and key and update their description to the new one.
            List<EslLink> matchingLinks = GetLinksToProduct(id, keys);
            lock (LinkTableLockObject)
            {
                if (matchingLinks is not null)
                {
                    foreach (EslLink link in matchingLinks)
                    {
                        // find the links in the link table
                        var row = FindLinkRow(link);
                        if (row is not null)
                        {
                            // update it
                            SetProductDescriptionForLinkRow(row, description);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same path as UpdateLinkProductDescription, but it writes the localized ProductNotFound
        /// text into Description.
        /// </summary>
        public static void RemoveLinkProductDescription(string id, string[] keys)
        {
            // collate all the links that match the id and key and update their description.
            List<EslLink> matchingLinks = GetLinksToProduct(id, keys);
            lock (LinkTableLockObject)
            {
                if (matchingLinks is not null)
                {
                    foreach (EslLink link in matchingLinks)
                    {
                        // find the links in the link table and remove the product description
                        var row = FindLinkRow(link);
                        if (row is not null)
                        {
                            // update it
                            SetProductDescriptionForLinkRow(row, Strings.ProductNotFound);
                        }
                    }
                }
            }
        }

        // Snapshot the per-MAC links for the given links under both locks.
        // Entries with no live matching link are skipped and logged.
        internal static Dictionary<ulong, List<EslLink>> GetLinksByMac(List<EslLink> links)
        {
            // The result holds one entry per distinct MAC, and each entry is a copy of the current
            // index list, not the passed link. Example: links for MAC1/L1 and MAC1/L2 give one
            // entry holding every link MAC1 has now. A MAC no longer in the index is skipped.
            Dictionary<ulong, List<EslLink>> byMac = new Dictionary<ulong, List<EslLink>>();
            HashSet<string> skipped = new HashSet<string>();
            lock (LinkTableLockObject)
            {
                if ((links?.Count ?? 0) > 0)
                {
                    // The lazy build happens under LinkTableLockObject but before the MAC lock,
                    // because ReloadIndexedLinks takes the index locks itself.
                    if (_indexedLinksByMac is null)
                    {
                        ReloadIndexedLinks(LinkTable);
                    }
                    lock (IndexedLinksByMacLockObject)
                    {
                        Dictionary<ulong, List<EslLink>> linksByMac = _indexedLinksByMac;
                        foreach (EslLink link in links)
                        {
                            ulong macInt = link.MAC.Int64;
                            if (!byMac.ContainsKey(macInt))
                            {
                                if (linksByMac is not null && linksByMac.TryGetValue(macInt, out List<EslLink> matches) && matches is not null)
                                {
                                    byMac.Add(macInt, new List<EslLink>(matches));
                                }
                                else
                                {
                                    skipped.Add(link.MAC.ToString());
                                }
                            }
                        }
                    }
                }
            }
            // Skipped MACs are logged after both locks are released, so logging never holds up
            // index updates.
            foreach (string mac in skipped)
            {
                EslController.LogMessage("Skipping stale image regeneration request for ESL " + mac + "; its link changed during product processing.");
            }
            return byMac;
        }

        // Updates all links that are already known, by default in the background
        public static void UpdateLinks(bool onBackground = true)
        {
            // Clears the template-change flag, then copies every per-MAC list under both locks.
            // Later index edits do not reach the batch, and processing runs without holding any
            // lock.
            EslFileWatcher.PossibleTemplateFileChanged = false;
            Dictionary<ulong, List<EslLink>> snapshot;
            lock (LinkTableLockObject)
            {
                Dictionary<ulong, List<EslLink>> linksByMac = IndexedLinksByMac;
                lock (IndexedLinksByMacLockObject)
                {
                    snapshot = linksByMac.ToDictionary(p => p.Key, p => new List<EslLink>(p.Value));
                }
            }
            UpdateLinks(snapshot, onBackground);
        }

        // Updates only the given links
        public static void UpdateLinks(List<EslLink> links, bool onBackground = true)
        {
            // Narrows the batch to the MACs of the given links, using their current lists.
            UpdateLinks(GetLinksByMac(links), onBackground);
        }

        public static void UpdateLinks(Dictionary<ulong, List<EslLink>> linksByMac, bool onBackground = true)
        {
            // On the background path the snapshot is handed to a pool thread, and the caller
            // returns at once. TryUpdateLinks logs any exception, so a failure is never seen by
            // the caller.
            if (onBackground)
            {
                Task.Run(() => TryUpdateLinks(linksByMac));
            }
            else
            {
                TryUpdateLinks(linksByMac);
            }
        }

        private static void TryUpdateLinks(Dictionary<ulong, List<EslLink>> linksByMac)
        {
            // With an empty set only the stale generated article files get cleaned up.
            if (linksByMac.Count == 0)
            {
                EslImageGenerator.CleanupArticleFiles();
                return;
            }
            try
            {
                // Process runs ProcessLinks one batch at a time. ToString records the stack trace
                // along with the message.
                UpdateLinksProcessor.Process(linksByMac);
            }
            catch (Exception ex)
            {
                EslController.LogException(ex.ToString());
            }
        }

        // Serialized so simultaneously updated batches cannot interleave
        // regenerations of the same ESL.
        private static void ProcessLinks(Dictionary<ulong, List<EslLink>> linksByMac)
        {
            // Nothing is generated when an external content management solution is in use.
            // Otherwise the ESL info and the parsed default template are created once per batch
            // and shared by every label in it.
            if (!DatabaseHelper.IsExternalContentManagementSolution && linksByMac.Count > 0)
            {
                EslImageInfo eslInfo;
                EslImageGenerator.CreateEslInfo(out eslInfo);

                // read significant elements of templates
                List<EslTemplate> templates = EslImgLayout.ParseTemplateFile(Path.Combine(Settings.Default.NormalizedTemplateFolder, Settings.Default.DefaultTemplateFile));

                // Iterate over a snapshot of the per-MAC link lists.
                foreach (List<EslLink> labelLinks in linksByMac.Values.ToList())
                {
                    // An update flag other than None means a new image was produced, and only then
                    // are the NFC redirect links uploaded for that label's links.
                    if (EslImageGenerator.GenerateImage(templates, eslInfo, labelLinks) != UpdateFlags.None)
                    {
                        // a new image was created, so the ESLs need to be updated
                        EslDatabaseWatcher.UploadNfcRedirectLinks(labelLinks, null, false);
                    }
                }
            }
            // Always clear stale generated article files.
            EslImageGenerator.CleanupArticleFiles();
        }

        /// <summary>
        /// Tri-state cache: null means not checked yet. ResetStagingAndTriggerCheck sets it back to
        /// null.
        /// </summary>
        private static bool? _linkStagingOK = null;

        /// <summary>
        /// When the logging connection is not OK it returns true without caching, so the first call
        /// after the connection comes up performs the real check.
        /// </summary>
        public static bool? LinkStagingOK
        {
            get
            {
                if (_linkStagingOK.HasValue)
                {
                    return _linkStagingOK.Value;
                }
                // Dont query if logging hasn't been enabled
                if (!LogTableHelper.LoggingConnectionOK)
                    return true;

                // Check that the link staging table exists on the logging connection
                _linkStagingOK = DatabaseHelper.TableExists(DatabaseSettings.Default.Settings.Tables.LinkStaging, DatabaseSettings.Default.LoggingConnection);
                return _linkStagingOK.Value;
            }
            internal set => _linkStagingOK = value;
        }

        private static bool? _linkTriggersOK = null;

        /// <summary>
        /// Same caching as LinkStagingOK. On SQLite the trigger option is switched off and the flag
        /// set, and the code falls through to the next test, which now sets the flag to true again.
        /// SQLite therefore always reports true.
        /// </summary>
        public static bool? LinkTriggersOK
        {
            get
            {
                if (_linkTriggersOK.HasValue)
                {
                    return _linkTriggersOK.Value;
                }

                // Dont query if logging hasn't been enabled
                if (!LogTableHelper.LoggingConnectionOK)
                    return true;

                if (DatabaseSettings.Default.LoggingConnection.Sql.SqlFormat == DBaseType.SQLite)
                {
                    // SQLite does not support triggers on tables, so disable the option.
                    DatabaseSettings.Default.Settings.Data.TriggersOnLinkTable = false;
                    _linkTriggersOK = true;
                }

                if (DatabaseSettings.Default.Settings.Data.TriggersOnLinkTable)
                    _linkTriggersOK = LinkTableHasTriggers(DatabaseSettings.Default);
                else
                    _linkTriggersOK = true;

                return _linkTriggersOK.Value;
            }
            set => _linkTriggersOK = value;
        }

        // check whether link staging triggers exist
        public static bool LinkTableHasTriggers(DatabaseSettings settings = null)
        {
            // The connection always comes from the default settings' link table. The database name
            // and the table names come from the passed settings.
            settings = settings ?? DatabaseSettings.Default;
            return DatabaseHelper.TableHasTriggers(DatabaseHelper.GetConnection(DatabaseSettings.Default.Settings.Tables.Link), settings.DataConnection.Sql.Database, settings.Settings.Tables.Link, settings.Settings.Tables.LinkStaging);
        }

        private static bool TableHasOldLinkUpdateTrigger(DatabaseSettings settings = null)
        {
            settings = settings ?? DatabaseSettings.Default;
            return DatabaseHelper.TableHasOldUpdateTrigger(DatabaseHelper.GetConnection(DatabaseSettings.Default.Settings.Tables.Link), settings.DataConnection.Sql.Database, settings.Settings.Tables.Link, settings.Settings.Tables.LinkStaging);
        }

        private static void DeleteOldLinkUpdateTrigger(DatabaseSettings databaseSettings)
        {
            databaseSettings = databaseSettings ?? DatabaseSettings.Default;
            // The schema prefix is "[schema]." or empty. The trigger name is the staging table
            // name plus "_update" in brackets, the name used by the earlier two-column staging
            // scheme.
            Connection connection = DatabaseHelper.GetConnection(DatabaseSettings.Default.Settings.Tables.Link);
            string database = databaseSettings.DataConnection.Sql.Database;
            string schema = String.IsNullOrEmpty(DatabaseHelper.GetSchema(databaseSettings.DataConnection)) ? "" : $"[{DatabaseHelper.GetSchema(databaseSettings.DataConnection)}].";
            string linkFull = DatabaseHelper.GetFullyQualifiedTableName(databaseSettings.Settings.Tables.Link, connection);

            string triggerUpdateName = $"[{databaseSettings.Settings.Tables.LinkStaging}_update]";
            DatabaseHelper.DeleteTrigger(connection, databaseSettings, database, schema, linkFull, triggerUpdateName);
        }

        private static void DeleteAllLinkTriggers(DatabaseSettings databaseSettings)
        {
            databaseSettings = databaseSettings ?? DatabaseSettings.Default;
            // Drops the legacy update trigger and the four triggers named by
            // BuildLinkTableTriggerQueries: insert, delete, update-drop-old and update-insert-new.
            Connection connection = DatabaseHelper.GetConnection(DatabaseSettings.Default.Settings.Tables.Link);
            string database = databaseSettings.DataConnection.Sql.Database;
            string schema = String.IsNullOrEmpty(DatabaseHelper.GetSchema(databaseSettings.DataConnection)) ? "" : $"[{DatabaseHelper.GetSchema(databaseSettings.DataConnection)}].";
            string linkFull = DatabaseHelper.GetFullyQualifiedTableName(databaseSettings.Settings.Tables.Link, connection);

            string triggerUpdateName = $"[{databaseSettings.Settings.Tables.LinkStaging}_update]";
            DatabaseHelper.DeleteTrigger(connection, databaseSettings, database, schema, linkFull, triggerUpdateName);

            string triggerInsertName = $"[{databaseSettings.Settings.Tables.LinkStaging}_insert]";
            DatabaseHelper.DeleteTrigger(connection, databaseSettings, database, schema, linkFull, triggerInsertName);

            string triggerDeleteName = $"[{databaseSettings.Settings.Tables.LinkStaging}_delete]";
            DatabaseHelper.DeleteTrigger(connection, databaseSettings, database, schema, linkFull, triggerDeleteName);

            triggerUpdateName = $"[{databaseSettings.Settings.Tables.LinkStaging}_updatedropold]";
            DatabaseHelper.DeleteTrigger(connection, databaseSettings, database, schema, linkFull, triggerUpdateName);

            triggerUpdateName = $"[{databaseSettings.Settings.Tables.LinkStaging}_updateinsertnew]";
            DatabaseHelper.DeleteTrigger(connection, databaseSettings, database, schema, linkFull, triggerUpdateName);
        }

        /// <summary>
        /// The key columns come from LinkTable's primary key. The staging column list comes from
        /// LinkStagingTable, which queries the database on each read. Both tables must be loaded
        /// before this is called.
        /// </summary>
        public static void CreateLinkTableTriggers(Connection connection)
        {
            // A trigger reads the staging table definition and the link table definition
            DoCreateLinkTableTriggers(connection, DatabaseSettings.Default, LinkTable, LinkStagingTable);
        }

        private static void DoCreateLinkTableTriggers(Connection connection, DatabaseSettings databaseSettings, DataTable linkTable, DataTable linkStagingTableToTrigger)
        {
            // All statements run in order on a single connection.
            using (DbConn db = new DbConn(connection))
            {
                foreach (var query in BuildLinkTableTriggerQueries(connection, databaseSettings, linkTable, linkStagingTableToTrigger))
                {
                    db.ExecuteNonQuery(query);
                }
            }
        }

        // Builds the SQL that creates the link staging INSERT/UPDATE/DELETE triggers,
        // for the database product of the connection. An empty entry means the product
        // needs no triggers.
        //
        // Every statement references the staging and link tables fully qualified.
        public static List<string> BuildLinkTableTriggerQueries(Connection connection, DatabaseSettings databaseSettings, DataTable linkTable, DataTable linkStagingTableToTrigger)
        {
            // Each product gets four triggers. After insert copies the new row with the DELETE
            // flag NULL. Before update copies the old row with flag 1. After update copies the new
            // row with NULL. Before delete copies the old row with 1. A MAC change from X to Y
            // thus leaves X flagged 1 and Y unflagged in staging.
            string stagingTable = databaseSettings.Settings.Tables.LinkStaging;
            string database = databaseSettings.DataConnection.Sql.Database;
            string schema = string.IsNullOrEmpty(DatabaseHelper.GetSchema(databaseSettings.DataConnection)) ? "" : $"[{DatabaseHelper.GetSchema(databaseSettings.DataConnection)}].";
            string stagingTableFull = DatabaseHelper.GetFullyQualifiedTableName(stagingTable, connection);
            string linkTableFull = DatabaseHelper.GetFullyQualifiedTableName(databaseSettings.Settings.Tables.Link, connection);

            // Trigger and procedure names use the plain staging table name.
            string triggerInsertName = $"[{stagingTable}_insert]";
            string triggerUpdateDropOldName = $"[{stagingTable}_updatedropold]";
            string triggerUpdateInsertNewName = $"[{stagingTable}_updateinsertnew]";
            string triggerDeleteName = $"[{stagingTable}_delete]";
            string triggerInsertProcedureName = $"{stagingTable}_insert_procedure";
            string triggerUpdateDropOldProcedureName = $"{stagingTable}_updatedropold_procedure";
            string triggerUpdateInsertNewProcedureName = $"{stagingTable}_updateinsertnew_procedure";
            string triggerDeleteProcedureName = $"{stagingTable}_delete_procedure";

            var queries = new List<string>();
            switch (connection.Sql.SqlFormat)
            {
                case DBaseType.MySQL:
                    {
                        // One batch of REPLACE INTO statements keyed on the primary key. The copy
                        // is read from the link table by key, so the old-row triggers must fire
                        // BEFORE the change, while the row still holds the old values. The new-row
                        // triggers must fire AFTER it. The OLD clauses are made by replacing NEW
                        // in the clause text.
                        string clause = $" WHERE {string.Join("AND ", linkTable.PrimaryKey.Select(p => $"{linkTableFull}.[{p}] = NEW.[{p}]"))}; ";
                        queries.Add($"DROP TRIGGER IF EXISTS [{database}].{triggerInsertName}; " +
                            $"CREATE TRIGGER [{database}].{triggerInsertName} AFTER INSERT ON {linkTableFull} " +
                            $"FOR EACH ROW REPLACE INTO {stagingTableFull} select *, null from {linkTableFull}{clause}" +
                            $"DROP TRIGGER IF EXISTS [{database}].{triggerUpdateDropOldName}; " +
                            $"CREATE TRIGGER [{database}].{triggerUpdateDropOldName} BEFORE UPDATE ON {linkTableFull} " +
                            $"FOR EACH ROW REPLACE INTO {stagingTableFull} select *, 1 from {linkTableFull}{clause.Replace("NEW", "OLD")}" +
                            $"DROP TRIGGER IF EXISTS [{database}].{triggerUpdateInsertNewName}; " +
                            $"CREATE TRIGGER [{database}].{triggerUpdateInsertNewName} AFTER UPDATE ON {linkTableFull} " +
                            $"FOR EACH ROW REPLACE INTO {stagingTableFull} select *, null from {linkTableFull}{clause}" +
                            $"DROP TRIGGER IF EXISTS [{database}].{triggerDeleteName}; " +
                            $"CREATE TRIGGER [{database}].{triggerDeleteName} BEFORE DELETE ON {linkTableFull} " +
                            $"FOR EACH ROW REPLACE INTO {stagingTableFull} select *, 1 from {linkTableFull}{clause.Replace("NEW", "OLD")}"
                        );
                    }
                    break;
                case DBaseType.PgSQL:
                    {
                        // Each trigger calls a plpgsql function, dollar-quoted with its own name
                        // as the tag. The function deletes the matching staging row, then inserts
                        // the row selected from the link table. insertClause matches staging keys
                        // and clause matches link keys. The delete function returns OLD and the
                        // others return NEW.
                        string insertClause = $" WHERE {string.Join("AND ", linkTable.PrimaryKey.Select(p => $"{stagingTableFull}.[{p}] = NEW.[{p}]"))}; ";
                        string clause = $" WHERE {string.Join("AND ", linkTable.PrimaryKey.Select(p => $"{linkTableFull}.[{p}] = NEW.[{p}]"))}; ";
                        queries.Add($"DROP TRIGGER IF EXISTS {triggerInsertName} ON {linkTableFull}; " +
                            $"CREATE OR REPLACE FUNCTION {triggerInsertProcedureName}() RETURNS trigger AS ${triggerInsertProcedureName}$ " +
                            $"BEGIN DELETE FROM {stagingTableFull}{insertClause} INSERT INTO {stagingTableFull} select *, null from {linkTableFull}{clause} RETURN NEW; END; " +
                            $"${triggerInsertProcedureName}$ LANGUAGE plpgsql; CREATE TRIGGER {triggerInsertName} AFTER INSERT ON {linkTableFull} FOR EACH ROW EXECUTE PROCEDURE {triggerInsertProcedureName}(); " +

                            $"DROP TRIGGER IF EXISTS {triggerUpdateDropOldName} ON {linkTableFull}; " +
                            $"CREATE OR REPLACE FUNCTION {triggerUpdateDropOldProcedureName}() RETURNS trigger AS ${triggerUpdateDropOldProcedureName}$ " +
                            $"BEGIN DELETE FROM {stagingTableFull}{insertClause.Replace("NEW", "OLD")} " +
                            $"INSERT INTO {stagingTableFull} select *, 1 from {linkTableFull}{clause.Replace("NEW", "OLD")} RETURN NEW; END; " +
                            $"${triggerUpdateDropOldProcedureName}$ LANGUAGE plpgsql; CREATE TRIGGER {triggerUpdateDropOldName} BEFORE UPDATE ON {linkTableFull} FOR EACH ROW EXECUTE PROCEDURE {triggerUpdateDropOldProcedureName}(); " +

                            $"DROP TRIGGER IF EXISTS {triggerUpdateInsertNewName} ON {linkTableFull}; " +
                            $"CREATE OR REPLACE FUNCTION {triggerUpdateInsertNewProcedureName}() RETURNS trigger AS ${triggerUpdateInsertNewProcedureName}$ " +
                            $"BEGIN DELETE FROM {stagingTableFull}{insertClause} INSERT INTO {stagingTableFull} select *, null from {linkTableFull}{clause} RETURN NEW; END; " +
                            $"${triggerUpdateInsertNewProcedureName}$ LANGUAGE plpgsql; CREATE TRIGGER {triggerUpdateInsertNewName} AFTER UPDATE ON {linkTableFull} FOR EACH ROW EXECUTE PROCEDURE {triggerUpdateInsertNewProcedureName}(); " +

                            $"DROP TRIGGER IF EXISTS {triggerDeleteName} ON {linkTableFull}; " +
                            $"CREATE OR REPLACE FUNCTION {triggerDeleteProcedureName}() RETURNS trigger AS ${triggerDeleteProcedureName}$ " +
                            $"BEGIN DELETE FROM {stagingTableFull}{insertClause.Replace("NEW", "OLD")} " +
                            $"INSERT INTO {stagingTableFull} select *, 1 from {linkTableFull}{clause.Replace("NEW", "OLD")} RETURN OLD; END; " +
                            $"${triggerDeleteProcedureName}$ LANGUAGE plpgsql; CREATE TRIGGER {triggerDeleteName} BEFORE DELETE ON {linkTableFull} FOR EACH ROW EXECUTE PROCEDURE {triggerDeleteProcedureName}();"
                        );
                    }
                    break;
                case DBaseType.MsSql:
                    // DROP and CREATE are separate queries because SQL Server requires CREATE
                    // TRIGGER to be the first statement of its batch.
                    queries.Add($"USE [{database}] DROP TRIGGER IF EXISTS {schema}{triggerInsertName};");
                    // MERGE reads the inserted or deleted pseudo-table plus a DELETE column, so
                    // one statement covers multi-row inserts. A matched staging row has every
                    // staging column overwritten; an unmatched one is inserted. Both update
                    // triggers run AFTER UPDATE, because deleted still holds the old values.
                    queries.Add($"CREATE TRIGGER {schema}{triggerInsertName} ON {linkTableFull} AFTER INSERT AS BEGIN " +
                        $"MERGE INTO {stagingTableFull} AS TARGET USING (SELECT inserted.*, null AS [DELETE] FROM inserted) " +
                        $"AS SRC ON ({string.Join("AND ", linkTable.PrimaryKey.Select(p => $"TARGET.[{p}] = SRC.[{p}] "))}) WHEN MATCHED THEN UPDATE SET {string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"TARGET.[{p.ColumnName}] = SRC.[{p.ColumnName}]"))} " +
                        $"WHEN NOT MATCHED BY TARGET THEN INSERT ({string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"[{p.ColumnName}]"))}) VALUES ({string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"SRC.[{p.ColumnName}]"))}); END");

                    queries.Add($"USE [{database}] DROP TRIGGER IF EXISTS {schema}{triggerUpdateDropOldName};");
                    queries.Add($"CREATE TRIGGER {schema}{triggerUpdateDropOldName} ON {linkTableFull} AFTER UPDATE AS BEGIN " +
                        $"MERGE INTO {stagingTableFull} AS TARGET USING (SELECT deleted.*, 1 AS [DELETE] FROM deleted) " +
                        $"AS SRC ON ({string.Join("AND ", linkTable.PrimaryKey.Select(p => $"TARGET.[{p}] = SRC.[{p}] "))}) WHEN MATCHED THEN UPDATE SET {string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"TARGET.[{p.ColumnName}] = SRC.[{p.ColumnName}]"))} " +
                        $"WHEN NOT MATCHED BY TARGET THEN INSERT ({string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"[{p.ColumnName}]"))}) VALUES ({string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"SRC.[{p.ColumnName}]"))}); END");

                    queries.Add($"USE [{database}] DROP TRIGGER IF EXISTS {schema}{triggerUpdateInsertNewName};");
                    queries.Add($"CREATE TRIGGER {schema}{triggerUpdateInsertNewName} ON {linkTableFull} AFTER UPDATE AS BEGIN " +
                        $"MERGE INTO {stagingTableFull} AS TARGET USING (SELECT inserted.*, null AS [DELETE] FROM inserted) " +
                        $"AS SRC ON ({string.Join("AND ", linkTable.PrimaryKey.Select(p => $"TARGET.[{p}] = SRC.[{p}] "))}) WHEN MATCHED THEN UPDATE SET {string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"TARGET.[{p.ColumnName}] = SRC.[{p.ColumnName}]"))} " +
                        $"WHEN NOT MATCHED BY TARGET THEN INSERT ({string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"[{p.ColumnName}]"))}) VALUES ({string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"SRC.[{p.ColumnName}]"))}); END");

                    queries.Add($"USE [{database}] DROP TRIGGER IF EXISTS {schema}{triggerDeleteName};");
                    queries.Add($"CREATE TRIGGER {schema}{triggerDeleteName} ON {linkTableFull} AFTER DELETE AS BEGIN " +
                        $"MERGE INTO {stagingTableFull} AS TARGET USING (SELECT deleted.*, 1 AS [DELETE] FROM deleted) " +
                        $"AS SRC ON ({string.Join("AND ", linkTable.PrimaryKey.Select(p => $"TARGET.[{p}] = SRC.[{p}] "))}) WHEN MATCHED THEN UPDATE SET {string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"TARGET.[{p.ColumnName}] = SRC.[{p.ColumnName}]"))} " +
                        $"WHEN NOT MATCHED BY TARGET THEN INSERT ({string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"[{p.ColumnName}]"))}) VALUES ({string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(p => $"SRC.[{p.ColumnName}]"))}); END");
                    break;
                case DBaseType.Oracle:
                    {
                        // cols are all staging columns except the last, the delete flag, which is
                        // supplied separately as NULL or 1 and named [DEL] here. updatecols also
                        // leave out the key columns, because Oracle does not allow a MERGE to
                        // update columns used in its ON clause. The triggers are row-level and
                        // select :NEW or :OLD values from dual.
                        var cols = linkStagingTableToTrigger.Columns.Cast<DataColumn>().Take(linkStagingTableToTrigger.Columns.Count - 1);
                        var updatecols = linkStagingTableToTrigger.Columns.Cast<DataColumn>().Take(linkStagingTableToTrigger.Columns.Count - 1).Where(s => !linkTable.PrimaryKey.Select(p => p.ColumnName).ToArray().Contains(s.ColumnName));
                        queries.Add($"CREATE OR REPLACE TRIGGER {connection.Sql.UserName}.{triggerInsertName} AFTER INSERT ON {linkTableFull} " +
                            $"FOR EACH ROW BEGIN MERGE INTO {stagingTableFull} y USING (SELECT {string.Join(", ", cols.Select(p => $":NEW.[{p}] AS [{p}]"))} FROM dual) new_data " +
                            $"ON ({string.Join("AND ", linkTable.PrimaryKey.Select(p => $"y.[{p}] = new_data.[{p}]"))}) " +
                            $"WHEN MATCHED THEN UPDATE SET {string.Join(", ", updatecols.Select(p => $"y.[{p.ColumnName}] = new_data.[{p.ColumnName}]"))}, y.[DEL] = NULL " +
                            $"WHEN NOT MATCHED THEN INSERT VALUES ({string.Join(", ", cols.Select(p => $"new_data.[{p.ColumnName}]"))}, NULL); END;");

                        queries.Add($"CREATE OR REPLACE TRIGGER {connection.Sql.UserName}.{triggerUpdateDropOldName} BEFORE UPDATE ON {linkTableFull} " +
                            $"FOR EACH ROW BEGIN MERGE INTO {stagingTableFull} y USING (SELECT {string.Join(", ", cols.Select(p => $":OLD.[{p}] AS [{p}]"))} FROM dual) old_data " +
                            $"ON ({string.Join("AND ", linkTable.PrimaryKey.Select(p => $"y.[{p}] = old_data.[{p}]"))}) " +
                            $"WHEN MATCHED THEN UPDATE SET {string.Join(", ", updatecols.Select(p => $"y.[{p.ColumnName}] = old_data.[{p.ColumnName}]"))}, y.[DEL] = 1 " +
                            $"WHEN NOT MATCHED THEN INSERT VALUES ({string.Join(", ", cols.Select(p => $"old_data.[{p.ColumnName}]"))}, 1); END;");

                        queries.Add($"CREATE OR REPLACE TRIGGER {connection.Sql.UserName}.{triggerUpdateInsertNewName} AFTER UPDATE ON {linkTableFull} " +
                            $"FOR EACH ROW BEGIN MERGE INTO {stagingTableFull} y USING (SELECT {string.Join(", ", cols.Select(p => $":NEW.[{p}] AS [{p}]"))} FROM dual) new_data " +
                            $"ON ({string.Join("AND ", linkTable.PrimaryKey.Select(p => $"y.[{p}] = new_data.[{p}]"))}) " +
                            $"WHEN MATCHED THEN UPDATE SET {string.Join(", ", updatecols.Select(p => $"y.[{p.ColumnName}] = new_data.[{p.ColumnName}]"))}, y.[DEL] = NULL " +
                            $"WHEN NOT MATCHED THEN INSERT VALUES ({string.Join(", ", cols.Select(p => $"new_data.[{p.ColumnName}]"))}, NULL); END;");

                        queries.Add($"CREATE OR REPLACE TRIGGER {connection.Sql.UserName}.{triggerDeleteName} BEFORE DELETE ON {linkTableFull} " +
                            $"FOR EACH ROW BEGIN MERGE INTO {stagingTableFull} y USING (SELECT {string.Join(", ", cols.Select(p => $":OLD.[{p}] AS [{p}]"))} FROM dual) old_data " +
                            $"ON ({string.Join("AND ", linkTable.PrimaryKey.Select(p => $"y.[{p}] = old_data.[{p}]"))}) " +
                            $"WHEN MATCHED THEN UPDATE SET {string.Join(", ", updatecols.Select(p => $"y.[{p.ColumnName}] = old_data.[{p.ColumnName}]"))}, y.[DEL] = 1 " +
                            $"WHEN NOT MATCHED THEN INSERT VALUES ({string.Join(", ", cols.Select(p => $"old_data.[{p.ColumnName}]"))}, 1); END;");
                    }
                    break;
                case DBaseType.DB2:
                    {
                        // clause matches the staging table and match matches the link table
                        // against the NEWTABLE transition name. The OLD variants replace NEWTABLE
                        // with OLDTABLE. Each trigger deletes the staging row, then inserts the
                        // link-table row with the flag.
                        string clause = $" WHERE {string.Join("AND ", linkTable.PrimaryKey.Select(p => $"{stagingTableFull}.[{p}] = NEWTABLE.[{p}]"))}; ";
                        string match = $" WHERE {string.Join("AND ", linkTable.PrimaryKey.Select(p => $"{linkTableFull}.[{p}] = NEWTABLE.[{p}]"))}; ";
                        queries.Add($"CREATE OR REPLACE TRIGGER {schema}{triggerInsertName} AFTER INSERT ON {linkTableFull} REFERENCING NEW AS NEWTABLE " +
                            $"FOR EACH ROW BEGIN ATOMIC DELETE FROM {stagingTableFull}{clause} " +
                            $"INSERT INTO {stagingTableFull} select *, null from {linkTableFull}{match} END");
                        queries.Add($"CREATE OR REPLACE TRIGGER {schema}{triggerUpdateDropOldName} BEFORE UPDATE ON {linkTableFull} REFERENCING OLD AS OLDTABLE " +
                            $"FOR EACH ROW BEGIN DELETE FROM {stagingTableFull}{clause.Replace("NEWTABLE", "OLDTABLE")} " +
                            $"INSERT INTO {stagingTableFull} select *, 1 from {linkTableFull}{match.Replace("NEWTABLE", "OLDTABLE")} END");
                        queries.Add($"CREATE OR REPLACE TRIGGER {schema}{triggerUpdateInsertNewName} AFTER UPDATE ON {linkTableFull} REFERENCING NEW AS NEWTABLE " +
                            $"FOR EACH ROW BEGIN ATOMIC DELETE FROM {stagingTableFull}{clause} " +
                            $"INSERT INTO {stagingTableFull} select *, null from {linkTableFull}{match} END");
                        queries.Add($"CREATE OR REPLACE TRIGGER {schema}{triggerDeleteName} BEFORE DELETE ON {linkTableFull} REFERENCING OLD AS OLDTABLE " +
                            $"FOR EACH ROW BEGIN DELETE FROM {stagingTableFull}{clause.Replace("NEWTABLE", "OLDTABLE")} " +
                            $"INSERT INTO {stagingTableFull} select *, 1 from {linkTableFull}{match.Replace("NEWTABLE", "OLDTABLE")} END");
                    }
                    break;
                case DBaseType.Firebird:
                    {
                        // Firebird names are unquoted and the triggers use a "_trg_" prefix
                        // instead of the bracketed names. Values come straight from NEW or OLD
                        // rather than from a select on the link table, with DELETE set to NULL or
                        // 1. Every other staging column must therefore exist in the link table.
                        string trigPrefix = $"{stagingTable}_trg_";
                        string matchCond = string.Join(" AND ", linkTable.PrimaryKey.Select(p => $"{stagingTableFull}.{p} = NEW.{p}"));
                        string matchCondOld = string.Join(" AND ", linkTable.PrimaryKey.Select(p => $"{stagingTableFull}.{p} = OLD.{p}"));
                        string colList = string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                        string valList = string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(c => c.ColumnName == "DELETE" ? "NULL" : $"NEW.{c.ColumnName}"));
                        string valListOld = string.Join(", ", linkStagingTableToTrigger.Columns.Cast<DataColumn>().Select(c => c.ColumnName == "DELETE" ? "1" : $"OLD.{c.ColumnName}"));
                        queries.Add($"CREATE OR ALTER TRIGGER {trigPrefix}insert FOR {linkTableFull} AFTER INSERT AS BEGIN " +
                            $"DELETE FROM {stagingTableFull} WHERE {matchCond}; " +
                            $"INSERT INTO {stagingTableFull} ({colList}) VALUES ({valList}); END");
                        queries.Add($"CREATE OR ALTER TRIGGER {trigPrefix}update_drop_old FOR {linkTableFull} BEFORE UPDATE AS BEGIN " +
                            $"DELETE FROM {stagingTableFull} WHERE {matchCondOld}; " +
                            $"INSERT INTO {stagingTableFull} ({colList}) VALUES ({valListOld}); END");
                        queries.Add($"CREATE OR ALTER TRIGGER {trigPrefix}update_insert_new FOR {linkTableFull} AFTER UPDATE AS BEGIN " +
                            $"DELETE FROM {stagingTableFull} WHERE {matchCond}; " +
                            $"INSERT INTO {stagingTableFull} ({colList}) VALUES ({valList}); END");
                        queries.Add($"CREATE OR ALTER TRIGGER {trigPrefix}delete FOR {linkTableFull} BEFORE DELETE AS BEGIN " +
                            $"DELETE FROM {stagingTableFull} WHERE {matchCondOld}; " +
                            $"INSERT INTO {stagingTableFull} ({colList}) VALUES ({valListOld}); END");
                    }
                    break;
                default:
                    // Other products, SQLite among them, get a single empty entry, meaning no
                    // triggers.
                    queries.Add("");
                    break;
            }
            return queries;
        }

        // Notify observers of link table changes
        public static event Action<DataRow, string> LinkChangedEvent = (a, b) => { };

        /// <summary>
        /// Keeps both indexes in step with single-row edits. It runs under LinkTableLockObject and
        /// takes the MAC index lock, then the ID index lock. Rows in Deleted or Detached state and
        /// Commit or Rollback actions are ignored.
        /// </summary>
        internal static void LinkTable_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            try
            {
                lock (LinkTableLockObject)
                {
                    DataRow row = e.Row;
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached ||
                        e.Action == DataRowAction.Commit || e.Action == DataRowAction.Rollback)
                        return;

                    // Built the same way as in ReloadIndexedLinks, so equality checks compare like
                    // with like.
                    EslLink link = new EslLink(row.ItemArray, 0);

                    string oldId = null;

                    // Update _indexedLinksByMac
                    lock (IndexedLinksByMacLockObject)
                    {
                        // index by MAC address as that defines the link
                        if (IndexedLinksByMac.TryGetValue(link.MAC.Int64, out List<EslLink> linksToEslsWithAddress))
                        {
                            if (e.Action != DataRowAction.Delete)
                            {
                                // compare the contents to see if they are already the same
                                bool Exists = false;
                                foreach (EslLink OldLink in linksToEslsWithAddress)
                                {
                                    if (OldLink.Equals(link))
                                    {
                                        Exists = true;
                                        break;
                                    }
                                    if (OldLink.Match(link))
                                    {
                                        // The same link, but changed content
                                        Exists = true;
                                        oldId = OldLink.UniqueId;
                                        OldLink.UniqueId = link.UniqueId;
                                        OldLink.eVariant = link.eVariant;
                                        OldLink.Layer = link.Layer;
                                        break;
                                    }
                                }
                                if (!Exists)
                                {
                                    linksToEslsWithAddress.Add(link);
                                }
                            }
                            else
                            {
                                // Remove the first link without a layer or to the same layer
                                EslLink linkToRemove = linksToEslsWithAddress.Find(obj => obj.Layer is null || (link.Layer is not null && obj.Layer.Equals(link.Layer)));
                                if (linkToRemove is not null)
                                {
                                    oldId = linkToRemove.UniqueId;
                                    linksToEslsWithAddress.Remove(linkToRemove);
                                    // find the rows to the product to remove it
                                    if (linksToEslsWithAddress.Count == 0)
                                    {
                                        _indexedLinksByMac.Remove(link.MAC.Int64);
                                        linksToEslsWithAddress = null;
                                    }
                                }
                            }
                        } // if not found, and if not deleted, create a new entry
                        else if (e.Action != DataRowAction.Delete)
                        {
                            // A MAC seen for the first time gets a new one-element list, unless
                            // the action is Delete.
                            linksToEslsWithAddress = new List<EslLink>() { link };
                            _indexedLinksByMac.Add(link.MAC.Int64, linksToEslsWithAddress);
                        }
                    }

                    // Update _indexedLinksByID
                    lock (IndexedLinksByIdLockObject)
                    {
                        // first remove/update the old product link
                        List<EslLink> linksToEslsWithId = null;
                        if (oldId is not null && _indexedLinksByID.TryGetValue(oldId, out linksToEslsWithId))
                        {
                            // Looks in the old product's list for this MAC with an empty layer or
                            // the same layer. Example: the ID changes from A to B, so the entry
                            // leaves A's list (A is removed when emptied) and the link is added to
                            // B's. When the ID is unchanged, the method returns before queueing a
                            // shadow sync.
                            EslLink matchingEsl = linksToEslsWithId.Find(obj => obj.MAC.Equals(link.MAC) && (string.IsNullOrEmpty(obj.Layer) || (link.Layer is not null && obj.Layer.Equals(link.Layer))));
                            if (matchingEsl is not null)
                            {
                                // remove the assocation with the old product
                                if (e.Action == DataRowAction.Delete || !oldId.Equals(link.UniqueId))
                                {
                                    // Remove any ESL with the matching MAC, any layer will do
                                    linksToEslsWithId.Remove(matchingEsl);
                                    // find the rows to the product to remove it
                                    if (linksToEslsWithId.Count == 0)
                                    {
                                        _indexedLinksByID.Remove(oldId);
                                    }
                                }
                                else
                                {
                                    // created/updated link but nothing needs changing. This happens with a reload of the link file.
                                    return;
                                }
                            }
                        }

                        // add a link to the new product
                        if (e.Action != DataRowAction.Delete)
                        {
                            // _indexedLinksByID can be updated
                            if (_indexedLinksByID.TryGetValue(link.UniqueId, out linksToEslsWithId))
                            {
                                // compare the contents to see if they are already the same
                                if (!linksToEslsWithId.Exists(p => p.Equals(link)))
                                {
                                    linksToEslsWithId.Add(link);
                                }
                            }
                            else
                            {
                                // not found so create a new ID list
                                linksToEslsWithId = new List<EslLink>() { link };
                                _indexedLinksByID.Add(link.UniqueId, linksToEslsWithId);
                            }
                        }
                    }

                    // Queue a shadow sync of the product of a new or changed link
                    if (e.Action != DataRowAction.Delete)
                    {
                        // Runs for every non-delete change that reaches this point, including
                        // edits where the content was already equal.
                        ProductTableHelper.QueueShadowSync(link.UniqueId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced. The indexes may then be half-updated until the next
                // ReloadIndexedLinks.
                Trace.WriteLine("Update Indexed links failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Description exists only in memory. Every save and backup path removes it before writing.
        /// It is added once per freshly loaded table, because adding an existing column throws.
        /// </summary>
        private static void PostProcessLinksTable(DataTable links, bool forceCollationCheck = false)
        {
            DatabaseHelper.CheckCollation(forceCollationCheck);
            if (links is not null)
            {
                links.Columns.Add("Description", typeof(string));

                for (int i = 0; i < links.Rows.Count; i++)
                {
                    SetProductDescriptionForLinkRow(links.Rows[i]);
                }
                foreach (DataColumn column in links.Columns)
                {
                    column.ReadOnly = false;
                }
                // Key columns are made read-only, so an edit cannot change MAC or Layer in place.
                // A new key means a deleted row plus an added one.
                foreach (DataColumn column in links.PrimaryKey)
                {
                    column.ReadOnly = true;
                }
                
                // The indexes are rebuilt before AcceptChanges and read the filled rows.
                // AcceptChanges then clears the Modified state that the Description fill caused,
                // so SaveLinks and SaveCsvLinks see no pending edits.
                ReloadIndexedLinks(links);
                links.AcceptChanges();
                LinkTableSorter = new TableSorter(links);
            }
        }

        // Load a link file
        public static DataTable LoadCsvLinks(string linkedfile)
        {
            // Loads a CSV with the configured separator and normalizes its columns by count. Zero
            // columns gets ID, Variant and MAC added, three or four columns are renamed by
            // position, and any other count is rejected. Invalid MACs are logged and their rows
            // dropped, valid ones rewritten in canonical form. A missing file throws.
            DataTable link;
            if (File.Exists(linkedfile))
            {
                // don't use cache since link files are rarely used
                link = DatabaseHelper.LoadCsvDataTable(linkedfile, "links", DatabaseSettings.Default.Settings.FieldSeparatorChar, Settings.Default.Layering ? new string[] { "MAC", "Layer" } : new string[] { "MAC" }).Table;
                if (link == null)
                {
                    throw new Exception(string.Format("Link file {0} not valid", linkedfile));
                }

                if (link.Columns.Count == 0)
                {
                    link.Columns.Add("ID");
                    link.Columns.Add("Variant");
                    link.Columns.Add("MAC");
                }
                else if (link.Columns.Count == 3)
                {
                    link.Columns[0].ColumnName = "ID";
                    link.Columns[1].ColumnName = "Variant";
                    link.Columns[2].ColumnName = "MAC";
                }
                else if (link.Columns.Count == 4)
                {
                    link.Columns[0].ColumnName = "ID";
                    link.Columns[1].ColumnName = "Variant";
                    link.Columns[2].ColumnName = "MAC";
                    link.Columns[3].ColumnName = "Layer";
                }
                else
                {
                    throw new Exception(string.Format("Link file {0} not valid", linkedfile));
                }

                for (int i = 0; i < link.Rows.Count; i++)
                {
                    DataRow row = link.Rows[i];

                    // checking validity of the mac address
                    MAC_Address macAddress = new MAC_Address(row["MAC"].ToString());
                    if (macAddress.IsValid)
                    {
                        // MAC is at position 2 after the renaming above.
                        row[2] = macAddress.ToString();
                    }
                    else
                    {
                        // if not valid, delete that line and reduce number of lines in table
                        EslController.LogException("Invalid MAC address: " + row["MAC"].ToString() + " in link file");
                        row.Delete();
                        // Stepping i back revisits the same index, which holds the next row once
                        // the deleted row has left the collection.
                        i--;
                    }
                }

                // Ensure MAC is unique
                try
                {
                    // The key follows the file's column count, not the Layering setting. Duplicate
                    // MAC, or MAC plus Layer, values make the assignment throw, which is reported
                    // as duplicate MAC addresses.
                    if (link.Columns.Count == 4)
                    {
                        link.PrimaryKey = new DataColumn[] { link.Columns["MAC"], link.Columns["Layer"] };
                    }
                    else
                    {
                        link.PrimaryKey = new DataColumn[] { link.Columns["MAC"] };
                    }
                }
                catch
                {
                    throw new Exception(string.Format("Link file {0} contains duplicate MAC addresses!", linkedfile));
                }
            }
            else
            {
                throw new Exception(string.Format("Link file {0} not found!", linkedfile));
            }
            return link;
        }

        private static void ForwardLinkChangedEvent(DataRow row, string changeType)
        {
            LinkChangedEvent?.Invoke(row, changeType);
        }

        // Check whether the ESL's assigned ids no longer contain the id of the link
        internal static bool CheckForUndetectedLinkChanges(EslLink Link)
        {
            // Returns true when the ESL is unknown, has no assigned ID, or its ';'-separated ID
            // list lacks this link's ID. Example: Id "A;B" with UniqueId "C" gives true, and with
            // "B" gives false.
            EslImageInfo eslInfo = EslImageUpdater.EslList.GetItem(Link.MAC);
            if (eslInfo is null || !eslInfo.HasAssignedId || !eslInfo.Id.Split(';').Contains(Link.UniqueId))
            {
                return true;
            }
            // No change found
            return false;
        }

        // Save a link file
        public static void SaveCsvLinks(string linkFile, bool isModFile = false)
        {
            // Runs under the link lock. A null LinkTable throws. Only UnauthorizedAccessException
            // is logged as fatal and rethrown; any other exception passes to the caller unlogged.
            lock (LinkTableLockObject)
            {
                try
                {
                    if (LinkTable == null)
                    {
                        throw new Exception(linkFile + " not found");
                    }
                    // Change-journal mode writes one line per pending row: "D;;;MAC" for a
                    // deletion, "I;id;variant;MAC" for an addition and "R;id;variant;MAC" for a
                    // modification, with ";Layer" appended when layering is on. Afterwards
                    // LinkTable.AcceptChanges marks everything as saved.
                    if (isModFile)
                    {
                        DataTable changes = LinkTable.GetChanges();
                        if (changes != null)
                        {
                            if (changes.Columns.Contains("Description"))
                            {
                                changes.Columns.Remove("Description");
                            }
                            // try save the file
                            StreamWriter file = new StreamWriter(linkFile, false, System.Text.Encoding.UTF8)
                            {
                                // Set the CRLF depending on OS
                                NewLine = Environment.NewLine
                            };
                            if (file != null)
                            {
                                foreach (DataRow row in changes.Rows)
                                {
                                    if (row.RowState != DataRowState.Unchanged)
                                    {
                                        if (row.RowState == DataRowState.Deleted)
                                        {
                                            // A deleted row's values cannot be read, so its
                                            // changes are rejected to read MAC and Layer, and the
                                            // row is deleted again. This acts on the GetChanges
                                            // copy, not on LinkTable.
                                            row.RejectChanges();
                                            file.WriteLine($"D;;;{row.ItemArray[2]}{(Settings.Default.Layering ? $";{row.ItemArray[3]}" : "")}");
                                            row.Delete();
                                        }
                                        else
                                        {
                                            EslLink link = new EslLink(row.ItemArray, 0);
                                            if (row.RowState == DataRowState.Added)
                                            {
                                                file.WriteLine($"I;{link.UniqueId};{link.Variant};{link.MAC}{(Settings.Default.Layering ? $";{row.ItemArray[3]}" : "")}");
                                            }
                                            else if (row.RowState == DataRowState.Modified)
                                            {
                                                file.WriteLine($"R;{link.UniqueId};{link.Variant};{link.MAC}{(Settings.Default.Layering ? $";{row.ItemArray[3]}" : "")}");
                                            }
                                        }
                                    }
                                }
                                file.Close();
                            }
                            // The changes are written to the file now be considered saved
                            LinkTable.AcceptChanges();
                        }
                    }
                    else
                    {
                        // Full mode writes a copy of the whole table, without Description, and
                        // leaves LinkTable's pending changes untouched.
                        DataTable filteredLinks = LinkTable.Copy();
                        // remove unused column
                        if (filteredLinks.Columns.Contains("Description"))
                        {
                            filteredLinks.Columns.Remove("Description");
                        }
                        DatabaseHelper.CreateCSVFile(filteredLinks, linkFile);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    EslController.LogFatalException("Could not save '" + linkFile + "'. Please verify you have full read/write access in the configured Input-folder!", "Warning");
                    throw new Exception(ex.Message);
                }
            }
        }

        public static void SaveLinks()
        {
            lock (LinkTableLockObject)
            {
                // Refuses to save while the staging table still holds rows, so new edits are not
                // mixed with unprocessed ones. When logging is disabled the staging table is null
                // and the check is skipped.
                using (DataTable staging = LinkStagingTable)
                {
                    if (LinkStagingTable is not null && LinkStagingTable.Rows.Count > 0)
                    {
                        EslController.LogFatalException("Could not save links, because the links staging table was not empty. Please wait a few seconds before trying again!", "Warning");
                        return;
                    }
                    DataTable changes = LinkTable.GetChanges();

                    // remove unused column
                    if (changes is not null)
                    {
                        if (changes.Columns.Contains("Description"))
                        {
                            changes.Columns.Remove("Description");
                        }
                    }
                    // There's changes so use these to update the link table
                    if (changes is not null)
                    {
                        // Changes accepted
                        LinkTable.RejectChanges();
                        DatabaseHelper.SaveToStagingTable(changes, DatabaseSettings.Default.Settings.Tables.LinkStaging);
                    }
                    else
                    {
                        // use the existing table to update the staging table
                        DataTable filteredLinks = LinkTable.Copy();
                        // remove unused column
                        if (filteredLinks.Columns.Contains("Description"))
                        {
                            filteredLinks.Columns.Remove("Description");
                        }
                        UpdateLinkStagingTable(filteredLinks);
                    }
                }
            }
        }

        /// <summary>
        /// Both the layering switch and the reload run only when switching succeeds. The reload
        /// adds back the Description column and the sorter that the switch does not restore.
        /// </summary>
        public static bool EnableLayeringAndReloadLinks()
        {
            if (!EnableLayering())
                return false;
            ReloadLinks();
            return true;
        }

        // Enable layering in the links table. Existing links are given
        // no layer so the first item is shown.
        internal static bool EnableLayering()
        {
            // The order matters. Pending staging rows are applied and a CSV backup is written
            // first. Then Layering is saved as true, and only after that are the tables recreated,
            // because CreateLinkTable and CreateLinkStagingTable read Layering to choose their
            // schema.
            try
            {
                EslDatabaseWatcher.ProcessLinkStagingTable(LinkStagingTable, true);

                // backup first
                string path = Path.Combine(Settings.Default.NormalizedOutputFolder, "Log");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                SaveCsvLinks(Path.Combine(path, $"links_layering_pre-enabling_backup_{DateTime.Now:yyyyMMdd_HHmmss}.csv"), false);

                lock (LinkTableLockObject)
                {
                    // Turn on layering
                    Settings.Default.Layering = true;
                    SettingsManager.Save();

                    // Must recreate the tables
                    if (LinkTable is not null)
                    {
                        // Update the tables to include the layering column.
                        if (!LinkTable.Columns.Contains("Layer"))
                        {
                            // LinkTableLockObject is already held by this thread, and Monitor
                            // locks are reentrant, so this does not block.
                            lock (LinkTableLockObject)
                            {
                                // Description is removed so the in-memory columns match the
                                // staging table's, because UpdateLinkStagingTable copies columns
                                // by position and name.
                                if (LinkTable.Columns.Contains("Description"))
                                    LinkTable.Columns.Remove("Description");

                                // add column
                                LinkTable.Columns.Add("Layer");
                                // fill the column with no layers
                                foreach (DataRow row in LinkTable.Rows)
                                {
                                    // Existing links get the empty layer, which FindLinkRow also
                                    // uses when no layer is given.
                                    row["Layer"] = "";
                                }
                                // must recreate the primary key
                                LinkTable.PrimaryKey = new DataColumn[] { LinkTable.Columns["MAC"], LinkTable.Columns["Layer"] };

                                // recreate and reload link tables
                                using (var db = new DbConn(DatabaseSettings.Default.LoggingConnection))
                                {
                                    // must drop and recreate it since sqllite does not support alter column statements
                                    DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.Link);
                                    DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.LinkStaging);
                                    // Both tables are dropped and recreated with the Layer column.
                                    // The in-memory table, now with Layer, is then replicated into
                                    // the new staging table. UpdateLinkStagingTable also accepts
                                    // each row it copies.
                                    CreateLinkTable();
                                    CreateLinkStagingTable();

                                    // reload the staging link table
                                    UpdateLinkStagingTable(LinkTable);
                                }
                            }
                        }
                        else
                        {
                            // Fix the column in the staging table but this should never happen so log it
                            if (LinkStagingTable is not null && !LinkStagingTable.Columns.Contains("Layer"))
                            {
                                // The staging table is only rebuilt when it is empty. Pending rows
                                // would be lost in the rebuild, so the method gives up instead.
                                if (LinkStagingTable.Rows.Count != 0)
                                {
                                    EslController.LogException($"Could not add layering column to LinkStaging table, unprocessed items found.");
                                    return false;
                                }

                                // Must drop and recreate the staging table
                                DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.LinkStaging);
                                CreateLinkStagingTable();
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                LinkTable = null;

                // Reloaded from the recreated link table and keyed on MAC plus Layer.
                // PostProcessLinksTable is not called here, so this table has no Description
                // column until the next ReloadLinks.
                LinkTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Link, "*");
                if (LinkTable.PrimaryKey is not { Length: > 0 })
                {
                    try
                    {
                        LinkTable.PrimaryKey = new DataColumn[] { LinkTable.Columns["MAC"], LinkTable.Columns["Layer"] };
                    }
                    catch
                    {
                        throw new Exception(string.Format("Table {0} contains duplicate links! Layer+MAC must be unique", DatabaseSettings.Default.Settings.Tables.Link));
                    }
                }

                // The indexes are rebuilt over the reloaded table before the staging table is
                // processed again with the layer column in place.
                ReloadIndexedLinks(LinkTable);

                // Update the staging table now that there is a layer column
                EslDatabaseWatcher.ProcessLinkStagingTable(LinkStagingTable, true);
                return true;
            }
            catch (Exception ex)
            {
                EslController.LogException("Enable layering: " + ex.Message);
                return false;
            }
        }

        public static bool DisableLayeringAndReloadLinks()
        {
            if (!DisableLayering())
                return false;
            ReloadLinks();
            return true;
        }

        /// <summary>
        /// Mirrors EnableLayering: a backup is written first, then Layering is saved as false
        /// before the tables are recreated, so their schema has no Layer column.
        /// </summary>
        private static bool DisableLayering()
        {
            try
            {
                string path = Path.Combine(Settings.Default.NormalizedOutputFolder, "Log");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                SaveCsvLinks(Path.Combine(path, $"links_layering_pre-disabling_backup_{DateTime.Now:yyyyMMdd_HHmmss}.csv"), false);

                lock (LinkTableLockObject)
                {
                    // Turn off layering, assume the first link is the one to keep
                    Settings.Default.Layering = false;
                    SettingsManager.Save();
                    // Must recreate the tables
                    if (LinkTable is not null)
                    {
                        // Update the tables to remove the layering columns
                        if (LinkTable.Columns.Contains("Layer"))
                        {
                            lock (LinkTableLockObject)
                            {
                                // ensure layer colum is removed and the first link for the mac table is the one used
                                DataRow[] newLinks = LinkTable.Copy().Rows.Cast<DataRow>().GroupBy(row => (row["MAC"])).Select(p => p.First()).ToArray();

                                // recreate and reload link tables
                                DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.Link);
                                DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.LinkStaging);
                                CreateLinkTable();
                                CreateLinkStagingTable();

                                LinkTable = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Link, "*");
                                // The reloaded table is ID, Variant, MAC, then the added
                                // Description. Source index 4 is Description in the layered layout
                                // ID, Variant, MAC, Layer, Description, so each new row carries
                                // its description over.
                                LinkTable.Columns.Add("Description", typeof(string));
                                if (LinkTable is not null)
                                {
                                    // add the single layer links
                                    if (newLinks.Length > 0)
                                    {
                                        foreach (DataRow row in newLinks)
                                        {
                                            DataRow newRow = LinkTable.NewRow();
                                            newRow.ItemArray = new object[] { row[0], row[1], row[2], row[4] };
                                            LinkTable.Rows.Add(newRow);
                                        }
                                    }
                                }
                                // update the staging tables
                                SaveLinks();
                            }
                        }
                        else
                        {
                            // Fix the column in the staging table but this should never happen so log it
                            if (LinkStagingTable is not null && LinkStagingTable.Columns.Contains("Layer"))
                            {
                                if (LinkStagingTable.Rows.Count != 0)
                                {
                                    EslController.LogException($"Could not remove layering column from LinkStaging table, unprocessed items found.");
                                    return false;
                                }

                                // Must drop and recreate the staging table
                                DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.LinkStaging);
                                CreateLinkStagingTable();
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                ReloadIndexedLinks(LinkTable);

                // Update the staging table after the rebuild
                EslDatabaseWatcher.ProcessLinkStagingTable(LinkStagingTable, true);

                return true;
            }
            catch (Exception ex)
            {
                EslController.LogException("Disabled layering: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A blank staging name is filled into the passed settings as the link name plus "_STAGING"
        /// for Oracle or "_staging" otherwise. Without layering the column text is "[ID]
        /// VARCHAR(40),[Variant] VARCHAR(16),[MAC] VARCHAR(16) NOT NULL PRIMARY KEY,[DELETE]
        /// VARCHAR(1)". With layering, Layer VARCHAR(42) DEFAULT '' comes before DELETE and PRIMARY
        /// KEY([MAC],[Layer]) is appended.
        /// </summary>
        public static List<string> BuildCreateLinkStagingTableQueries(DatabaseSettings databaseSettings, Connection connection)
        {
            string postfix;
            switch (databaseSettings.DataConnection.Sql.SqlFormat)
            {
                case DBaseType.Oracle:
                    // use _Oracle version of staging table name
                    postfix = "_STAGING";
                    break;
                default:
                    postfix = "_staging";
                    break;
            }
            if (String.IsNullOrWhiteSpace(databaseSettings.Settings.Tables.LinkStaging))
            {
                databaseSettings.Settings.Tables.LinkStaging = databaseSettings.Settings.Tables.Link + postfix;
            }

            List<string> queries = new List<string>();
            string query = string.Format("[ID] VARCHAR(40),[Variant] VARCHAR(16),[MAC] VARCHAR(16) NOT NULL" +
                                                                (Settings.Default.Layering ? ", [Layer] VARCHAR(42) DEFAULT ''," :
                                                                  " PRIMARY KEY,") +
                                                            "[DELETE] VARCHAR(1)" +
                                                                (Settings.Default.Layering ? $",PRIMARY KEY([MAC],[Layer])" : "")
            );
            queries.AddRange(DatabaseHelper.BuildCreateSqlTableQueries(databaseSettings.Settings.Tables.LinkStaging, query, connection));
            return queries;
        }

        // create a new link table
        public static void CreateLinkTable()
        {
            // Does nothing when no link table name is configured. The columns match the staging
            // table's except that ID and Variant are NOT NULL and there is no DELETE flag. The key
            // is MAC, or MAC plus Layer.
            if (!String.IsNullOrEmpty(DatabaseSettings.Default.Settings.Tables.Link))
            {
                string query = string.Format("[ID] VARCHAR(40) NOT NULL,[Variant] VARCHAR(16) NOT NULL,[MAC] VARCHAR(16) NOT NULL" +
                    (Settings.Default.Layering ? ", [Layer] VARCHAR(42) DEFAULT '', PRIMARY KEY([MAC],[Layer])" : " PRIMARY KEY"));
                DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.Link, query);
            }
        }

        // create a new link staging table
        public static void CreateLinkStagingTable(DatabaseSettings databaseSettings = null, Connection connection = null)
        {
            // Missing arguments fall back to the default settings and the staging table's
            // connection. The staging name may be filled into the settings while the queries are
            // built.
            databaseSettings = databaseSettings ?? DatabaseSettings.Default;
            connection = connection ?? DatabaseHelper.GetConnection(databaseSettings.Settings.Tables.LinkStaging, databaseSettings);
            var queries = BuildCreateLinkStagingTableQueries(databaseSettings, connection);
            using (DbConn db = new DbConn(connection))
            {
                foreach (var query in queries)
                {
                    db.ExecuteNonQuery(query);
                }
            }
        }

        // return a list of links that have not been detected for the cleanup period
        public static List<EslLink> FindInactiveLinks(TimeSpan? cutoff = null)
        {
            // Reloads the links with a backup, then reads the label status table. When that table
            // is empty the method returns null rather than an empty list. Any failure is rethrown
            // wrapped in a cleanup message.
            lock (LinkTableLockObject)
            {
                List<EslLink> inactiveLinks = null;
                // by default use the configured clean up period
                cutoff ??= TimeSpan.FromDays(EslControl.Properties.Settings.Default.CleanUpPeriod);
                try
                {
                    DataTable links = ReloadLinks(false, true);
                    // check the status table is available
                    if (LabelStatusHelper.ReadLabelStatusTable(true).Rows.Count > 0)
                    {
                        inactiveLinks = new List<EslLink>();
                        foreach (DataRow link in links.Rows)
                        {
                            EslLink l = new EslLink(link.ItemArray, 0);
                            // get the ESL label info link
                            EslImageInfo info = new EslImageInfo();
                            LabelStatusHelper.ReadLabelStatus(ref info, l.MAC);
                            // A link is inactive only when info, poll and image times are all
                            // older than the cutoff. Example: with 30 days, LastInfo 40 days ago
                            // but LastPoll 10 days ago keeps the link active.
                            if ((DateTime.Now - info.LastInfo) > cutoff
                             && (DateTime.Now - info.LastPoll) > cutoff
                             && (DateTime.Now - info.LastImage) > cutoff)
                            {
                                inactiveLinks.Add(l);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to clean up link table: " + ex.Message);
                }
                return inactiveLinks;
            }
        }

        public static DataRow FindLinkRow(EslLink link)
        {
            if (link?.MAC is null)
                return null;

            return FindLinkRow(link.MAC.ToString(), link.Layer);
        }

        public static DataRow FindLinkRow(string mac, string layer = null)
        {
            // Rows.Find needs exactly as many values as the primary key has columns, in key order:
            // MAC, then Layer. The Layering setting and the table's key must therefore agree. A
            // null layer is looked up as the empty layer.
            if (string.IsNullOrEmpty(mac) || LinkTable is null || LinkTable.Rows.Count == 0)
                return null;

            if (EslControl.Properties.Settings.Default.Layering)
            {
                return LinkTable.Rows.Find(new object[] { mac, layer ?? "" });
            }
            else
            {
                return LinkTable.Rows.Find(new object[] { mac });
            }
        }

        // fill in the description column in the link table from the product
        private static void SetProductDescriptionForLinkRow(DataRow row, string description = null)
        {
            // if the description is null then get the description for the id
            if (description is null)
            {
                // Without an explicit description, the product's description is looked up by the
                // row's ID.
                description = ProductTableHelper.GetProductDescription(row["ID"].ToString());
            }
            row["Description"] = description;
        }

        // replicate the complete link table to the staging table
        private static void UpdateLinkStagingTable(DataTable links)
        {
            // Replicates every row into staging in one transaction. Column 2 (MAC), plus Layer
            // when layering is on and the table has that column, decides whether a row is inserted
            // or updated. Each row is accepted as it is copied. Any failure rolls back and is
            // rethrown.
            lock (LinkTableLockObject)
            {
                bool insert = true;
                // Column 2 (MAC) decides between insert and update. With layering, the Layer
                // column is part of the condition as well.
                string checkColumn = links.Columns[2].ColumnName;
                bool checkLayer = Settings.Default.Layering && links.Columns.Contains("Layer");
                string linkStagingFull = DatabaseHelper.GetFullyQualifiedTableName(DatabaseSettings.Default.Settings.Tables.LinkStaging);
                // With SQLite logging and the Staging option, the transaction runs on the data
                // connection; otherwise it runs on the logging connection.
                using (var db = new DbConn((DatabaseSettings.Default.Settings.Data.Option & DataOption.Staging) != 0 && DatabaseSettings.Default.LoggingConnection.Sql.SqlFormat == DBaseType.SQLite ? DatabaseSettings.Default.DataConnection : DatabaseSettings.Default.LoggingConnection))
                {
                    db.BeginTransaction();
                    try
                    {
                        foreach (DataRow row in links.Rows)
                        {
                            insert = true;
                            // Quotes are doubled inside the literal, so a value such as a'b
                            // becomes 'a''b'.
                            string updateCondition = "[" + checkColumn + "]='" + row[checkColumn]?.ToString().Replace("'", "''") + "'";
                            if (checkLayer)
                            {
                                updateCondition += " AND [Layer]='" + row["Layer"]?.ToString().Replace("'", "''") + "'";
                            }
                            // A row is inserted when no staging row matches the condition, and
                            // updated otherwise.
                            insert = db.ExecuteScalar("SELECT COUNT(*) FROM " + linkStagingFull + " WHERE " + updateCondition) == 0;
                            row.AcceptChanges();
                            string query = UpdateLinkStagingQuery(DatabaseSettings.Default.Settings.Tables.LinkStaging, links, insert, row, updateCondition, db.DbaseType);
                            db.ExecuteNonQuery(query);
                        }
                        db.Commit();
                    }
                    catch
                    {
                        try 
                        {
                            db.Rollback();
                        } 
                        catch 
                        {
                        }
                        throw;
                    }
                }
            }
        }

        // update a link row and return the sql query string
        private static string UpdateLinkStagingQuery(string tableName, DataTable table, bool insert, DataRow row, string condition, DBaseType dBaseType)
        {
            // Must handle parameters properly to avoid isssues with escaped characters.
            if (insert)
            {
                // Columns are added by position under the names of the source table's columns. The
                // source table must therefore have the staging columns without DELETE, which is
                // why callers remove Description first.
                DatabaseHelper.Insert insertStaging = new DatabaseHelper.Insert(tableName, dBaseType);
                // fill the fields
                for (int i = 0; i < row.ItemArray.Length; i++)
                {
                    insertStaging.Add(table.Columns[i].ColumnName, row[i], dBaseType);
                }
                return insertStaging.ToString();
            }
            else
            {
                DatabaseHelper.Update updateStaging = new DatabaseHelper.Update(tableName, condition, dBaseType);
                for (int i = 0; i < row.ItemArray.Length; i++)
                {
                    updateStaging.Add(table.Columns[i].ColumnName, row[i]);
                }
                return updateStaging.ToString();
            }
        }

        public static bool LinkStagingAndTriggersOK
        {
            get
            {
                // An unset flag counts as false. Both getters return true when the logging
                // connection is not OK, so this is also true in that case.
                return LinkStagingOK.GetValueOrDefault() && LinkTriggersOK.GetValueOrDefault();
            }
        }

        // if features are manually created or deleted then reset the ok flag to force a check
        public static void ResetStagingAndTriggerCheck()
        {
            // Clearing both caches forces a fresh check on the next read, and lets ReloadLinks run
            // its one-time trigger setup again.
            LinkStagingOK = null;
            LinkTriggersOK = null;
        }

    }
}
