/*
 * Turns controller events into stored notifications and fans each one out to the users allowed to
 * see it. Start subscribes to offline-label and base-station events; offline labels are queued and
 * summarized every five minutes, while a base-station disconnect becomes a notification at once.
 * CreateNotification appends a row to the cached notification table, then gives one "unmarked" row
 * to every user whose role has the permission column named after the type, and
 * AddNotificationEvent then carries the result to subscribers. Two cached DataTables, each guarded
 * by its own lock object, hold the notifications and the per-user unmarked entries, and Remove
 * calls delete from the unmarked table before raising their events.
 */
using EslNetworkController;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Data;
using Mivanix.EslControl.Languages;
using System.Text;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Linq;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Plain value carrier that GetUnmarkedNotifications and CreateNotification hand to callers; Id
    /// matches the ID column of the notification table.
    /// </summary>
    public struct Notification
    {
        public Notification(string message, DateTime time, NotificationsHandler.NotificationType type, int id)
        {
            Message = message;
            Time = time;
            Type = type;
            Id = id;
        }

        public string Message { get; set; }
        public DateTime Time { get; set; }
        public NotificationsHandler.NotificationType Type { get; set; }
        public int Id { get; set; }
    }

    public static class NotificationsHandler
    {
        /// <summary>
        /// roleHasPermission maps each role name seen among the users to whether that role may see
        /// this notification's type.
        /// </summary>
        public delegate void AddNotificationEventDelegate(Notification notification, Dictionary<string, bool> roleHasPermission);

        public delegate void RemoveNotificationEventDelegate(string username, int id);

        public delegate void RemoveNotificationsEventDelegate(string username);

        public enum NotificationType
        {
            EslsOffline,
            BaseStationOffline,
            UsersWithNonExistentRoles,
            CloudDashboardOffline,
            CalendarSyncFailed
        }

        /// <summary>
        /// Icon class names returned by GetNotificationImageIcon; GetImageIconDict picks one per
        /// type.
        /// </summary>
        private struct ImageTypes
        {
            public const string AlertTriangle = "zmdi-alert-triangle";
            public const string Alarm = "zmdi-notifications";
            public const string Star = "zmdi-star";
            public const string Circle = "zmdi-circle";
            public const string Help = "zmdi-help";
            public const string Flag = "zmdi-flag";
        }

        public enum Importance
        {
            Low,
            Medium,
            High
        }


        public static event AddNotificationEventDelegate? AddNotificationEvent;
        public static event RemoveNotificationEventDelegate? RemoveNotificationEvent;
        public static event RemoveNotificationsEventDelegate? RemoveNotificationsEvent;

        /// <summary>
        /// Cached copies of the two database tables; both start null and are filled on first read.
        /// </summary>
        private static DataTable? _dtNotifications = null;
        private static DataTable? _dtUnmarkedNotifications = null;
        /// <summary>
        /// NotificationTableLockObject serializes ID allocation and row insertion in
        /// CreateNotification; the other lock guards edits to the unmarked table.
        /// </summary>
        private static readonly object NotificationTableLockObject = new object();
        private static readonly object UnmarkedNotificationTableLockObject = new object();

        private static readonly Dictionary<NotificationType, string> GetImageIconDict = new Dictionary<NotificationType, string>()
        {
            { NotificationType.EslsOffline, ImageTypes.Alarm },
            { NotificationType.BaseStationOffline, ImageTypes.AlertTriangle },
            { NotificationType.UsersWithNonExistentRoles, ImageTypes.Flag },
            { NotificationType.CloudDashboardOffline, ImageTypes.AlertTriangle },
            { NotificationType.CalendarSyncFailed, ImageTypes.AlertTriangle }
        };

        private static readonly Dictionary<NotificationType, Importance> GetImportanceDict = new Dictionary<NotificationType, Importance>()
        {
            { NotificationType.EslsOffline, Importance.Medium },
            { NotificationType.BaseStationOffline, Importance.High },
            { NotificationType.UsersWithNonExistentRoles, Importance.Low },
            { NotificationType.CloudDashboardOffline, Importance.Medium },
            { NotificationType.CalendarSyncFailed, Importance.Medium }
        };

        /// <summary>
        /// Must run before any offline event or timer tick, because the list created here is the
        /// object those handlers lock on. Each call builds a new list and a new timer and
        /// subscribes the handlers again.
        /// </summary>
        public static void Start()
        {
            OfflineEslsToBeProcessed = new List<EslImageInfo>();
            // Offline labels are collected for five minutes and then reported as one notification
            // per batch.
            OfflineEslsProcessTimer = new Timer
            {
                Interval = TimeSpan.FromMinutes(5).TotalMilliseconds
            };
            OfflineEslsProcessTimer.Elapsed += ProcessLatestOfflineEsls;
            OfflineEslsProcessTimer.Start();

            EslNetworkController.EslOfflineEvent += OnEslOfflineEvent;
            EslNetworkController.BaseStationConnectionEvent += OnBaseStationConnectionEvent;
        }

        /// <summary>
        /// Only labels that are found in EslImageUpdater's list and are linked are queued; a null
        /// MAC or an unknown or unlinked label is ignored.
        /// </summary>
        private static void OnEslOfflineEvent(MAC_Address? MAC)
        {
            if (MAC is not null)
            {
                EslImageInfo ? eslInfo = EslImageUpdater.EslList.GetItem(MAC);
                if (eslInfo is not null && eslInfo.IsLinked)
                {
                    lock (OfflineEslsToBeProcessed)
                    {
                        OfflineEslsToBeProcessed.Add(eslInfo);
                    }
                }
            }
        }

        public static void OnBaseStationConnectionEvent(EbsEventArgs args)
        {
            var bs = args.ebs;
            if (bs == null)
            {
                return;
            }

            // The station is named by its 48-bit hex MAC when that MAC is valid, otherwise by its
            // IP address text; with neither there is nothing to name, so the method returns.
            string? station = bs.MAC?.IsValid ?? false
                ? bs.MAC.ToHex48String()
                : bs.IpAddress?.ToString();
            if (string.IsNullOrWhiteSpace(station))
            {
                return;
            }

            // A notification is raised only for a disconnect of a non-cloud station that has a MAC
            // object and that is not part of a scheduled reset; reconnects produce nothing.
            if (bs is { Connected: false, Variant: not EslVariant.ESL_CLOUD } and { MAC: not null } && !args.ScheduledReset)
            {
                AddNotification(string.Format(Strings.BaseStationDisconnected, station), NotificationType.BaseStationOffline);
            }
        }

        /// <summary>
        /// Runs on the timer thread and holds the list lock for the whole report, including the
        /// database work in AddNotification, so offline events arriving meanwhile wait.
        /// </summary>
        private static void ProcessLatestOfflineEsls(Object source, ElapsedEventArgs e)
        {
            lock(OfflineEslsToBeProcessed)
            {
                if (OfflineEslsToBeProcessed.Count > 0)
                {
                    int count = 1;

                    var txt = new StringBuilder();

                    txt.AppendLine(Strings.TotalAmount + ": " + OfflineEslsToBeProcessed.Count.ToString());
                    txt.AppendLine("");

                    // Up to 20 labels are listed with their details; above that only the total is
                    // shown, followed by the hint text. With 25 queued labels, for example, the
                    // message holds the total line with 25 and then Strings.CheckESLsPage.
                    if (OfflineEslsToBeProcessed.Count <= 20)
                    {
                        foreach (var esl in OfflineEslsToBeProcessed)
                        {
                            txt.AppendLine("Offline ESL " + count.ToString());
                            txt.AppendLine("");
                            txt.AppendLine("MAC: " + esl.Label);
                            txt.AppendLine("Variant: " + esl.Variant.ToString());
                            if (!string.IsNullOrEmpty(esl.Note))
                            {
                                txt.AppendLine("Product info: " + esl.Note);
                            }

                            txt.AppendLine("Product ID: " + esl.Id);
                            txt.AppendLine("");
                            count++;
                        }
                    }
                    else
                    {
                        txt.AppendLine(Strings.CheckESLsPage);
                    }

                    AddNotification(txt.ToString(), NotificationType.EslsOffline);
                }

                // The queue is emptied after every tick whether or not a notification was
                // produced, so each batch covers only the labels seen since the last tick.
                OfflineEslsToBeProcessed.Clear();
            }
        }

        /// <summary>
        /// Returns without raising the event when CreateNotification gives no notification, which
        /// happens when the notification table cannot be loaded. A null permission map is replaced
        /// by an empty one so handlers always receive a dictionary.
        /// </summary>
        public static void AddNotification(string message, NotificationType type)
        {
            (Notification? notification, Dictionary<string, bool>? roleHasPermission) = CreateNotification(message, type);
            if (!notification.HasValue)
            {
                return;
            }

            AddNotificationEvent?.Invoke(notification.Value, roleHasPermission ?? new Dictionary<string, bool>());
        }

        /// <summary>
        /// The row is deleted from the table first and the event is raised afterwards; the event is
        /// raised even when no matching row was found.
        /// </summary>
        public static void RemoveNotification(string username, int id)
        {
            RemoveNotificationFromTable(username, id);
            RemoveNotificationEvent?.Invoke(username, id);
        }

        public static void RemoveNotifications(string username)
        {
            RemoveNotificationsFromTable(username);
            RemoveNotificationsEvent?.Invoke(username);
        }

        public static string GetNotificationImageIcon(NotificationType notificationType)
        {
            // Types missing from the dictionary fall back to the flag icon.
            return GetImageIconDict.ContainsKey(notificationType) ? GetImageIconDict[notificationType] : ImageTypes.Flag;
        }

        public static Importance GetNotificationImportance(NotificationType notificationType)
        {
            // Types missing from the dictionary count as low importance.
            return GetImportanceDict.ContainsKey(notificationType) ? GetImportanceDict[notificationType] : Importance.Low;
        }

        public static string GetNotificationTitle(NotificationType notificationType)
        {
            return notificationType switch
            {
                NotificationType.EslsOffline => Strings.EslsOfflineNotification,
                NotificationType.BaseStationOffline => Strings.BaseStationOfflineNotification,
                NotificationType.UsersWithNonExistentRoles => Strings.UsersWithNonExistentRolesNotification,
                NotificationType.CloudDashboardOffline => Strings.CloudDashboardOfflineNotification,
                NotificationType.CalendarSyncFailed => Strings.CalendarSyncFailedNotification,
                _ => "Notification",
            };
        }

        /// <summary>
        /// Reads the database on every access, replacing the cached table when the read succeeds.
        /// </summary>
        public static DataTable? NotificationsTable
        {
            get
            {
                return ReadNotificationsTable();
            }
        }

        /// <summary>
        /// Unlike NotificationsTable, this only reads the database while the cache is still null;
        /// later accesses return the cached table.
        /// </summary>
        public static DataTable? UnmarkedNotificationsTable
        {
            get
            {
                return _dtUnmarkedNotifications ?? ReadUnmarkedNotificationsTable();
            }
        }

        private static void AddNotificationToList(List<Notification> notificationList, int notificationId)
        {
            // Loads the notification table when it has not been loaded yet; returns without adding
            // anything when no row has the ID.
            _dtNotifications ??= NotificationsTable;
            var rows = _dtNotifications!.Select("ID = " + notificationId.ToString());
            if (rows.Length == 0)
            {
                return;
            }

            DataRow row = rows[0];
            // Stored types may carry a "Notification" suffix, which is removed before parsing;
            // "EslsOfflineNotification" becomes "EslsOffline". Enum.Parse throws on a name that is
            // not a member of NotificationType.
            string type = Convert.ToString(row["TYPE"])!;
            if (type.EndsWith("Notification"))
            {
                type = type.Substring(0, type.Length - "Notification".Length);
            }

            NotificationType t = (NotificationType)Enum.Parse(typeof(NotificationType), type);
            // A time that cannot be parsed is replaced by DateTime.MinValue so the notification is
            // still listed.
            if (!DatabaseHelper.TryParseToDateTime(Convert.ToString(row["TIME"]), out var notificationTime))
            {
                Trace.WriteLine("Could not parse notification date time.");
                notificationTime = DateTime.MinValue;
            }

            Notification notification = new Notification(
                Convert.ToString(row["MESSAGE"])!,
                notificationTime,
                t,
                Convert.ToInt32(row["ID"])
            );

            notificationList.Add(notification);
        }

        /// <summary>
        /// Returns the newest (highest ID) unmarked notifications of the user, at most top of them,
        /// each resolved against the notification table.
        /// </summary>
        public static List<Notification> GetUnmarkedNotifications(string username, int top = 100)
        {
            DataTable? unmarkedNotifications = UnmarkedNotificationsTable;
            List<Notification> notificationList = new List<Notification>();

            try
            {
                // Single quotes are doubled for the DataTable filter expression. Rows are sorted
                // by notification ID descending before Take, so with top 100 the 100 highest IDs
                // are kept.
                DataRow[] rows = (unmarkedNotifications!.Select("USER = '" + username?.Replace("'", "''") + "'")).OrderByDescending(r => Convert.ToInt32(r["NOTIFICATIONID"])).Take(top).ToArray();
                foreach (var row in rows)
                {
                    AddNotificationToList(notificationList, Convert.ToInt32(row!["NOTIFICATIONID"]));
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Notification table: " + e.Message);
            }

            return notificationList;
        }

        /// <summary>
        /// When logging is disabled nothing is read and the cached table, possibly null, is
        /// returned. A failed read is taken to mean the table is missing: it is created and read
        /// again, and if that also fails the error is logged and the previous cache is returned.
        /// </summary>
        public static DataTable? ReadUnmarkedNotificationsTable()
        {
            try
            {
                if (LogTableHelper.LoggingEnabled)
                {
                    _dtUnmarkedNotifications = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.UnmarkedNotification);
                }
            }
            catch (Exception)
            {
                //Create the table that does not exist
                try
                {
                    CreateUnmarkedNotificationsTable();
                    _dtUnmarkedNotifications = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.UnmarkedNotification);
                }
                catch (Exception e)
                {
                    EslController.LogException("Reloading unmarked notifications failed; cached data is retained when available: " + e.Message);
                }
            }

            return _dtUnmarkedNotifications;
        }

        private static void CreateUnmarkedNotificationsTable()
        {
            // The key over notification ID and user lets each user hold a given notification only
            // once.
            string colStr = string.Format("[USER] VARCHAR(64) NOT NULL," +
                "[NOTIFICATIONID] INT NOT NULL,"+
                "PRIMARY KEY([NOTIFICATIONID], [USER])");

            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.UnmarkedNotification, colStr);
        }

        /// <summary>
        /// Empty user names are skipped. The row is added in memory and the whole table is then
        /// written to the database, both inside the lock.
        /// </summary>
        private static void CreateUnmarkedNotification(string username, int notificationId)
        {
            DataTable? dt = UnmarkedNotificationsTable;
            if (!string.IsNullOrEmpty(username))
            {
                lock (UnmarkedNotificationTableLockObject)
                {
                    DataRow newRow = dt!.NewRow();
                    newRow["USER"] = username;
                    newRow["NOTIFICATIONID"] = notificationId;

                    _dtUnmarkedNotifications!.Rows.Add(newRow);

                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.UnmarkedNotification, dt!);
                }
            }
        }

        /// <summary>
        /// Same reload and create-on-failure pattern as ReadUnmarkedNotificationsTable, but for the
        /// notification table.
        /// </summary>
        public static DataTable? ReadNotificationsTable()
        {
            try
            {
                if (LogTableHelper.LoggingEnabled)
                {
                    _dtNotifications = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Notification);
                }
            }
            catch (Exception)
            {
                //Create the table that does not exist
                try
                {
                    CreateNotificationsTable();
                    _dtNotifications = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Notification);
                }
                catch (Exception e)
                {
                    EslController.LogException("Reloading notifications failed; cached data is retained when available: " + e.Message);
                }
            }

            return _dtNotifications;
        }

        /// <summary>
        /// The permission is a column of the role table named after the notification type, for
        /// example "BaseStationOffline". A missing role, a missing column or a database error all
        /// give false.
        /// </summary>
        private static bool RoleHasNotificationPermission(string role, string type)
        {
            if (string.IsNullOrEmpty(role) || string.IsNullOrEmpty(type))
            {
                return false;
            }

            try
            {
                string query = $"[ROLE] = '{role.Replace("'", "''")}'";
                DataTable dt = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Role, "*", query);
                if (dt.Rows.Count > 0)
                {
                    return DatabaseHelper.ReadDatabaseBool(dt.Rows[0][type]);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Role notification permission check: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Goes through every user row and gives the notification to each user whose role has the
        /// permission.
        /// </summary>
        private static Dictionary<string, bool> AddNotificationToUsersWithPermission(int id, NotificationType type)
        {
            Dictionary<string, bool> roleHasPermission = new Dictionary<string, bool>();
            List<string> rolesWithPermission = new List<string>();

            if (string.IsNullOrEmpty(type.ToString()))
            {
                return roleHasPermission;
            }

            var roleTable = TableHelper.Users;
            if (TableHelper.Roles is null || roleTable is null)
            {
                return roleHasPermission;
            }

            foreach (DataRow r in roleTable.Rows)
            {
                string role = Convert.ToString(r["ROLE"])!;
                // Each distinct role is looked up in the database only once; three users sharing
                // one role cause a single query.
                if (!roleHasPermission.ContainsKey(role))
                {
                    bool hasPermission = RoleHasNotificationPermission(role, type.ToString());
                    if (hasPermission)
                    {
                        rolesWithPermission.Add(role);
                    }

                    roleHasPermission.Add(role, hasPermission);
                }

                // Runs for every user row, including later users whose role was already resolved.
                if (roleHasPermission[role])
                {
                    // Insertion and marking notification as unmarked
                    CreateUnmarkedNotification(Convert.ToString(r["USER"])!, id);
                }
            }

            return roleHasPermission;
        }

        private static void RemoveNotificationFromTable(string user, int id)
        {
            DataTable? dt = UnmarkedNotificationsTable;
            if (!string.IsNullOrEmpty(user))
            {
                lock (UnmarkedNotificationTableLockObject)
                {
                    // Looks the row up by the table's primary key; with no match the method
                    // returns and nothing is changed.
                    DataRow? row = dt!.Rows.Find(new object[] { user, id });
                    if (row == null)
                    {
                        return;
                    }
                    // The database delete is issued first, and the row is then removed from the
                    // cached table.
                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.UnmarkedNotification, row, DataRowState.Deleted);
                    dt!.Rows.Remove(row);
                    row.Delete();
                }
            }
        }

        private static void RemoveNotificationsFromTable(string user)
        {
            DataTable? dt = UnmarkedNotificationsTable;
            if (!string.IsNullOrEmpty(user))
            {
                lock (UnmarkedNotificationTableLockObject)
                {
                    // Matching rows are copied into a clone with the same schema, and the clone is
                    // what is sent to the database as deleted rows; the originals are then removed
                    // from the cache.
                    DataRow[] rows = dt!.Select("USER = '" + user.Replace("'", "''") + "'");
                    if (rows.Count() > 0)
                    {
                        DataTable clone = dt!.Clone();
                        foreach (DataRow row in rows)
                        {
                            DataRow newRow = clone.NewRow();
                            newRow.ItemArray = row.ItemArray;
                            clone.Rows.Add(newRow);
                        }
                        DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.UnmarkedNotification, clone, null, null, DataRowState.Deleted);
                        foreach (DataRow row in rows)
                        {
                            dt!.Rows.Remove(row);
                            row.Delete();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns two nulls when the notification table cannot be loaded. Otherwise the row is
        /// inserted and saved, the notification is fanned out to users, and the notification is
        /// returned with the permission map, all under the notification table lock.
        /// </summary>
        public static (Notification? notification, Dictionary<string, bool>? roleHasPermission) CreateNotification(string message, NotificationType type)
        {
            _dtNotifications ??= NotificationsTable;

            if (_dtNotifications is null || string.IsNullOrEmpty(type.ToString()))
            {
                return (null, null);
            }

            lock (NotificationTableLockObject)
            {
                DataRow row = _dtNotifications!.NewRow();
                int id = 0;

                // The first call scans the table for its highest ID and adds one; later calls
                // count on from the cached value without rescanning. With IDs 3 and 7 stored, the
                // first call gives 8, the next 9, and an empty table starts at 1.
                int? prev = _prevNotificationId;
                if (prev is null)
                {
                    foreach (DataRow r in _dtNotifications!.Rows)
                    {
                        id = Math.Max(id, Convert.ToInt32(r["ID"]));
                    }

                    _prevNotificationId = ++id;
                }
                else
                {
                    id = _prevNotificationId!.Value + 1;
                    _prevNotificationId = _prevNotificationId is null ? null : _prevNotificationId + 1;
                }

                var now = DateTime.Now;

                row["ID"] = id;
                row["MESSAGE"] = message;
                // A text TIME column gets the "yyyy-MM-dd HH:mm:ss" form; any other column type
                // gets the DateTime itself.
                if (_dtNotifications.Columns["TIME"]?.DataType == typeof(string))
                {
                    row["TIME"] = now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                else
                {
                    row["TIME"] = now;
                }

                row["TYPE"] = type.ToString();

                try
                {
                    _dtNotifications.Rows.Add(row);
                }
                catch (Exception)
                {
                    // When the first insert fails, the message is cut to the MESSAGE column's
                    // MaxLength. A MaxLength of -1, meaning no limit, makes Substring throw, and
                    // the 4000-character attempt below runs instead.
                    try
                    {
                        if (message.Length > _dtNotifications.Columns["MESSAGE"]?.MaxLength)
                        {
                            message = message.Substring(0, _dtNotifications.Columns["MESSAGE"]!.MaxLength);
                        }

                        row["MESSAGE"] = message;
                        _dtNotifications.Rows.Add(row);
                    }
                    catch (Exception)
                    {
                        // Last attempt, cutting to 4000 characters; if this also fails the row is
                        // not added and the error is swallowed.
                        try
                        {
                            message = message.Substring(0, message.Length > 4000 ? 4000 : message.Length);

                            row["MESSAGE"] = message;
                            _dtNotifications.Rows.Add(row);
                        }
                        catch
                        {
                        }
                    }
                }

                // The whole cached table is saved, and the returned Notification carries the
                // possibly shortened message.
                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Notification, _dtNotifications!);

                var roleHasPermission = AddNotificationToUsersWithPermission(id, type);
                return (new Notification(message, now, type, id), roleHasPermission);
            }
        }

        private static void CreateNotificationsTable()
        {
            // ID is an identity column, while CreateNotification assigns IDs itself. A failure to
            // create the table is only traced; the caller's next read then fails and is logged
            // there.
            string colStr = string.Format("[ID] INT IDENTITY(1,1) PRIMARY KEY," +
                "[MESSAGE] TEXT," +
                "[TIME] DATETIME NOT NULL," +
                "[TYPE] VARCHAR(500) NOT NULL");
            try
            {
                DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.Notification, colStr);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Last notification ID handed out; it stays null until the first CreateNotification scans
        /// the table.
        /// </summary>
        private static int? _prevNotificationId = null;
        private static List<EslImageInfo> OfflineEslsToBeProcessed { get; set; }
        private static Timer OfflineEslsProcessTimer { get; set; }
    }
}
