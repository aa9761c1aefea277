using System.Collections.Concurrent;
using System.Data;
using System.IO;
using EslNetworkController;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// The program's run: the engine is started as EslServer starts it, a product CSV
    /// and a link CSV are dropped into Input, and each linked label gets a rendered image that
    /// the base-station stand-in reports delivered; a link removed by file or API takes the
    /// product and image off its label.
    /// </summary>
    [Collection("Engine")]
    public class StartAndFileDropTests
    {
        private readonly EngineFixture _engine;

        public StartAndFileDropTests(EngineFixture engine)
        {
            _engine = engine;
            // the shipped default template
            foreach (string template in Directory.GetFiles(ShippedTemplates(), "*.xml"))
                File.Copy(template, Path.Combine(Settings.Default.NormalizedTemplateFolder, Path.GetFileName(template)), true);
        }

        [Fact]
        public void Files_dropped_into_Input_give_each_linked_label_a_delivered_image()
        {
            string[] macs = { "B2000A01", "B2000A02" };
            string ebsMac = "0A0B0C0D0E01";
            var reported = new ConcurrentDictionary<string, string>();
            EslNetworkController.EslImageUpdateDelegate onImageUpdate = (ebs, e) =>
            {
                if (e.ImageUpdateQueued)
                    reported.AddOrUpdate(e.esl.MAC.ToString(), "Queued", (mac, before) => before + ",Queued");
                if (e.ImageUpdateCompleted)
                    reported.AddOrUpdate(e.esl.MAC.ToString(), "Completed", (mac, before) => before + ",Completed");
            };
            EslNetworkController.EslImageUpdateEvent += onImageUpdate;
            try
            {
                // A base station on loopback for the labels to join.
                Assert.Equal("OK", _engine.Service.AddEbs(ebsMac, "127.0.0.1", 7353, "EBS30").Result);

                Drop("dbase.csv", "ID;DESCRIPTION;GROUP;FROMPRICE;PRICE", "9101;Apples;Fruit;2.49;1.99", "9102;Pears;Fruit;2.99;2.49");
                Drop("shelf-links.csv", "9101;ESL29_BWR;" + macs[0], "9102;ESL29_BWR;" + macs[1]);

                bool Delivered(string mac) =>
                    ImageTableHelper.GetImageFromDatabase(new MAC_Address(mac), out DataRow row)
                    && (((UpdateFlags)Convert.ToInt32(row["STATUS"])) & UpdateFlags.Completed) != 0
                    && reported.TryGetValue(mac, out string events) && events.EndsWith("Completed");
                for (int i = 0; i < 300 && !macs.All(Delivered); i++)
                    Thread.Sleep(100);

                foreach (string mac in macs)
                {
                    Assert.True(Delivered(mac), mac + ": " + (reported.TryGetValue(mac, out string events) ? events : "nothing reported"));
                    Assert.StartsWith("Queued", reported[mac]);
                }

                // Written to the database as Stop writes them; then they are in the SQLite images table.
                DatabaseHelper.UpdateStatusTables(true);
                DataTable stored = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Image);
                foreach (string mac in macs)
                {
                    DataRow row = stored.Rows.Cast<DataRow>().Single(r => r["MAC"].ToString() == mac);
                    Assert.NotEmpty((byte[])row["Image"]);
                    Assert.Equal(UpdateFlags.Completed, (UpdateFlags)Convert.ToInt32(row["STATUS"]) & UpdateFlags.Completed);
                }
            }
            finally
            {
                EslNetworkController.EslImageUpdateEvent -= onImageUpdate;
                EslLink.UnlinkEsls(macs.Select(mac => new EslLink(new object[] { "", "", mac })).ToList());
                _engine.Service.RemoveEbs(ebsMac);
            }
        }

        [Fact]
        public void A_removal_row_dropped_into_Input_takes_the_product_and_image_off_the_label()
        {
            AssertUnlinkedAfter("B2000A03", mac => Drop("remove-link.csv", "D;9103;ESL29_BWR;" + mac));
        }

        [Fact]
        public void UnlinkEsl_takes_the_product_and_image_off_the_label()
        {
            AssertUnlinkedAfter("B2000A04", mac => Assert.Equal("Unlinked successfully", _engine.Service.UnlinkEsl(mac).Result));
        }

        // Links the label to a product, waits for its image, unlinks it and checks what is left.
        private void AssertUnlinkedAfter(string mac, Action<string> unlink)
        {
            using (new ProductFile("ID;DESCRIPTION;PRICE", "9103;Plums;2.99"))
            using (var station = new Station(_engine.Service))
            {
                station.Link(mac, "9103");
                Assert.True(Station.WaitFor(() => ImageTableHelper.HasImageInDatabase(new MAC_Address(mac)), 20000));
                unlink(mac);
                Assert.True(Station.WaitFor(() => !ImageTableHelper.HasImageInDatabase(new MAC_Address(mac))));
                Assert.Null(_engine.Service.GetLink(mac));
                Assert.True(Station.WaitFor(() => _engine.Service.GetEsls().Any(e => e.MAC == mac && e.ID == "" && e.DESCRIPTION == "")));
            }
        }

        // Written beside Input first and moved in, so the watcher sees the whole file at once.
        internal static void Drop(string name, params string[] lines)
        {
            string temp = Path.Combine(DataFolder.Root, name + ".tmp");
            File.WriteAllLines(temp, lines);
            File.Move(temp, Path.Combine(Settings.Default.NormalizedInputFolder, name));
        }

        // The default template shipped with the program (002_EslServer/Templates).
        private static string ShippedTemplates()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string templates = Path.Combine(dir.FullName, "002_EslServer", "Templates");
                if (Directory.Exists(templates))
                    return templates;
            }
            throw new DirectoryNotFoundException("002_EslServer/Templates");
        }
    }
}
