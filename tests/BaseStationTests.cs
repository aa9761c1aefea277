/*
 * Exercises base station handling against the shared engine. It covers EslService.AddEbs and
 * RemoveEbs, GetBaseStations, the entries kept in Settings.Default.BaseStations, and
 * EbsController's replay of that list at start. Each test that adds a station removes it in a
 * finally block, because the other tests assert that exactly one station or none is present. The
 * start test writes its own BaseStations list, replays it, then puts back the list it found and
 * saves it with SettingsManager.Save.
 */
using System.Collections.Specialized;
using System.Net;
using EslNetworkController;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> Base stations added, saved, read back at start and removed. </summary>
    [Collection("Engine")]
    public class BaseStationTests
    {
        /// <summary>
        /// Taken from the fixture of the "Engine" collection; tests in one xUnit collection do not
        /// run in parallel, so stations added here are seen in order, test by test.
        /// </summary>
        private readonly EslService _service;

        public BaseStationTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        /// <summary>
        /// Copies the saved entries into a fresh string array on each call, so it shows the setting
        /// as it is at that moment.
        /// </summary>
        private static string[] Saved() => Settings.Default.BaseStations.Cast<string>().ToArray();

        [Fact]
        public void An_added_station_connects_is_saved_and_goes_again_on_remove()
        {
            // AddEbs takes the MAC as twelve hex digits with no separators; "OK" means the station
            // was accepted.
            Assert.Equal("OK", _service.AddEbs("AABBCCDDEE51", "127.0.0.1", 7353, "EBS40").Result);
            try
            {
                EbsInfo ebs = Assert.Single(_service.GetBaseStations());
                // GetBaseStations reports the MAC in dotted form, so AABBCCDDEE51 reads back as
                // AA.BB.CC.DD.EE.51, and the station is already "Connected" when AddEbs has
                // returned.
                Assert.Equal(("AA.BB.CC.DD.EE.51", "127.0.0.1", "Connected"), (ebs.MAC, ebs.IP, ebs.STATUS));
                // The saved entry is Variant:IP:Port:MAC with the MAC widened to sixteen digits:
                // AABBCC, then FFFE, then DDEE51.
                Assert.Contains("EBS40:127.0.0.1:7353:AABBCCFFFEDDEE51", Saved());
            }
            finally
            {
                // Removal sits in finally so that a failed assertion still leaves no station
                // behind for the next test.
                Assert.Equal("OK", _service.RemoveEbs("AABBCCDDEE51").Result);
            }
            Assert.Empty(_service.GetBaseStations());
            // Removal also drops the saved entry; it is searched for by IP because the entry holds
            // the MAC only in its widened form.
            Assert.DoesNotContain(Saved(), s => s.Contains("127.0.0.1"));
        }

        [Fact]
        public void The_demo_licence_adds_one_station_and_bad_requests_are_refused()
        {
            // Station is disposed when the using block ends; inside the block one station already
            // exists, so a second AddEbs must be refused.
            using (new Station(_service))
            {
                Assert.StartsWith("ERROR", _service.AddEbs("AABBCCDDEE52", "127.0.0.1", 7354, "EBS40").Result);
                Assert.Single(_service.GetBaseStations());
            }
            // With no station left, this add still fails because NO_VARIANT names no variant, and
            // removing a MAC that was never added fails as well.
            Assert.StartsWith("ERROR", _service.AddEbs("AABBCCDDEE52", "127.0.0.1", 7354, "NO_VARIANT").Result);
            Assert.StartsWith("ERROR", _service.RemoveEbs("AABBCCDDEE52").Result);
        }

        [Fact]
        public void At_start_the_saved_stations_connect_and_unlisted_ones_are_removed()
        {
            // The list is kept so the finally block can restore it and persist it again.
            string[] saved = Saved();
            // This station is not in the list written below, so the replay must remove it.
            Assert.Equal("OK", _service.AddEbs("AABBCCDDEE51", "127.0.0.1", 7353, "EBS40").Result);
            try
            {
                // EbsController.Start: Variant:IP:Port[:MAC], the MAC as saved in its 16-digit form
                Settings.Default.BaseStations = new StringCollection { "EBS40", "EBS40:no-ip:7354", "EBS40:127.0.0.1:7354:AABBCCFFFEDDEE52" };
                // Of the three entries, the bare variant and the one whose IP is no address yield
                // no station; only the third does, and the EE51 station is dropped because it is
                // no longer listed.
                EbsController.ProcessBaseStationsFromConfig();
                EbsInfo ebs = Assert.Single(_service.GetBaseStations());
                // PORT is checked as well, so the 7354 from the entry was used and not the 7353 of
                // the removed station.
                Assert.Equal(("AA.BB.CC.DD.EE.52", 7354), (ebs.MAC, ebs.PORT));
            }
            finally
            {
                _service.RemoveEbs("AABBCCDDEE52");
                // A new collection is built because AddRange appends; it then receives the
                // snapshot and is saved.
                Settings.Default.BaseStations = new StringCollection();
                Settings.Default.BaseStations.AddRange(saved);
                SettingsManager.Save();
            }
        }

        [Fact]
        public void Settings_go_to_the_station_and_its_row_and_bad_or_deprecated_ones_are_refused()
        {
            using (new Station(_service))
            {
                // API_ENDPOINT only has to be accepted; it is not read back below.
                foreach (var (property, value) in new[] { ("LOCAL_NAME", "Aisle 4"), ("CHANNEL", "15"), ("PANID", "1a2b"), ("LANID", "00C3"), ("API_ENDPOINT", "http://127.0.0.1/api") })
                    Assert.Equal("OK", _service.SetEbsProperty(Station.Mac, property, value).Result);
                string Get(string property) => _service.GetEbsProperty(Station.Mac, property);
                // Hex values come back upper case, so PANID 1a2b reads as 1A2B, and LANID keeps
                // its leading zeros.
                Assert.Equal(("Aisle 4", "15", "1A2B", "00C3"), (Get("LOCAL_NAME"), Get("CHANNEL"), Get("PANID"), Get("LANID")));
                Assert.Equal("Aisle 4", Assert.Single(_service.GetBaseStations()).LOCAL_NAME);

                // Refused in turn: a channel that is no number, a PANID with the non-hex G, an
                // endpoint that is no absolute URL, and the deprecated NAME.
                Assert.StartsWith("ERROR", _service.SetEbsProperty(Station.Mac, "CHANNEL", "x").Result);
                Assert.StartsWith("ERROR", _service.SetEbsProperty(Station.Mac, "PANID", "12G4").Result);
                Assert.StartsWith("ERROR", _service.SetEbsProperty(Station.Mac, "API_ENDPOINT", "api").Result);
                Assert.StartsWith("ERROR", _service.SetEbsProperty(Station.Mac, "NAME", "Aisle 5").Result);
                // The refused calls left the values set earlier unchanged.
                Assert.Equal(("Aisle 4", "15", "1A2B"), (Get("LOCAL_NAME"), Get("CHANNEL"), Get("PANID")));
            }
        }

        [Fact]
        public void Discover_finds_the_connected_stations_and_balance_spreads_the_labels_over_them()
        {
            using (var station = new Station(_service))
            {
                // Both labels are linked while only the first station exists, so both sit on it.
                station.Link("B2000001");
                station.Link("B2000002");
                // a second station as the start adds a saved one (AddEbs keeps to the demo licence)
                EbsController.AddBaseStation(IPAddress.Loopback, 7354, EslBaseStationVariant.EBS40, new MAC_Address("AABBCCDDEE53"));
                try
                {
                    // MACs are sorted so that the check does not depend on the order DiscoverEbs
                    // returns them in.
                    Assert.Equal(new[] { "AA.BB.CC.DD.EE.50", "AA.BB.CC.DD.EE.53" }, _service.DiscoverEbs().Select(e => e.MAC).OrderBy(m => m));
                    // Label counts per station, sorted by MAC, so index 0 is the EE.50 station and
                    // index 1 the EE.53 station.
                    int[] Loads() => _service.GetBaseStations().OrderBy(e => e.MAC).Select(e => e.NR_OF_ESL).ToArray();
                    Assert.Equal(0, Loads()[1]);

                    Assert.StartsWith("OK", _service.BalanceEsls().Result);
                    // Balancing finishes in the background, so the test polls until the second
                    // station holds labels and the two counts differ by at most one; with two
                    // labels that means one each.
                    Assert.True(Station.WaitFor(() => Loads()[1] > 0 && Math.Abs(Loads()[0] - Loads()[1]) <= 1));
                }
                finally
                {
                    // Only the extra station is removed here; the first goes when the Station is
                    // disposed.
                    _service.RemoveEbs("AABBCCDDEE53");
                }
            }
        }

        [Fact]
        public void A_station_added_without_MAC_reports_it_when_it_connects_and_can_be_removed()
        {
            // An empty MAC is accepted; the station's MAC becomes known only once it connects, so
            // the test polls for the row instead of reading it at once.
            Assert.Equal("OK", _service.AddEbs("", "127.0.0.1", 7353, "EBS40").Result);
            EbsInfo ebs = null;
            Assert.True(Station.WaitFor(() => (ebs = _service.GetBaseStations().SingleOrDefault()) != null));
            Assert.Equal("Connected", ebs.STATUS);
            // The MAC learned on connect is the one that removes the station.
            Assert.Equal("OK", _service.RemoveEbs(ebs.MAC).Result);
            Assert.Empty(_service.GetBaseStations());
        }
    }
}
