/*
 * Holds the FTP host, user name, port and password, read from and written to JSON with
 * Newtonsoft.Json. The password setter never keeps plain text: it stores either an empty string, a
 * value already marked as encrypted, or the result of encrypting the given value.
 */
using Newtonsoft.Json;

namespace Mivanix.EslControl
{
    public class Ftp
    {
        [JsonProperty("hostName")]
        public string HostName { get; set; } = "127.0.0.1";

        private string _Password = "";
        [JsonProperty("password", NullValueHandling = NullValueHandling.Ignore)]
        public string Password
        {
            get => _Password;
            // Null becomes an empty string. A value starting with "AES:" is kept as given, so
            // loading a saved, already encrypted password does not encrypt it a second time.
            set => _Password = (value is null) ? ""
                                               : (value.StartsWith("AES:")) ? value
                                                                            : SecureStringExt.EncryptString(SecureStringExt.ToSecureString(null, value));
        }


        [JsonProperty("userName")]
        public string UserName { get; set; } = "";


        [JsonProperty("port", NullValueHandling = NullValueHandling.Ignore)]
        public int Port { get; set; }
    }
}
