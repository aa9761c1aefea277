/*
 * Links labels through a Station and checks what the service then reports: the label list, single
 * properties, searches under a MAC filter, and the messages for a bad property, address or label.
 */
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> What the server knows about its labels. </summary>
    [Collection("Engine")]
    public class LabelQueryTests
    {
        private readonly EslService _service;

        public LabelQueryTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        [Fact]
        public void A_linked_label_is_listed_with_what_it_reports_and_its_link()
        {
            using (var station = new Station(_service))
            {
                string mac = station.Link("B2000301", "301");
                // Exactly one listed label has the linked MAC.
                EslInfo esl = Assert.Single(_service.GetEsls(), e => e.MAC == mac);
                Assert.Equal(("ESL29_BWR", "Associated"), (esl.VARIANT, esl.STATUS));
                // BATTERY_STATUS answers with a range name in Param1.
                Assert.Equal("Range_80_100", _service.GetEslProperty(mac, "BATTERY_STATUS").Param1);
                EslServerApiObject link = _service.GetEslProperty(mac, "LINK");
                // LINK gives the product ID in Param1 and the label variant in Param2.
                Assert.Equal(("301", "ESL29_BWR"), (link.Param1, link.Param2));
            }
        }

        [Fact]
        public void A_one_off_query_answers_its_own_search_under_the_same_filter()
        {
            using (var station = new Station(_service))
            {
                station.Link("B2000303", "303");
                station.Link("B2000304", "304");
                // With two labels linked, each MAC search returns only its own label.
                Assert.Equal("B2000303", Assert.Single(EslImageUpdater.EslList.Filter(SearchString: "B2000303", SearchColumn: ESL_COLUMNS.MAC)).MAC.ToString());
                Assert.Equal("B2000304", Assert.Single(EslImageUpdater.EslList.Filter(SearchString: "B2000304", SearchColumn: ESL_COLUMNS.MAC)).MAC.ToString());
            }
        }

        [Fact]
        public void Unknown_properties_addresses_and_labels_are_answered()
        {
            // A well-formed but unknown MAC still gets the property error, so the property name is
            // checked before the label is looked up.
            Assert.Equal("Invalid property name", _service.GetEslProperty("B2000302", "NO_SUCH").Result);
            // "301" is refused as an address even with a valid property.
            Assert.Equal("Invalid MAC address", _service.GetEslProperty("301", "VARIANT").Result);
            Assert.Equal("Unknown label", _service.GetEslProperty("B2000302", "VARIANT").Result);
            Assert.Empty(_service.GetEslInfo("B2000302"));
        }
    }
}
