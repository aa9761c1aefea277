/*
 * The root of the JSON database configuration. It holds four Connection slots and the _Settings
 * block, plus static Default and Test instances that other code reads; for example, Data consults
 * Default. FromJson reads with Converter.Settings, so bad fields end up in Converter.errors
 * instead of raising exceptions.
 */
using Newtonsoft.Json;

namespace Mivanix.EslControl
{
    public class DatabaseSettings
    {
        public static DatabaseSettings Default;
        public static DatabaseSettings Test;

        [JsonProperty("dataConnection")]
        public Connection DataConnection { get; set; }

        [JsonProperty("loggingConnection")]
        public Connection LoggingConnection { get; set; }

        [JsonProperty("templateConnection")]
        public Connection TemplateConnection { get; set; }

        [JsonProperty("backupConnection")]
        public Connection BackupConnection { get; set; }

        [JsonProperty("settings")]
        public _Settings Settings { get; set; }

        /// <summary>
        /// Only the data connection, the logging connection and Settings are created here.
        /// TemplateConnection and BackupConnection stay null until JSON or a caller supplies them.
        /// </summary>
        public DatabaseSettings()
        {
            DataConnection = new Connection();
            LoggingConnection = new Connection();
            Settings = new _Settings();
        }

        public static string FilePath
        {
            get
            {
                // A blank config directory and an exception from GetConfigDir both yield "", so
                // callers must test for an empty path. For example, "/etc/app" gives
                // "/etc/app/DatabaseSettings.json".
                try
                {
                    var configPath = Properties.Settings.GetConfigDir();
                    if (!string.IsNullOrWhiteSpace(configPath))
                    {
                        return System.IO.Path.Combine(configPath, "DatabaseSettings.json");
                    }
                }
                catch
                {
                    return "";
                }
                return "";
            }
        }

        public static DatabaseSettings FromJson(string json) => JsonConvert.DeserializeObject<DatabaseSettings>(json, Converter.Settings);
    }
}
