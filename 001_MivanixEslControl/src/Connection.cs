using Newtonsoft.Json;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Any of the four transports may be absent; null values are left out when written.
    /// </summary>
    public class Connection
    {
        [JsonProperty("ssh", NullValueHandling = NullValueHandling.Ignore)]
        public Ssh Ssh { get; set; }

        [JsonProperty("sql", NullValueHandling = NullValueHandling.Ignore)]
        public Sql Sql { get; set; }

        [JsonProperty("apicsv", NullValueHandling = NullValueHandling.Ignore)]
        public ApiCsv ApiCsv { get; set; }

        [JsonProperty("ftp", NullValueHandling = NullValueHandling.Ignore)]
        public Ftp Ftp { get; set; }
    }
}
