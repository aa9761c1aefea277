// Stand-in for Ical.Net's CalendarSerializer (namespace Ical.Net.Serialization), NuGet package
// Ical.Net, which cannot be used on net48 here (its .NET Standard build needs
// Portable.System.DateTimeOnly, which is not served). Written from the callers in
// ICalendarModel.cs: SerializeToString(Calendar) and SerializeToString(CalendarEvent), whose
// text Calendar.Load / Calendar.Load<CalendarEvent> read back. It also holds the RFC 5545
// reader used by Calendar.Load. Properties other than the ones CalendarEvent models, and
// components other than VEVENT, are skipped.
using System.Globalization;
using System.Text;

namespace Ical.Net.Serialization
{
    using Ical.Net.CalendarComponents;
    using Ical.Net.DataTypes;

    /// <summary>
    /// Writes and reads iCalendar (RFC 5545) text.
    /// </summary>
    public class CalendarSerializer
    {
        /// <summary>
        /// The iCalendar text of a Calendar (a whole VCALENDAR) or of a CalendarEvent (a bare
        /// VEVENT). Null gives null.
        /// </summary>
        public string SerializeToString(object obj)
        {
            var sb = new StringBuilder();
            switch (obj)
            {
                case null:
                    return null;
                case Calendar calendar:
                    WriteLine(sb, "BEGIN:VCALENDAR");
                    WriteLine(sb, "VERSION:2.0");
                    WriteLine(sb, "PRODID:-//stubs//Ical.Net stand-in//EN");
                    foreach (CalendarEvent calendarEvent in calendar.Events)
                    {
                        WriteEvent(sb, calendarEvent);
                    }
                    WriteLine(sb, "END:VCALENDAR");
                    break;
                case CalendarEvent calendarEvent:
                    WriteEvent(sb, calendarEvent);
                    break;
                default:
                    throw new NotSupportedException("Cannot serialize " + obj.GetType().Name + " to iCalendar text.");
            }

            return sb.ToString();
        }

        private static void WriteEvent(StringBuilder sb, CalendarEvent e)
        {
            WriteLine(sb, "BEGIN:VEVENT");
            WriteText(sb, "UID", e.Uid);
            WriteDate(sb, "DTSTART", e.DtStart);
            if (e.HasExplicitDuration)
            {
                WriteLine(sb, "DURATION:" + e.Duration.Value.ToString());
            }
            else
            {
                WriteDate(sb, "DTEND", e.DtEnd);
            }
            if (e.RecurrenceRule != null)
            {
                WriteLine(sb, "RRULE:" + e.RecurrenceRule);
            }
            foreach (CalDateTime exDate in e.ExceptionDates)
            {
                WriteDate(sb, "EXDATE", exDate);
            }
            WriteDate(sb, "RECURRENCE-ID", e.RecurrenceId);
            WriteText(sb, "SUMMARY", e.Summary);
            WriteText(sb, "DESCRIPTION", e.Description);
            WriteText(sb, "LOCATION", e.Location);
            if (e.Organizer != null)
            {
                string cn = string.IsNullOrEmpty(e.Organizer.CommonName) ? "" : ";CN=\"" + e.Organizer.CommonName.Replace("\"", "'") + "\"";
                WriteLine(sb, "ORGANIZER" + cn + ":" + e.Organizer.Value);
            }
            WriteText(sb, "CLASS", e.Class);
            WriteText(sb, "STATUS", e.Status);
            if (e.Url != null)
            {
                WriteLine(sb, "URL:" + e.Url.OriginalString);
            }
            WriteDate(sb, "CREATED", e.Created);
            WriteDate(sb, "LAST-MODIFIED", e.LastModified);
            WriteLine(sb, "SEQUENCE:" + e.Sequence.ToString(CultureInfo.InvariantCulture));
            WriteLine(sb, "END:VEVENT");
        }

        private static void WriteText(StringBuilder sb, string name, string value)
        {
            if (value == null)
            {
                return;
            }

            string escaped = value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
                .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
            WriteLine(sb, name + ":" + escaped);
        }

        private static void WriteDate(StringBuilder sb, string name, CalDateTime value)
        {
            if (value == null)
            {
                return;
            }

            if (!value.HasTime)
            {
                WriteLine(sb, name + ";VALUE=DATE:" + value.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }
            else if (value.TzId == CalDateTime.UtcTzId)
            {
                WriteLine(sb, name + ":" + value.Value.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) + "Z");
            }
            else if (value.TzId != null)
            {
                string tzId = value.TzId.IndexOfAny(new[] { ':', ';', ',' }) >= 0 ? "\"" + value.TzId + "\"" : value.TzId;
                WriteLine(sb, name + ";TZID=" + tzId + ":" + value.Value.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
            }
            else
            {
                WriteLine(sb, name + ":" + value.Value.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Writes one content line, folded at 75 octets (RFC 5545 3.1).
        /// </summary>
        private static void WriteLine(StringBuilder sb, string line)
        {
            int octets = 0;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                int charOctets = char.IsHighSurrogate(c) ? 4 : char.IsLowSurrogate(c) ? 0 : c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
                if (octets + charOctets > 75)
                {
                    sb.Append("\r\n ");
                    octets = 1;
                }
                sb.Append(line[i]);
                octets += charOctets;
            }
            sb.Append("\r\n");
        }

        // ---- Reading ----

        /// <summary>One content line: name, parameters and raw value.</summary>
        private sealed class ContentLine
        {
            public string Name;
            public Dictionary<string, string> Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Value;
        }

        internal static List<Calendar> ParseCalendars(string ical)
        {
            var calendars = new List<Calendar>();
            Parse(ical, calendars, new List<CalendarEvent>());
            return calendars;
        }

        internal static List<CalendarEvent> ParseEvents(string ical)
        {
            var events = new List<CalendarEvent>();
            Parse(ical, new List<Calendar>(), events);
            return events;
        }

        /// <summary>
        /// Reads the components of the text; every VEVENT goes to allEvents and to the events of
        /// its VCALENDAR, if any. Unbalanced BEGIN/END or a text without any component throws.
        /// </summary>
        private static void Parse(string ical, List<Calendar> calendars, List<CalendarEvent> allEvents)
        {
            if (ical == null)
            {
                throw new ArgumentNullException(nameof(ical));
            }

            var stack = new Stack<string>();
            Calendar calendar = null;
            CalendarEvent calendarEvent = null;
            bool anyComponent = false;

            foreach (string rawLine in Unfold(ical))
            {
                if (rawLine.Length == 0)
                {
                    continue;
                }

                ContentLine line = ParseLine(rawLine);
                if (line.Name == "BEGIN")
                {
                    string component = line.Value.Trim().ToUpperInvariant();
                    anyComponent = true;
                    if (component == "VCALENDAR" && stack.Count == 0)
                    {
                        calendar = new Calendar();
                    }
                    else if (component == "VEVENT" && (stack.Count == 0 || (stack.Count == 1 && stack.Peek() == "VCALENDAR")))
                    {
                        calendarEvent = new CalendarEvent();
                    }
                    stack.Push(component);
                    continue;
                }

                if (line.Name == "END")
                {
                    string component = line.Value.Trim().ToUpperInvariant();
                    if (stack.Count == 0 || stack.Peek() != component)
                    {
                        throw new FormatException("Unexpected END:" + component + " in iCalendar text.");
                    }
                    stack.Pop();
                    if (component == "VEVENT" && calendarEvent != null && (stack.Count == 0 || (stack.Count == 1 && stack.Peek() == "VCALENDAR")))
                    {
                        allEvents.Add(calendarEvent);
                        calendar?.Events.Add(calendarEvent);
                        calendarEvent = null;
                    }
                    else if (component == "VCALENDAR" && stack.Count == 0)
                    {
                        calendars.Add(calendar);
                        calendar = null;
                    }
                    continue;
                }

                // Properties of the VEVENT itself; nested components (VALARM) and the others are skipped.
                if (calendarEvent != null && stack.Count > 0 && stack.Peek() == "VEVENT")
                {
                    ReadEventProperty(calendarEvent, line);
                }
            }

            if (stack.Count != 0 || !anyComponent)
            {
                throw new FormatException("Incomplete or empty iCalendar text.");
            }
        }

        private static IEnumerable<string> Unfold(string text)
        {
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var current = new StringBuilder();
            bool hasCurrent = false;
            foreach (string line in lines)
            {
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    current.Append(line, 1, line.Length - 1);
                    continue;
                }
                if (hasCurrent)
                {
                    yield return current.ToString();
                }
                current.Clear().Append(line);
                hasCurrent = true;
            }
            if (hasCurrent)
            {
                yield return current.ToString();
            }
        }

        /// <summary>
        /// Splits NAME;PARAM=value;PARAM="quoted":value (the first ':' outside quotes ends the
        /// name and parameters).
        /// </summary>
        private static ContentLine ParseLine(string raw)
        {
            var line = new ContentLine();
            bool inQuotes = false;
            int colon = -1;
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (raw[i] == ':' && !inQuotes)
                {
                    colon = i;
                    break;
                }
            }
            if (colon < 0)
            {
                throw new FormatException("Invalid iCalendar content line: " + raw);
            }

            line.Value = raw.Substring(colon + 1);
            string head = raw.Substring(0, colon);

            var parts = new List<string>();
            var part = new StringBuilder();
            inQuotes = false;
            foreach (char c in head)
            {
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ';' && !inQuotes)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                    continue;
                }
                part.Append(c);
            }
            parts.Add(part.ToString());

            line.Name = parts[0].Trim().ToUpperInvariant();
            for (int i = 1; i < parts.Count; i++)
            {
                int eq = parts[i].IndexOf('=');
                if (eq > 0)
                {
                    line.Parameters[parts[i].Substring(0, eq).Trim()] = parts[i].Substring(eq + 1).Trim().Trim('"');
                }
            }

            return line;
        }

        private static void ReadEventProperty(CalendarEvent e, ContentLine line)
        {
            switch (line.Name)
            {
                case "UID": e.Uid = Unescape(line.Value); break;
                case "SUMMARY": e.Summary = Unescape(line.Value); break;
                case "DESCRIPTION": e.Description = Unescape(line.Value); break;
                case "LOCATION": e.Location = Unescape(line.Value); break;
                case "CLASS": e.Class = Unescape(line.Value); break;
                case "STATUS": e.Status = Unescape(line.Value); break;
                case "URL":
                    if (Uri.TryCreate(line.Value.Trim(), UriKind.RelativeOrAbsolute, out Uri url))
                    {
                        e.Url = url;
                    }
                    break;
                case "DTSTART": e.DtStart = ParseDate(line.Value, line); break;
                case "DTEND": e.DtEnd = ParseDate(line.Value, line); break;
                case "DURATION": e.Duration = Duration.Parse(line.Value); break;
                case "CREATED": e.Created = ParseDate(line.Value, line); break;
                case "LAST-MODIFIED": e.LastModified = ParseDate(line.Value, line); break;
                case "SEQUENCE":
                    if (int.TryParse(line.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int sequence))
                    {
                        e.Sequence = sequence;
                    }
                    break;
                case "ORGANIZER":
                    line.Parameters.TryGetValue("CN", out string commonName);
                    e.Organizer = new Organizer { CommonName = commonName, Value = line.Value.Trim() };
                    break;
                // Ical.Net parses each RRULE into a RecurrencePattern and keeps all of them in a
                // list. This stub keeps only the trimmed text, and because each RRULE line
                // overwrites the last, an event with two RRULE lines keeps only the second.
                case "RRULE": e.RecurrenceRule = line.Value.Trim(); break;
                case "EXDATE":
                    foreach (string value in line.Value.Split(','))
                    {
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            e.ExceptionDates.Add(ParseDate(value, line));
                        }
                    }
                    break;
                case "RECURRENCE-ID": e.RecurrenceId = ParseDate(line.Value, line); break;
            }
        }

        private static string Unescape(string value)
        {
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    char next = value[++i];
                    sb.Append(next == 'n' || next == 'N' ? '\n' : next);
                }
                else
                {
                    sb.Append(value[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// DATE (yyyyMMdd, or VALUE=DATE) or DATE-TIME (yyyyMMddTHHmmss, 'Z' for UTC, or with a
        /// TZID parameter).
        /// </summary>
        private static CalDateTime ParseDate(string text, ContentLine line)
        {
            return ParseDate(text, line.Parameters.TryGetValue("TZID", out string tzId) ? tzId : null,
                line.Parameters.TryGetValue("VALUE", out string valueType) && valueType.Equals("DATE", StringComparison.OrdinalIgnoreCase));
        }

        internal static CalDateTime ParseDate(string text, string tzId, bool dateOnly)
        {
            string s = text.Trim();
            if (dateOnly || s.Length == 8)
            {
                return new CalDateTime(DateTime.ParseExact(s.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture), null, false);
            }

            bool utc = s.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            if (utc)
            {
                s = s.Substring(0, s.Length - 1);
            }

            DateTime value = DateTime.ParseExact(s, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            return new CalDateTime(value, utc ? CalDateTime.UtcTzId : tzId, true);
        }
    }
}
