/*
 * Drives range wake-up and range deactivation of a Station's labels through EslService, and reads
 * progress from EbsController's static status calls. Each wake-up is either left to run out or
 * stopped with ReactivateStop, because only one may run on a station at a time.
 */
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> Range wake-up of the labels of a station. </summary>
    [Collection("Engine")]
    public class ReactivationTests
    {
        private readonly EslService _service;

        public ReactivationTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        [Fact]
        public void A_wake_up_counts_the_labels_and_ends_when_its_time_is_up()
        {
            using (var station = new Station(_service))
            {
                station.Link("B2000201");
                // The duration string sets how long the wake-up runs, and the end is awaited
                // below.
                Assert.StartsWith("OK", _service.ReactivateStart(Station.Mac, "00:00:01").Result);
                // every label in range answers, the linked one at least
                Assert.True(Station.WaitFor(() => int.TryParse(EbsController.GetStatus(), out int woken) && woken >= 1));
                // The first entry reads "not activating" once the wake-up has ended.
                Assert.True(Station.WaitFor(() => EbsController.GetReactivateStatus()[0] == "not activating"));
            }
        }

        [Fact]
        public void A_range_is_deactivated_and_woken_again_and_a_label_outside_it_is_left_alone()
        {
            using (var station = new Station(_service))
            {
                string[] macs = { station.Link("B2000203"), station.Link("B2000204"), station.Link("B2000205") };
                // A range is a variant followed by a first and a last MAC, so B2000205 lies
                // outside it.
                string[] range = { "ESL29_BWR", "B2000203", "B2000204" };
                string Status(string mac) => _service.GetEslInfo(mac)[0].STATUS;
                // A range with an empty last MAC is refused.
                Assert.StartsWith("ERROR", _service.SetEslProperty(Station.Mac, "DEACTIVATE_RANGE", new[] { "ESL29_BWR", "B2000203", "" }).Result);
                Assert.DoesNotContain("ERROR", _service.SetEslProperty(Station.Mac, "DEACTIVATE_RANGE", range).Result);
                Assert.True(Station.WaitFor(() => Status(macs[0]) == "Disconnected" && Status(macs[1]) == "Disconnected"));
                Assert.Equal("Associated", Status(macs[2]));
                Assert.StartsWith("OK", _service.SetEslProperty(Station.Mac, "REACTIVATE", range).Result);
                Assert.True(Station.WaitFor(() => macs.All(mac => Status(mac) == "Associated")));
                // Stops the wake-up started by REACTIVATE so that a later test can start one.
                _service.ReactivateStop(Station.Mac);
            }
        }

        [Fact]
        public void Only_one_wake_up_runs_on_a_known_station_until_it_is_stopped()
        {
            using (new Station(_service))
            {
                // A station MAC that is not the known station's is refused.
                Assert.StartsWith("ERROR", _service.ReactivateStart("AABBCCDDEE59", "").Result);
                Assert.StartsWith("OK", _service.ReactivateStart(Station.Mac, "").Result);
                // A second start while one is running is refused.
                Assert.StartsWith("ERROR", _service.ReactivateStart(Station.Mac, "").Result);
                Assert.Equal("OK", _service.ReactivateStop(Station.Mac).Result);
                Assert.Equal("not activating", EbsController.GetReactivateStatus()[0]);
            }
        }
    }
}
