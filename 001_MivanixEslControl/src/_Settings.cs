/*
 * The general settings block under DatabaseSettings. It covers startup, the SFTP file cleanup and
 * local-overwrite modes, CSV parsing options, the Data section and table names. Data and Tables
 * start as null.
 */
using Newtonsoft.Json;
using static Mivanix.EslControl.Properties.Settings;

namespace Mivanix.EslControl
{
    public class _Settings
    {
        [JsonProperty("requireDatabaseOnStartUp", NullValueHandling = NullValueHandling.Ignore)]
        public bool RequireDatabaseOnStartUp { get; set; } = true;


        [JsonProperty("deleteDataFileAfterSFTPTransfer", NullValueHandling = NullValueHandling.Ignore)]
        public bool? DeleteDataFileAfterSFTPTransfer { get; set; }

        [JsonProperty("overwriteLocalChangesMode", NullValueHandling = NullValueHandling.Ignore)]
        public OverwriteLocalChanges? OverwriteLocalChanges { get; set; }

        /// <summary>
        /// The default is read from Properties.Settings.Default each time a _Settings is
        /// constructed. A "fieldSeparatorChar" value in JSON then replaces it.
        /// </summary>
        [JsonProperty("fieldSeparatorChar")]
        public char FieldSeparatorChar { get; set; } = Default.FieldSeparator;

        [JsonProperty("headerLine")]
        public int HeaderLine { get; set; }

        [JsonProperty("data")]
        public Data Data { get; set; }

        [JsonProperty("tables")]
        public TableNames Tables { get; set; }
    }
}
