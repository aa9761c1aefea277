/*
 * A plain holder for column mapping: arrays of parsed and display names, plus the names of the id,
 * barcode and description columns.
 */
using Newtonsoft.Json;

namespace Mivanix.EslControl
{
    public class Columns
    {
        public string[] ParsedNames { get; set; }
        public string[] DisplayNames { get; set; }

        public string Id { get; set; }

        public string Barcode { get; set; }

        public string Description { get; set; }
    }
}
