/*
 * Checks that RecordBleObservation accepts an observation only when a live BLE label stands behind
 * the MAC, and that an accepted observation changes what GetEslInfo reports for that label.
 */
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> BLE observations received from outside (the key sync needs a cloud and is not tested). </summary>
    [Collection("Engine")]
    public class BleObservationTests
    {
        private readonly EslService _service;

        public BleObservationTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        [Fact]
        public void An_observation_updates_the_live_ble_label()
        {
            using (var station = new Station(_service))
            {
                string mac = station.Link("C0FFEE000601");
                Assert.True(_service.RecordBleObservation(mac, -60, 30));
                // The third argument, 30, is reported as the band Range_20_39.
                Assert.Equal("Range_20_39", _service.GetEslInfo(mac)[0].BATTERY_STATUS);
            }
        }

        [Fact]
        public void Observations_of_no_live_ble_label_are_refused()
        {
            // Refused: a string that is no MAC at all, then two MACs with no live BLE label behind
            // them.
            Assert.False(_service.RecordBleObservation("not a mac", -60, 30));
            Assert.False(_service.RecordBleObservation("B2000601", -60, 30));
            Assert.False(_service.RecordBleObservation("C0FFEE000602", -60, 30));
        }
    }
}
