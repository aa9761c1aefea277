/*
 * Maps each logical table to its name, with defaults used when nothing else is assigned.
 * DatabaseSettingsHelper overrides most of these names from Properties.Settings.
 */
using Newtonsoft.Json;

namespace Mivanix.EslControl
{
    public class TableNames
    {
        public string Data { get; set; } = "products";

        public string DataStaging { get; set; } = "products_staging";

        /// <summary>
        /// DataLocal, ShadowDataLocal and Overwrite are not set by DatabaseSettingsHelper, so in
        /// settings built there they always keep these defaults.
        /// </summary>
        public string DataLocal { get; set; } = "local_product_table";

        public string ShadowDataLocal { get; set; } = "local_shadow_table";

        public string Overwrite { get; set; } = "overwrite";

        public string LinkedData { get; set; } = "products_linked";

        public string Link { get; set; } = "links";

        public string LinkStaging { get; set; } = "links_staging";

        public string User { get; set; } = "users";
        public string Role { get; set; } = "roles";
        public string Notification { get; set; } = "notifications";

        public string UnmarkedNotification { get; set; } = "unmarkednotifications";

        public string Image { get; set; } = "images";

        public string Keys { get; set; } = "keys";

        public string EbsStatus { get; set; } = "basestationstatus";

        public string EslStatus { get; set; } = "labelstatus";

        public string LogMessage { get; set; } = "esllog";

        public string ChangeLog { get; set; } = "changelog";

        public string EventLog { get; set; } = "eventlog";

        public string EventAction { get; set; } = "event_actions";
    }
}
