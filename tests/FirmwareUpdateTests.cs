using System.IO;
using Mivanix.EslControl.Languages;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> J9: label firmware through a station, sent by the API or dropped into Input. </summary>
    [Collection("Engine")]
    public class FirmwareUpdateTests
    {
        private readonly EslService _service;

        public FirmwareUpdateTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        private static string Hex(string folder, string name)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, ":00000001FF\n");
            return file;
        }

        [Fact]
        public void Firmware_sent_to_a_station_reaches_its_labels()
        {
            using (var station = new Station(_service))
            {
                string mac = station.Link("B2000701");
                Assert.Equal(Strings.FirmwareUpdatePending, _service.EbsFirmwareUpdate(Station.Mac, Hex(DataFolder.Root, "fw_ESL29_BWR_2.0.hex")).Result);
                Assert.True(Station.WaitFor(() => _service.GetEslInfo(mac)[0].VERSION == "ESL29_BWR_2.0"));
            }
        }

        [Fact]
        public void A_firmware_file_dropped_into_input_reaches_the_labels_after_30_s()
        {
            string file = Path.Combine(Settings.Default.NormalizedInputFolder, "fw_ESL29_BWR_3.0.hex");
            try
            {
                using (var station = new Station(_service))
                {
                    string mac = station.Link("B2000702");
                    Hex(Settings.Default.NormalizedInputFolder, Path.GetFileName(file));
                    Assert.True(Station.WaitFor(() => _service.GetEslInfo(mac)[0].VERSION == "ESL29_BWR_3.0", 45000));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void Missing_or_foreign_firmware_is_refused()
        {
            using (var station = new Station(_service))
            {
                string mac = station.Link("B2000703");
                Assert.Equal("ERROR: Invalid firmware", _service.EbsFirmwareUpdate(mac, Path.Combine(DataFolder.Root, "missing_ESL29_BWR_2.0.hex")).Result);
                Assert.Equal("ERROR: Incompatible firmware EE201_2.0", _service.EbsFirmwareUpdate(mac, Hex(DataFolder.Root, "fw_EE201_2.0.hex")).Result);
            }
        }
    }
}
