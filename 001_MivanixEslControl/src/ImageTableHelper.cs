/*
 * Keeps an in-memory copy of the image table, keyed by MAC and page, and records pending database
 * work in two side collections. Callers change rows through the update and delete methods, which
 * only touch memory. They record per-column change flags under a "MAC|PAGE_ID" key, or add that
 * key to a pending-delete set. UpdateImageTable later writes the deletes first and then the
 * flagged changes to the database. ReadImageTable(true) must run first: it loads the table, sets
 * the primary key and enables every other method through UpdateImagesEnabled. All of this state is
 * static and guarded by ImageTableLockObject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Mivanix.EslControl
{
    public class ImageTableHelper
    {
        /// <summary>
        /// Starts with an empty handler, so the invoke in ForwardImageChangedEvent always has a
        /// target even when nobody has subscribed.
        /// </summary>
        public static event Action<DataRow, string> ImageChangedEvent = (a, b) => { };
        /// <summary>
        /// Only ReadImageTable sets this flag, after a successful load. While it is false, the
        /// query, update and persist methods return empty or false results without touching the
        /// table.
        /// </summary>
        private static bool UpdateImagesEnabled = false;
        private static DataTable? _dtImages = null;
        /// <summary>
        /// Maps a row key from BuildImageKey to one flag per table column; a true flag marks that
        /// column as changed for the next UpdateData call in UpdateImageTable. ReadImageTable
        /// pre-fills it with all-false entries for every loaded row.
        /// </summary>
        private static Dictionary<string, bool[]> _dtImagesChanges = new Dictionary<string, bool[]>();
        /// <summary>
        /// Keys of rows queued for deletion. The rows stay in _dtImages until UpdateImageTable
        /// removes them, so readers must check this set to treat them as gone.
        /// </summary>
        private static readonly HashSet<string> _dtImagesDeletes = new HashSet<string>();
        /// <summary>
        /// Every method that locks uses this one monitor, and monitors are re-entrant. Methods such
        /// as CleanupImageTable can therefore call DeleteRowsFromImageTable, which locks again, on
        /// the same thread.
        /// </summary>
        public static readonly object ImageTableLockObject = new object();
        private static DataTableObserver? _imageTableObserver;
        /// <summary>
        /// Returns the cached table without reloading or locking; it is null until
        /// ReadImageTable(true) has loaded one.
        /// </summary>
        public static DataTable? ImageTable => ReadImageTable(false);
        public static string[] ImagesColumns = { "MAC", "PAGE_ID", "IMAGE_ID", "STATUS", "MD5", "LED", "NFC", "BUTTON" };

        /// <summary>
        /// Marks image rows for deletion whose MACs are no longer present in the Link table.
        /// Returns the in-memory ESL entries belonging to those rows.
        /// </summary>
        public static List<EslImageInfo> CleanupImageTable()
        {
            // The result is empty when updates are disabled, so callers can always iterate it.
            List<EslImageInfo> deleteItems = new List<EslImageInfo>();
            if (!UpdateImagesEnabled) return deleteItems;

            // Snapshot of MACs currently present in the Link table.
            HashSet<ulong> linkedMacs = LinkTableHelper.LinkedMacsSnapshot();

            // Rows are only gathered inside the loop and passed to DeleteRowsFromImageTable
            // afterwards. That call only records their keys, so the Rows collection being
            // enumerated is never changed.
            lock (ImageTableLockObject)
            {
                List<DataRow> deleteRows = new List<DataRow>();

                foreach (DataRow imageRow in ImageTable!.Rows)
                {
                    // Rows already deleted or detached from the DataTable cannot be read by column
                    // and are not candidates.
                    if (imageRow.RowState == DataRowState.Deleted || imageRow.RowState == DataRowState.Detached)
                        continue;

                    MAC_Address mac = new MAC_Address(imageRow["MAC"].ToString()!);
                    // The check is against the snapshot taken above. A MAC linked after the
                    // snapshot is still treated as unlinked for this pass.
                    if (!linkedMacs.Contains(mac.Int64))
                    {
                        EslImageInfo? eslInfo = EslImageUpdater.EslList.GetItem(mac);
                        string? linkedImageId = eslInfo?.Id;
                        string localImageId = linkedImageId;
                        // A row whose MAC has no entry in EslList is never marked, because eslInfo
                        // is null.
                        if (eslInfo is not null && (!eslInfo.IsLinked || (eslInfo.Id?.Equals(localImageId) ?? false)))
                        {
                            // One tag can own several page rows, so its info object is added to
                            // the result only once while every page row is queued.
                            if (!deleteItems.Contains(eslInfo))
                                deleteItems.Add(eslInfo);
                            deleteRows.Add(imageRow);
                        }
                    }
                }

                DeleteRowsFromImageTable(deleteRows);
            }

            return deleteItems;
        }

        public static void DeleteRowsFromImageTable(List<DataRow> DeleteRows)
        {
            lock (ImageTableLockObject)
            {
                foreach (DataRow row in DeleteRows)
                {
                    // The key is built from the row's own primary key, which is MAC then PAGE_ID,
                    // for example "A1B2|3".
                    string changeKey = BuildImageKey(row, row.Table.PrimaryKey!);
                    _dtImagesDeletes.Add(changeKey);
                    // Dropping the change entry keeps UpdateImageTable from writing modified
                    // columns for a row it is about to delete.
                    if (_dtImagesChanges.ContainsKey(changeKey))
                        _dtImagesChanges.Remove(changeKey);
                }
            }
        }

        private static string BuildImageKey(DataRow row, DataColumn[] pk)
        {
            // Joins the primary-key values with "|" in key order. For MAC "A1B2" and page 3 this
            // gives "A1B2|3", which is the format HasImageInDatabase builds by hand and
            // UpdateImageTable parses back.
            return string.Join("|", pk.Select(c => row[c].ToString()!));
        }

        private static void ForwardImageChangedEvent(DataRow row, string changeType)
        {
            // Wired up in ReadImageTable through AttachObserver, so table changes reach
            // ImageChangedEvent subscribers.
            ImageChangedEvent?.Invoke(row, changeType);
        }

        // Marks in-memory image rows for a specific MAC whose pageId is NOT in the
        // supplied keep set for deletion. pageIdsToKeep == null means "keep no pages".
        // Returns true if any rows were marked for deletion (and thus need DB persistence).
        public static bool ProcessImageDeletesForMac(MAC_Address mac, IEnumerable<byte>? pageIdsToKeep = null)
        {
            // This null check runs outside the lock; the table reference itself is only replaced
            // under the lock in ReadImageTable.
            if (_dtImages == null) return false;
            string macStr = mac.ToString();
            // A null keep list becomes an empty set, so every page of the MAC is queued. For
            // example, with pages 0, 1 and 2 stored and a keep list of {0}, pages 1 and 2 are
            // queued and the method returns true.
            HashSet<byte> keepPages = pageIdsToKeep != null
                ? new HashSet<byte>(pageIdsToKeep)
                : new HashSet<byte>();

            lock (ImageTableLockObject)
            {
                var rowsToDelete = _dtImages.Rows.Cast<DataRow>()
                    .Where(r => r.RowState != DataRowState.Deleted
                             && r["MAC"].ToString() == macStr
                             && !keepPages.Contains(Convert.ToByte(r["PAGE_ID"])))
                    .ToList();

                DeleteRowsFromImageTable(rowsToDelete);
                // The result only says whether keys were queued; nothing is written to the
                // database until UpdateImageTable runs.
                return rowsToDelete.Count > 0;
            }
        }

        /// <summary>
        /// Checks if a given MAC address exists in the dataable
        /// </summary>
        /// <param name="mac">The MAC address to be checked</param>
        /// <returns>TRUE if the MAC address is found in the DB, otherwise FALSE</returns>
        public static bool HasImageInDatabase(MAC_Address mac, ushort pageId = 0)
        {
            if (!UpdateImagesEnabled) return false;
            if (ImageTable == null) return false;

            // A row pending deletion is treated as absent even though it is still
            // physically in the DataTable.
            string key = $"{mac}|{pageId}";
            // The key must match the BuildImageKey format exactly, so mac.ToString() has to
            // produce the same text that is stored in the MAC column.
            if (_dtImagesDeletes.Contains(key))
                return false;

            // Rows.Contains searches by the primary key, so it needs the key that ReadImageTable
            // sets on the loaded table.
            return ImageTable.Rows.Contains(new object[] { mac.ToString(), pageId });
        }

        public static List<EslImage> GetAllImagesForDatabase(MAC_Address mac)
        {
            List<EslImage> images = new List<EslImage>();
            if (!UpdateImagesEnabled) return images;
            if (ImageTable == null) return images;

            string macStr = mac.ToString();
            lock (ImageTableLockObject)
            {
                DataRowCollection rows = ImageTable.Rows;
                // Returns from inside the lock with the empty list; the lock is released on the
                // way out.
                if (rows == null || rows.Count == 0)
                    return images;

                for (int i = 0; i < rows.Count; i++)
                {
                    DataRow row = rows[i];
                    // Deleted rows still appear in Rows, but reading their columns throws, so they
                    // are skipped before any value is read.
                    if (row.RowState == DataRowState.Deleted)
                        continue;

                    if (row["MAC"].ToString() != macStr)
                        continue;

                    // Skip in-memory rows already flagged for DB deletion.
                    string imageKey = BuildImageKey(row, row.Table.PrimaryKey!);
                    if (_dtImagesDeletes.Contains(imageKey))
                        continue;

                    // Rows with a null Image column are still returned here, unlike
                    // GetImageFromDatabase, so callers get placeholder rows too.
                    images.Add(new EslImage(row));
                }
            }

            return images;
        }

        /// <summary>
        /// Reads an image for a given MAC address from the dataable
        /// </summary>
        /// <param name="mac">The MAC address of the image to be read</param>
        /// <returns>If found, the image otherwise NULL</returns>
        public static EslImage? GetImageFromDatabase(MAC_Address mac, ushort pageId = 0)
        {
            // Returns null for MACs that are unknown, pending deletion, or looked up while updates
            // are disabled.
            if (!HasImageInDatabase(mac, pageId)) return null;

            object[] keys = { mac.ToString(), pageId };
            if (!ImageTable!.Rows.Contains(keys)) return null;

            var dataRow = ImageTable!.Rows.Find(keys);
            // The page-0 placeholder rows that UpdateImageInTable writes without image bytes have
            // a DBNull Image, so they count as "no image" here.
            if (dataRow is null || Convert.IsDBNull(dataRow["Image"])) return null;

            return new EslImage(dataRow);
        }

        /// <summary>
        /// Reads an image for a given MAC address from the dataable
        /// </summary>
        /// <param name="mac">The MAC address of the image to be read</param>
        /// <returns>If found, the row containing the image</returns>
        public static bool GetImageFromDatabase(MAC_Address mac, out DataRow? row, ushort pageId = 0)
        {
            row = null;
            // Same checks as the overload above, but hands back the DataRow itself. The row stays
            // inside the shared table, so changes to it must be made under ImageTableLockObject.
            if (!HasImageInDatabase(mac, pageId)) return false;

            object[] keys = { mac.ToString(), pageId };
            if (!ImageTable!.Rows.Contains(keys)) return false;

            row = ImageTable!.Rows.Find(keys);
            if (row is null || Convert.IsDBNull(row["Image"])) return false;

            return true;
        }

        /// <summary>
        /// Updates the update status flags in the image datatable for a given MAC address
        /// </summary>
        /// <param name="mac">The MAC address of the image datarow to be updated</param>
        /// <param name="updateFlags">The updateflags value</param>
        /// <returns>TRUE is the Update Flags have changed, otherwise FALSE</returns>
        public static bool UpdateImageStatusInTable(MAC_Address mac, ushort page, UpdateFlags updateFlags)
            => UpdateImageStatusInTable(mac, page, updateFlags, null, out _);

        /// <summary>
        /// Conditional overload: only proceeds when expectedImageId matches the current
        /// IMAGE_ID for the given (mac, pageId) row.  Sets imageIdMismatch = true when
        /// the row exists but the IDs differ.
        /// </summary>
        public static bool UpdateImageStatusInTable(MAC_Address mac, ushort page, UpdateFlags updateFlags,
                                                    int? expectedImageId, out bool imageIdMismatch)
        {
            imageIdMismatch = false;
            if (!UpdateImagesEnabled || _dtImages == null) return false;

            try
            {
                lock (ImageTableLockObject)
                {
                    object[] keys = { mac.ToString(), page };
                    DataRow? dataRow = _dtImages.Rows.Find(keys);
                    if (dataRow is null) return false;

                    // If the caller requests an ID check, validate it under the same lock.
                    if (expectedImageId.HasValue)
                    {
                        // A non-numeric stored IMAGE_ID is also reported as a mismatch, so the
                        // status is only changed when the stored ID parses and is equal.
                        if (!int.TryParse(dataRow["IMAGE_ID"].ToString()!, out int storedId)
                            || storedId != expectedImageId.Value)
                        {
                            imageIdMismatch = true;
                            return false;
                        }
                    }

                    bool parsed = Int32.TryParse(dataRow["STATUS"].ToString()!, out int value);
                    // If the stored status already equals the new flags, the method returns false
                    // and records no change flag, so writing the same status twice causes no
                    // database write.
                    if (parsed && value == (int)updateFlags) return false;

                    // Only the STATUS column is flagged below, so UpdateData persists just that
                    // column for this row unless other flags were already set.
                    dataRow["STATUS"] = updateFlags;

                    bool[]? changedFlags = null;
                    string changeKey = BuildImageKey(dataRow, _dtImages.PrimaryKey!);
                    if (!_dtImagesChanges.ContainsKey(changeKey))
                    {
                        changedFlags = new bool[_dtImages.Columns.Count];
                        _dtImagesChanges.Add(changeKey, changedFlags);
                    }
                    else
                    {
                        changedFlags = _dtImagesChanges[changeKey];
                    }

                    changedFlags[DatabaseHelper.GetSqlColumnNr(_dtImages, "STATUS")] = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure while finding or writing the row is logged against the MAC and
                // reported as "no change".
                EslController.LogException(mac, $"Error: Could not update image status ({ex.Message})");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates the ELS image in the image datatable for a given MAC address
        /// </summary>
        /// <param name="mac">The MAC address of the datarow to be updated</param>
        /// <param name="eslImage">The new EslImage of the datarow to be updated</param>
        /// <returns>TRUE is the image has changed, otherwise FALSE</returns>
        public static bool UpdateImageInTable(MAC_Address mac, ref EslImageInfo eslInfo, ref EslImage eslImage)
            => UpdateImageInTable(mac, ref eslInfo, ref eslImage, out _);

        /// <summary>
        /// Returns true only when the row was created, rewritten or cleared. matchesCompletedImage
        /// is true only when the new image equals the stored one and the stored status is
        /// Completed.
        /// </summary>
        internal static bool UpdateImageInTable(MAC_Address mac, ref EslImageInfo eslInfo, ref EslImage eslImage,
                                                 out bool matchesCompletedImage)
        {
            matchesCompletedImage = false;
            if (!UpdateImagesEnabled || _dtImages == null) return false;

            try
            {
                lock (ImageTableLockObject)
                {
                    string macKey = mac.ToString();
                    ushort pageKey = eslImage.Page;

                    object[] keys = { macKey, pageKey };
                    DataRow? dataRow = _dtImages.Rows.Find(keys);
                    // A missing row is only created and added at the end, after every column has
                    // been filled in, so an early return leaves no half-built row in the table.
                    bool rowIsNew = (dataRow is null);

                    if (rowIsNew)
                    {
                        // When there are no image bytes, a new row is only created for page 0 of a
                        // tag with an assigned id. In every other such case the method returns
                        // false and adds nothing.
                        if (!eslImage.HasBitmap)
                        {
                            // No image bytes: a new row is only written for page 0 of a tag
                            // with an assigned id, storing MD5=0 / Image=NULL.
                            if (!eslInfo.HasAssignedId || pageKey != 0)
                                return false;
                        }

                        dataRow = _dtImages.NewRow();
                        dataRow["MAC"] = macKey;
                        dataRow["PAGE_ID"] = pageKey;
                    }

                    bool[]? changedFlags;
                    string changeKey = BuildImageKey(dataRow, dataRow.Table.PrimaryKey!);
                    if (!_dtImagesChanges.ContainsKey(changeKey))
                    {
                        changedFlags = new bool[_dtImages.Columns.Count];
                        // The first time a row is touched, the MAC column is flagged; the loop
                        // after both branches then sets every flag anyway.
                        changedFlags[DatabaseHelper.GetSqlColumnNr(_dtImages, "MAC")] = true;
                        _dtImagesChanges.Add(changeKey, changedFlags);
                    }
                    else
                    {
                        changedFlags = _dtImagesChanges[changeKey];
                    }

                    if (eslImage.HasBitmap)
                    {
                        // The image buffer is read after UnloadImage, and it is this buffer that
                        // is both hashed and stored.
                        eslImage.UnloadImage();
                        byte[] buffer = eslImage.ImageArray;
                        // The stored hash is the first eight bytes of the MD5 digest read as an
                        // Int64 in machine byte order, not the full digest.
                        long hash = BitConverter.ToInt64(MD5.HashData(buffer), 0);

                        string ledString = eslImage.LedSettings?.ToXML() ?? "";
                        string nfcString = eslImage.NfcSettings?.ToXML() ?? "";
                        string buttonString = eslImage.ButtonSettings?.ToXML() ?? "";

                        // If the image was marked for deletion and is now being re-added,
                        // skip the MD5 shortcut so it is saved again as a new image.
                        bool wasMarkedForDeletion = _dtImagesDeletes.Remove(changeKey);

                        // When the image hash and all three settings strings equal the stored
                        // ones, the existing IMAGE_ID is reused and nothing is flagged or written.
                        // The method then returns false.
                        if (!rowIsNew && !wasMarkedForDeletion &&
                            Convert.ToInt64(dataRow["MD5"]) == hash &&
                            dataRow["LED"].ToString()!.Equals(ledString) &&
                            dataRow["NFC"].ToString()!.Equals(nfcString) &&
                            dataRow["BUTTON"].ToString()!.Equals(buttonString))
                        {
                            int storedId0;
                            if (int.TryParse(dataRow["IMAGE_ID"].ToString()!, out storedId0))
                            {
                                eslImage.Id = storedId0;
                                matchesCompletedImage = dataRow["STATUS"] != DBNull.Value
                                    && Convert.ToInt32(dataRow["STATUS"]) == (int)UpdateFlags.Completed;
                            }
                            return false;
                        }

                        // New content always takes the next local image id. The mask keeps its low
                        // seven bits, so for example 130 & 0x7F gives 2 and ids stay within 0–127.
                        eslInfo.NextImageId_Local();
                        eslImage.Id = (int)(eslInfo.ImageId_Local! & 0x7F);

                        dataRow["MD5"] = hash;
                        dataRow["Image"] = buffer;
                        dataRow["IMAGE_ID"] = eslImage.Id;
                        // New content is set back to Pending, so an earlier Completed status never
                        // carries over to a changed image.
                        dataRow["STATUS"] = UpdateFlags.Pending;
                        dataRow["LED"] = ledString;
                        dataRow["NFC"] = nfcString;
                        dataRow["BUTTON"] = buttonString;
                    }
                    else
                    {
                        // Queue in-memory deletion unless this is the home page of a tag
                        // that has an assigned id.
                        if (!eslInfo.HasAssignedId || pageKey != 0)
                        {
                            if (!_dtImagesDeletes.Contains(changeKey))
                                _dtImagesDeletes.Add(changeKey);
                        }

                        // A row that is already blank (null Image, MD5 0) is left alone and false
                        // is returned. Repeated clears therefore cause no database write.
                        if (!rowIsNew && Convert.IsDBNull(dataRow["Image"]) && Convert.ToInt64(dataRow["MD5"]) == 0)
                        {
                            return false;
                        }

                        dataRow["MD5"] = 0;
                        dataRow["Image"] = null;
                        dataRow["IMAGE_ID"] = 0;
                        dataRow["STATUS"] = UpdateFlags.None;
                        dataRow["LED"] = "";
                        dataRow["NFC"] = "";
                        dataRow["BUTTON"] = "";
                    }

                    // Every column is flagged, so the whole row is rewritten on the next
                    // UpdateImageTable.
                    for (int i = 0; i < changedFlags!.Length; ++i) changedFlags[i] = true;

                    if (rowIsNew)
                    {
                        // Adding the row last means its key fields and the NOT NULL columns are
                        // already set when the DataTable checks constraints.
                        _dtImages.Rows.Add(dataRow);
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the row may be partly changed, but false is returned and the
                // error is logged against the MAC.
                EslController.LogException(mac, $"Error: Could not save image in dbase ({ex.Message})");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the ELS image table datatable if necessary
        /// </summary>
        /// <param name="reload">When TRUE, a new table will be read, otherwise the existing one is read</param>
        /// <returns>The ELS image table</returns>
        public static DataTable? ReadImageTable(bool reload)
            => ReadImageTable(reload, (table, selection, condition) => DatabaseHelper.GetSqlTable(table, selection, condition));

        /// <summary>
        /// The readTable delegate takes the table name, the column list and an optional condition.
        /// The public overload passes DatabaseHelper.GetSqlTable.
        /// </summary>
        internal static DataTable? ReadImageTable(bool reload, Func<string, string?, string?, DataTable?> readTable)
        {
            // Without reload, the cached table is returned as it is, and no lock is taken.
            if (!reload) return _dtImages;

            lock (ImageTableLockObject)
            {

                DataTable? dataTable = null;

                try
                {
                    // With logging disabled, nothing is read: dataTable stays null, the previous
                    // table is kept and UpdateImagesEnabled is left unchanged.
                    if (LogTableHelper.LoggingEnabled)
                    {
                        // Updates are switched off during the read, so a failed load leaves them
                        // disabled unless one of the recovery paths succeeds.
                        UpdateImagesEnabled = false;
                        try
                        {
                            dataTable = readTable(DatabaseSettings.Default.Settings.Tables.Image, "[MAC],[PAGE_ID],[IMAGE_ID],[STATUS],[MD5],[Image],[LED],[NFC],[BUTTON]", null);
                        }
                        catch
                        {
                            // The probe reads no rows ("1=0") and only inspects the existing
                            // columns. If the probe fails or all the expected columns exist, the
                            // original error is rethrown to the outer catch.
                            using (var probe = readTable(DatabaseSettings.Default.Settings.Tables.Image, "*", "1=0"))
                            {
                                if (probe is null
                                    || (probe.Columns.Contains("PAGE_ID")
                                    && probe.Columns.Contains("STATUS")
                                    && probe.Columns.Contains("LED")
                                    && probe.Columns.Contains("NFC")
                                    && probe.Columns.Contains("BUTTON")))
                                {
                                    throw;
                                }
                            }

                            // The table is only dropped and recreated when it exists but lacks one
                            // of the page, status or settings columns. Its stored rows are lost in
                            // the process.
                            DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.Image);
                            CreateImageTable();
                            dataTable = readTable(DatabaseSettings.Default.Settings.Tables.Image, "[MAC],[PAGE_ID],[IMAGE_ID],[STATUS],[MD5],[Image],[LED],[NFC],[BUTTON]", null);
                        }

                        UpdateImagesEnabled = true;
                    }
                }
                catch (Exception ex)
                {
                    // Table may not exist yet — create it so startup proceeds normally.
                    try
                    {
                        // The outer catch also receives the error rethrown above. It tries to
                        // create the table and read it once more, and it only disables updates if
                        // that second attempt also fails.
                        CreateImageTable();
                        dataTable = readTable(DatabaseSettings.Default.Settings.Tables.Image, "[MAC],[PAGE_ID],[IMAGE_ID],[STATUS],[MD5],[Image],[LED],[NFC],[BUTTON]", null);
                        UpdateImagesEnabled = true;
                    }
                    catch (Exception ex2)
                    {
                        EslController.LogException(ex.Message);
                        EslController.LogException(ex2.Message);
                        UpdateImagesEnabled = false;
                    }
                }

                // A failed load leaves the old table, its change entries and its pending deletes
                // untouched.
                if (dataTable is not null)
                {
                    _dtImages?.Dispose();
                    _dtImages = dataTable;

                    // Pending changes and deletes belonged to the old table, so they are discarded
                    // before the new rows are indexed.
                    _dtImagesChanges.Clear();
                    _dtImagesDeletes.Clear();
                    try
                    {
                        foreach (DataRow dataRow in _dtImages.Rows)
                        {
                            string changeKey = BuildImageKey(dataRow, dataRow.Table.PrimaryKey!);
                            if (!_dtImagesChanges.ContainsKey(changeKey))
                            {
                                // Each loaded row gets an all-false flag array, so status and
                                // image updates find an existing entry to set.
                                bool[] changedFlags = new bool[_dtImages!.Columns.Count];
                                _dtImagesChanges.Add(changeKey, changedFlags);
                            }
                        }
                        try
                        {
                            // A primary key is set when the loaded table has none, because
                            // Rows.Find and Rows.Contains in this class need one on (MAC,
                            // PAGE_ID).
                            if ((_dtImages.PrimaryKey?.Length ?? 0) == 0)
                                _dtImages.PrimaryKey = new DataColumn[] { _dtImages.Columns["MAC"]!, _dtImages.Columns["PAGE_ID"]! };
                        }
                        catch { }
                    }
                    catch { }
                }
            }

            // This also runs when reload is requested but nothing was loaded, so the observer is
            // attached to whatever table is current.
            DatabaseHelper.AttachObserver("images-changes", ref _imageTableObserver, _dtImages, ForwardImageChangedEvent);
            return _dtImages;
        }

        public static void CreateImageTable()
        {
            // Creation is skipped when the configured table name is null or empty.
            if (string.IsNullOrEmpty(DatabaseSettings.Default.Settings.Tables.Image)) return;
            // The key columns and the IMAGE_ID and STATUS columns are NOT NULL, which is why
            // delete rows in UpdateImageTable fill IMAGE_ID and STATUS as well as the key.
            string sqlColumns = $"[MAC] VARCHAR(16) NOT NULL, " +
                                $"[PAGE_ID] INT NOT NULL, " +
                                $"[IMAGE_ID] INT NOT NULL, " +
                                $"[STATUS] INT NOT NULL, " +
                                $"[MD5] CHAR(32), " +
                                $"[Image] BLOB, " +
                                $"[LED] VARCHAR(1024), " +
                                $"[NFC] VARCHAR(1024), " +
                                $"[BUTTON] VARCHAR(1024), " +
                                $"PRIMARY KEY([MAC],[PAGE_ID])";
            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.Image, sqlColumns);
        }

        /// <summary>
        /// Updates the ELS image table in the database, if necessary
        /// </summary>
        public static void UpdateImageTable()
        {
            try
            {
                // Persisting needs logging to be enabled, a working logging connection and a
                // loaded table with updates enabled; otherwise pending work stays queued for a
                // later call.
                if (!LogTableHelper.LoggingEnabled || !LogTableHelper.LoggingConnectionOK || !UpdateImagesEnabled || _dtImages == null) return;

                lock (ImageTableLockObject)
                {
                    // Deletes are written before modifications. Their rows are removed from
                    // _dtImages first, so the second UpdateData call cannot write them back.
                    if (_dtImagesDeletes.Count > 0)
                    {
                        // Clone copies only the schema, so the delete batch holds just the rows
                        // built below.
                        DataTable dataTable = _dtImages.Clone();
                        int iMac = DatabaseHelper.GetSqlColumnNr(dataTable, "MAC");
                        int iPage = DatabaseHelper.GetSqlColumnNr(dataTable, "PAGE_ID");
                        int iId = DatabaseHelper.GetSqlColumnNr(dataTable, "IMAGE_ID");
                        int iStat = DatabaseHelper.GetSqlColumnNr(dataTable, "STATUS");

                        foreach (string changeKey in _dtImagesDeletes)
                        {
                            // Each key is split at the first "|". For example, "A1B2|3" gives MAC
                            // "A1B2" and page 3. A key that does not parse, or whose row is no
                            // longer present, is skipped and then dropped by the Clear below.
                            int sep = changeKey.IndexOf('|');
                            if (sep <= 0) continue;
                            string macStr = changeKey.Substring(0, sep);
                            if (!ushort.TryParse(changeKey.Substring(sep + 1), out ushort pageIdStr)) continue;
                            DataRow? dataRow = _dtImages.Rows.Find(new object[] { macStr, pageIdStr });
                            if (dataRow is null) continue;

                            DataRow row = dataTable.NewRow();
                            row[iMac] = macStr;
                            row[iPage] = pageIdStr;
                            row[iId] = 0;
                            row[iStat] = (int)UpdateFlags.None;
                            dataTable.Rows.Add(row);

                            // The in-memory row is removed right away, while the database delete
                            // waits for the UpdateData call after the loop.
                            _dtImages.Rows.Remove(dataRow);
                        }

                        DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Image, dataTable, null, null, DataRowState.Deleted);
                        _dtImagesDeletes.Clear();
                    }

                    // Sends the rows marked in _dtImagesChanges, with their column flags, as
                    // modifications.
                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Image, _dtImages, _dtImagesChanges, null, DataRowState.Modified);
                }
            }
            catch (Exception ex)
            {
                // Any failure here is only logged. Deletes are only cleared after their UpdateData
                // call has returned, so a failure in that call leaves them queued for a later
                // call.
                EslController.LogException($"Saving Server Status: {ex.Message}");
            }
        }
    }
}
