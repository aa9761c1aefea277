// Part of the stand-in for the NuGet package Ical.Net, which cannot be used on net48 here (its
// .NET Standard build needs Portable.System.DateTimeOnly, which is not served). Expands events
// and their RRULEs into occurrences for Calendar.GetOccurrences, and maps TZIDs to UTC through
// NodaTime (IANA names, and Windows names as Outlook/Exchange feeds write them).
// RRULE parts handled: FREQ (SECONDLY..YEARLY), INTERVAL, COUNT, UNTIL, BYDAY (with ordinals),
// BYMONTHDAY, BYMONTH, BYSETPOS, WKST; EXDATE and RECURRENCE-ID overrides are honoured.
// Other BYxxx parts are ignored.
using System.Globalization;
using NodaTime.TimeZones;

namespace Ical.Net.Evaluation
{
    using Ical.Net.CalendarComponents;
    using Ical.Net.DataTypes;
    using Ical.Net.Serialization;

    /// <summary>
    /// Each event becomes a lazy stream of occurrences: a parsed RRULE yields wall-clock starts
    /// period by period, EXDATEs and RECURRENCE-ID overrides are dropped, and each start gets an
    /// end from DURATION, DTEND or a one-day or zero length. GetOccurrences then merges these
    /// streams by repeatedly taking the earliest current head. TimeZoneResolver supplies the UTC
    /// instants used for comparisons across zones.
    /// </summary>
    internal static class RecurrenceEvaluator
    {
        /// <summary>
        /// The span from start to end: wall-clock difference in one zone, else the UTC difference.
        /// </summary>
        internal static TimeSpan Length(CalDateTime start, CalDateTime end)
        {
            if (start.TzId == end.TzId || !start.HasTime || !end.HasTime)
            {
                return end.Value - start.Value;
            }

            return end.AsUtc - start.AsUtc;
        }

        /// <summary>
        /// Merges the occurrences of all events by start time, leaving out those that ended
        /// before from.
        /// </summary>
        internal static IEnumerable<Occurrence> GetOccurrences(IList<CalendarEvent> events, CalDateTime from)
        {
            List<CalendarEvent> overrides = events.Where(e => e.RecurrenceId != null && e.Uid != null).ToList();
            var sources = new List<IEnumerator<Occurrence>>();
            foreach (CalendarEvent e in events.Where(e => e.DtStart != null).ToList())
            {
                IEnumerator<Occurrence> source = EventOccurrences(e, overrides)
                    .Where(o => o.Period.EndTime.CompareTo(from) > 0 || o.Period.StartTime.CompareTo(from) >= 0)
                    .GetEnumerator();
                if (source.MoveNext())
                {
                    sources.Add(source);
                }
            }

            while (sources.Count > 0)
            {
                int min = 0;
                for (int i = 1; i < sources.Count; i++)
                {
                    if (sources[i].Current.Period.StartTime.CompareTo(sources[min].Current.Period.StartTime) < 0)
                    {
                        min = i;
                    }
                }

                yield return sources[min].Current;
                if (!sources[min].MoveNext())
                {
                    sources.RemoveAt(min);
                }
            }
        }

        private static IEnumerable<Occurrence> EventOccurrences(CalendarEvent e, List<CalendarEvent> overrides)
        {
            CalDateTime dtStart = e.DtStart;
            RecurrenceRule rule = e.RecurrenceRule != null && e.RecurrenceId == null ? RecurrenceRule.Parse(e.RecurrenceRule, dtStart) : null;
            IEnumerable<DateTime> starts = rule != null ? rule.Expand(dtStart) : new[] { dtStart.Value };
            List<CalDateTime> replaced = e.RecurrenceId == null
                ? overrides.Where(o => o != e && o.Uid == e.Uid).Select(o => o.RecurrenceId).ToList()
                : new List<CalDateTime>();

            foreach (DateTime start in starts)
            {
                var startTime = new CalDateTime(start, dtStart.TzId, dtStart.HasTime);
                if (e.ExceptionDates.Any(x => SameInstant(x, startTime)) || replaced.Any(x => SameInstant(x, startTime)))
                {
                    continue;
                }

                CalDateTime endTime;
                if (e.HasExplicitDuration)
                {
                    endTime = new CalDateTime(e.Duration.Value.AddTo(start), dtStart.TzId, dtStart.HasTime);
                }
                else if (e.DtEnd != null)
                {
                    endTime = start == dtStart.Value ? e.DtEnd : new CalDateTime(start + Length(dtStart, e.DtEnd), dtStart.TzId, dtStart.HasTime);
                }
                else
                {
                    endTime = new CalDateTime(dtStart.HasTime ? start : start.AddDays(1), dtStart.TzId, dtStart.HasTime);
                }

                yield return new Occurrence(e, new Period(startTime, endTime));
            }
        }

        private static bool SameInstant(CalDateTime a, CalDateTime b)
        {
            if (!a.HasTime || !b.HasTime)
            {
                return a.Value.Date == b.Value.Date;
            }

            return a.AsUtc == b.AsUtc;
        }

        /// <summary>
        /// A parsed RRULE.
        /// </summary>
        private sealed class RecurrenceRule
        {
            private string _freq;
            private int _interval = 1;
            private int? _count;
            private CalDateTime _until;
            private readonly List<KeyValuePair<int, DayOfWeek>> _byDay = new List<KeyValuePair<int, DayOfWeek>>();
            private readonly List<int> _byMonthDay = new List<int>();
            private readonly List<int> _byMonth = new List<int>();
            private readonly List<int> _bySetPos = new List<int>();
            private DayOfWeek _weekStart = DayOfWeek.Monday;

            private static readonly string[] DayNames = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

            internal static RecurrenceRule Parse(string text, CalDateTime dtStart)
            {
                var rule = new RecurrenceRule();
                foreach (string part in text.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0)
                    {
                        continue;
                    }

                    string name = part.Substring(0, eq).Trim().ToUpperInvariant();
                    string value = part.Substring(eq + 1).Trim().ToUpperInvariant();
                    // Names that no case matches, including BYHOUR, BYMINUTE, BYSECOND, BYYEARDAY
                    // and BYWEEKNO, leave the rule unchanged. So a rule using them yields other
                    // starts here than in Ical.Net, whose recurrence patterns apply those parts.
                    switch (name)
                    {
                        case "FREQ": rule._freq = value; break;
                        case "INTERVAL": rule._interval = Math.Max(1, int.Parse(value, CultureInfo.InvariantCulture)); break;
                        case "COUNT": rule._count = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "UNTIL":
                            rule._until = CalendarSerializer.ParseDate(value, value.EndsWith("Z") ? null : dtStart.TzId, value.Length == 8);
                            break;
                        case "BYDAY":
                            foreach (string day in value.Split(','))
                            {
                                string d = day.Trim();
                                int dow = Array.IndexOf(DayNames, d.Substring(d.Length - 2));
                                int ordinal = d.Length > 2 ? int.Parse(d.Substring(0, d.Length - 2), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture) : 0;
                                if (dow >= 0)
                                {
                                    rule._byDay.Add(new KeyValuePair<int, DayOfWeek>(ordinal, (DayOfWeek) dow));
                                }
                            }
                            break;
                        case "BYMONTHDAY": rule._byMonthDay.AddRange(ParseList(value)); break;
                        case "BYMONTH": rule._byMonth.AddRange(ParseList(value)); break;
                        case "BYSETPOS": rule._bySetPos.AddRange(ParseList(value)); break;
                        case "WKST":
                            int wkst = Array.IndexOf(DayNames, value);
                            if (wkst >= 0)
                            {
                                rule._weekStart = (DayOfWeek) wkst;
                            }
                            break;
                    }
                }

                return rule;
            }

            private static IEnumerable<int> ParseList(string value)
            {
                return value.Split(',').Select(v => int.Parse(v.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// The wall-clock starts of the recurrence, DTSTART first, in ascending order.
            /// </summary>
            internal IEnumerable<DateTime> Expand(CalDateTime dtStart)
            {
                DateTime start = dtStart.Value;
                yield return start;

                int emitted = 1;
                if (_count.HasValue && emitted >= _count.Value)
                {
                    yield break;
                }

                for (long k = 0; ; k++)
                {
                    List<DateTime> candidates = Candidates(start, k * _interval);
                    if (candidates == null)
                    {
                        yield break;
                    }

                    foreach (DateTime candidate in candidates)
                    {
                        if (candidate <= start)
                        {
                            continue;
                        }

                        if (_until != null && AfterUntil(candidate, dtStart))
                        {
                            yield break;
                        }

                        yield return candidate;
                        emitted++;
                        if (_count.HasValue && emitted >= _count.Value)
                        {
                            yield break;
                        }
                    }
                }
            }

            private bool AfterUntil(DateTime candidate, CalDateTime dtStart)
            {
                if (!_until.HasTime || !dtStart.HasTime)
                {
                    return candidate.Date > _until.Value.Date;
                }

                return new CalDateTime(candidate, dtStart.TzId, true).CompareTo(_until) > 0;
            }

            /// <summary>
            /// The candidate starts of the n-th period after the one holding DTSTART, sorted; null
            /// past the end of the DateTime range, or for a FREQ that is not known (no repeats).
            /// </summary>
            private List<DateTime> Candidates(DateTime start, long n)
            {
                try
                {
                    List<DateTime> days;
                    switch (_freq)
                    {
                        case "SECONDLY": return new List<DateTime> { start.AddSeconds(n) };
                        case "MINUTELY": return new List<DateTime> { start.AddMinutes(n) };
                        case "HOURLY": return new List<DateTime> { start.AddHours(n) };
                        case "DAILY":
                            DateTime day = start.Date.AddDays(n);
                            days = new List<DateTime> { day };
                            days = days.Where(d => (_byMonth.Count == 0 || _byMonth.Contains(d.Month))
                                && (_byMonthDay.Count == 0 || _byMonthDay.Any(md => MonthDay(d, md) == d.Day))
                                && (_byDay.Count == 0 || _byDay.Any(bd => bd.Value == d.DayOfWeek))).ToList();
                            break;
                        case "WEEKLY":
                            DateTime weekStart = start.Date.AddDays(-((7 + start.DayOfWeek - _weekStart) % 7)).AddDays(7 * n);
                            days = Enumerable.Range(0, 7).Select(i => weekStart.AddDays(i))
                                .Where(d => _byDay.Count == 0 ? d.DayOfWeek == start.DayOfWeek : _byDay.Any(bd => bd.Value == d.DayOfWeek))
                                .Where(d => _byMonth.Count == 0 || _byMonth.Contains(d.Month))
                                .ToList();
                            break;
                        case "MONTHLY":
                            DateTime month = new DateTime(start.Year, start.Month, 1).AddMonths(checked((int) n));
                            days = _byMonth.Count == 0 || _byMonth.Contains(month.Month) ? MonthDays(month, start.Day) : new List<DateTime>();
                            break;
                        case "YEARLY":
                            int year = checked(start.Year + (int) n);
                            if (year > 9998)
                            {
                                return null;
                            }
                            if (_byMonth.Count == 0 && _byMonthDay.Count == 0 && _byDay.Count > 0)
                            {
                                // BYDAY without BYMONTH counts ordinals within the year.
                                DateTime first = new DateTime(year, 1, 1);
                                days = MatchingDays(first, DateTime.IsLeapYear(year) ? 366 : 365);
                            }
                            else
                            {
                                IEnumerable<int> months = _byMonth.Count > 0 ? _byMonth : new List<int> { start.Month };
                                days = months.SelectMany(m => MonthDays(new DateTime(year, m, 1), start.Day)).ToList();
                            }
                            break;
                        default:
                            return null;
                    }

                    days = days.Distinct().OrderBy(d => d).ToList();
                    if (_bySetPos.Count > 0)
                    {
                        List<DateTime> all = days;
                        days = _bySetPos.Select(p => p > 0 ? p - 1 : all.Count + p)
                            .Where(i => i >= 0 && i < all.Count)
                            .Select(i => all[i]).Distinct().OrderBy(d => d).ToList();
                    }

                    return days.Select(d => d.Add(start.TimeOfDay)).ToList();
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
                catch (OverflowException)
                {
                    return null;
                }
            }

            private static int MonthDay(DateTime inMonth, int byMonthDay)
            {
                return byMonthDay > 0 ? byMonthDay : DateTime.DaysInMonth(inMonth.Year, inMonth.Month) + byMonthDay + 1;
            }

            /// <summary>
            /// The days of one month chosen by BYMONTHDAY and/or BYDAY, or the DTSTART day of
            /// month when neither is given (skipped when the month is too short).
            /// </summary>
            private List<DateTime> MonthDays(DateTime firstOfMonth, int defaultDay)
            {
                int daysInMonth = DateTime.DaysInMonth(firstOfMonth.Year, firstOfMonth.Month);
                var days = new List<DateTime>();
                foreach (int md in _byMonthDay)
                {
                    int d = MonthDay(firstOfMonth, md);
                    if (d >= 1 && d <= daysInMonth)
                    {
                        days.Add(firstOfMonth.AddDays(d - 1));
                    }
                }

                if (_byDay.Count > 0)
                {
                    List<DateTime> byDayDays = MatchingDays(firstOfMonth, daysInMonth);
                    days = _byMonthDay.Count > 0 ? days.Intersect(byDayDays).ToList() : byDayDays;
                }
                else if (_byMonthDay.Count == 0 && defaultDay <= daysInMonth)
                {
                    days.Add(firstOfMonth.AddDays(defaultDay - 1));
                }

                return days;
            }

            /// <summary>
            /// The days of a range matching BYDAY; an ordinal picks the n-th (or n-th last) such
            /// weekday within the range.
            /// </summary>
            private List<DateTime> MatchingDays(DateTime first, int count)
            {
                var result = new List<DateTime>();
                foreach (KeyValuePair<int, DayOfWeek> byDay in _byDay)
                {
                    List<DateTime> matching = Enumerable.Range(0, count).Select(i => first.AddDays(i))
                        .Where(d => d.DayOfWeek == byDay.Value).ToList();
                    if (byDay.Key == 0)
                    {
                        result.AddRange(matching);
                    }
                    else
                    {
                        int index = byDay.Key > 0 ? byDay.Key - 1 : matching.Count + byDay.Key;
                        if (index >= 0 && index < matching.Count)
                        {
                            result.Add(matching[index]);
                        }
                    }
                }

                return result;
            }
        }
    }

    /// <summary>
    /// Maps a TZID (IANA or Windows name) to UTC through NodaTime's TZDB.
    /// </summary>
    internal static class TimeZoneResolver
    {
        internal static bool TryToUtc(DateTime wallClock, string tzId, out DateTime utc)
        {
            NodaTime.DateTimeZone zone = NodaTime.DateTimeZoneProviders.Tzdb.GetZoneOrNull(tzId);
            if (zone == null && TzdbDateTimeZoneSource.Default.WindowsMapping.PrimaryMapping.TryGetValue(tzId, out string ianaId))
            {
                zone = NodaTime.DateTimeZoneProviders.Tzdb.GetZoneOrNull(ianaId);
            }

            if (zone == null)
            {
                utc = default;
                return false;
            }

            utc = NodaTime.LocalDateTime.FromDateTime(wallClock).InZoneLeniently(zone).ToDateTimeUtc();
            return true;
        }
    }
}
