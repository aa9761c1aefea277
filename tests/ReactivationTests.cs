using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> J5: range wake-up of the labels of a station. </summary>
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
                Assert.StartsWith("OK", _service.ReactivateStart(Station.Mac, "00:00:01").Result);
                // every label in range answers, the linked one at least
                Assert.True(Station.WaitFor(() => int.TryParse(EbsController.GetStatus(), out int woken) && woken >= 1));
                Assert.True(Station.WaitFor(() => EbsController.GetReactivateStatus()[0] == "not activating"));
            }
        }

        [Fact]
        public void Only_one_wake_up_runs_on_a_known_station_until_it_is_stopped()
        {
            using (new Station(_service))
            {
                Assert.StartsWith("ERROR", _service.ReactivateStart("AABBCCDDEE59", "").Result);
                Assert.StartsWith("OK", _service.ReactivateStart(Station.Mac, "").Result);
                Assert.StartsWith("ERROR", _service.ReactivateStart(Station.Mac, "").Result);
                Assert.Equal("OK", _service.ReactivateStop(Station.Mac).Result);
                Assert.Equal("not activating", EbsController.GetReactivateStatus()[0]);
            }
        }
    }
}
