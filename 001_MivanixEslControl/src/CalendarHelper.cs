using System.Data;
using System.Reflection;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using Mivanix.EslControl.Properties;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Public calendar class for Mivanix's integration of calendar components into ESL.
    /// </summary>
    public static class CalendarHelper
    {
        /// <summary>
        /// Places to store and expect to gather iCalendar info from, should multiple datatables
        /// carrying this information be relevant in the future.
        /// </summary>
        private static DataTable _dtICalendar = null;
        /// <summary>
        /// Guards reads and changes of ICalendarDataTable. C# locks are re-entrant, so nested takes
        /// on one thread do not block.
        /// </summary>
        public static readonly object ICalenderTableLockObject = new object();
        public static readonly string ICalendarDbName = "icalendar";
        public static readonly string ICalendarTableName = "icalendarmodel";
        /// <summary>
        /// While the configured link prefix equals this placeholder, calendar linking is off and no
        /// link validates.
        /// </summary>
        public static readonly string DefaultPrefix = "NOT_IN_USE";

        /// <summary>
        /// Times carrying a zone or UTC plus a time of day are converted to local; floating times
        /// and date-only values are returned as stored. For example, 09:00 UTC reads as 11:00 on a
        /// UTC+2 machine.
        /// </summary>
        public static DateTime ToSystemLocal(CalDateTime value)
        {
            if (!value.IsFloating && value.HasTime)
            {
                return value.AsUtc.ToLocalTime();
            }

            return value.Value;
        }

        /// <summary>
        /// Returns whether the given url matches the format for an ICalendar url. Also checks whether a calendar
        /// with the specified name and index exists, if mustExist is true.
        /// </summary>
        /// <param name="uid">Url to validate</param>
        /// <param name="mustExist">If true, it also checks whether the entry exists in the local iCalendar datatable.</param>
        /// <returns>Whether the url is a valid iCalendar url.</returns>
        public static bool IsValidICalendarLink(string uid, bool mustExist = false)
        {
            // A null link, or the placeholder prefix still configured, never validates.
            if(uid == null || Settings.Default.CalendarLinkTablePrefix.Equals(DefaultPrefix))
            {
                return false;
            }

            bool isValidUrl = uid.StartsWith(Settings.Default.CalendarLinkTablePrefix);

            if (isValidUrl && mustExist)
            {
                // Existence is checked by fully parsing the link against the table.
                return TryParseCalendarLink(uid, out _, out _);
            }

            return isValidUrl;
        }

        /// <summary>
        /// Returns whether the provided row of a table matches the number of columns and type of data expected of an iCalendar row.
        /// </summary>
        /// <param name="row">Row values to check.</param>
        /// <returns>True if the provided data matches that which an iCalendar row is expected to contain.</returns>
        public static bool IsValidICalendarRow(object[] row)
        {
            // Needs at least five values, and row[3] must be exactly a CalendarEvent; a derived
            // type returns false.
            if(row.Length <= 4)
            {
                return false;
            }

            return row[3].GetType() == typeof(CalendarEvent);
        }

        /// <summary>
        /// Grabs the calendar DataRow and requested event from a calendar link.
        /// </summary>
        /// <param name="uid">Calendar link</param>
        /// <param name="calendarRow">The calendar row found in the datatable, if found.</param>
        /// <param name="requestedEvent">Which event is asked to be returned from the calendar defined by the uid.</param>
        /// <returns>Whether there's a calendar with a matching url in the iCalendar datatable.</returns>
        public static bool TryParseCalendarLink(string uid, out DataRow calendarRow, out int requestedEvent)
        {
            calendarRow = null; requestedEvent = -1;

            if (IsValidICalendarLink(uid) is false) { return false; }

            lock (ICalenderTableLockObject)
            {
                try
                {
                    // Rejects a link with nothing after its last underscore, such as "CAL12_". A
                    // segment with no underscore makes the slice below throw, which the catch
                    // turns into false.
                    if (uid.LastIndexOf('_') + 1 >= uid.Length) { return false; }

                    // With Layering, one link holds several segments separated by ';', such as
                    // "CAL12_0;CAL7_1", and every segment must resolve.
                    string[] uidSegmented = !Settings.Default.Layering ? [uid] : uid.Split(';');

                    bool allGood = true;

                    foreach (string uidSegment in uidSegmented)
                    {
                        // The link format is prefix, calendar Id, underscore, event index. With
                        // prefix "CAL", "CAL12_3" is calendar 12, event 3. Only the prefix's
                        // length is cut off, so later layered segments are not tested for the
                        // prefix text itself.
                        int calendarIndex = Convert.ToInt32(uidSegment[..uidSegment.LastIndexOf('_')][Settings.Default.CalendarLinkTablePrefix.Length..]);
                        requestedEvent = Convert.ToInt32(uidSegment[(uidSegment.LastIndexOf('_') + 1)..]);

                        calendarRow = ICalendarDataTable.Rows.Find(calendarIndex);

                        // A missing row does not stop the loop. Afterwards the out values hold the
                        // last segment processed, and calendarRow may be null on false.
                        if (calendarRow is null)
                        {
                            allGood = false;
                        }
                        else
                        {
                            // Positional read: index 6 is NROFEVENTSTOSTORE in the layout
                            // CreateLocalICalendarTable creates, so reordering columns changes
                            // what is checked here.
                            int availableEvents = Convert.ToInt32(calendarRow.ItemArray[6]);

                            if (requestedEvent > availableEvents) { allGood = false; break; }
                        }
                    }

                    // Non-numeric parts and slicing errors end in the catch and return false.
                    return allGood;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Gets a human understandable string from a ID string.
        /// </summary>
        /// <param name="uid">The Unique Identification string</param>
        /// <returns>Readable string. Empty if name not found.</returns>
        public static string UidToShortString(string uid)
        {
            if (TryParseCalendarLink(uid, out DataRow calendarRow, out int calendarEventNumber))
            {
                return $"{calendarRow["NAME"]} ({calendarEventNumber})";
            }

            // Empty for invalid links, unlike the message UidToLongString returns.
            return "";
        }

        /// <summary>
        /// Gets a human understandable string from a ID string.
        /// </summary>
        /// <param name="uid">The Unique Identification string</param>
        /// <returns>Readable string.</returns>
        public static string UidToLongString(string uid)
        {
            if (TryParseCalendarLink(uid, out DataRow calendarRow, out int calendarEventNumber))
            {
                return $"Calendar - {calendarRow["NAME"]} ({calendarEventNumber})";
            }

            return "Invalid calendar link";
        }

        /// <summary>
        /// Gets a property value from a CalendarEvent based on the property name.
        /// </summary>
        /// <param name="calendarEvent">Event to read from.</param>
        /// <param name="propertyName">Name of the field or property to read.</param>
        /// <returns>Property value as object.</returns>
        public static object GetCalendarPropertyValue(CalendarEvent calendarEvent, string propertyName)
        {
            // Use reflection to find the property with the specified name
            FieldInfo field = typeof(CalendarEvent).GetField(propertyName);

            // If the property is found, return its value
            if (field != null)
            {
                // Only public members match, by exact name and case; a null value comes back as
                // "-".
                return field.GetValue(calendarEvent) ?? "-";
            }

            PropertyInfo property = typeof(CalendarEvent).GetProperty(propertyName);

            // If the property is found, return its value
            if (property != null)
            {
                return property.GetValue(calendarEvent) ?? "-";
            }

            // Returned as text, so an unknown name looks like an ordinary value to callers that
            // display it.
            return "<Unknown property>";
        }

        /// <summary>
        /// Checks if the prefix is a valid iCalendar prefix.
        /// </summary>
        /// <param name="prefix">Prefix to evaluate</param>
        /// <param name="errorReason">What's considered invalid about the prefix, if invalid</param>
        /// <returns>If the prefix is valid</returns>
        public static bool IsPrefixValid(string prefix, out string errorReason)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                errorReason = "Prefix is empty.";
                return false;
            }

            if (prefix.Equals(DefaultPrefix))
            {
                errorReason = "Prefix is the placeholder value.";
                return false;
            }

            // Rejected so that product IDs are not taken for calendar links by the StartsWith test
            // in IsValidICalendarLink.
            if (ProductTableHelper.ProductTableIdColumnContainsPrefix(prefix))
            {
                errorReason = "Prefix appears in the ID column of your product table.";
                return false;
            }

            errorReason = string.Empty;
            return true;
        }

        /// <summary>
        /// True if the prefix has not been modified from the default one.
        /// </summary>
        public static bool IsPrefixFactoryDefault => Settings.Default.CalendarLinkTablePrefix.Equals(DefaultPrefix);

        /// <summary>
        /// True if the prefix has been modified from the default one.
        /// </summary>
        public static bool CalendarLinkingPossible => !IsPrefixFactoryDefault;

        /// <summary>
        /// True if the prefix has been modified from the default one and there's some indexed cells
        /// starting with the same prefix.
        /// </summary>
        public static bool PrefixInIndexedIDs()
        {
            if (ProductTableHelper.IndexedIDs is null || 
                ProductTableHelper.IndexedIDs.Count == 0)
            { 
                return false; 
            }

            // Matched case-insensitively, unlike the culture-sensitive StartsWith in
            // IsValidICalendarLink.
            return ProductTableHelper.IndexedIDs.Any(index => index.Key.StartsWith(Settings.Default.CalendarLinkTablePrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets a <c>ICalendarModel</c> referring to a specified entry in the local calendar table.
        /// </summary>
        /// <param name="id">ID of the calendar.</param>
        /// <param name="model">ICalendarModel referring to the entry in the local calendar table.</param>
        /// <returns>True if the model was found.</returns>
        public static bool TryGetModelById(int id, out ICalendarModel model)
        {
            model = null;
            lock (CalendarHelper.ICalenderTableLockObject)
            {
                if ((CalendarHelper.ICalendarDataTable?.Rows?.Count ?? 0) > 0)
                {
                    // The Id is an int, so the filter needs no quoting.
                    var testResult = CalendarHelper.ICalendarDataTable.Select($"ID = {id}");

                    if (testResult.Length == 1)
                    {
                        // The model is a snapshot of the row; changes reach the table only through
                        // StoreCalendarToDb.
                        model = new ICalendarModel(testResult[0]);
                        return true;
                    }
                    else if (testResult.Length > 1)
                    {
                        // Duplicates are logged and treated as not found.
                        EslController.LogException("More than one Calendar found by ID");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gets a <c>ICalendarModel</c> referring to a specified entry in the local calendar table.
        /// </summary>
        /// <param name="url">URL of the calendar.</param>
        /// <param name="model">ICalendarModel referring to the entry in the local calendar table.</param>
        /// <returns>True if the model was found.</returns>
        public static bool TryGetModelByUrl(string url, out ICalendarModel model)
        {
            model = null;
            lock (CalendarHelper.ICalenderTableLockObject)
            {
                if ((CalendarHelper.ICalendarDataTable?.Rows?.Count ?? 0) > 0)
                {
                    // Single quotes are doubled to keep the URL a literal in the DataTable filter;
                    // a null URL matches ''.
                    var testResult = CalendarHelper.ICalendarDataTable.Select($"URL = '{url?.Replace("'", "''")}'");

                    if (testResult.Length == 1)
                    {
                        model = new ICalendarModel(testResult[0]);
                        return true;
                    }
                    else if (testResult.Length > 1)
                    {
                        EslController.LogException("More than one Calendar found by URL");
                    }
                }
            }

            return false;
        }

        #region iCalendar datatable

        public static DataTable ICalendarDataTable
        {
            get
            {
                // Reading assigns _dtICalendar, so the table is loaded once and cached until
                // ResetICalendarTable clears it.
                return _dtICalendar ?? ReadLocalICalendarTable(LocalICalendarDataTableConnection, ICalendarTableName);
            }
            set
            {
                _dtICalendar = value;
            }
        }

        /// <summary>
        /// Resets the local iCalendar datatable. Useful when wanting to make sure to-be-created calendars don't interfere
        /// with old ones.
        /// </summary>
        public static void ResetICalendarTable()
        {
            // The next access reloads from the database; rows fetched earlier belong to the
            // discarded table.
            _dtICalendar = null;
        }

        private static Connection _localICalendarDataTableConnection = null;
        public static Connection LocalICalendarDataTableConnection
        {
            get
            {
                if (_localICalendarDataTableConnection is null)
                {
                    string database = ICalendarDbName;
                    // Created once and reused for every read and write of the calendar table.
                    _localICalendarDataTableConnection = new Connection
                    {
                        Sql = new Sql
                        {
                            SqlFormat = DBaseType.SQLite,
                            SqlConnectionFormat = DBaseType.SQLite,
                            Database = database
                        },
                    };
                }
                return _localICalendarDataTableConnection;
            }
        }

        public static DataTable ReadLocalICalendarTable(Connection connection, string tableName, bool addRowState = true)
        {
            try
            {
                // Rows come newest Id first. A failed read is taken to mean the table is missing,
                // so it is created and read again.
                _dtICalendar = DatabaseHelper.GetSqlTable(tableName, "*", "1=1 ORDER BY [ID] DESC", connection: connection);
            }
            catch
            {
                try
                {
                    // Latest table version, will overwrite any other version. Make sure to add new columns at the end if they're not to be nullable.
                    CreateLocalICalendarTable(connection, tableName);
                    _dtICalendar = DatabaseHelper.GetSqlTable(tableName, connection: connection);
                }
                catch { }
            }
            finally
            {
                // Runs even when both reads failed, so _dtICalendar may still hold null or an
                // earlier table.
                DatabaseHelper.CheckPrimaryIDColumn(_dtICalendar);
            }

            return _dtICalendar;
        }
        private static void CreateLocalICalendarTable(Connection connection, string tableName)
        {
            // Column order fixes ItemArray positions: ID 0, NAME 1, URL 2, SYNCACTIVE 3,
            // SYNCTIMETICKS 4, LOOKAHEADTICKS 5, NROFEVENTSTOSTORE 6, UPCOMINGEVENTSRAW 7.
            const string columns = "[ID] INT IDENTITY(1,1) PRIMARY KEY,[NAME] VARCHAR(40) NOT NULL,[URL] VARCHAR(2048) NOT NULL,[SYNCACTIVE] BOOLEAN,[SYNCTIMETICKS] BIGINT NOT NULL,[LOOKAHEADTICKS] BIGINT NOT NULL,[NROFEVENTSTOSTORE] INT NOT NULL,[UPCOMINGEVENTSRAW] VARCHAR(1048576)";
            DatabaseHelper.CreateSqlTable(tableName, columns, connection);
        }

        public static void UpdateICalendarTable()
        {
            try
            {
                lock (ICalenderTableLockObject)
                {
                    // Uses the cached _dtICalendar directly, not the property, so no reload
                    // happens here.
                    DatabaseHelper.UpdateData(ICalendarTableName, _dtICalendar, null, LocalICalendarDataTableConnection, DataRowState.Modified);
                }
            }
            catch (Exception ex) { throw new Exception("Saving Change iCalendar: " + ex.Message); }
        }

        public static void DeleteICalendarRow(int calendarId)
        {
            try
            {
                lock (ICalenderTableLockObject)
                {
                    DataRow dr = ICalendarDataTable.Rows.Find(calendarId);
                    if(dr == null)
                    {
                        EslController.LogMessage("Removing ICalendar; ID no longer found in database, record was already removed");
                        return;
                    }

                    // The database delete runs before the local removal; if it throws, the row stays
                    // in the local table.
                    DatabaseHelper.UpdateData(ICalendarTableName, dr, DataRowState.Deleted, LocalICalendarDataTableConnection);
                    ICalendarDataTable.Rows.Remove(dr);
                }
            }
            catch (Exception ex) { throw new Exception("Deleting row iCalendar: " + ex.Message); }
        }
        #endregion iCalendar datatable
    }
}
