using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using System.Data;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Settings and latest sanitized upcoming events of one subscribed calendar, mirroring one row
    /// of CalendarHelper.ICalendarDataTable. A CalendarId of -1 means the model has no row yet.
    /// </summary>
    public class ICalendarModel
    {
        /// <summary>
        /// Constructor for the <c>ICalendarModel</c> class.
        /// </summary>
        public ICalendarModel() { }

        /// <summary>
        /// Constructor for the <c>ICalendarModel</c> class, with fields populated using a passed
        /// datarow. Used when deserializing the calendars stored in the database.
        /// </summary>
        public ICalendarModel(DataRow input)
        {
            // Column names here differ in case from the table CalendarHelper creates; DataRow
            // lookup falls back to a case-insensitive match. Setting UpcomingEventsRaw runs its
            // parser, and the NrOfEventsToStore setter clamps the stored count.
            CalendarId = Convert.ToInt32(input["ID"]);
            CalendarName = Convert.ToString(input["Name"]);
            CalendarUrl = Convert.ToString(input["Url"]);
            SyncActive = Convert.ToBoolean(input["SyncActive"]);
            SyncTimeTicks = Convert.ToInt64(input["SyncTimeTicks"]);
            LookaheadTicks = Convert.ToInt64(input["LookaheadTicks"]);
            NrOfEventsToStore = Convert.ToInt32(input["NrOfEventsToStore"]);
            UpcomingEventsRaw = Convert.ToString(input["UpcomingEventsRaw"]);
        }

        /// <summary>
        /// The friendly name of the calendar.
        /// </summary>
        public string CalendarName { get; set; }

        /// <summary>
        /// The url of the webcal-file of the calendar.
        /// </summary>
        public string CalendarUrl { get; set; }

        /// <summary>
        /// The time between syncs with the server should TimeSpan precision be required
        /// </summary>
        public TimeSpan SyncTimeTimeSpan
        {
            // Ticks are 100 ns units. The 15-minute default is 9,000,000,000 ticks, and the 30-day
            // lookahead is 25,920,000,000,000.
            get { return new TimeSpan(SyncTimeTicks); }
            set { SyncTimeTicks = value.Ticks; }
        }

        /// <summary>
        /// The time we look forward to delivering calendar data from should TimeSpan precision be required.
        /// </summary>
        public TimeSpan LookaheadTimeSpan
        {
            get { return new TimeSpan(LookaheadTicks); }
            set { LookaheadTicks = value.Ticks; }
        }

        /// <summary>
        /// Toggle querying this calendar for updates. Used by the menu calendar dropdowns.
        /// </summary>
        public bool SyncActive { get; set; } = true;

        /// <summary>
        /// The time between syncs with the server. In standard ICalendarModel, every n minutes ticks.
        /// </summary>
        public long SyncTimeTicks { get; private set; } = TimeSpan.FromMinutes(15).Ticks;

        /// <summary>
        /// The time we look forward to delivering calendar data from. In standard ICalendarModel, every n days ticks.
        /// </summary>
        public long LookaheadTicks { get; private set; } = TimeSpan.FromDays(30).Ticks;

        /// <summary>
        /// Overrides the set arguments of iCalendar.CreateCalendar(Calendar calendar, int nrOfEventsRequested) when
        /// running a CalendarEvent query. Use to specifically request more, or fewer, appointments back from a calendar.
        /// </summary>
        private int _nrOfEventsToStore = 1;

        /// <summary>
        /// Overrides the set arguments of iCalendar.CreateCalendar(Calendar calendar, int nrOfEventsRequested) when
        /// running a CalendarEvent query. Use to specifically request more, or fewer, appointments back from a calendar.
        /// </summary>
        public int NrOfEventsToStore 
        {
            get { return _nrOfEventsToStore; }
            // Zero or negative becomes 1, so SanitizeCalendar always asks for at least one entry,
            // real or filler.
            set { _nrOfEventsToStore = value > 0 ? value : 1; }
        }

        /// <summary>
        /// Raw text of the latest upcoming events CalendarEvent.
        /// </summary>
        private string _upcomingEventsRaw;

        /// <summary>
        /// Raw text of the latest upcoming events CalendarEvent.
        /// </summary>
        public string UpcomingEventsRaw 
        {
            get { return _upcomingEventsRaw; }
            set 
            {
                // The raw text is stored before parsing. Null or whitespace changes only the raw
                // text; the parsed calendar keeps its previous value.
                _upcomingEventsRaw = value;

                if(!string.IsNullOrWhiteSpace(value))
                {
                    try
                    {
                        _upcomingEvents = Ical.Net.Calendar.Load(value);
                    }
                    catch
                    {
                        // Unparseable text clears both fields, so nothing half-loaded remains and
                        // ToDataRow later writes an empty string.
                        _upcomingEvents = null;
                        _upcomingEventsRaw = null;
                    }
                }
            }
        }

        /// <summary>
        /// Latest upcoming events CalendarEvent <see cref="Ical.Net.Calendar">Ical.Net.Calendar</see>.
        /// </summary>
        private Ical.Net.Calendar _upcomingEvents;

        /// <summary>
        /// Latest upcoming events CalendarEvent <see cref="Ical.Net.Calendar">Ical.Net.Calendar</see>.
        /// </summary>
        public Ical.Net.Calendar UpcomingEvents
        {
            get { return _upcomingEvents; }
            set 
            {
                _upcomingEvents = value;

                _upcomingEventsRaw = new CalendarSerializer().SerializeToString(value);
            }
        }

        /// <summary>
        /// ID In datatable. Used to link a set of events to its url.
        /// </summary>
        public int CalendarId { get; set; } = -1;

        /// <summary>
        /// Creates an equivalent DataRow containing the relevant information to be populated in a DataTable
        /// for storing in the database.
        /// </summary>
        public DataRow ToDataRow()
        {
            // NewRow only shapes a row to the table's columns without adding it. Callers add it or
            // copy its ItemArray.
            DataRow dr = CalendarHelper.ICalendarDataTable.NewRow();

            // With -1 the Id column is left unset rather than stored as -1.
            if (CalendarId != -1) { dr["Id"] = CalendarId; }

            dr["Name"] = CalendarName;
            dr["Url"] = CalendarUrl;
            dr["SyncTimeTicks"] = SyncTimeTicks;
            dr["SyncActive"] = SyncActive;
            dr["LookaheadTicks"] = LookaheadTicks;
            dr["NrOfEventsToStore"] = NrOfEventsToStore;
            // Stored as an empty string, which the DataRow constructor reads back as no events.
            dr["UpcomingEventsRaw"] = UpcomingEventsRaw ?? string.Empty;

            return dr;
        }

        /// <summary>
        /// Creates a new calendar containing only events that are within the set properties written above.
        /// Sample: iCalendar.SanitizeCalendar(iCalendar.Calendar)
        /// </summary>
        /// <param name="input">Ical.Net.Calendar to go though.</param>
        /// <returns>New Calendar.</returns>
        private Ical.Net.Calendar SanitizeCalendar(Ical.Net.Calendar input)
        {
            CalDateTime queryMin = new(DateTime.Now, true);
            CalDateTime queryMax = new(DateTime.Now.Add(LookaheadTimeSpan), true);
            Occurrence[] occurrences = input.GetOccurrences(queryMin)
                .TakeWhileBefore(queryMax)
                .Where(appointment => appointment.Source is CalendarEvent)
                .ToArray();

            // takeCount is the smaller of the occurrence count and NrOfEventsToStore. With 7 found
            // and 3 requested it keeps 3; with 1 found it keeps 1.
            int takeCount = occurrences.Length;
            if (takeCount >= NrOfEventsToStore) { takeCount = NrOfEventsToStore; }

            // Re-sorted by start so the earliest occurrences are the ones kept.
            Occurrence[] orderedEnumerable = occurrences.OrderBy(p => p.Period.StartTime).Take(takeCount).ToArray();

            Ical.Net.Calendar outputCalendar = new();

            for (int i = 0; i < takeCount; i++)
            {
                // The occurrence's period is written onto its source event so a recurring event is
                // pinned to this one instance. This changes the event inside the input calendar.
                CalendarEvent calEvent = orderedEnumerable[i].Source as CalendarEvent;
                calEvent.Start = orderedEnumerable[i].Period.StartTime;
                calEvent.End = orderedEnumerable[i].Period.EndTime;

                // Serializing and reloading gives each entry its own copy. Without it, two
                // occurrences of one recurring event would share an object whose Start and End the
                // next pass overwrites.
                string calEventSerialized = new CalendarSerializer().SerializeToString(calEvent);
                IList<CalendarEvent> calEventSerializedAndDeserialized = Ical.Net.Calendar.Load<CalendarEvent>(calEventSerialized);

                outputCalendar.Events.Add(calEventSerializedAndDeserialized[0]);
            }

			// Pads with "no appointments" fillers when fewer real occurrences than
			// NrOfEventsToStore fall in the window. A filler spans from today, or from the day
			// after the last real event ends, to the date at now plus lookahead. For example, a
			// last event ending 14:00 on the 10th gives a filler starting at midnight on the 11th.
			if (takeCount < NrOfEventsToStore)
			{
				DateTime start = DateTime.Now.Date;
				if (outputCalendar.Events.Any())
				{
					// The last real event's end is converted to local time so the filler starts on
					// the following local calendar day.
					start = CalendarHelper.ToSystemLocal(outputCalendar.Events.Last().End);
					start = start.AddDays(1).Date;
				}

				DateTime end = DateTime.Now.Add(LookaheadTimeSpan).Date;

				CalendarEvent noEvent = new()
				{
                    Uid = "DEADBEEFDEADBEEFDEADBEEFDEADBEEF",
                    Location = "N/A",
					Summary = "No appointments available between",
					Start = new CalDateTime(start, true),
					End = new CalDateTime(end, true),
				};

				// The same filler instance is added once per missing slot. For example, 3
				// requested and 1 found adds it twice.
				for (int i = 0; i < (NrOfEventsToStore - takeCount); i++)
				{
					outputCalendar.Events.Add(noEvent);
				}
			}

            return outputCalendar;
        }

        /// <summary>
        /// Creates a new calendar containing only events that are within the set properties written above.
        /// Sample: iCalendar.SanitizeCalendar(iCalRawText)
        /// </summary>
        /// <param name="iCalRawText">Raw text in iCalendar format to convert into an Ical.Net.Calendar.</param>
        /// <returns>New Calendar.</returns>
        private Ical.Net.Calendar SanitizeCalendar(string iCalRawText)
        {
            // Load throws on malformed text, and the exception reaches the caller.
            return SanitizeCalendar(Ical.Net.Calendar.Load(iCalRawText));
        }

        /// <summary>
        /// Re-evaluates <c>upcomingEvents</c> <see cref="Ical.Net.Calendar">Ical.Net.Calendar</see> in this
        /// ICalendarModel and sets it later to true once the newly evaluated Calendar has changed from the
        /// one previously evaluated, and unconditionally sets it to true once the Calendar goes from being
        /// Null to not null. Sample Calendar.SanitizeCalendarAndStoreIfChanged(Calendar calendar)
        /// </summary>
        /// <param name="input"><see cref="Ical.Net.Calendar">Ical.Net.Calendar</see> to Sanitize.</param>
        /// <returns>True is the calendar has been newly evaluated and is different from the previous one.</returns>
        public bool SanitizeCalendarAndStoreIfChanged(Ical.Net.Calendar input)
        {
            // Only changed results are assigned and written, so unchanged syncs leave the database
            // alone. The write updates only the events column.
            Ical.Net.Calendar calendar = SanitizeCalendar(input);

            if (CalendarChanged(calendar))
            {
                UpcomingEvents = calendar;
                StoreCalendarToDb(true);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Re-evaluates <c>upcomingEvents</c> <see cref="Ical.Net.Calendar">Ical.Net.Calendar</see> in this
        /// ICalendarModel and sets it later to true once the newly evaluated Calendar has changed from the
        /// one previously evaluated, and unconditionally sets it to true once the Calendar goes from being
        /// Null to not null. Sample Calendar.SanitizeCalendarAndStoreIfChanged(Calendar calendar)
        /// </summary>
        /// <param name="iCalRawText">Raw text in iCalendar format to Sanitize.</param>
        /// <returns>True is the calendar has been newly evaluated and is different from the previous one.</returns>
        public bool SanitizeCalendarAndStoreIfChanged(string iCalRawText)
        {
            // Load throws on malformed text before anything is compared or stored.
            return SanitizeCalendarAndStoreIfChanged(Ical.Net.Calendar.Load(iCalRawText));
        }

        public void StoreCalendarToDb(bool updateEventsOnly = true)
        {
            lock(CalendarHelper.ICalenderTableLockObject)
            {
                if (CalendarId == -1)
                {
                    DataRow newRow = ToDataRow();
                    CalendarHelper.ICalendarDataTable.Rows.Add(newRow);
                    CalendarId = Convert.ToInt32(newRow["Id"]);
                }
                else
                {
                    DataRow toUpdate = CalendarHelper.ICalendarDataTable.Rows.Find(CalendarId);

                    // The row vanished from the table, so it is added again under the same Id,
                    // since ToDataRow keeps any Id other than -1.
                    if (toUpdate == null)
                    {
                        EslController.LogException("Storing ICalendar; ID no longer found in database. Was the table emptied/dropped during runtime?");
                        CalendarHelper.ICalendarDataTable.Rows.Add(ToDataRow());
                    }
                    else if (updateEventsOnly)
                    {
                        toUpdate["UpcomingEventsRaw"] = UpcomingEventsRaw ?? string.Empty;
                    }
                    else
                    {
                        // Copies every column, Id included. Both rows come from the same table, so
                        // the column order matches.
                        toUpdate.ItemArray = ToDataRow().ItemArray;
                    }
                }
            }

            // Runs after the lock is released; UpdateICalendarTable takes the same lock itself.
            CalendarHelper.UpdateICalendarTable();
        }

        /// <summary>
        /// Removes the row from the local datatable and requests the table to be written back
        /// to the database. Do be careful not to have more open links to it after doing this, as
        /// they will all stop working.
        /// </summary>
        public void RemoveCalendarFromDb()
        {
            CalendarHelper.DeleteICalendarRow(CalendarId);
        }

        /// <summary>
        /// Get a <see cref="Ical.Net.CalendarComponents.CalendarEvent">Ical.Net.CalendarComponents.CalendarEvent</see> from the underlying event list.
        /// This list is kept chronologically, and upcoming events go before earlier events. It is also limited in size; See <c>CreateCalendar(Calendar calendar, int nrOfEventsRequested = 5)</c>.
        /// </summary>
        /// <param name="index">Index in the CalendarEvent to look for. Indexes as you would expect them, 0, 1, 2, et cetera.</param>
        /// <returns>CalendarEvent held in upcomingEvents that has the requested index. Null if the index is out of range.</returns>
        public CalendarEvent GetCalendarEvent(int index)
        {
            // Requires UpcomingEvents to be loaded. Entries follow SanitizeCalendar's output
            // order, so fillers come after real events.
            if (UpcomingEvents.Events.Count > index) { return UpcomingEvents.Events[index]; }

            EslController.LogException($"Requesting calendar event outside of available range. Event requested: {index}, available: {UpcomingEvents.Events.Count}. Calendar: {CalendarName}");

            return null;
        }

        /// <summary>
        /// Returns whether there's differences in the two <see cref="Ical.Net.Calendar">Ical.Net.Calendar</see>.
        /// Sample: CalendarChanged(Calendar toCompare, Calendar calendar)
        /// </summary>
        /// <param name="toCompare">What to compare</param>
        /// <returns>Whether toCompare is found to be different</returns>
        private bool CalendarChanged(Ical.Net.Calendar toCompare)
        {
            // If either one is null or empty, it counts as changed.
            if (this.UpcomingEvents == null || this.UpcomingEvents.Events.Count == 0) 
            {
                return true;
            }

            if (toCompare == null || toCompare.Events.Count == 0)
            {
                // An empty new result still counts as a change and replaces the stored events; it
                // is only logged.
                EslController.LogException("Invalid argument. Existing calendar was to be compared with an empty one.");
                return true; 
            }

            // If both have different counts from each other, they're also different.
            if (this.UpcomingEvents.Events.Count != toCompare.Events.Count)
            {
                return true;
            }

            // Aaaand then we compare for actual differences in their listed events.
            for (int i = 0; i < UpcomingEvents.Events.Count; i++)
            {
                // Compared by position, so the same events in a different order count as a change.
                if (EventsAreDifferent(this.UpcomingEvents.Events[i], toCompare.Events[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns whether there's differences in the two <see cref="Ical.Net.CalendarComponents.CalendarEvent">Ical.Net.CalendarComponents.CalendarEvent</see>.
        /// Sample: EventsAreDifferent(CalendarEvent eventLeft, CalendarEvent eventRight)
        /// </summary>
        /// <param name="eventLeft">Event For comparison on the left side of the Equals() method</param>
        /// <param name="eventRight">Event For comparison on the right side of the Equals() method</param>
        /// <returns>Whether the events are found to be different</returns>
        private static bool EventsAreDifferent(CalendarEvent eventLeft, CalendarEvent eventRight)
        {
            CalendarSerializer x = new ();

            var left = x.SerializeToString(eventLeft);
            var right = x.SerializeToString(eventRight);

            // Compared by serialized text with ordinal comparison, so a difference in any
            // serialized property counts.
            return !string.Equals(left, right, StringComparison.Ordinal);
        }
    }
}
