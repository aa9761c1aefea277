/*
 * Holds one SQL endpoint: the dialect and transport formats, the server, port, credentials,
 * database, schema, ODBC name and connection method, plus the Oracle logon version, which defaults
 * to Version11. Port can be set directly or through InitPort. The password is stored in encrypted
 * form through SecureStringExt.
 */
using Oracle.ManagedDataAccess.Client;
using Newtonsoft.Json;
using static Mivanix.EslControl.Properties.Settings;

namespace Mivanix.EslControl
{
    public class Sql
    {
        [JsonProperty("sqlFormat")]
        public DBaseType SqlFormat { get; set; }

        [JsonProperty("sqlConnectionFormat")]
        public DBaseType SqlConnectionFormat { get; set; }


        [JsonProperty("serverName")]
        public string ServerName { get; set; }

        [JsonProperty("port", NullValueHandling = NullValueHandling.Ignore)]
        public int Port { get; set; }

        private int _InitPort;


        /// <summary>
        /// Newtonsoft writes properties in declaration order, so "port" comes before "initPort". On
        /// reading, InitPort's setter therefore runs last and its value replaces Port.
        /// </summary>
        [JsonProperty("initPort", NullValueHandling = NullValueHandling.Ignore)]
        public int InitPort { get { return _InitPort; } set { _InitPort = value; Port = _InitPort; } }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        private string _Password;

        /// <summary>
        /// Null stays null. A value already beginning with "AES:" is stored as given, and any other
        /// value is passed through EncryptString. A value read back from JSON with that prefix is
        /// therefore not encrypted a second time.
        /// </summary>
        [JsonProperty("password", NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get {return _Password; } set { _Password = value == null ? null : value.StartsWith("AES:") ? value : SecureStringExt.ToSecureString(null, value).EncryptString(); } }

        [JsonProperty("database")]
        public string Database { get; set; }

        [JsonProperty("schema")]
        public string Schema { get; set; }

        /// <summary>
        /// name of ODBC configuration
        /// </summary>
        [JsonProperty("odbcName")]
        public string ODBCName { get; set; }
        [JsonProperty("connectionMethod")]
        public ConnectionMethod ConnectionMethod { get; set; }

        [JsonProperty("oracleLogonVersion", NullValueHandling = NullValueHandling.Ignore)]
        public OracleAllowedLogonVersionClient OracleLogonVersion { get; set; } = OracleAllowedLogonVersionClient.Version11;
    }


}
