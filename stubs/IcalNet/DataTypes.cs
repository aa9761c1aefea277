// Stand-in for the value types of the NuGet package Ical.Net (namespace Ical.Net.DataTypes).
// The package cannot be used on net48 here: its .NET Standard build needs
// Portable.System.DateTimeOnly, which is not served. Written from the callers in
// ICalendarModel.cs, CalendarHelper.cs and ESLImgLayout.cs; only the members they use.
using System.Text;

namespace Ical.Net.DataTypes
{
    using Ical.Net.CalendarComponents;
    using Ical.Net.Evaluation;

    /// <summary>
    /// An iCalendar DATE or DATE-TIME: a wall-clock value that is UTC, bound to a TZID, or
    /// floating (no zone; read as the machine's local time).
    /// </summary>
    public sealed class CalDateTime : IComparable<CalDateTime>, IComparable
    {
        internal const string UtcTzId = "UTC";

        /// <summary>
        /// A value of kind Utc becomes a UTC time; Local and Unspecified become floating.
        /// </summary>
        public CalDateTime(DateTime value, bool hasTime)
            : this(value, value.Kind == DateTimeKind.Utc ? UtcTzId : null, hasTime)
        {
        }

        internal CalDateTime(DateTime value, string tzId, bool hasTime)
        {
            HasTime = hasTime;
            TzId = hasTime ? tzId : null;
            DateTime v = hasTime ? value : value.Date;
            Value = DateTime.SpecifyKind(v, TzId == UtcTzId ? DateTimeKind.Utc : DateTimeKind.Unspecified);
        }

        /// <summary>The wall-clock value (kind Utc for UTC times, Unspecified otherwise).</summary>
        public DateTime Value { get; }

        /// <summary>False for a DATE (all-day) value.</summary>
        public bool HasTime { get; }

        /// <summary>The TZID, "UTC" for UTC times, or null when floating or date-only.</summary>
        public string TzId { get; }

        /// <summary>No zone at all: floating times and dates.</summary>
        public bool IsFloating => TzId == null;

        /// <summary>The value as a UTC DateTime; floating values are read as local time.</summary>
        public DateTime AsUtc
        {
            get
            {
                if (TzId == UtcTzId)
                {
                    return Value;
                }

                if (TzId != null && TimeZoneResolver.TryToUtc(Value, TzId, out DateTime utc))
                {
                    return utc;
                }

                return DateTime.SpecifyKind(Value, DateTimeKind.Local).ToUniversalTime();
            }
        }

        public int CompareTo(CalDateTime other)
        {
            if (other == null)
            {
                return 1;
            }

            return AsUtc.CompareTo(other.AsUtc);
        }

        int IComparable.CompareTo(object obj)
        {
            return CompareTo(obj as CalDateTime);
        }

        /// <summary>The date and time (the date alone for a DATE), then the TZID when it has one.</summary>
        public override string ToString()
        {
            string text = HasTime ? Value.ToString() : Value.ToShortDateString();
            return TzId == null ? text : text + " " + TzId;
        }
    }

    /// <summary>
    /// An iCalendar DURATION (RFC 5545 3.3.6): weeks, days and a time part.
    /// </summary>
    public struct Duration
    {
        public Duration(int weeks, int days, int hours, int minutes, int seconds)
        {
            Weeks = weeks;
            Days = days;
            Hours = hours;
            Minutes = minutes;
            Seconds = seconds;
        }

        public int Weeks { get; }
        public int Days { get; }
        public int Hours { get; }
        public int Minutes { get; }
        public int Seconds { get; }

        /// <summary>
        /// The length as a TimeSpan, counting a nominal day as 24 hours from the given start.
        /// </summary>
        public TimeSpan ToTimeSpan(CalDateTime start)
        {
            return new TimeSpan(Weeks * 7 + Days, Hours, Minutes, Seconds);
        }

        internal DateTime AddTo(DateTime wallClock)
        {
            return wallClock.AddDays(Weeks * 7 + Days).Add(new TimeSpan(Hours, Minutes, Seconds));
        }

        internal static Duration FromTimeSpan(TimeSpan span)
        {
            return new Duration(0, span.Days, span.Hours, span.Minutes, span.Seconds);
        }

        /// <summary>Parses forms like P1W, P2D, PT1H30M, -PT15M, P1DT2H.</summary>
        internal static Duration Parse(string text)
        {
            string s = text.Trim().ToUpperInvariant();
            int sign = 1;
            int i = 0;
            if (s.Length > 0 && (s[0] == '+' || s[0] == '-'))
            {
                sign = s[0] == '-' ? -1 : 1;
                i++;
            }

            if (i >= s.Length || s[i] != 'P')
            {
                throw new FormatException("Invalid DURATION: " + text);
            }

            int weeks = 0, days = 0, hours = 0, minutes = 0, seconds = 0;
            bool inTime = false;
            int number = 0;
            bool hasNumber = false;
            for (i++; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsDigit(c))
                {
                    number = number * 10 + (c - '0');
                    hasNumber = true;
                    continue;
                }

                if (c == 'T')
                {
                    inTime = true;
                    continue;
                }

                if (!hasNumber)
                {
                    throw new FormatException("Invalid DURATION: " + text);
                }

                switch (c)
                {
                    case 'W': weeks = number; break;
                    case 'D': days = number; break;
                    case 'H' when inTime: hours = number; break;
                    case 'M' when inTime: minutes = number; break;
                    case 'S' when inTime: seconds = number; break;
                    default: throw new FormatException("Invalid DURATION: " + text);
                }

                number = 0;
                hasNumber = false;
            }

            return new Duration(sign * weeks, sign * days, sign * hours, sign * minutes, sign * seconds);
        }

        /// <summary>The iCalendar text form, e.g. PT1H30M.</summary>
        public override string ToString()
        {
            bool negative = Weeks < 0 || Days < 0 || Hours < 0 || Minutes < 0 || Seconds < 0;
            var sb = new StringBuilder(negative ? "-P" : "P");
            if (Weeks != 0) { sb.Append(Math.Abs(Weeks)).Append('W'); }
            if (Days != 0) { sb.Append(Math.Abs(Days)).Append('D'); }
            if (Hours != 0 || Minutes != 0 || Seconds != 0)
            {
                sb.Append('T');
                if (Hours != 0) { sb.Append(Math.Abs(Hours)).Append('H'); }
                if (Minutes != 0) { sb.Append(Math.Abs(Minutes)).Append('M'); }
                if (Seconds != 0) { sb.Append(Math.Abs(Seconds)).Append('S'); }
            }

            if (sb.Length == (negative ? 2 : 1))
            {
                sb.Append("T0S");
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// The start and end of one occurrence.
    /// </summary>
    public class Period
    {
        public Period(CalDateTime startTime, CalDateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public CalDateTime StartTime { get; }
        public CalDateTime EndTime { get; }
    }

    /// <summary>
    /// One occurrence of an event, a recurring one expanded to this instance.
    /// </summary>
    public class Occurrence
    {
        public Occurrence(CalendarEvent source, Period period)
        {
            Source = source;
            Period = period;
        }

        public CalendarEvent Source { get; }
        public Period Period { get; }
    }

    /// <summary>
    /// ORGANIZER: a calendar address (usually mailto:) with its CN parameter.
    /// </summary>
    public class Organizer
    {
        public string CommonName { get; set; }
        public string Value { get; set; }
    }
}
