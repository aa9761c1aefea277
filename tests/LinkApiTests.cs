/*
 * Exercises the link table through EslService.AddLink, GetLink and DeleteLink, and checks the
 * shared TableHelper.Links rows alongside the API answers. Each test removes what it adds in a
 * finally block, because the engine and its tables are shared by the whole collection. Layering is
 * switched on and off through LinkTableHelper, which reloads the links each time. The daily backup
 * is reached by taking its handler out of the private midnight event with reflection and calling
 * it directly.
 */
using System.Data;
using System.IO;
using System.Reflection;
using EslNetworkController;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// Links between labels and products through EslService (AddLink goes through
    /// SqlController, DeleteLink through EslLink.UnlinkEsls).
    /// </summary>
    [Collection("Engine")]
    public class LinkApiTests
    {
        private readonly EslService _service;

        public LinkApiTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        /// <summary>
        /// Rows marked Deleted stay in the DataTable until changes are accepted, so they are
        /// skipped to count only live links.
        /// </summary>
        private static bool InLinkTable(string mac) => TableHelper.Links.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Deleted && r["MAC"].ToString() == mac);

        [Fact]
        public void A_link_added_through_the_api_is_found_by_label_and_product_until_it_is_deleted()
        {
            Assert.Equal("OK", _service.AddLink("B2000B01", "7301").Result);
            try
            {
                // GetLink returns a list for a MAC; without layers, one link gives a single entry.
                EslLink link = Assert.Single(_service.GetLink("B2000B01"));
                Assert.Equal("7301", link.UniqueId);
                // A null MAC asks for every link.
                Assert.Contains(_service.GetLink(null), l => l.MAC.ToString() == "B2000B01");
                Assert.True(InLinkTable("B2000B01"));

                // No layer named top exists, so the layered delete fails and the plain link stays.
                Assert.StartsWith("Layered link not found", _service.DeleteLayeredLink("B2000B01", "top").Result);
                Assert.NotNull(_service.GetLink("B2000B01"));
            }
            finally
            {
                // Runs in finally so the link is removed even when an assertion above fails.
                Assert.Equal("OK", _service.DeleteLink("B2000B01").Result);
            }
            // After deletion, GetLink answers null rather than an empty list, and a second delete
            // reports the link as not found.
            Assert.Null(_service.GetLink("B2000B01"));
            Assert.False(InLinkTable("B2000B01"));
            Assert.StartsWith("Link not found", _service.DeleteLink("B2000B01").Result);
        }

        [Fact]
        public void With_layering_a_label_relinked_without_a_layer_moves_to_the_new_product()
        {
            // Switching layering on reloads the links, and the true result is asserted before
            // anything depends on it.
            Assert.True(LinkTableHelper.EnableLayeringAndReloadLinks());
            try
            {
                Assert.Equal("OK", _service.AddLink("B2000B07", "7301").Result);
                // Linking with a null layer while layering is on replaces the earlier link rather
                // than adding a second one, so a single entry for 7302 remains.
                EslLink.LinkEsl("7302", new EslVariant("ESL29_BWR"), new MAC_Address("B2000B07"), null, false);
                Assert.Equal("7302", Assert.Single(_service.GetLink("B2000B07")).UniqueId);
            }
            finally
            {
                _service.DeleteLink("B2000B07");
                Assert.True(LinkTableHelper.DisableLayeringAndReloadLinks());
            }
        }

        [Fact]
        public void AddLink_refuses_a_missing_product_an_unknown_label_and_a_fourth_large_label_without_a_licence()
        {
            // An empty product id and a MAC that is not a known label are both refused.
            Assert.StartsWith("ERROR", _service.AddLink("B2000B02", "").Result);
            Assert.StartsWith("ERROR", _service.AddLink("0000000000000001", "7301").Result);

            // Demo mode (no activation key): at most 3 labels wider than 296 px (LicenseController).
            int LargeLinks() => TableHelper.Links.Rows.Cast<DataRow>().Count(r => r.RowState != DataRowState.Deleted && new EslVariant((string)r.ItemArray[1]).Width > 296);
            int before = LargeLinks();
            // Math.Max keeps at least one MAC so the last result can always be checked. For
            // example, with before = 0 the MACs run from B4000B00 to B4000B03, and the fourth is
            // refused.
            var macs = Enumerable.Range(0, Math.Max(1, 4 - before)).Select(i => $"B4{0xB00 + i:X6}").ToList();
            try
            {
                var results = macs.Select(mac => _service.AddLink(mac, "7301").Result).ToList();
                // Every upload but the last must succeed, and the last must carry the licence
                // text.
                Assert.All(results.Take(results.Count - 1), r => Assert.Equal("OK", r));
                Assert.Equal("ERROR: The licence does not allow more linked ESLs", results.Last());
                Assert.Equal(3, LargeLinks());
            }
            finally
            {
                foreach (string mac in macs)
                    _service.DeleteLink(mac);
            }
        }

        [Fact]
        public void The_midnight_tick_backs_up_the_links_only_when_they_changed()
        {
            // The handler the started controller subscribed to the midnight event.
            var midnight = (EslActionEventWatcher.DailyMidnightDelegate)typeof(EslActionEventWatcher)
                .GetField(nameof(EslActionEventWatcher.DailyMidnightEvent), BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Assert.Single fails if the backup handler is missing or subscribed more than once.
            Delegate backup = Assert.Single(midnight.GetInvocationList(), d => d.Method.Name == "DailyBackupOfLinksTable");

            string folder = Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, "Log");
            // Lists the CSV backups in the Log folder sorted by name, or nothing if the folder
            // does not exist.
            string[] Backups() => Directory.Exists(folder) ? Directory.GetFiles(folder, LinkTableHelper.CsvLinkFile + ".*").OrderBy(f => f).ToArray() : new string[0];
            Assert.Equal("OK", _service.AddLink("B2000C01", "7301").Result);
            try
            {
                // The arguments follow the delegate's parameters: a sender, event args and the
                // time of the tick.
                backup.DynamicInvoke(null, EventArgs.Empty, DateTime.Now);
                string[] backups = Backups();
                Assert.Contains("B2000C01", File.ReadAllText(backups.Last()));

                // Nothing has changed since the last backup, so a second tick must leave the list
                // of files as it was.
                backup.DynamicInvoke(null, EventArgs.Empty, DateTime.Now);
                Assert.Equal(backups, Backups());
            }
            finally
            {
                Assert.Equal("OK", _service.DeleteLink("B2000C01").Result);
            }
        }
    }
}
