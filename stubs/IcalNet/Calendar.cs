// Stand-in for Ical.Net's Calendar (namespace Ical.Net), NuGet package Ical.Net, which cannot be
// used on net48 here (its .NET Standard build needs Portable.System.DateTimeOnly, which is not
// served). Written from the callers in ICalendarModel.cs: Calendar.Load, Calendar.Load<T>,
// Events, GetOccurrences(from) and TakeWhileBefore(to).

namespace Ical.Net
{
    using Ical.Net.CalendarComponents;
    using Ical.Net.DataTypes;
    using Ical.Net.Evaluation;
    using Ical.Net.Serialization;

    /// <summary>
    /// A VCALENDAR with its events.
    /// </summary>
    public class Calendar
    {
        public IList<CalendarEvent> Events { get; } = new List<CalendarEvent>();

        /// <summary>
        /// Parses iCalendar text and returns its first VCALENDAR. Throws on malformed text.
        /// </summary>
        public static Calendar Load(string ical)
        {
            return CalendarSerializer.ParseCalendars(ical).FirstOrDefault()
                ?? throw new FormatException("No VCALENDAR found in the iCalendar text.");
        }

        /// <summary>
        /// Parses iCalendar text and returns all components of type T found in it, whether bare or
        /// inside a VCALENDAR (e.g. the VEVENT text written by CalendarSerializer).
        /// </summary>
        public static IList<T> Load<T>(string ical) where T : class
        {
            return CalendarSerializer.ParseEvents(ical).OfType<T>().ToList();
        }

        /// <summary>
        /// All occurrences of all events, recurring ones expanded, that have not ended before
        /// startTime, ordered by start. The sequence is lazy and may be endless; bound it with
        /// TakeWhileBefore.
        /// </summary>
        public IEnumerable<Occurrence> GetOccurrences(CalDateTime startTime)
        {
            return RecurrenceEvaluator.GetOccurrences(Events, startTime);
        }
    }

    /// <summary>
    /// Extensions on occurrence sequences.
    /// </summary>
    public static class OccurrenceExtensions
    {
        /// <summary>
        /// Takes the occurrences of an ordered sequence while they start before periodEnd.
        /// </summary>
        public static IEnumerable<Occurrence> TakeWhileBefore(this IEnumerable<Occurrence> occurrences, CalDateTime periodEnd)
        {
            return occurrences.TakeWhile(o => o.Period.StartTime.CompareTo(periodEnd) < 0);
        }
    }
}
