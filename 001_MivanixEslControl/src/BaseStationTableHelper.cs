/*
 * Keeps one process-wide DataTable cache of base station status rows, keyed by the MAC hex string,
 * and syncs it with the database table named in the settings. The table is loaded lazily through
 * BaseStationTable or ReadBaseStationTable. Reading repairs missing columns or rebuilds the
 * database table on failure, and falls back to an in-memory table. Until the table has been
 * loaded, the row and save methods do nothing. ReadBaseStationRow and UpdateBaseStationRow find or
 * add rows under a shared lock with a 100 ms wait. UpdateBaseStationStatusTable later writes the
 * accumulated changes back to the database under the same lock.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Mivanix.EslControl
{
    public class BaseStationTableHelper
    {
        /// <summary>
        /// Shared cache for all callers; null means not yet loaded, and the row and save methods
        /// then return without doing anything.
        /// </summary>
        private static DataTable _dtBaseStationStatus = null;
        /// <summary>
        /// Serialises row lookup, row creation and row edits with the save to the database.
        /// </summary>
        private static readonly object BaseStationTableLockObject = new object();

        /// <summary>
        /// Names of thirteen status columns in display order; the DYNAMIC_INTS and RADIO_TUNING
        /// flags that the database schema has are not listed.
        /// </summary>
        public static string[] BaseStationColumns =
        {
            EBS_COLUMN.MAC.ToString(),
            EBS_COLUMN.IP_ADDRESS.ToString(),
            EBS_COLUMN.PORT.ToString(),
            EBS_COLUMN.MODEL.ToString(),
            EBS_COLUMN.NAME.ToString(),
            EBS_COLUMN.LAN_ID.ToString(),
            EBS_COLUMN.PAN_ID.ToString(),
            EBS_COLUMN.CHANNEL.ToString(),
            EBS_COLUMN.VERSION.ToString(),
            EBS_COLUMN.STATUS.ToString(),
            EBS_COLUMN.ESLS.ToString(),
            EBS_COLUMN.MIN_LOAD.ToString(),
            EBS_COLUMN.MAX_LOAD.ToString(),
        };

        /// <summary>
        /// Writes the cached table back to the database while holding the lock. Any failure is
        /// rethrown as a plain Exception with a prefixed message, e.g. "timeout" becomes "Saving
        /// Base Station Status: timeout"; the original exception is not attached.
        /// </summary>
        public static void UpdateBaseStationStatusTable()
        {
            try
            {
                // Nothing has been loaded yet, so there is nothing to save.
                if (_dtBaseStationStatus == null)
                {
                    return;
                }

                lock (BaseStationTableLockObject)
                {
                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.EbsStatus, _dtBaseStationStatus);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Saving Base Station Status: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the table on first access and returns the same cached instance afterwards; a
        /// reload happens only by calling ReadBaseStationTable directly.
        /// </summary>
        public static DataTable BaseStationTable
        {
            get
            {
                if (_dtBaseStationStatus == null)
                {
                    _dtBaseStationStatus = ReadBaseStationTable();
                }

                return _dtBaseStationStatus;
            }
        }

        /// <summary>
        /// Creates the database table with MAC as primary key and all fifteen columns, including
        /// the two BOOLEAN flags; used as the recovery step when reading fails.
        /// </summary>
        private static void CreateBaseStationTable()
        {
            string columns =
            $"[{EBS_COLUMN.MAC}] VARCHAR(17) NOT NULL PRIMARY KEY, " +
            $"[{EBS_COLUMN.IP_ADDRESS}] VARCHAR(15), " +
            $"[{EBS_COLUMN.PORT}] INT, " +
            $"[{EBS_COLUMN.MODEL}] VARCHAR(10), " +
            $"[{EBS_COLUMN.NAME}] VARCHAR(25), " +
            $"[{EBS_COLUMN.LAN_ID}] VARCHAR(4), " +
            $"[{EBS_COLUMN.PAN_ID}] VARCHAR(4), " +
            $"[{EBS_COLUMN.CHANNEL}] INT, " +
            $"[{EBS_COLUMN.VERSION}] VARCHAR(10), " +
            $"[{EBS_COLUMN.STATUS}] VARCHAR(15), " +
            $"[{EBS_COLUMN.ESLS}] INT, " +
            $"[{EBS_COLUMN.MIN_LOAD}] INT, " +
            $"[{EBS_COLUMN.MAX_LOAD}] INT, " +
            $"[{EBS_COLUMN.DYNAMIC_INTS}] BOOLEAN, " +
            $"[{EBS_COLUMN.RADIO_TUNING}] BOOLEAN";

            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.EbsStatus, columns, null);
        }

        /// <summary>
        /// Reloads the cache from the database and returns it; the result is not null because the
        /// finally block substitutes an offline table. The database is read only when
        /// LogTableHelper.LoggingEnabled is true; otherwise the current cache is kept, or an
        /// offline table is built if there is none.
        /// </summary>
        public static DataTable ReadBaseStationTable()
        {
            try
            {
                if (LogTableHelper.LoggingEnabled)
                {
                    _dtBaseStationStatus = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EbsStatus, "*");

                    if (_dtBaseStationStatus != null)
                    {
                        // Columns added after the table was first created; if any is absent from
                        // the loaded table, it is added in the database and the table is read
                        // again so the cache includes it.
                        Dictionary<string, string> columnDetails = new Dictionary<string, string>()
                        {
                            { EBS_COLUMN.LAN_ID.ToString(), "VARCHAR(4)" },
                            { EBS_COLUMN.DYNAMIC_INTS.ToString(), "BOOLEAN" },
                            { EBS_COLUMN.RADIO_TUNING.ToString(), "BOOLEAN" },
                        };

                        if (columnDetails.Any(p => _dtBaseStationStatus.Columns[p.Key] == null))
                        {
                            DatabaseHelper.CreateMissingColumns(DatabaseSettings.Default.Settings.Tables.EbsStatus, _dtBaseStationStatus, columnDetails);

                            _dtBaseStationStatus = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EbsStatus, "*");
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                try
                {
                    // A ConstraintException, such as a primary key violation while filling the
                    // table, drops the database table so it is recreated empty; other errors go
                    // straight to the create attempt without dropping.
                    if (excep.GetBaseException().GetType() == typeof(ConstraintException))
                    {
                        DatabaseHelper.DropTable(DatabaseSettings.Default.Settings.Tables.EbsStatus, false);
                    }

                    CreateBaseStationTable();
                    
                    _dtBaseStationStatus = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EbsStatus, "*");
                }
                catch (Exception ex)
                {
                    // If recovery also fails, both messages are logged and the fallback in finally
                    // supplies a table.
                    EslController.LogException(excep.Message);
                    EslController.LogException(ex.Message);
                }
            }
            finally
            {
                if (_dtBaseStationStatus == null)
                {
                    // Offline fallback: an in-memory table whose name carries a " (disconnected)"
                    // suffix, with one untyped string column per EBS_COLUMN name, so rows can
                    // still be kept without a database.
                    _dtBaseStationStatus = new DataTable(DatabaseSettings.Default.Settings.Tables.EbsStatus + " (disconnected)");

                    _dtBaseStationStatus.Clear();
                    foreach (string columnName in Enum.GetNames(typeof(EBS_COLUMN)))
                    {
                        _dtBaseStationStatus.Columns.Add(columnName);
                    }
                }

                // Rows.Contains and Rows.Find in the row methods need a primary key; a table that
                // arrives without one gets the MAC column as its key.
                if (_dtBaseStationStatus.PrimaryKey.Length == 0)
                {
                    _dtBaseStationStatus.PrimaryKey = new DataColumn[] { _dtBaseStationStatus.Columns[EBS_COLUMN.MAC.ToString()] };
                }
            }

            return _dtBaseStationStatus;
        }

        /// <summary>
        /// Finds or creates the row for the station's MAC; ebs must not be null.
        /// </summary>
        public static DataRow ReadBaseStationRow(EslBaseStation ebs)
        {
            return ReadBaseStationRow(ebs.MAC, true);
        }

        /// <summary>
        /// Returns the row keyed by the MAC's hex string, or adds a new row with only MAC filled
        /// when create is true. It returns null if the table is not loaded, if mac is null, if the
        /// row is missing and create is false, or if the lock is not obtained within 100 ms, which
        /// is logged. The lock is released before returning, so the caller's later edits are not
        /// covered by it.
        /// </summary>
        public static DataRow ReadBaseStationRow(MAC_Address mac, bool create)
        {
            DataRow baseStation = null;

            if (_dtBaseStationStatus != null && mac != null)
            {
                bool lockTaken = false;
                try
                {
                    lockTaken = Monitor.TryEnter(BaseStationTableLockObject, 100);
                    if (lockTaken)
                    {
                        if (_dtBaseStationStatus.Rows.Contains(mac.ToHex48String()))
                        {
                            baseStation = _dtBaseStationStatus.Rows.Find(mac.ToHex48String());
                        }
                        else if (create)
                        {
                            baseStation = _dtBaseStationStatus.NewRow();
                            baseStation[EBS_COLUMN.MAC.ToString()] = mac.ToHex48String();
                            _dtBaseStationStatus.Rows.Add(baseStation);
                        }
                    }
                    else
                    {
                        EslController.LogException("ReadBaseStationRow() failed");
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(BaseStationTableLockObject);
                    }
                }
            }

            return baseStation;
        }

        /// <summary>
        /// Per-MAC deadline after which the ESL count is written even if it changed by less than
        /// 10%; it is read and written inside the lock in UpdateBaseStationRow.
        /// </summary>
        static Dictionary<ulong, DateTime> ForcedUpdateEslCount = new Dictionary<ulong, DateTime>();

        /// <summary>
        /// Finds or creates the row for mac and copies status from ebs, changing only cells whose
        /// value differs. Descriptive fields are copied only when info_changed is true and status
        /// is not "associate". If the lock is not obtained within 100 ms, the update is skipped
        /// without logging, and any exception inside is swallowed.
        /// </summary>
        public static void UpdateBaseStationRow(MAC_Address mac, EslBaseStation ebs, bool info_changed, string status)
        {
            DataRow baseStation = null;

            if (mac == null || _dtBaseStationStatus == null)
            {
                return;
            }

            bool lockTaken = false;
            try
            {
                lockTaken = Monitor.TryEnter(BaseStationTableLockObject, 100);
                if (lockTaken)
                {
                    if (_dtBaseStationStatus.Rows.Contains(mac.ToHex48String()))
                    {
                        baseStation = _dtBaseStationStatus.Rows.Find(mac.ToHex48String());
                    }
                    else
                    {
                        baseStation = _dtBaseStationStatus.NewRow();
                        baseStation[EBS_COLUMN.MAC.ToString()] = mac.ToHex48String();
                        _dtBaseStationStatus.Rows.Add(baseStation);
                    }

                    try
                    {
                        // BeginEdit defers the row's change handling until EndEdit in the finally
                        // block, so all cell changes complete together; this is done only when
                        // info_changed is true.
                        if (info_changed)
                        {
                            baseStation.BeginEdit();
                        }

                        if (ebs != null)
                        {
                            if (status != "associate" & info_changed)
                            {
                                if (ebs.IpAddress != null)
                                {
                                    SetIfChanged(baseStation, EBS_COLUMN.IP_ADDRESS.ToString(), ebs.IpAddress.ToString());
                                }
                                SetIfChanged(baseStation, EBS_COLUMN.PORT.ToString(), (int)ebs.Port);

                                SetIfChanged(baseStation, EBS_COLUMN.MODEL.ToString(), ebs.VariantAsText);

                                if (ebs.Version != null)
                                {
                                    SetIfChanged(baseStation, EBS_COLUMN.VERSION.ToString(), ebs.Version);
                                }

                                if (ebs.Channel != null)
                                {
                                    SetIfChanged(baseStation, EBS_COLUMN.CHANNEL.ToString(), (int)ebs.Channel);
                                }

                                if (ebs.LanId.HasValue)
                                {
                                    // Stored as four upper-case hex digits, e.g. LanId 26 becomes
                                    // "001A", which fits the VARCHAR(4) column.
                                    SetIfChanged(baseStation, EBS_COLUMN.LAN_ID.ToString(), $"{ebs.LanId:X04}");
                                }

                                if (ebs.PanId.HasValue)
                                {
                                    SetIfChanged(baseStation, EBS_COLUMN.PAN_ID.ToString(), $"{ebs.PanId:X04}");
                                }

                                if (ebs.Name != null)
                                {
                                    SetIfChanged(baseStation, EBS_COLUMN.NAME.ToString(), ebs.Name);
                                }

                                if (ebs.DynamicPollIntervals.HasValue)
                                {
                                    SetIfChanged(baseStation, EBS_COLUMN.DYNAMIC_INTS.ToString(), ebs.DynamicPollIntervals.Value);
                                }

                                if (ebs.RadioTuning_SERange.HasValue)
                                {
                                    SetIfChanged(baseStation, EBS_COLUMN.RADIO_TUNING.ToString(), ebs.RadioTuning_SERange.Value);
                                }
                            }

                            // Stays 0 when the stored ESLS cell is empty or unparsable; TryParse
                            // then fails and the count is sent anyway. For example, with 100
                            // stored, new counts from 91 to 109 are held back, while 89 or 111
                            // fall outside the 90 to 110 band and are written.
                            int ds_esl_count = 0;

                            // Send ESL Count update only when it changes by
                            // at least 10% or when the forced update interval
                            // has passed, to reduce number of transactions

                            bool sendEslCount =
                                Properties.Settings.Default.ForwardPolls || // (shortcut) send every update when in forward poll mode
                                !int.TryParse(baseStation[EBS_COLUMN.ESLS.ToString()].ToString(), out ds_esl_count) ||
                                ebs.Count > ds_esl_count * 1.1 ||
                                ebs.Count < ds_esl_count * 0.9;

                            // The first update for a MAC only sets the deadline to now plus ten
                            // times SqlUpdateIntervalStatusTables seconds (a setting of 30 gives
                            // 300 s), so a small change is first forced out after that delay.
                            if (!ForcedUpdateEslCount.ContainsKey(mac.Int64))
                            {
                                ForcedUpdateEslCount.Add(mac.Int64, DateTime.Now.AddSeconds(Properties.Settings.Default.SqlUpdateIntervalStatusTables * 10.0));
                            }

                            if (!sendEslCount && ForcedUpdateEslCount[mac.Int64] < DateTime.Now)
                            {
                                sendEslCount = true;
                            }

                            if (sendEslCount)
                            {
                                // Each write moves the deadline forward again, so a count that
                                // stays within 10% is rewritten once a full interval has passed
                                // since the last write.
                                ForcedUpdateEslCount[mac.Int64] = DateTime.Now.AddSeconds(Properties.Settings.Default.SqlUpdateIntervalStatusTables * 10.0);

                                SetIfChanged(baseStation, EBS_COLUMN.ESLS.ToString(), ebs.Count);
                            }
                        }

                        // With no explicit status, the text is derived from ebs.Connected, and
                        // only on info changes; a null ebs counts as Disconnected. An explicit
                        // status is written on every call.
                        if (string.IsNullOrEmpty(status))
                        {
                            if (info_changed)
                            {
                                string statusText = ebs != null && ebs.Connected ? "Connected" : "Disconnected";

                                SetIfChanged(baseStation, EBS_COLUMN.STATUS.ToString(), statusText);
                            }
                        }
                        else
                        {
                            SetIfChanged(baseStation, EBS_COLUMN.STATUS.ToString(), status);
                        }
                    }
                    finally
                    {
                        // EndEdit failures are ignored, as are all other failures in the outer
                        // catch; the outer finally still releases the lock.
                        try
                        {
                            if (info_changed)
                            {
                                baseStation.EndEdit();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(BaseStationTableLockObject);
                }
            }
        }

        /// <summary>
        /// Assigns only when the value differs, so unchanged cells are not rewritten. A null value
        /// becomes DBNull, and a null value over a DBNull cell leaves the cell alone. The
        /// comparison uses object.Equals, so a boxed int and a stored long of the same number count
        /// as different and are reassigned.
        /// </summary>
        private static void SetIfChanged(DataRow row, string columnName, object newValue)
        {
           object currentValue = row[columnName];
           if ((currentValue == DBNull.Value && newValue != null) ||
               (currentValue != DBNull.Value && !Equals(currentValue, newValue)))
           {
               row[columnName] = newValue ?? DBNull.Value;
           }
        }

    }
}
