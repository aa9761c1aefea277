/*
 * Stores a three-event iCalendar text through ICalendarModel and reads the linked rows back with
 * ProductTableHelper.GetRealRow. It also renders one of those rows on a label and reads the
 * result. The constructor sets the link prefix to "CAL", stores the feed and looks the model up by
 * its URL. Dispose removes the calendar and restores the prefix, so each test gets a fresh
 * calendar. Event times are set relative to the current time, so "ongoing" and "over" hold
 * whenever the tests run.
 */
using System.Data;
using EslNetworkController;
using Ical.Net.CalendarComponents;
using Mivanix.EslControl.Properties;
using SkiaSharp;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// An iCalendar feed stored as a calendar (ICalendarModel); a label linked to
    /// "&lt;prefix&gt;&lt;calendar&gt;_&lt;n&gt;" shows the n-th upcoming appointment.
    /// </summary>
    [Collection("Engine")]
    public class CalendarLabelTests : IDisposable
    {
        private readonly EngineFixture _engine;
        /// <summary>
        /// The prefix in effect before the tests; Dispose puts it back.
        /// </summary>
        private readonly string _prefix = Settings.Default.CalendarLinkTablePrefix;
        /// <summary>
        /// Found by URL after storing; its CalendarId forms the link names CAL&lt;id&gt;_&lt;n&gt;.
        /// </summary>
        private ICalendarModel _calendar;

        public CalendarLabelTests(EngineFixture engine)
        {
            _engine = engine;
            Settings.Default.CalendarLinkTablePrefix = "CAL";
            // A fresh GUID makes the URL unique to this test instance, so the lookup finds only
            // this calendar.
            string url = "https://calendar.invalid/" + Guid.NewGuid() + ".ics";
            var feed = new ICalendarModel { CalendarName = "Room 1", CalendarUrl = url, NrOfEventsToStore = 3 };
            Assert.True(feed.SanitizeCalendarAndStoreIfChanged(Feed));
            // The first store reports a change; storing the same text again reports none.
            Assert.False(feed.SanitizeCalendarAndStoreIfChanged(Feed));
            Assert.True(CalendarHelper.TryGetModelByUrl(url, out _calendar));
        }

        public void Dispose()
        {
            _calendar.RemoveCalendarFromDb();
            Settings.Default.CalendarLinkTablePrefix = _prefix;
        }

        // one appointment going on now, one later today, and one that is over
        private static readonly string Feed = string.Join("\r\n", "BEGIN:VCALENDAR", "VERSION:2.0",
            Event("a1", -30, 30, "Standup"), Event("a2", 180, 240, "Review"), Event("a0", -240, -180, "Breakfast"), "END:VCALENDAR", "");

        /// <summary>
        /// Builds one VEVENT whose start and end are minutes from now, written in UTC as
        /// yyyyMMddTHHmmssZ; from = -30 gives a start half an hour ago. LOCATION is the summary
        /// followed by " room".
        /// </summary>
        private static string Event(string uid, int from, int to, string summary)
        {
            string At(int minutes) => DateTime.UtcNow.AddMinutes(minutes).ToString("yyyyMMdd'T'HHmmss'Z'");
            return $"BEGIN:VEVENT\r\nUID:{uid}\r\nDTSTART:{At(from)}\r\nDTEND:{At(to)}\r\nSUMMARY:{summary}\r\nLOCATION:{summary} room\r\nEND:VEVENT";
        }

        /// <summary>
        /// Reads the row for link n and casts item 2 of the array built by
        /// EslImageInfo.GetItemArray to CalendarEvent; Entry(1) is the link CAL&lt;id&gt;_1.
        /// </summary>
        private CalendarEvent Entry(int n) => (CalendarEvent)EslImageInfo.GetItemArray(ProductTableHelper.GetRealRow($"CAL{_calendar.CalendarId}_{n}"))[2];

        private string Appointment(int n) => Entry(n).Summary;

        [Fact]
        public void Calendar_links_give_the_upcoming_appointments_in_order_then_fillers()
        {
            // The ongoing Standup comes first and the later Review second, while the past
            // Breakfast is left out.
            Assert.Equal("Standup", Appointment(1));
            Assert.Equal("Review", Appointment(2));
            // With NrOfEventsToStore = 3 the third slot is a filler starting "No appointments",
            // and no fourth row exists.
            Assert.StartsWith("No appointments", Appointment(3));
            Assert.Null(ProductTableHelper.GetRealRow($"CAL{_calendar.CalendarId}_4"));
        }

        [Fact]
        public void A_label_linked_to_a_calendar_shows_the_current_appointment()
        {
            string folder = Settings.Default.NormalizedTemplateFolder;
            string selection = Settings.Default.DefaultTemplateFile;
            // The template's only object is a barcode whose content is three calendar
            // placeholders; the selection file points to it and is made the default below.
            File.WriteAllText(Path.Combine(folder, "c-room.xml"), "<EslLayoutInfo><EslTemplate><Object><Barcode><X>10</X><Y>10</Y><Width>108</Width><Height>108</Height>"
                + "<Content>%CAL_SUMMARY%|%CAL_LOCATION%|%CAL_DTSTART%</Content><Type>34</Type></Barcode></Object><Variant>B</Variant><IsCalendar>true</IsCalendar><Width>296</Width><Height>128</Height></EslTemplate></EslLayoutInfo>");
            File.WriteAllText(Path.Combine(folder, "c-selection.xml"), "<EslLayoutInfo><EslTemplate><Variant>B</Variant><IsCalendar>true</IsCalendar><FileName>c-room.xml</FileName></EslTemplate></EslLayoutInfo>");
            Settings.Default.DefaultTemplateFile = "c-selection.xml";
            var mac = new MAC_Address("B2000E01");
            try
            {
                // Linking the label to the first calendar row starts rendering its image.
                Assert.Equal("OK", _engine.Service.AddLink(mac.ToString(), $"CAL{_calendar.CalendarId}_1").Result);
                DataRow row = null;
                // Polls up to 100 times at 100 ms for the rendered image row.
                for (int i = 0; i < 100 && !ImageTableHelper.GetImageFromDatabase(mac, out row); i++)
                    Thread.Sleep(100);
                Assert.NotNull(row);
                using (SKBitmap image = SKBitmap.Decode((byte[])row["Image"]))
                    Assert.Equal($"Standup|Standup room|{Entry(1).DtStart.Value} UTC", Barcodes.Read(image, ZXing.BarcodeFormat.QR_CODE));
            }
            finally
            {
                _engine.Service.DeleteLink(mac.ToString());
                // Stored images for the label are deleted and the template files removed, leaving
                // the folder as it was.
                ImageTableHelper.ProcessImageDeletesForMac(mac, null);
                Settings.Default.DefaultTemplateFile = selection;
                File.Delete(Path.Combine(folder, "c-room.xml"));
                File.Delete(Path.Combine(folder, "c-selection.xml"));
            }
        }
    }
}
