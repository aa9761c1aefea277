/*
 * Sends hex files through EbsFirmwareUpdate to a station or a single label, or drops them into the
 * input folder, then checks the firmware version each label reports. The version a label takes is
 * the file name after its first underscore, without the extension: fw_ESL29_2.0.hex yields
 * ESL29_2.0. The last test switches the logging database to PostgreSQL or MariaDB and checks the
 * label status row written there.
 */
using System.Data;
using System.IO;
using Mivanix.EslControl.Languages;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> Label firmware through a station, sent by the API or dropped into Input. </summary>
    [Collection("Engine")]
    public class FirmwareUpdateTests
    {
        private readonly EslService _service;

        public FirmwareUpdateTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        /// <summary>
        /// Writes a one-line hex file and returns its path; only the file name decides which
        /// firmware it counts as.
        /// </summary>
        private static string Hex(string folder, string name)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, ":00000001FF\n");
            return file;
        }

        [Fact]
        public void Firmware_sent_to_a_station_reaches_only_the_labels_of_its_variant()
        {
            using (var station = new Station(_service))
            {
                // One label of each kind, B2 and B4, both linked to the same station.
                string bwr = station.Link("B2000701"), bwry = station.Link("B4000701");
                string file = Hex(DataFolder.Root, "fw_ESL29_2.0.hex");
                // Sent to the station, the reply names the B4 label as incompatible with
                // ESL29_2.0.
                Assert.Contains(bwry + ": Incompatible firmware ESL29_2.0", _service.EbsFirmwareUpdate(Station.Mac, file).Result);
                // The B2 label takes the firmware only after a while, so its version is polled.
                Assert.True(Station.WaitFor(() => _service.GetEslInfo(bwr)[0].VERSION == "ESL29_2.0"));
                // the station holds it now, so the label itself is asked and refuses it
                Assert.Equal("ERROR: Incompatible firmware", _service.EbsFirmwareUpdate(bwry, file).Result);
                // The refused label keeps the version it had, ESL42_1.0.
                Assert.Equal("ESL42_1.0", _service.GetEslInfo(bwry)[0].VERSION);
            }
        }

        [Fact]
        public void A_firmware_file_dropped_into_input_reaches_the_labels_after_30_s()
        {
            // Deleted in finally whether or not the label took the firmware.
            string file = Path.Combine(Settings.Default.NormalizedInputFolder, "fw_ESL29_3.0.hex");
            try
            {
                using (var station = new Station(_service))
                {
                    string mac = station.Link("B2000702");
                    Hex(Settings.Default.NormalizedInputFolder, Path.GetFileName(file));
                    // Polls for up to 45 s, which leaves room past the 30 s named in the test.
                    Assert.True(Station.WaitFor(() => _service.GetEslInfo(mac)[0].VERSION == "ESL29_3.0", 45000));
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
                // A path to a file that does not exist gives "Invalid firmware".
                Assert.Equal("ERROR: Invalid firmware", _service.EbsFirmwareUpdate(mac, Path.Combine(DataFolder.Root, "missing_ESL29_2.0.hex")).Result);
                // A name that does not match the label is refused, and the message repeats the
                // name.
                Assert.Equal("ERROR: Incompatible firmware EE201_2.0", _service.EbsFirmwareUpdate(mac, Hex(DataFolder.Root, "fw_EE201_2.0.hex")).Result);
            }
        }

        /// <summary> The labelstatus row on PostgreSQL and MariaDB holds the label's variant and firmware version. </summary>
        [Theory]
        [InlineData("PgSQL")]
        [InlineData("MariaDB")]
        public void The_label_status_row_is_whole_after_a_firmware_update(string engine)
        {
            // When DatabaseHelperTests.Server gives no server for the engine, the test returns at
            // once and checks nothing.
            Sql server = DatabaseHelperTests.Server(engine);
            if (server == null)
                return;
            // The current logging connection is kept so the finally block can restore it.
            Connection logging = DatabaseSettings.Default.LoggingConnection;
            string table = DatabaseSettings.Default.Settings.Tables.EslStatus;
            using (var station = new Station(_service))
            {
                // a label of its own for each engine, so that each update really changes its version
                string mac = station.Link(engine == "PgSQL" ? "B2000705" : "B2000706");
                // the watcher's periodic work is held while the logging database is switched, as for a settings import
                EslDatabaseWatcher.Pause();
                // Logging now goes to the chosen server.
                DatabaseSettings.Default.LoggingConnection = new Connection { Sql = server };
                try
                {
                    DatabaseHelper.DropTable(table);
                    // With the table dropped, the status table is read again with true, so the
                    // label's row is written anew on this server.
                    LabelStatusHelper.ReadLabelStatusTable(true);
                    _service.EbsFirmwareUpdate(mac, Hex(DataFolder.Root, "fw_ESL29_2.2.hex"));
                    // Polls the table in memory until this label's row shows the new version.
                    Assert.True(Station.WaitFor(() => LabelStatusHelper.LabelStatusTable.Rows.Find(mac)?["FIRMWARE_VERSION"] as string == "ESL29_2.2"));
                    // Writes the table in memory to the database, then reads back the two columns
                    // for this MAC.
                    LabelStatusHelper.UpdateLabelStatusTable();
                    DataRow row = DatabaseHelper.GetSqlTable(table, "[VARIANT],[FIRMWARE_VERSION]", $"[MAC]='{mac}'").Rows[0];
                    // The stored VARIANT and FIRMWARE_VERSION, joined with "|".
                    Assert.Equal("ESL29_BWR|ESL29_2.2", string.Join("|", row.ItemArray));
                }
                finally
                {
                    // The connection, the status table and the watcher are restored in the reverse
                    // order of the set-up.
                    DatabaseSettings.Default.LoggingConnection = logging;
                    LabelStatusHelper.ReadLabelStatusTable(true);
                    EslDatabaseWatcher.Resume(false);
                }
            }
        }
    }
}
