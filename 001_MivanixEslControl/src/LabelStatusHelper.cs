/*
 * Keeps one process-wide DataTable of label status rows keyed by MAC string, read from the logging
 * database's EslStatus table and written back in batches. ReadLabelStatusTable(true) loads the
 * table, upgrades or recreates an outdated schema, migrates old rows and sets MAC as primary key.
 * It then rebuilds the per-row change masks and seeds EslImageUpdater.EslList. UpdateLabelStatus
 * merges an EslImageInfo into its row and marks only cells whose value differs. The removal
 * methods drop rows and masks, and RemoveFromLabelStatusTable also queues MACs for database
 * deletion. UpdateLabelStatusTable pushes marked cells and queued deletions. The three static
 * tables are shared under LabelStatusTableLockObject, and the row-level methods return early until
 * a reload has produced a table.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Data.Common;

using Mivanix.EslControl.Properties;

namespace Mivanix.EslControl
{
    public class LabelStatusHelper
    {
        /// <summary>
        /// Null until the first reload. The MAC primary key set during reload is what lets
        /// Rows.Contains and Rows.Find take a MAC string.
        /// </summary>
        static DataTable _dtLabelStatus = null;
        /// <summary>
        /// Maps a MAC string to one flag per column index of _dtLabelStatus. A true flag marks a
        /// cell to write on the next UpdateLabelStatusTable. Each array is sized to the column
        /// count at the time it is created.
        /// </summary>
        static Dictionary<string, bool[]> _dtLabelStatusChanges = null;
        /// <summary>
        /// An empty schema clone that collects rows carrying only the MAC of removed labels. It is
        /// emptied after the deletions are pushed.
        /// </summary>
        static DataTable _dtLabelStatusRemovals = null;
        /// <summary>
        /// Public, so other code can serialize against the same lock this class uses.
        /// </summary>
        public static readonly object LabelStatusTableLockObject = new object();

        /// <summary>
        /// The expected column order. It supplies the BATTERY_VOLTAGE ordinal under SQLite and the
        /// column names of the disconnected in-memory fallback table.
        /// </summary>
        public static List<string> LabelStatusColumns = new List<string>
        {
            "ID", "MAC", "GROUP", "DESCRIPTION", "IMAGE_FILE", "POLL_INTERVAL", "POLL_TIMEOUT",
            "SCAN_INTERVAL", "BATTERY_STATUS", "BATTERY_VOLTAGE", "VARIANT", "FIRMWARE_VERSION", "FIRMWARE_SUBVERSION", 
            "IMAGE_ID", "DISPLAY_OPTIONS", "LQI", "LQI_RX", "LAST_POLL", "LAST_INFO", "LAST_IMAGE", "BASE_STATION", 
            "SCAN_CHANNELS", "STATUS", "FIRMWARE_STATUS", "BOOT_COUNT", "TEMPERATURE", "LANID", "PANID", "CHANNEL"
        };

        /// <summary>
        /// Returns the cached table without locking or reloading. It is null before the first
        /// reload.
        /// </summary>
        public static DataTable LabelStatusTable
        {
            get
            {
                return ReadLabelStatusTable(false);
            }
        } 
        
        #region Label Status Management
        /// <summary>
        /// With reload false the cache is returned as is, without the lock. With logging disabled,
        /// reload true keeps the current table, or builds the disconnected fallback if there is
        /// none, and still resets keys, change masks and removals.
        /// </summary>
        static public DataTable ReadLabelStatusTable(bool reload)
        {
            if (!reload)
            {
                return _dtLabelStatus;
            }

            DataTable oldLabelStatus = null;
            lock (LabelStatusTableLockObject)
            {
                try
                {
                    if (LogTableHelper.LoggingEnabled)
                    {
                        _dtLabelStatus?.Dispose();
                        _dtLabelStatus = null;

                        // Under SQLite a table whose BATTERY_VOLTAGE column is typed double is
                        // passed in by ref. Afterwards that column is moved to its
                        // LabelStatusColumns index, 9. For other databases null is passed.
                        if (DatabaseSettings.Default.LoggingConnection.Sql.SqlFormat == DBaseType.SQLite)
                        {
                            _dtLabelStatus = new DataTable();
                            _dtLabelStatus.Columns.Add("BATTERY_VOLTAGE", typeof(double));
                        }

                        DatabaseHelper.GetSqlTable(ref _dtLabelStatus, DatabaseSettings.Default.Settings.Tables.EslStatus, "*");

                        if (DatabaseSettings.Default.LoggingConnection.Sql.SqlFormat == DBaseType.SQLite)
                        {
                            _dtLabelStatus.Columns["BATTERY_VOLTAGE"].SetOrdinal(LabelStatusColumns.IndexOf("BATTERY_VOLTAGE"));
                        }

                        // check for older db, missing a column or wrong column type - if so save current info and recreate db
                        Dictionary<string, string> colsToAdd = new Dictionary<string, string>
                        {
                            { "TEMPERATURE", "int" },
                            { "LANID", "VARCHAR(4)" },
                            { "PANID", "VARCHAR(4)" },
                            { "CHANNEL", "int" }
                        };
                        // Columns that mark an older schema. Their presence triggers an upgrade.
                        List<string> colsToDrop = new List<string>
                        {
                            "IMAGE_STATUS", "LED_OPTIONS", "NFC_OPTIONS", "LED_FLASH_COUNT",
                            "IMG_IX", "IMG_FORMAT",
                            "X", "Y", "WIDTH", "HEIGHT", "BACKLIGHT"
                        };

                        // Any missing new column, leftover old column, non-nullable ID, non-string
                        // MAC, or VARIANT or MAC length between 1 and 15 triggers an upgrade.
                        // MaxLength -1 means no limit known and is not treated as too short. If
                        // ID, MAC or VARIANT is missing, this throws and the outer catch recreates
                        // the table.
                        if (_dtLabelStatus != null &&
                            (colsToAdd.Any(p => _dtLabelStatus.Columns[p.Key] == null) ||
                            colsToDrop.Any(p => _dtLabelStatus.Columns[p] != null) ||
                            !_dtLabelStatus.Columns["ID"].AllowDBNull ||
                            _dtLabelStatus.Columns["MAC"].DataType != typeof(string) ||
                            (_dtLabelStatus.Columns["VARIANT"].MaxLength > 0 && _dtLabelStatus.Columns["VARIANT"].MaxLength < 16) ||
                            (_dtLabelStatus.Columns["MAC"].MaxLength > 0 && _dtLabelStatus.Columns["MAC"].MaxLength < 16)))
                        {
                            // Upgrades are tried in place first. Any ALTER that returns a negative
                            // count throws a bare exception to reach the catch. That catch keeps
                            // the loaded rows in oldLabelStatus, then drops and recreates the
                            // table.
                            using (DbConn eslDB = new DbConn(DatabaseSettings.Default.LoggingConnection))
                            {
                                string tableName = DatabaseHelper.GetFullyQualifiedTableName(DatabaseSettings.Default.Settings.Tables.EslStatus);
                        
                                try
                                {
                                    // try updates first
                                    foreach (KeyValuePair<string, string> p in colsToAdd)
                                    {
                                        if (_dtLabelStatus.Columns[p.Key] == null)
                                        {
                                            if (eslDB.ExecuteNonQuery("ALTER TABLE [" + tableName + "] ADD " + p.Key + " " + p.Value) < 0)
                                                throw new Exception();
                                        }
                                    }
                                    foreach (string col in colsToDrop)
                                    {
                                        if (_dtLabelStatus.Columns[col] != null)
                                        {
                                            if (eslDB.ExecuteNonQuery("ALTER TABLE [" + tableName + "] DROP COLUMN " + col) < 0)
                                                throw new Exception();
                                        }
                                    }
                                    DbConn.ClearCacheAndDisposeSqlConnections();

                                    // check if increasing the size of the VARIANT or MAC column is needed
                                    if (_dtLabelStatus.Columns["VARIANT"].MaxLength > 0 && _dtLabelStatus.Columns["VARIANT"].MaxLength < 16)
                                    {
                                        // The resize repeats the trigger's length test, so a
                                        // column with MaxLength -1 is never altered.
                                        if (eslDB.ExecuteNonQuery("ALTER TABLE [" + tableName + "] CHANGE COLUMN [VARIANT] [VARIANT] VARCHAR(16)") < 0)
                                            throw new Exception();
                                    }
                                    if (_dtLabelStatus.Columns["MAC"].MaxLength > 0 && _dtLabelStatus.Columns["MAC"].MaxLength < 16)
                                    {
                                        if (eslDB.ExecuteNonQuery("ALTER TABLE [" + tableName + "] CHANGE COLUMN [MAC] [MAC] VARCHAR(16)") < 0)
                                            throw new Exception();
                                    }
                                }
                                catch (Exception)
                                {
                                    // if updates failed then start with a new table
                                    oldLabelStatus = _dtLabelStatus;

                                    // else drop and create new label status db
                                    DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.EslStatus);
                                    // After the table is recreated, the reload below replaces
                                    // _dtLabelStatus. It then differs from oldLabelStatus, which
                                    // lets the migration in finally run.
                                    CreateLabelStatusTable();
                                }
                            }

                            // either way, reload from db
                            _dtLabelStatus = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EslStatus, "*");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // on any error, just create the label status db
                    try
                    {
                        // Reached by any failure in the load or upgrade. The old table is kept for
                        // migration. The database table is dropped only when the base exception is
                        // a ConstraintException; for other errors CreateLabelStatusTable runs
                        // without a drop.
                        EslController.LogException(ex.Message);
                        oldLabelStatus = _dtLabelStatus;

                        if (ex.GetBaseException().GetType() == typeof(System.Data.ConstraintException))
                        {
                            DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.EslStatus);
                        }

                        CreateLabelStatusTable();
                        _dtLabelStatus = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EslStatus, "*");
                    }
                    catch (Exception ex2)
                    {
                        // If recovery also fails, _dtLabelStatus may be the old table or null. The
                        // finally block covers the null case with the fallback table.
                        EslController.LogException(ex2.Message);
                    }
                }
                finally
                {
                    try
                    {
                        // Migrates only when a different table replaced the old one. Copied rows
                        // get RowState Added, so the mask loop below marks every one of their
                        // cells, and the next UpdateLabelStatusTable writes them all.
                        if (oldLabelStatus != null && _dtLabelStatus != oldLabelStatus)
                        {
                            #region Migrate old label status data
                            try
                            {
                                // Only columns present by name in both tables are copied. New
                                // columns stay null, and dropped ones are lost.
                                var sharedColumns = (from c in _dtLabelStatus.Columns.Cast<DataColumn>() where oldLabelStatus.Columns.Contains(c.ColumnName) select c.ColumnName).ToList();

                                // copy old values to new item if column exists
                                foreach (DataRow row in oldLabelStatus.Rows)
                                {
                                    DataRow newRow = _dtLabelStatus.NewRow();
                                    foreach (string col in sharedColumns)
                                    {
                                        newRow[col] = row[col];
                                    }
                                    // If an Add throws, for example on a duplicate key, migration
                                    // stops at that row. Rows already added are kept, and the
                                    // error is logged.
                                    _dtLabelStatus.Rows.Add(newRow);
                                }
                            }
                            catch (Exception ex)
                            {
                                EslController.LogException("Error migrating old label status data: " + ex.Message);
                            }
                            #endregion
                        }

                        #region If label status could not be created, create a dummy table in memory
                        // The fallback is used when nothing could be loaded. Columns.Add(name)
                        // creates string columns, so this table has every listed column as text,
                        // no rows, and "(disconnected)" in its name.
                        if (_dtLabelStatus == null)
                        {
                            _dtLabelStatus = new DataTable(DatabaseSettings.Default.Settings.Tables.EslStatus + " (disconnected)");
                            _dtLabelStatus.Clear();
                            foreach (string label in LabelStatusColumns)
                            {
                                _dtLabelStatus.Columns.Add(label.ToString());
                            }
                        }
                        #endregion

                        // MAC becomes the key only when no key is set yet. Setting it throws if
                        // MAC holds duplicates or nulls; that is logged, and the table is left
                        // without a key.
                        if (_dtLabelStatus.PrimaryKey.Length == 0)
                        {
                            _dtLabelStatus.PrimaryKey = new DataColumn[] { _dtLabelStatus.Columns["MAC"] };
                        }
                    }
                    catch (Exception ex2)
                    {
                        EslController.LogException(ex2.Message);
                    }

                    #region Load Label Status into class/EslImageUpdater
                    // clear out label status changes to avoid errors
                    _dtLabelStatusChanges = new Dictionary<string, bool[]>();

                    // Rebuilds one mask per distinct MAC. Rows loaded from the database start all
                    // false, and rows in the Added state (migrated rows) start all true. For a
                    // repeated MAC string, the first row's mask is kept.
                    if (_dtLabelStatus != null)
                    {
                        try
                        {
                            foreach (DataRow row in _dtLabelStatus.Rows)
                            {
                                string macKey = row["MAC"].ToString();
                                if (!_dtLabelStatusChanges.ContainsKey(macKey))
                                {
                                    bool[] changedCells = new bool[_dtLabelStatus.Columns.Count];
                                    if (row.RowState == DataRowState.Added)
                                    {
                                        for (int j = 0; j < changedCells.Length; j++)
                                            changedCells[j] = true;
                                    }
                                    _dtLabelStatusChanges.Add(macKey, changedCells);
                                }
                            }
                            // The clone carries the schema and primary key but no rows, so any
                            // removals queued before this reload are discarded. If an earlier row
                            // throws, this line is skipped and the previous removals table stays.
                            _dtLabelStatusRemovals = _dtLabelStatus.Clone();
                        }
                        catch { }

                        // make sure all already loaded eslinfo are part of the new loaded table
                        try
                        {
                            // add items that are not in the list
                            foreach (var row in _dtLabelStatus.Rows)
                            {
                                // An entry is added only when its MAC is absent, so objects
                                // already in EslList take precedence over database values. Any
                                // exception silently ends the seeding.
                                var eslInfo = new EslImageInfo((DataRow)row);
                                if (!EslImageUpdater.EslList.ContainsKey(eslInfo.MAC))
                                    EslImageUpdater.EslList.Add(eslInfo);

                                // NOTE: Don't remove items if not in the label status
                                // the caller has to replace the label status if items are removed
                            }
                        }
                        catch { }
                    }
                    #endregion
                }
            }

            return _dtLabelStatus;
        }

        /// <summary>
        /// A null mac returns false. The MAC is first removed from EslImageUpdater's list outside
        /// the lock, then from the row table, its mask and, by queueing, the database. Returns true
        /// if either the list or the table had it. Exceptions are swallowed, so the result reflects
        /// the steps finished before the error.
        /// </summary>
        static public bool RemoveFromLabelStatusTable(MAC_Address mac)
        {
            if (mac == null)
                return false;

            bool foundMac = false;

            try
            {
                // also try to remove from global list
                foundMac = EslImageUpdater.RemoveFromList(mac) != null;

                // ensure the label status table is loaded
                lock (LabelStatusTableLockObject)
                {
                    // With no table loaded, only the list removal counts toward the result.
                    if (_dtLabelStatus == null)
                        return foundMac;

                    // remove from label status
                    string key = mac.ToString();
                    // Contains and Find need the primary key set during reload. Without it they
                    // throw, and the outer catch ends the method.
                    if (_dtLabelStatus.Rows.Contains(key))
                    {
                        DataRow row = _dtLabelStatus.Rows.Find(key);
                        _dtLabelStatus.Rows.Remove(row);

                        // remove from the label status changes
                        if (_dtLabelStatusChanges != null)
                        {
                            if (_dtLabelStatusChanges.ContainsKey(key))
                            {
                                _dtLabelStatusChanges.Remove(key);
                            }
                        }

                        // track removals to delete items in online db as well
                        if (_dtLabelStatusRemovals != null)
                        {
                            // Find has its own try because the removals clone may lack a key. A
                            // failed lookup is treated as not queued, so the MAC is added.
                            DataRow removeRow = null;
                            try
                            {
                                removeRow = _dtLabelStatusRemovals.Rows.Find(key);
                            }
                            catch { }
                            if (removeRow == null)
                            {
                                // Only MAC is filled in. That is all the later Deleted-state
                                // update receives for this row.
                                var newRow = _dtLabelStatusRemovals.NewRow();
                                newRow["MAC"] = key;
                                _dtLabelStatusRemovals.Rows.Add(newRow);
                            }
                        }

                        foundMac = true;
                    }
                }
            }
            catch { }

            return foundMac;
        }

        /// <summary>
        /// Defines the current schema: MAC is a NOT NULL primary key of 16 characters, and ID is
        /// nullable, matching the upgrade checks above. IMAGE_ID_LOCAL appears here but not in
        /// LabelStatusColumns, so the disconnected fallback has no such column, and
        /// UpdateLabelStatus skips it there.
        /// </summary>
        static public void CreateLabelStatusTable()
        {
            string columns =
                "[ID] VARCHAR(40), [MAC] VARCHAR(16) NOT NULL PRIMARY KEY, [GROUP] VARCHAR(50), [DESCRIPTION] VARCHAR(100), [IMAGE_FILE] VARCHAR(80), " +
                "[POLL_INTERVAL] INT, [POLL_TIMEOUT] INT, [SCAN_INTERVAL] INT, " +
                "[BATTERY_STATUS] INT, [BATTERY_VOLTAGE] DECIMAL(5,2), [VARIANT] VARCHAR(16), [FIRMWARE_VERSION] VARCHAR(10), [FIRMWARE_SUBVERSION] VARCHAR(10), " +
                "[IMAGE_ID] INT, [IMAGE_ID_LOCAL] INT, [DISPLAY_OPTIONS] INT, " +
                "[LQI] INT, [LQI_RX] INT, [LAST_POLL] DATETIME, [LAST_INFO] DATETIME, [LAST_IMAGE] DATETIME, [BASE_STATION] VARCHAR(25), [SCAN_CHANNELS] INT, " +
                "[STATUS] INT, [FIRMWARE_STATUS] INT, [BOOT_COUNT] INT," +
                "[TEMPERATURE] INT, [LANID] VARCHAR(4), [PANID] VARCHAR(4), [CHANNEL] INT";

            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.EslStatus, columns);
        }

        /// <summary>
        /// Writes the marked cells, then the queued deletions in the Deleted state. The removals
        /// are cleared only after both calls return, so if either throws they stay queued for the
        /// next call. Errors are rethrown with a "Saving Label Status" prefix.
        /// </summary>
        static public void UpdateLabelStatusTable()
        {
            try
            {
                // Checked before taking the lock, so a call before any reload returns without
                // touching the database.
                if (_dtLabelStatus == null)
                    return;

                lock (LabelStatusTableLockObject)
                {
                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.EslStatus, _dtLabelStatus, _dtLabelStatusChanges, null);

                    // delete items that have been removed
                    if (_dtLabelStatusRemovals != null && _dtLabelStatusRemovals.Rows.Count > 0)
                    {
                        DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.EslStatus, _dtLabelStatusRemovals, null, null, DataRowState.Deleted);
                        _dtLabelStatusRemovals.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Saving Label Status: " + ex.Message);
            }
        }

        /// <summary>
        /// Drops the row and its mask only. Unlike RemoveFromLabelStatusTable, it neither queues a
        /// database deletion nor touches EslImageUpdater's list. A zero MAC64 is a no-op, and
        /// errors, including a null eslInfo, are logged.
        /// </summary>
        static public void RemoveFromLabelStatus(EslImageInfo eslInfo)
        {
            try
            {
                lock (LabelStatusTableLockObject)
                {
                    if (_dtLabelStatus == null)
                        return;

                    // mac is required
                    if (eslInfo.MAC64 == 0)
                        return;

                    var key = eslInfo.MAC.ToString();
                    if (_dtLabelStatus.Rows.Contains(key))
                    {
                        DataRow dbRow = _dtLabelStatus.Rows.Find(key);
                        _dtLabelStatus.Rows.Remove(dbRow);
                    }
                    if (_dtLabelStatusChanges.ContainsKey(key))
                    {
                        _dtLabelStatusChanges.Remove(key);
                    }
                }
            }
            catch (Exception ex)
            {
                EslController.LogException("Error Updating Label Status: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets or creates the row's mask and the row itself, then walks each ESL_COLUMNS entry
        /// that the table has, except MAC. Each new value is normalized to the cell's type and
        /// compared with the stored one. A cell is written and marked only when the value differs
        /// and is not a skip value such as -1, 0 or an empty date.
        /// </summary>
        static public void UpdateLabelStatus(EslImageInfo eslInfo)
        {
            try
            {
                DataRow dbRow = null;
                bool[] changedCells = null;

                lock (LabelStatusTableLockObject)
                {
                    if (_dtLabelStatus == null)
                        return;

                    // mac is required
                    if (eslInfo.MAC64 == 0)
                        return;

                    var key = eslInfo.MAC.ToString();

                    // create label status changes list for row if not exists
                    if (!_dtLabelStatusChanges.ContainsKey(key))
                    {
                        changedCells = new bool[_dtLabelStatus.Columns.Count];
                        // A new mask marks MAC so a newly seen label's key is written even when no
                        // other cell changes.
                        changedCells[DatabaseHelper.GetSqlColumnNr(_dtLabelStatus, "MAC")] = true;  // MAC address should be updated regardless
                        _dtLabelStatusChanges.Add(key, changedCells);
                    }
                    else
                    {
                        changedCells = _dtLabelStatusChanges[key];
                    }

                    // commit any updated values
                    if (_dtLabelStatus.Rows.Contains(key))
                    {
                        dbRow = _dtLabelStatus.Rows.Find(key);
                    }
                    else
                    {
                        dbRow = _dtLabelStatus.NewRow();
                        dbRow["MAC"] = key;
                        // Rows added here are in the Added state.
                        _dtLabelStatus.Rows.Add(dbRow);
                    }

                    dbRow.BeginEdit();  // obj may not be locked for long

                    // With ForwardPolls off, LAST_POLL is always unmarked, even if an earlier call
                    // had marked it.
                    bool forwardPolls = Properties.Settings.Default.ForwardPolls;
                    // Values are looked up by the numeric value of each ESL_COLUMNS key, so the
                    // dictionary's value order must follow the enum numbering.
                    var eslItems = eslInfo.ToDictionary().Values.ToArray();
                    foreach (var prop in EslImageInfo.ColumnProperty)
                    {
                        var column = prop.Key;
                        if (dbRow.Table.Columns.Contains(column.ToString()) && column != ESL_COLUMNS.MAC) // MAC was set from the macKey
                        {
                            int colIndex = DatabaseHelper.GetSqlColumnNr(_dtLabelStatus, column.ToString());
                            if (!forwardPolls && column == ESL_COLUMNS.LAST_POLL)
                            {
                                changedCells[colIndex] = false;
                            }
                            else
                            {
                                // some values are calculated and stored within eslInfo, get any special cases here
                                object newVal = eslItems[Convert.ToInt32(prop.Key)];
                                // This column's value comes from ImageId_Local instead of the
                                // dictionary entry.
                                if (column == ESL_COLUMNS.IMAGE_ID_LOCAL)
                                {
                                    newVal = eslInfo.ImageId_Local;
                                }

                                // A null new value skips the cell. A DBNull new value also leaves
                                // the cell as it is, because the write branch below requires a
                                // non-DBNull value.
                                if (newVal != null)
                                {
                                    var oldVal = dbRow.ItemArray[colIndex];
                                    var newValStr = Convert.GetTypeCode(newVal);
                                    bool oldValIsNull = Convert.GetTypeCode(oldVal) == TypeCode.DBNull;

                                    // With ForwardPolls off and a stored status present, an
                                    // incoming POLLING status is neither written nor marked, and
                                    // the LQI flag is cleared too. The stored status therefore
                                    // stays as it was.
                                    if (!forwardPolls && column == ESL_COLUMNS.STATUS && !oldValIsNull && newValStr != TypeCode.DBNull && Convert.ToInt32(newVal) == (int)EslStatus.POLLING)
                                    {
                                        // when polling, this field is updated at a higher rate than desired, skip updating it into DB
                                        changedCells[colIndex] = false;

                                        // since not writing LAST_POLL may cause the status to change, not write anything LQI to reduce changes made
                                        //      only status when polling and lqi when processing extracts
                                        changedCells[DatabaseHelper.GetSqlColumnNr(_dtLabelStatus, "LQI")] = false;
                                    }
                                    else if (oldVal != null && newValStr != TypeCode.DBNull)
                                    {
                                        // while reading status, convert types to match local DB types
                                        var propInfoType = newVal.GetType();
                                        // A DateTime whose ToBinary() is 0 (the default value) is
                                        // skipped. For string columns, used by SQLite, an
                                        // unparsable stored value skips the cell, and the new
                                        // value is written as text in the form 2024-01-31
                                        // 12:00:00.
                                        if (propInfoType == typeof(DateTime))
                                        {
                                            var newDate = (DateTime)newVal;
                                            if (newDate.ToBinary() == 0)
                                                continue;

                                            // make sure it is a valid date
                                            if (dbRow.Table.Columns[colIndex].DataType == typeof(string))
                                            {
                                                if (!oldValIsNull)
                                                {
                                                    if (!DatabaseHelper.TryParseToDateTime(oldVal.ToString(), out DateTime date))
                                                    {
                                                        continue;
                                                    }

                                                    oldVal = date;
                                                }

                                                // SQLite only
                                                newVal = newDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                            }

                                            // Matches to the whole second are not written when the
                                            // stored year is 2000 or later. Example: 12:00:00.4
                                            // stored and 12:00:00.9 incoming give the same Unix
                                            // second, so the cell is skipped.
                                            if (!oldValIsNull && oldVal is DateTime oldDate)
                                            {
                                                // if years match, only save seconds precision instead of ticks
                                                if (oldDate.Year >= 2000 && ((DateTimeOffset)newDate).ToUnixTimeSeconds() == ((DateTimeOffset)oldDate).ToUnixTimeSeconds())
                                                {
                                                    continue;
                                                }
                                            }
                                        }
                                        else if (propInfoType == typeof(float))
                                        {
                                            // -1 marks an unset float. Comparison happens as
                                            // decimal, so 3.1f against a stored 3.10 converts to
                                            // 3.1 and is skipped as equal.
                                            if ((float)newVal == -1)
                                                continue;
                                            newVal = Convert.ChangeType(newVal, TypeCode.Decimal);
                                            if (!oldValIsNull)
                                            {
                                                oldVal = Convert.ChangeType(oldVal, TypeCode.Decimal);
                                                if ((decimal)newVal == (decimal)oldVal)
                                                    continue;
                                            }
                                        }
                                        else if (propInfoType == typeof(decimal))
                                        {
                                            if (newVal == null)
                                                continue;
                                            if (!oldValIsNull)
                                            {
                                                oldVal = Convert.ChangeType(oldVal, TypeCode.Decimal);
                                                if ((decimal)newVal == (decimal)oldVal)
                                                    continue;
                                            }
                                        }
                                        else if (propInfoType == typeof(EslVariant))
                                        {
                                            // UNKNOWN becomes an empty string, and other variants
                                            // their enum name. A stored value longer than 16
                                            // characters is replaced with "Unknown".
                                            newVal = ((EslVariant)newVal != EslVariant.UNKNOWN ? ((EslVariant)newVal).ToString() : "");

                                            // keep unknown if too long
                                            if ((oldVal != null ? oldVal.ToString().Length : 0) > 16)
                                            {
                                                newVal = "Unknown";
                                            }

                                            if (!oldValIsNull && newVal.Equals(oldVal.ToString()))
                                                continue;
                                        }
                                        else if (propInfoType == typeof(EslScanChannelType) || propInfoType == typeof(UpdateFlags) || propInfoType == typeof(EslStatus) || propInfoType == typeof(EslDisplayOptionType) || propInfoType == typeof(BatteryLevels) || propInfoType == typeof(int))
                                        {
                                            // -1 is skipped for all of these types, and 0 for scan
                                            // channels. A decimal stored cell receives a decimal,
                                            // and any other cell, including a DBNull one, receives
                                            // an Int32.
                                            if (Convert.ToInt32(newVal) == -1 || (propInfoType == typeof(EslScanChannelType) && Convert.ToInt32(newVal) == 0))
                                                continue;
                                            if (oldVal.GetType() == typeof(decimal))     // allow a decimal to be written to an int type (ex. battery voltage)
                                            {
                                                newVal = Convert.ChangeType(newVal, TypeCode.Decimal);
                                                if (!oldValIsNull)
                                                {
                                                    oldVal = Convert.ChangeType(oldVal, TypeCode.Decimal);
                                                    if ((decimal)newVal == (decimal)oldVal)
                                                        continue;
                                                }
                                            }
                                            else
                                            {
                                                newVal = Convert.ChangeType(newVal, TypeCode.Int32);
                                                if (!oldValIsNull)
                                                {
                                                    oldVal = Convert.ChangeType(oldVal, TypeCode.Int32);
                                                    if (Convert.ToInt32(newVal) == Convert.ToInt32(oldVal))
                                                        continue;
                                                }
                                            }
                                        }
                                        else if (propInfoType == typeof(ushort))
                                        {
                                            // Zero is treated as unset and skipped, and the
                                            // remaining branches mirror the int case.
                                            if ((ushort)newVal == 0)
                                                continue;
                                            if (oldVal.GetType() == typeof(decimal))     // allow a decimal to be written to an int type (ex. battery voltage)
                                            {
                                                newVal = Convert.ChangeType(newVal, TypeCode.Decimal);
                                                if (!oldValIsNull)
                                                {
                                                    oldVal = Convert.ChangeType(oldVal, TypeCode.Decimal);
                                                    if ((decimal)newVal == (decimal)oldVal)
                                                        continue;
                                                }
                                            }
                                            else
                                            {
                                                newVal = Convert.ChangeType(newVal, TypeCode.Int32);
                                                if (!oldValIsNull)
                                                {
                                                    oldVal = Convert.ChangeType(oldVal, TypeCode.Int32);
                                                    if (Convert.ToInt32(newVal) == Convert.ToInt32(oldVal))
                                                        continue;
                                                }
                                            }
                                        }
                                        else if (!oldValIsNull && newVal.ToString().Equals(oldVal.ToString()))
                                        {
                                            continue; // values already match, no need to update this cell
                                        }
                                        else if (propInfoType != typeof(string))
                                        {
                                            // Other non-string values are written as their string
                                            // form.
                                            newVal = Convert.ChangeType(newVal, TypeCode.String);
                                        }

                                        try
                                        {
                                            // A write rejected by the column type or a constraint
                                            // is logged, and the cell stays unmarked, so the
                                            // remaining columns still run.
                                            dbRow[colIndex] = newVal;
                                            changedCells[colIndex] = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            EslController.LogException("UpdateStatusRow: " + ex.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The continue paths inside the loop still reach this, so skipped cells do not
                    // leave the row in edit mode.
                    dbRow.EndEdit();
                }
            }
            catch (ThreadInterruptedException)
            {
                // Interruption during a worker shutdown is only traced, and the row is left as far
                // as it got.
                Trace.WriteLine("Updating label status interrupted during worker shutdown.");
            }
            catch (Exception ex)
            {
                EslController.LogException("Error Updating Label Status: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false when no table is loaded, the MAC is absent or logging is disabled.
        /// Otherwise it fills eslInfo from the row under the lock and returns true. A null mac
        /// throws, because mac.ToString() is called without a check.
        /// </summary>
        static public bool ReadLabelStatus(ref EslImageInfo eslInfo, MAC_Address mac)
        {
            lock (LabelStatusTableLockObject)
            {
                if (_dtLabelStatus == null || !(_dtLabelStatus.Rows.Contains(mac.ToString()) && LogTableHelper.LoggingEnabled))
                {
                    return false;
                }
                DataRow dbRow = _dtLabelStatus.Rows.Find(mac.ToString());

                eslInfo.ParseLabelStatus(dbRow);
            }
            if (!eslInfo.IsLinked && !string.IsNullOrEmpty(eslInfo.Note))
            {
                // Runs after the lock is released and changes only eslInfo, never the table.
                eslInfo.Note = "";  // clears note of previously linked form
            }
            return true;
        }
        #endregion
    }
}
