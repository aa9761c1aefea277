/*
 * Keeps an in-memory, lock-guarded copy of the ESL key table from the SQL database, and a flat
 * EslInfo record mirroring an ESL image record. ReadEslKeysTable loads the table, checks its
 * columns, and falls back to a disconnected in-memory table when loading or recreation fails. It
 * rebuilds a dictionary of decrypted keys indexed by the MAC's Int64 value. Lookups go through
 * that index first and then the cached table. Updates and deletes change the cache and record
 * pending per-row column flags and delete keys, which UpdateEslKeysTable later writes back as
 * deletes followed by modifications.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Mivanix.EslControl.Properties;
using EslNetworkController;

namespace Mivanix.EslControl {
    /// <summary>
    /// A small info class that is a mirror image of the ESL image record
    /// </summary>
    public class EslInfo {
        public string ID { get; set; } = null!;
        public string MAC { get; set; } = null!;
        public string? GROUP { get; set; } = null;
        public string? DESCRIPTION { get; set; } = null;
        public string? IMAGE_FILE { get; set; } = null;
        public ushort? POLL_INTERVAL { get; set; } = null;
        public ushort? POLL_TIMEOUT { get; set; } = null;
        public ushort? SCAN_INTERVAL { get; set; } = null;
        public ushort? CHANNEL { get; set; } = null;
        public string? SCAN_CHANNELS { get; set; } = null;
        public string? BATTERY_STATUS { get; set; } = null;   // battery status as text
        public float? BATTERY_VOLTAGE { get; set; } = null;
        public string? VARIANT { get; set; } = null;
        public string? VERSION { get; set; } = null;
        public string? SUB_VERSION { get; set; } = null;
        public int? IMAGE_ID { get; set; } = null;
        public int? IMAGE_ID_LOCAL { get; set; } = null;
        public int? BACKLIGHT { get; set; } = null;
        public string? DISPLAY_OPTIONS { get; set; } = null;
        public int? LQI { get; set; } = null;
        public int? LQI_RX { get; set; } = null;
        public string? LAST_POLL { get; set; } = null;
        public string? LAST_INFO { get; set; } = null;
        public string? LAST_IMAGE { get; set; } = null;
        public string? BASE_STATION { get; set; } = null;
        public string? STATUS { get; set; } = null;
        public string? IMAGE_STATUS { get; set; } = null;
        public string? FIRMWARE_STATUS { get; set; } = null;
        public int? BOOT_COUNT { get; set; } = null;
        public int? TEMPERATURE { get; set; } = null;
        public string? LANID { get; set; } = null;
        public EslInfo() { }
        /// <summary>
        /// Copies each value from the image record, turning enums, the MAC and LanId into text and
        /// the dates into text formatted with the culture named in Settings.Default.SqlCultureInfo.
        /// </summary>
        public EslInfo(EslImageInfo eslInfo) {
            // Any exception is swallowed, so every property after the failing assignment keeps its
            // default (null).
            try {
                ID = eslInfo.Id;
                MAC = eslInfo.MAC.ToString();
                DESCRIPTION = eslInfo.Note;
                IMAGE_FILE = eslInfo.Content;
                POLL_INTERVAL = eslInfo.PollInterval;
                POLL_TIMEOUT = eslInfo.PollTimeout;
                SCAN_INTERVAL = eslInfo.AssociateInterval;
                CHANNEL = eslInfo.Channel;
                EslScanChannelType scanChannels = eslInfo.ScanChannels;
                SCAN_CHANNELS = scanChannels.ToString();
                BatteryLevels? battery = eslInfo.BatteryStatus;
                // A missing battery status becomes an empty string rather than null.
                BATTERY_STATUS = battery?.ToString() ?? "";
                BATTERY_VOLTAGE = eslInfo.BatteryVoltage;
                VARIANT = eslInfo.Variant.ToString();
                VERSION = eslInfo.Version;
                SUB_VERSION = eslInfo.SubVersion;
                IMAGE_ID = eslInfo.ImageId_ESL;
                // Keeps only the low 7 bits, for example 0xC5 (197) becomes 0x45 (69); null stays
                // null.
                IMAGE_ID_LOCAL = (eslInfo.ImageId_Local == null) ? null : (eslInfo.ImageId_Local & 0x7F);
                DISPLAY_OPTIONS = eslInfo.DisplayOptions.ToString();
                LQI = eslInfo.Lqi;
                LQI_RX = eslInfo.Lqi_Rx;
                LAST_POLL = eslInfo.LastPoll.ToString(CultureInfo.CreateSpecificCulture(Settings.Default.SqlCultureInfo));
                LAST_INFO = eslInfo.LastInfo.ToString(CultureInfo.CreateSpecificCulture(Settings.Default.SqlCultureInfo));
                LAST_IMAGE = eslInfo.LastImage.ToString(CultureInfo.CreateSpecificCulture(Settings.Default.SqlCultureInfo));
                BASE_STATION = eslInfo.BaseStation;
                STATUS = eslInfo.Status.ToString();
                IMAGE_STATUS = eslInfo.ImageStatus.ToString();
                FIRMWARE_STATUS = eslInfo.FirmwareUpdateStatus.ToString();
                BOOT_COUNT = eslInfo.BootCounter;
                TEMPERATURE = eslInfo.Temperature;
                LANID = eslInfo.LanId.ToString();
            } catch {

            }
        }
    }
    /// <summary>
    /// Every method shares the static state below, so access to the table, the index and the
    /// pending sets is serialized on EslKeysTableLockObject.
    /// </summary>
    public static class EslKeysTableHelper {
        /// <summary>
        /// Set to true only after a reload yields a real table, or when the recovery path in
        /// ReadEslKeysTable succeeds; together with IsDisconnectedTable it decides whether reads
        /// and writes proceed.
        /// </summary>
        private static bool UpdateEslKeysEnabled = false;
        /// <summary>
        /// One key entry for UpdateEslKeysInTable; a null UpdatedAt lets the single update use the
        /// current UTC time.
        /// </summary>
        public sealed class EslKeyRecord {
            public MAC_Address MAC { get; set; }
            public string Key { get; set; }
            public DateTime? UpdatedAt { get; set; }
        }
        #region event
        /// <summary>
        /// Starts with an empty handler, so invoking it needs no subscriber.
        /// </summary>
        public static event Action<DataRow, string> EslKeyChangedEvent = (a, b) => { };
        private static DataTableObserver _eslKeysTableObserver;
        #endregion
        #region table
        /// <summary>
        /// Either the table loaded from the database or a disconnected in-memory table with the
        /// same three columns.
        /// </summary>
        private static DataTable _dtEslKeys = null;  //current ESL keys table
        /// <summary>
        /// Per-row flags, one per column, keyed by the primary-key text from BuildKey, telling
        /// UpdateData which columns to write for modified rows.
        /// </summary>
        private static Dictionary<string, bool[]> _dtEslKeysChanges = new Dictionary<string, bool[]>();
        /// <summary>
        /// Primary-key text of rows marked for deletion; they stay in _dtEslKeys until
        /// UpdateEslKeysTable removes them.
        /// </summary>
        private static readonly HashSet<string> _dtEslKeysDeletes = new HashSet<string>();
        /// <summary>
        /// Decrypted, non-blank keys indexed by the MAC's Int64 value; entries are removed on
        /// delete and the whole index is rebuilt on reload.
        /// </summary>
        private static readonly Dictionary<ulong, string> _indexedEslKeys = new Dictionary<ulong, string>();
        /// <summary>
        /// Public so callers of EslKeysTable or IndexedEslKeys can take the same lock the methods
        /// here use while changing those objects.
        /// </summary>
        public static readonly object EslKeysTableLockObject = new object();
        /// <summary>
        /// Triggers a load when none is active and returns the live table itself, not a copy.
        /// </summary>
        public static DataTable EslKeysTable {
            get {
                EnsureEslKeysTableLoaded();
                return _dtEslKeys;
            }
        }
        /// <summary>
        /// Returns the live index, so later updates and deletes are visible through it.
        /// </summary>
        public static IReadOnlyDictionary<ulong, string> IndexedEslKeys {
            get {
                EnsureEslKeysTableLoaded();
                return _indexedEslKeys;
            }
        }
        #endregion
        #region static functions
        /// <summary>
        /// Joins the primary-key values with "|"; with the single MAC key column the result is just
        /// the MAC text, while two columns holding "A" and "B" would give "A|B".
        /// </summary>
        private static string BuildKey(DataRow row, DataColumn[] pk) {
            return string.Join("|", pk.Select(c => row[c].ToString()));
        }
		private static string GetKeysTableName() {
			// Falls back to the table name "keys" when no name is configured.
			return DatabaseSettings.Default.Settings.Tables.Keys ?? "keys";
		}
		/// <summary>
		/// Returns false, so an existing table with the wrong columns is not dropped and a
		/// disconnected table is used instead.
		/// </summary>
		private static bool CanDropInvalidKeysTable(string tableName) {
			return false;
		}
        /// <summary>
        /// Passed to the observer in ReadEslKeysTable and relays its row and change-type
        /// notifications to EslKeyChangedEvent.
        /// </summary>
        private static void ForwardKeyChangedEvent(DataRow row, string changeType) {
            EslKeyChangedEvent?.Invoke(row, changeType);
        }
        /// <summary>
        /// The plain key is wrapped in a SecureString and then encrypted; the result is what goes
        /// into KEY_VALUE.
        /// </summary>
        private static string EncryptKeyValue(string keyValue) {
            return SecureStringExt.ToSecureString(null, keyValue).EncryptString();
        }
        /// <summary>
        /// Blank input gives null; text without the "AES:" prefix is taken as a stored plain key
        /// and returned unchanged, for example "ABC" gives "ABC".
        /// </summary>
        private static string DecryptKeyValue(string storedKeyValue) {
            if (string.IsNullOrWhiteSpace(storedKeyValue)) {
                return null;
            }
            if (!storedKeyValue.StartsWith("AES:", StringComparison.Ordinal)) {
                return storedKeyValue;
            }
            string decrypted = storedKeyValue.DecryptString().ToInsecureString();
            return string.IsNullOrWhiteSpace(decrypted) ? null : decrypted;
        }
        /// <summary>
        /// Called from ReadEslKeysTable after the table and pending sets are reset, so the index
        /// matches the loaded rows.
        /// </summary>
        private static void RebuildIndexedEslKeys() {
            _indexedEslKeys.Clear();
            if (_dtEslKeys == null) {
                return;
            }
            foreach (DataRow row in _dtEslKeys.Rows) {
                // Rows marked deleted or detached no longer hold readable current values and are
                // left out.
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) {
                    continue;
                }
                // A row whose MAC cannot be parsed or whose key cannot be decrypted is skipped, so
                // one bad row does not stop the rest.
                try {
                    MAC_Address mac = new MAC_Address(row["MAC"].ToString());
                    string keyValue = Convert.IsDBNull(row["KEY_VALUE"]) ? null : DecryptKeyValue(row["KEY_VALUE"].ToString());
                    if (mac != null && string.IsNullOrWhiteSpace(keyValue) == false) {
                        _indexedEslKeys[mac.Int64] = keyValue;
                    }
                } catch {
                }
            }
        }
        private static DataTable CreateDisconnectedEslKeysTable(string tableName) {
			DataTable table = new DataTable(tableName + " (disconnected)");
            table.Columns.Add("MAC", typeof(string));
            table.Columns.Add("KEY_VALUE", typeof(string));
            table.Columns.Add("UPDATED_AT", typeof(DateTime));
            table.PrimaryKey = new DataColumn[] { table.Columns["MAC"] };
            return table;
        }
        /// <summary>
        /// A null table counts as disconnected too.
        /// </summary>
        private static bool IsDisconnectedTable(DataTable table) {
            return table == null || table.TableName.Contains("disconnected");
        }
        /// <summary>
        /// Checks that all names in EslKeysColumns are present; extra columns are allowed.
        /// </summary>
        private static bool HasExpectedSchema(DataTable table) {
            return table != null && EslKeysColumns.All(c => table.Columns.Contains(c));
        }
        /// <summary>
        /// While no real table is active, every call reloads from the database, so each accessor
        /// retries the connection.
        /// </summary>
        private static bool EnsureEslKeysTableLoaded() {
            if (UpdateEslKeysEnabled && !IsDisconnectedTable(_dtEslKeys)) {
                return true;
            }
            ReadEslKeysTable(reload: true);
            return UpdateEslKeysEnabled && !IsDisconnectedTable(_dtEslKeys);
        }
        /// <summary>
        /// Uses the same lookup as TryGetEslKey, answered from the cached index or table, not a new
        /// query.
        /// </summary>
        public static bool HasEslKeyInDatabase(MAC_Address mac) {
            return TryGetEslKey(mac, out string _);
        }
        public static bool HasIndexedEslKey(MAC_Address mac) {
            return TryGetEslKey(mac, out string _);
        }
        /// <summary>
        /// Counts only indexed entries, meaning non-blank decrypted keys that are not pending
        /// deletion.
        /// </summary>
        public static int GetEslKeyCount() {
            if (EnsureEslKeysTableLoaded() == false) {
                return 0;
            }
            lock(EslKeysTableLockObject) {
                return _indexedEslKeys.Count;
            }
        }
        public static bool GetEslKeyFromDatabase(MAC_Address mac, out string keyValue) {
            return TryGetEslKey(mac, out keyValue);
        }
        public static string GetEslKey(MAC_Address mac) {
            return TryGetEslKey(mac, out string keyValue) ? keyValue : null;
        }
        /// <summary>
        /// Lookup order: a pending delete hides the key, then the index, then the cached table; the
        /// nested lock in TryGetEslKeyFromTable is reentrant on the same thread.
        /// </summary>
        public static bool TryGetEslKey(MAC_Address mac, out string keyValue) {
            keyValue = null;
            if (mac == null) {
                return false;
            }
            if (EnsureEslKeysTableLoaded() == false) {
                return false;
            }
            string key = mac.ToString();
			lock(EslKeysTableLockObject) {
				// The row stays in the table until the next save, so this check stops a deleted
				// key from being found there.
				if (_dtEslKeysDeletes.Contains(key) == true) {
					return false;
				}
				// An index hit decides the result, even when the stored value is blank.
				if (_indexedEslKeys.TryGetValue(mac.Int64, out keyValue) == true) {
					return string.IsNullOrWhiteSpace(keyValue) == false;
				}
				// Covers rows present in the table but not yet in the index, such as rows whose
				// earlier decryption gave nothing.
				if (TryGetEslKeyFromTable(mac, out keyValue) == true) {
					return true;
				}
				return false;
			}
        }
        /// <summary>
        /// Finds the row by MAC text, decrypts its key and caches it in the index on success;
        /// returns false for a missing row, DBNull or a blank result.
        /// </summary>
        private static bool TryGetEslKeyFromTable(MAC_Address mac, out string keyValue) {
            keyValue = null;
            if (_dtEslKeys == null || mac == null) {
                return false;
            }
            lock(EslKeysTableLockObject) {
                DataRow row = _dtEslKeys.Rows.Find(mac.ToString());
                if (row == null || Convert.IsDBNull(row["KEY_VALUE"])) {
                    return false;
                }
                keyValue = DecryptKeyValue(row["KEY_VALUE"].ToString());
                if (string.IsNullOrWhiteSpace(keyValue) == true) {
                    return false;
                }
                // Cached so the next TryGetEslKey call for this MAC stops at the index.
                _indexedEslKeys[mac.Int64] = keyValue;
                return true;
            }
        }
        /// <summary>
        /// Adds or replaces the encrypted key for a MAC in the cached table and index and flags the
        /// row for saving; returns false for null or blank input, no active table, an unchanged
        /// stored value, or an exception.
        /// </summary>
        public static bool UpdateEslKeyInTable(MAC_Address mac, string keyValue, DateTime? updatedAt = null) {
            if (mac == null || string.IsNullOrWhiteSpace(keyValue)) {
                return false;
            }
            if (EnsureEslKeysTableLoaded() == false) {
                return false;
            }
            try {
                lock(EslKeysTableLockObject) {
                    string keyMac = mac.ToString();
                    DataRow row = _dtEslKeys.Rows.Find(keyMac);
                    bool isNew = row == null;
                    if (isNew) {
                        row = _dtEslKeys.NewRow();
                        row["MAC"] = keyMac;
                    }
                    // A new row already has its MAC set, so it gets the same key text as an
                    // existing row.
                    string key = BuildKey(row, row.Table.PrimaryKey);
                    if (_dtEslKeysChanges.ContainsKey(key) == false) {
                        bool[] columnsChanged = new bool[_dtEslKeys.Columns.Count];
                        // A first entry flags only the MAC column; all columns are flagged below
                        // once a real change is made.
                        columnsChanged[DatabaseHelper.GetSqlColumnNr(_dtEslKeys, "MAC")] = true;
                        _dtEslKeysChanges.Add(key, columnsChanged);
                    }
                    bool[] changed = _dtEslKeysChanges[key];
                    DateTime updateTime = updatedAt ?? DateTime.UtcNow;
                    string storedKeyValue = EncryptKeyValue(keyValue);
                    // Compares encrypted text with what is stored; equal text means nothing to
                    // save.
                    if (isNew == false && row["KEY_VALUE"].ToString().Equals(storedKeyValue) == true) {
                        return false;
                    }
					// Re-adding a key cancels any pending delete for the same MAC.
					_dtEslKeysDeletes.Remove(key);
                    row["KEY_VALUE"] = storedKeyValue;
                    row["UPDATED_AT"] = updateTime;
                    _indexedEslKeys[mac.Int64] = keyValue;
                    // Flags every column, so the whole row is written on the next save.
                    for (int i = 0; i < changed.Length; i++) {
                        changed[i] = true;
                    }
                    if (isNew == true) {
                        _dtEslKeys.Rows.Add(row);
                    }
                }
            } catch (Exception ex) {
                // Logged against the MAC; the cached row may already hold part of the change.
                EslController.LogException(mac, "Error: Could not save key in dbase (" + ex.Message + ")");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns how many records actually changed; null records and records rejected by
        /// UpdateEslKeyInTable are not counted.
        /// </summary>
        public static int UpdateEslKeysInTable(IEnumerable<EslKeyRecord> keys) {
            if (keys == null) {
                return 0;
            }
            int updated = 0;
            foreach (EslKeyRecord key in keys) {
                if (key == null) {
                    continue;
                }
                if (UpdateEslKeyInTable(key.MAC, key.Key, key.UpdatedAt) == true) {
                    updated++;
                }
            }
            return updated;
        }
        /// <summary>
        /// Does not load the table; it only marks an existing cached row for deletion and hides it
        /// from lookups until the next save.
        /// </summary>
        public static void DeleteEslKeyFromTable(MAC_Address mac) {
            if (_dtEslKeys == null || mac == null) {
                return;
            }
            lock(EslKeysTableLockObject) {
                DataRow row = _dtEslKeys.Rows.Find(mac.ToString());
                if (row == null) {
                    return;
                }
                string key = BuildKey(row, row.Table.PrimaryKey);
                // Dropping the change flags keeps UpdateEslKeysTable from writing this row as
                // modified.
                _dtEslKeysDeletes.Add(key);
                _indexedEslKeys.Remove(mac.Int64);
                if (_dtEslKeysChanges.ContainsKey(key) == true) {
                    _dtEslKeysChanges.Remove(key);
                }
            }
        }
        /// <summary>
        /// With reload false the current table, possibly null, is returned as-is; otherwise the
        /// table is reloaded under the lock and all pending changes and deletes are discarded.
        /// </summary>
        public static DataTable ReadEslKeysTable(bool reload) {
            if (reload == false) {
                return _dtEslKeys;
            }
            string tableName = GetKeysTableName();
            lock(EslKeysTableLockObject) {
				try {
					if (LogTableHelper.LoggingEnabled == true) {
						// Disabled during the reload so writes are refused while the table is
						// being replaced.
						UpdateEslKeysEnabled = false;
						_dtEslKeys?.Dispose();
						_dtEslKeys = null;
						try {
							_dtEslKeys = DatabaseHelper.GetSqlTable(tableName, "[MAC],[KEY_VALUE],[UPDATED_AT]");
						} catch {
						}
						// A failed or null read also lands here; with no table the code goes
						// straight to creating it and reading again.
						if (HasExpectedSchema(_dtEslKeys) == false) {
							// An existing table with the wrong columns is logged and swapped for a
							// disconnected table; this early return skips attaching the observer.
							if (_dtEslKeys != null && CanDropInvalidKeysTable(tableName) == false) {
								EslController.LogException("Keys table has an invalid schema: " + tableName);
								_dtEslKeys = CreateDisconnectedEslKeysTable(tableName);
								UpdateEslKeysEnabled = false;
								return _dtEslKeys;
							}
							if (_dtEslKeys != null) {
								DatabaseHelper.DropTable(tableName);
							}
							// Creates the table when it is absent, then reads it back; if the
							// columns are still wrong the disconnected table is used.
							CreateEslKeysTable();
							_dtEslKeys = DatabaseHelper.GetSqlTable(tableName, "[MAC],[KEY_VALUE],[UPDATED_AT]");
							if (HasExpectedSchema(_dtEslKeys) == false) {
								_dtEslKeys = CreateDisconnectedEslKeysTable(tableName);
								UpdateEslKeysEnabled = false;
								return _dtEslKeys;
							}
						}
						// Reached only with a table that passed the schema check.
						UpdateEslKeysEnabled = true;
					}
				} catch (Exception ex) {
					// Recovery attempt: create the table and read it again; if this also fails,
					// both messages are logged and the disconnected table is used.
					try {
						if (ex.GetBaseException() is ConstraintException && CanDropInvalidKeysTable(tableName)) {
							DatabaseHelper.DropTable(tableName);
						}
						CreateEslKeysTable();
						_dtEslKeys = DatabaseHelper.GetSqlTable(tableName, "[MAC],[KEY_VALUE],[UPDATED_AT]");
						UpdateEslKeysEnabled = true;
					} catch (Exception ex2) {
						EslController.LogException(ex.Message);
						EslController.LogException(ex2.Message);
						_dtEslKeys = CreateDisconnectedEslKeysTable(tableName);
						UpdateEslKeysEnabled = false;
					}
				} finally {
					// Runs on every path, including early returns, so pending changes, deletes and
					// the index always start empty after a reload.
					_dtEslKeysChanges.Clear();
					_dtEslKeysDeletes.Clear();
                    _indexedEslKeys.Clear();
                    try {
                        if (HasExpectedSchema(_dtEslKeys) == false) {
                            _dtEslKeys = CreateDisconnectedEslKeysTable(tableName);
                        }
                        // Rows.Find needs a primary key; MAC is set as the key when the loaded
                        // table has none.
                        if ((_dtEslKeys.PrimaryKey?.Length ?? 0) == 0) {
                            _dtEslKeys.PrimaryKey = new DataColumn[] { _dtEslKeys.Columns["MAC"] };
                        }
                        // Each loaded row gets an all-false flag array, meaning unchanged until an
                        // update flags it.
                        foreach (DataRow row in _dtEslKeys.Rows) {
                            string key = BuildKey(row, _dtEslKeys.PrimaryKey);
                            if (_dtEslKeysChanges.ContainsKey(key) == false) {
                                _dtEslKeysChanges.Add(key, new bool[_dtEslKeys.Columns.Count]);
                            }
                        }
                        RebuildIndexedEslKeys();
                    } catch {
                    }
                }
            }
            //update the observer
            DatabaseHelper.AttachObserver("esl-keys-changes", ref _eslKeysTableObserver, _dtEslKeys, ForwardKeyChangedEvent);
            return _dtEslKeys;
        }
        /// <summary>
        /// Does nothing when the table name is empty; otherwise creates the three-column table with
        /// MAC as primary key.
        /// </summary>
        public static void CreateEslKeysTable() {
			string tableName = GetKeysTableName();
            if (string.IsNullOrEmpty(tableName)) {
                return;
            }
            // MAC holds at most 16 characters and KEY_VALUE at most 255, both required; UPDATED_AT
            // may be null.
            string sql = "[MAC] VARCHAR(16) NOT NULL, [KEY_VALUE] VARCHAR(255) NOT NULL, [UPDATED_AT] DATETIME, PRIMARY KEY([MAC])";
            DatabaseHelper.CreateSqlTable(tableName, sql);
        }
        /// <summary>
        /// The column names HasExpectedSchema requires in a loaded table.
        /// </summary>
        public static string[] EslKeysColumns = { "MAC", "KEY_VALUE", "UPDATED_AT" };
        /// <summary>
        /// Writes pending changes back to the database: deletes first, then modified rows; does
        /// nothing unless logging is enabled and connected and a table is active.
        /// </summary>
        public static void UpdateEslKeysTable() {
            try {
                if (LogTableHelper.LoggingEnabled == false ||
                    LogTableHelper.LoggingConnectionOK == false ||
                    UpdateEslKeysEnabled == false ||
                    _dtEslKeys == null) {
                    return;
                }
                string tableName = GetKeysTableName();
                lock(EslKeysTableLockObject) {
                    if (_dtEslKeysDeletes.Count > 0) {
                        // Clone copies only the structure, so the delete batch starts empty with
                        // the same columns.
                        DataTable dtDeletes = _dtEslKeys.Clone();
                        int mac = DatabaseHelper.GetSqlColumnNr(dtDeletes, "MAC");
                        foreach (string key in _dtEslKeysDeletes) {
                            // Finding the row by the pending key works because the key is the MAC
                            // text when MAC is the only primary-key column.
                            DataRow row = _dtEslKeys.Rows.Find(key);
                            if (row != null) {
                                DataRow newRow = dtDeletes.NewRow();
                                newRow[mac] = key;
                                dtDeletes.Rows.Add(newRow);
                                // The row is removed from the cache so the modified-row update
                                // that follows does not include it.
                                _dtEslKeys.Rows.Remove(row);
                            }
                        }
                        // Each delete row carries only the MAC.
                        DatabaseHelper.UpdateData(tableName, dtDeletes, null, null, DataRowState.Deleted);
                        _dtEslKeysDeletes.Clear();
                    }
                    // The per-row column flags choose which rows and columns are written.
                    DatabaseHelper.UpdateData(tableName, _dtEslKeys, _dtEslKeysChanges, null, DataRowState.Modified);
                }
            } catch (Exception ex) {
                EslController.LogException("Saving Keys: " + ex.Message);
            }
        }
        #endregion
    }
}
