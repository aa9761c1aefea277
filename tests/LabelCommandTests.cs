using System.Data;
using EslNetworkController;
using Mivanix.EslControl.Languages;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> J7: label commands and property changes through SqlController. </summary>
    [Collection("Engine")]
    public class LabelCommandTests
    {
        private readonly EslService _service;

        public LabelCommandTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        [Fact]
        public void A_command_reaches_the_label_and_its_answer_updates_the_product()
        {
            using (var station = new Station(_service))
            {
                string mac = station.Link("B2000401");
                Assert.Equal(Strings.DeactivatedSuccessfully, _service.SetEslProperty(mac, "DEACTIVATE", null).Result);
                Assert.True(Station.WaitFor(() => _service.GetEslInfo(mac)[0].STATUS == "Disconnected"));
            }
        }

        [Fact]
        public void Unknown_actions_offline_labels_and_links_without_a_product_are_errors()
        {
            Assert.StartsWith("ERROR: Unknown action", _service.ExecuteAction("NO_SUCH_ACTION").Result);
            Assert.Equal("ERROR: " + Strings.InvalidActionForOfflineESL, _service.SetEslProperty("B2000402", "RESET", null).Result);
            Assert.StartsWith("ERROR", _service.SetEslProperty("B2000402", "LINK", new string[0]).Result);
        }

        [Fact]
        public void The_demo_licence_links_three_large_labels_and_relinks_a_linked_one()
        {
            // B4…: 400x300, "large" (LicenseController.LicenseESLLimitReached)
            int Large() => TableHelper.Links.Rows.Cast<DataRow>().Count(r => new EslVariant((string)r.ItemArray[1]).Width > 296);
            int before = Large();
            string[] macs = Enumerable.Range(0, 4 - before).Select(i => $"B4{0x400 + i:X6}").ToArray();
            try
            {
                string[] results = macs.Select(mac => _service.SetEslProperty(mac, "LINK", new[] { "403" }).Result).ToArray();
                Assert.Equal(3, Large());
                Assert.StartsWith("ERROR", results.Last());
                Assert.Equal("OK", _service.SetEslProperty(macs[0], "LINK", new[] { "404" }).Result);
            }
            finally
            {
                foreach (string mac in macs)
                    _service.SetEslProperty(mac, "UNLINK", null);
            }
            Assert.Equal(before, Large());
        }
    }
}
