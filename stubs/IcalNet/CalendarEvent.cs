// Stand-in for Ical.Net's CalendarEvent (namespace Ical.Net.CalendarComponents), NuGet package
// Ical.Net, which cannot be used on net48 here (its .NET Standard build needs
// Portable.System.DateTimeOnly, which is not served). Written from the callers:
// ICalendarModel.cs sets Uid/Location/Summary/Start/End, and CalendarHelper.GetCalendarPropertyValue
// reads the properties named in EslImgLayout.CalendarWords by reflection (so they are public
// properties with these exact names).

namespace Ical.Net.CalendarComponents
{
    using Ical.Net.DataTypes;

    /// <summary>
    /// A VEVENT.
    /// </summary>
    public class CalendarEvent
    {
        private CalDateTime _dtEnd;
        private Duration? _duration;

        /// <summary>The component name, "VEVENT".</summary>
        public string Name => "VEVENT";

        public string Uid { get; set; }
        public string Class { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        public Uri Url { get; set; }
        public CalDateTime DtStart { get; set; }

        /// <summary>DTEND. Setting it drops an explicit DURATION, as an event has only one of them.</summary>
        public CalDateTime DtEnd
        {
            get { return _dtEnd; }
            set
            {
                _dtEnd = value;
                if (value != null)
                {
                    _duration = null;
                }
            }
        }

        public CalDateTime Created { get; set; }
        public CalDateTime LastModified { get; set; }

        /// <summary>
        /// DURATION when the event gives one; otherwise the span from DtStart to DtEnd, or null.
        /// </summary>
        public Duration? Duration
        {
            get
            {
                if (_duration != null || DtStart == null || _dtEnd == null)
                {
                    return _duration;
                }

                return Ical.Net.DataTypes.Duration.FromTimeSpan(Evaluation.RecurrenceEvaluator.Length(DtStart, _dtEnd));
            }
            set
            {
                _duration = value;
                if (value != null)
                {
                    _dtEnd = null;
                }
            }
        }

        public Organizer Organizer { get; set; }
        public int Sequence { get; set; }

        /// <summary>Same as DtStart.</summary>
        public CalDateTime Start
        {
            get { return DtStart; }
            set { DtStart = value; }
        }

        /// <summary>Same as DtEnd.</summary>
        public CalDateTime End
        {
            get { return DtEnd; }
            set { DtEnd = value; }
        }

        /// <summary>The RRULE text (e.g. "FREQ=WEEKLY;BYDAY=MO,WE"), or null.</summary>
        internal string RecurrenceRule { get; set; }

        /// <summary>EXDATE values: occurrences left out of the recurrence.</summary>
        internal List<CalDateTime> ExceptionDates { get; } = new List<CalDateTime>();

        /// <summary>RECURRENCE-ID: this event replaces that occurrence of the event with the same UID.</summary>
        internal CalDateTime RecurrenceId { get; set; }

        /// <summary>Whether Duration holds an explicit DURATION (written back instead of DTEND).</summary>
        internal bool HasExplicitDuration => _duration != null;
    }
}
