/*
 * Checks that without an activation key, a link file cannot raise the number of links to labels of
 * width 296 or less above 20. It also checks that unlinking brings the count back to where it
 * started.
 */
using System.Data;
using EslNetworkController;
using System.IO;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    [Collection("Engine")]
    public class LicenseTests
    {
        public LicenseTests(EngineFixture engine)
        {
        }

        [Fact]
        public void Without_a_key_a_link_file_links_no_more_than_20_small_labels()
        {
            // Init(true) and no activation key: demo mode (LicenseController.CheckLicense).
            Assert.True(EslController.License_Required);
            Assert.Null(LicenseController.License);

            // Counts link rows whose variant, read from column 1, has a width of at most 296.
            int SmallLinks() => TableHelper.Links.Rows.Cast<DataRow>().Count(r => new EslVariant((string)r.ItemArray[1]).Width <= 296);
            int before = SmallLinks();
            // Asks for enough new MACs to reach 25 small links, so the file always requests more
            // than 20; 3 existing links give 22 new ones.
            var macs = Enumerable.Range(0, 25 - before).Select(i => $"B2{0xDE00 + i:X6}").ToList();
            string file = Path.Combine(DataFolder.Root, "demo-links.csv");
            File.WriteAllLines(file, new[] { "ID;Variant;MAC" }.Concat(macs.Select((mac, i) => $"demo{i};ESL29_BWR;{mac}")));
            try
            {
                EslFileWatcher.FileSystemWatcher_ProcessLinkFile(file);
                Assert.Equal(20, SmallLinks());
            }
            finally
            {
                // Unlinks by the MAC in the third field; the first two fields stay empty.
                EslLink.UnlinkEsls(macs.Select(mac => new EslLink(new object[] { "", "", mac })).ToList());
            }
            Assert.Equal(before, SmallLinks());
        }
    }
}
