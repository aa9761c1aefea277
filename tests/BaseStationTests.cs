using System.Collections.Specialized;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> J4: base stations added, saved, read back at start and removed. </summary>
    [Collection("Engine")]
    public class BaseStationTests
    {
        private readonly EslService _service;

        public BaseStationTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        private static string[] Saved() => Settings.Default.BaseStations.Cast<string>().ToArray();

        [Fact]
        public void An_added_station_connects_is_saved_and_goes_again_on_remove()
        {
            Assert.Equal("OK", _service.AddEbs("AABBCCDDEE51", "127.0.0.1", 7353, "EBS40").Result);
            try
            {
                EbsInfo ebs = Assert.Single(_service.GetBaseStations());
                Assert.Equal(("AA.BB.CC.DD.EE.51", "127.0.0.1", "Connected"), (ebs.MAC, ebs.IP, ebs.STATUS));
                Assert.Contains("EBS40:127.0.0.1:7353:AABBCCFFFEDDEE51", Saved());
            }
            finally
            {
                Assert.Equal("OK", _service.RemoveEbs("AABBCCDDEE51").Result);
            }
            Assert.Empty(_service.GetBaseStations());
            Assert.DoesNotContain(Saved(), s => s.Contains("127.0.0.1"));
        }

        [Fact]
        public void The_demo_licence_adds_one_station_and_bad_requests_are_refused()
        {
            using (new Station(_service))
            {
                Assert.StartsWith("ERROR", _service.AddEbs("AABBCCDDEE52", "127.0.0.1", 7354, "EBS40").Result);
                Assert.Single(_service.GetBaseStations());
            }
            Assert.StartsWith("ERROR", _service.AddEbs("AABBCCDDEE52", "127.0.0.1", 7354, "NO_VARIANT").Result);
            Assert.StartsWith("ERROR", _service.RemoveEbs("AABBCCDDEE52").Result);
        }

        [Fact]
        public void At_start_the_saved_stations_connect_and_unlisted_ones_are_removed()
        {
            string[] saved = Saved();
            Assert.Equal("OK", _service.AddEbs("AABBCCDDEE51", "127.0.0.1", 7353, "EBS40").Result);
            try
            {
                // EbsController.Start: Variant:IP:Port[:MAC], the MAC as saved in its 16-digit form
                Settings.Default.BaseStations = new StringCollection { "EBS40", "EBS40:no-ip:7354", "EBS40:127.0.0.1:7354:AABBCCFFFEDDEE52" };
                EbsController.ProcessBaseStationsFromConfig();
                EbsInfo ebs = Assert.Single(_service.GetBaseStations());
                Assert.Equal(("AA.BB.CC.DD.EE.52", 7354), (ebs.MAC, ebs.PORT));
            }
            finally
            {
                _service.RemoveEbs("AABBCCDDEE52");
                Settings.Default.BaseStations = new StringCollection();
                Settings.Default.BaseStations.AddRange(saved);
                SettingsManager.Save();
            }
        }
    }
}
