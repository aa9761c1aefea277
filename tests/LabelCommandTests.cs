/*
 * Drives single labels through EslService.SetEslProperty and reads the effect back with
 * GetEslProperty or GetEslInfo. Each test that needs a live label opens a Station, links a label
 * MAC through it, and disposes the station when its using block ends. Answers are compared as
 * result strings, and errors carry the prefix "ERROR: ". The licence test instead counts rows of
 * TableHelper.Links directly, then unlinks its labels in a finally block so the shared link table
 * is left as it was found.
 */
using System.Data;
using EslNetworkController;
using Mivanix.EslControl.Languages;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> Label commands and property changes through SqlController. </summary>
    [Collection("Engine")]
    public class LabelCommandTests
    {
        /// <summary>
        /// Taken from the collection fixture, so every test in the "Engine" collection works on the
        /// same service and therefore on the same link and product tables.
        /// </summary>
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
                // DEACTIVATE takes no arguments and is answered at once, while the label's status
                // changes only later, so the status is polled below.
                Assert.Equal(Strings.DeactivatedSuccessfully, _service.SetEslProperty(mac, "DEACTIVATE", null).Result);
                Assert.True(Station.WaitFor(() => _service.GetEslInfo(mac)[0].STATUS == "Disconnected"));
            }
        }

        [Fact]
        public void Poll_and_scan_settings_reach_the_label_and_are_read_back()
        {
            using (var station = new Station(_service))
            {
                string mac = station.Link("B2000403");
                // Each setting is set and then read back at once; Param1 of the read holds the
                // stored value as a string.
                foreach (var (property, value) in new[] { ("POLL_INTERVAL", "45"), ("POLL_TIMEOUT", "600"), ("SCAN_INTERVAL", "90") })
                {
                    Assert.Equal("OK", _service.SetEslProperty(mac, property, new[] { value }).Result);
                    Assert.Equal(value, _service.GetEslProperty(mac, property).Param1);
                }
                // A value that is not a number is refused with the localized invalid-input text,
                // and the earlier 45 stays in place, as the next assertion checks.
                Assert.Equal("ERROR: " + Strings.InvalidInput, _service.SetEslProperty(mac, "POLL_INTERVAL", new[] { "soon" }).Result);
                Assert.Equal("45", _service.GetEslProperty(mac, "POLL_INTERVAL").Param1);
            }
        }

        [Fact]
        public void Led_sound_midi_and_nfc_commands_complete_and_the_led_keeps_its_mode_and_colour()
        {
            using (var station = new Station(_service))
            {
                string mac = station.Link("B2000404");
                // Each tuple pairs a property name with its argument array. The last LED argument
                // is the mode, and together with the colour it is what LED later reads back as
                // "mode|colour".
                var commands = new[] { ("LED", new[] { "Red", "2", "1", "NLed1Flash" }), ("SOUND", new[] { "440", "100" }), ("MIDI", new[] { "TVRoZA==" }), ("NFC", new[] { "enable", "url", "https://example.com" }) };
                foreach (var (property, args) in commands)
                {
                    Assert.Equal("OK", _service.SetEslProperty(mac, property, args).Result);
                    // OK only means the command was accepted; the property's Result turns to
                    // Completed later, so it is polled.
                    Assert.True(Station.WaitFor(() => _service.GetEslProperty(mac, property).Result == "Completed"));
                }
                Assert.Equal("NLed1Flash|Red", _service.GetEslProperty(mac, "LED").Param1);
                // An LED request with an unknown colour and only two arguments is refused.
                Assert.Equal("ERROR: " + Strings.InvalidInput, _service.SetEslProperty(mac, "LED", new[] { "Purple", "2" }).Result);
            }
        }

        [Fact]
        public void Unknown_actions_offline_labels_and_links_without_a_product_are_errors()
        {
            Assert.StartsWith("ERROR: Unknown action", _service.ExecuteAction("NO_SUCH_ACTION").Result);
            // B2000402 is not linked through a station in this test, so RESET on it is refused as
            // an action for an offline label.
            Assert.Equal("ERROR: " + Strings.InvalidActionForOfflineESL, _service.SetEslProperty("B2000402", "RESET", null).Result);
            // LINK with an empty argument array names no product and is refused.
            Assert.StartsWith("ERROR", _service.SetEslProperty("B2000402", "LINK", new string[0]).Result);
        }

        [Fact]
        public void The_demo_licence_links_three_large_labels_and_relinks_a_linked_one()
        {
            // B4…: 400x300, "large" (LicenseController.LicenseESLLimitReached)
            int Large() => TableHelper.Links.Rows.Cast<DataRow>().Count(r => new EslVariant((string)r.ItemArray[1]).Width > 296);
            // Large() counts link rows whose variant string in column 1 is wider than 296 px;
            // before is how many such links already exist from earlier tests.
            int before = Large();
            // Creates enough new B4 MACs to reach four large links in total. For example, with
            // before = 1, i runs from 0 to 2 and gives B4000400, B4000401 and B4000402, and the
            // third link goes over the limit of three.
            string[] macs = Enumerable.Range(0, 4 - before).Select(i => $"B4{0x400 + i:X6}").ToArray();
            try
            {
                // Links are made in order, so only the last one is expected to be refused.
                string[] results = macs.Select(mac => _service.SetEslProperty(mac, "LINK", new[] { "403" }).Result).ToArray();
                Assert.Equal(3, Large());
                Assert.StartsWith("ERROR", results.Last());
                // Relinking an already linked large label to another product adds no large link,
                // so the limit does not refuse it.
                Assert.Equal("OK", _service.SetEslProperty(macs[0], "LINK", new[] { "404" }).Result);
            }
            finally
            {
                // Unlinks every MAC, the refused one included, so that Large() returns to before.
                foreach (string mac in macs)
                    _service.SetEslProperty(mac, "UNLINK", null);
            }
            Assert.Equal(before, Large());
        }
    }
}
