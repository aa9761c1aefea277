/*
 * Manages the license state of the ESL control service. A saved activation key is decrypted with
 * RC2 under a per-device initialization vector, and the result gives an expiry date, an optional
 * watermark and warning flags. Keys come from three sources: a key passed straight to
 * ActivateLicense, a passphrase-protected license file that ApplyBulkLicense turns into a key, and
 * a registration web service polled at startup and on each daily midnight event. Every accepted
 * key passes through ActivateLicense, which saves it to settings, and CheckLicense re-reads that
 * saved key. While no license is held, the limit checks cap how many ESLs and base stations may be
 * used.
 */
using Ical.Net;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Mivanix.EslControl.Properties;
using Mivanix.EslSecurity;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Uses a RC2 symmetric encryption algorithm for license activations. Base58 is used for interim encoding and decoding.
    /// </summary>
    public static class LicenseController
    {
        #region Nested Classes
        /// <summary>
        /// Base58 encoding of arbitrary bytes, treated as one big-endian number. Leading zero bytes
        /// map to leading '1' characters and back, because numeric conversion alone would lose
        /// them.
        /// </summary>
        internal static class Base58
        {
            private const string Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

            /// <summary>
            /// Throws on null and returns an empty string for empty input. For example, {0x00,
            /// 0x3A} encodes as "121": 58 gives the digits "21", and the one leading zero byte adds
            /// a '1' in front.
            /// </summary>
            internal static string Encode(byte[] data)
            {
                if (data is null)
                {
                    throw new ArgumentNullException(nameof(data));
                }
                if (data.Length == 0)
                {
                    return string.Empty;
                }
                int index;
                // Counts the leading zero bytes; each one is re-added as a '1' at the end.
                for (index = 0; index < data.Length && data[index] == 0; ++index) { }

                // Make a copy of the data because conversion is done in place.
                byte[] copy = (byte[])data.Clone();
                // Each byte needs at most about 1.37 base-58 digits, so two per byte is always
                // enough. Digits are filled from the end backwards.
                char[] encoded = new char[data.Length * 2]; // Upper bound
                int outputStart = index;
                int outputEnd = encoded.Length;
                // Each pass divides the remaining number by 58 in place and stores the remainder
                // as the next less significant digit. outputStart moves past a leading byte once
                // it reaches zero, and the loop ends when every byte is zero.
                while (outputStart < copy.Length)
                {
                    encoded[--outputEnd] = Alphabet[DivideBy58(copy, outputStart)];
                    if (copy[outputStart] == 0)
                    {
                        ++outputStart;
                    }
                }
                // Passes over zero bytes at the front emit surplus '1' digits. These are dropped
                // here so that only the counted zero bytes produce a '1' prefix.
                while (outputEnd < encoded.Length && encoded[outputEnd] == Alphabet[0])
                {
                    ++outputEnd;
                }
                while (index-- > 0)
                {
                    encoded[--outputEnd] = Alphabet[0];
                }
                return new string(encoded, outputEnd, encoded.Length - outputEnd);
            }

            /// <summary>
            /// Reverses Encode: each character becomes its digit value, then the digits are
            /// converted to bytes by repeated division by 256. A character outside the alphabet
            /// throws FormatException with its position. For example, "121" decodes back to {0x00,
            /// 0x3A}.
            /// </summary>
            internal static byte[] Decode(string text)
            {
                if (text is null)
                {
                    throw new ArgumentNullException(nameof(text));
                }
                if (text.Length == 0)
                {
                    return Array.Empty<byte>();
                }

                // Text length bounds the output length, since every base-58 digit is smaller than
                // a byte.
                var bytes = new byte[text.Length];

                for (int i = 0; i < text.Length; i++)
                {
                    int c = Alphabet.IndexOf(text[i]);
                    if (c < 0)
                    {
                        throw new FormatException(
                            $"Invalid Base58 character '{text[i]}' at position {i}.");
                    }
                    bytes[i] = (byte)c;
                }
                // Leading '1' characters (digit zero) become leading zero bytes in the result.
                int zeroCount = 0;
                while (zeroCount < bytes.Length && bytes[zeroCount] == 0)
                {
                    ++zeroCount;
                }
                var tmp = new byte[text.Length];
                int inputStart = zeroCount;
                int outputStart = tmp.Length;
                // Mirrors the encode loop: each division by 256 yields the next least significant
                // output byte, written from the end of tmp.
                while (inputStart < bytes.Length)
                {
                    tmp[--outputStart] = DivideBy256(bytes, inputStart);
                    if (bytes[inputStart] == 0)
                    {
                        ++inputStart;
                    }
                }
                // Drops the extra zero bytes produced while dividing a number whose high digits
                // are already zero.
                while (outputStart < tmp.Length && tmp[outputStart] == 0)
                {
                    ++outputStart;
                }
                // The result is zeroCount zero bytes followed by the significant bytes from tmp.
                var decoded = new byte[zeroCount + tmp.Length - outputStart];
                Array.Copy(tmp, outputStart, decoded, zeroCount, tmp.Length - outputStart);
                return decoded;
            }

            /// <summary>
            /// Long division of the base-256 number starting at start. The quotient replaces the
            /// bytes in place and the remainder, 0 to 57, is returned. temp stays below 58 × 256,
            /// so int cannot overflow.
            /// </summary>
            private static byte DivideBy58(byte[] number, int start)
            {
                int remainder = 0;
                for (int i = start; i < number.Length; i++)
                {
                    int temp = remainder * 256 + number[i];
                    number[i] = (byte)(temp / 58);
                    remainder = temp % 58;
                }
                return (byte)remainder;
            }

            /// <summary>
            /// Same long division over base-58 digits. Because the remainder is below 256, each
            /// quotient digit temp / 256 stays below 58.
            /// </summary>
            private static byte DivideBy256(byte[] number, int start)
            {
                int remainder = 0;
                for (int i = start; i < number.Length; i++)
                {
                    int temp = remainder * 58 + number[i];
                    number[i] = (byte)(temp / 256);
                    remainder = temp % 256;
                }
                return (byte)remainder;
            }
        }
        #endregion

        #region Constants
        public static readonly int DaysForWarning = 90; //Begin warning about license expiration within 90 days
        public static readonly int DaysForAlert = 30;
        /// <summary>
        /// Sent as the ApiKey header on every registration service request.
        /// </summary>
        public static readonly String RegistrationToolAPIKey = "YOUR_REGISTRATION_API_KEY"; //Registration API key
        #endregion

        #region Privates
        /// <summary>
        /// _Ob is decrypted with _Fus as its key in GetLicenseFromActivationKey. The result is the
        /// RC2 key applied to every activation key.
        /// </summary>
        private static readonly String _Ob = "ENCRYPTED_LICENSE_KEY_PLACEHOLDER";
        private static readonly String _Fus = "LICENSE_KEY_PLACEHOLDER";
        /// <summary>
        /// Eight Base58 characters derived from the machine identity. They serve as the RC2 IV for
        /// activation keys and as the deviceId sent to the registration service, so a key only
        /// decrypts on the device it was made for.
        /// </summary>
        private static String _Fingerprint = GetInitializationVector();
        /// <summary>
        /// Filled on first access to Serial. It stays null when not hosted on EBS50, so GetSerial
        /// runs again on each access.
        /// </summary>
        private static string _Serial = null;
        #endregion

        #region Properties
        public static bool LicenseExpiringSoon { get; set; } = false;
        public static int DaysUntilExpiry { get; set; } = -1;
        /// <summary>
        /// Holds the decrypted 7-digit date, which is yyyyMMdd without its first digit; null means
        /// unlicensed. LicenseExpiryDate and CheckLicense re-add a leading '2'.
        /// </summary>
        public static string License { get; set; }
        public static string LicenseWatermark { get; set; }

        /// <summary>
        /// Empty when unlicensed. With the watermark "OPT" only the expiry date is shown; any other
        /// watermark follows the date in parentheses.
        /// </summary>
        public static string LicenseString
        {
            get { return License == null ? "" : LicenseWatermark.Equals("OPT") ? LicenseExpiryDate.ToLongDateString() : LicenseExpiryDate.ToLongDateString() + " (" + LicenseWatermark + ")"; }
        }
        /// <summary>
        /// DateTime.MinValue when unlicensed, so any real expiry date compares later, as
        /// SyncWithLicenseFromRegistrationTool relies on.
        /// </summary>
        public static DateTime LicenseExpiryDate
        {
            get { return License == null ? DateTime.MinValue : DateTime.ParseExact("2" + License, "yyyyMMdd", null); }
        }
        /// <summary>
        /// Regenerates the value if it is empty or whitespace, so callers always get a computed IV.
        /// </summary>
        public static string Fingerprint
        {
            get
            {
                if (String.IsNullOrWhiteSpace(_Fingerprint))
                    _Fingerprint = GetInitializationVector();
                return _Fingerprint;
            }
            private set
            {
                _Fingerprint = value;
            }
        }
        public static string Serial
        {
            get
            {
                if (_Serial == null)
                    _Serial = GetSerial();
                return _Serial;
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Runs once, on first use of the class. When licensing is required, it decrypts the saved
        /// key only to restore the watermark; License itself is not assigned here, which is left to
        /// CheckLicense or a successful activation. It then starts a registration sync and hooks
        /// the daily midnight check.
        /// </summary>
        static LicenseController()
        {
            if (EslController.License_Required)
            {
                String LicenseWaterMark;
                String CurrentLicense = LicenseController.GetLicenseFromActivationKey(Settings.Default.ActivationKey, "YixhttmL", out LicenseWaterMark);
                if (CurrentLicense != null)
                {
                    LicenseController.LicenseWatermark = LicenseWaterMark;
                }

                // Not awaited, so the constructor returns while the request is still running.
                _ = SyncWithLicenseFromRegistrationTool();

                EslActionEventWatcher.DailyMidnightEvent += MidnightLicenseCheck;
            }
        }
        #endregion

        #region License Event Watcher
        /// <summary>
        /// Signature matches DailyMidnightEvent. The sync-and-check runs in the background without
        /// blocking the event.
        /// </summary>
        private static void MidnightLicenseCheck(object sender, EventArgs e, DateTime triggerDate)
        {
            _ = SyncAndCheckLicense();
        }
        #endregion

        /// <summary>
        /// Order matters: the sync may activate and save a newer key, and CheckLicense then reads
        /// that saved key.
        /// </summary>
        public static async Task SyncAndCheckLicense()
        {
            await SyncWithLicenseFromRegistrationTool();
            CheckLicense();
        }

        /// <summary>
        /// A password counts as correct when KeyBlock can be built from the file without throwing.
        /// A missing file or any exception gives false with keyBlock null.
        /// </summary>
        private static bool VerifyPassword(string Filename, String Password, out KeyBlock keyBlock)
        {
            keyBlock = null;
            try
            {
                if (File.Exists(Filename))
                {
                    keyBlock = new KeyBlock(Filename, Password);
                    return true;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With licensing off, it reports 9999 days and no warning. Otherwise it rebuilds License
        /// from the saved activation key on every call, discarding the in-memory value.
        /// DaysUntilExpiry is left unchanged when no valid license results.
        /// </summary>
        public static void CheckLicense()
        {
            if (EslController.License_Required == false)
            {
                DaysUntilExpiry = 9999;
                LicenseExpiringSoon = false;
                return;
            }

            String LicenseWaterMark;
            LicenseController.License = LicenseController.GetLicenseFromActivationKey(Settings.Default.ActivationKey, "YixhttmL", out LicenseWaterMark);
            if (LicenseController.License != null)
            {
                LicenseController.LicenseWatermark = LicenseWaterMark;
                //We've got a license; check it for expiry
                DateTime Today = DateTime.Now;
                // Expiry is moved to 23:59:59, so a license stays valid through its whole final
                // day.
                DateTime Expiry = DateTime.ParseExact("2" + LicenseController.License, "yyyyMMdd", null);
                Expiry = Expiry.AddHours(23);
                Expiry = Expiry.AddMinutes(59);
                Expiry = Expiry.AddSeconds(59);
                if (Today > Expiry)
                {
                    LicenseController.License = null;
                }
                else
                {
                    // Whole days are counted, so 89.9 days remaining gives 89. The warning is
                    // raised only inside the 90-day window, and only when no license file and
                    // passphrase are set up to renew from.
                    DaysUntilExpiry = (int)(Expiry - DateTime.Now).Days;
                    if (DaysUntilExpiry < LicenseController.DaysForWarning)
                    {
                        LicenseExpiringSoon = File.Exists(Settings.Default.LicenseFile) == false || String.IsNullOrEmpty(Settings.Default.LicensePassphrase) == true;
                    }
                    else
                        LicenseExpiringSoon = false;
                }
            }

            // Falls back to the license file when the key is missing or expired. The return value
            // is ignored because a successful activation already sets License.
            if (LicenseController.License == null)
            {
                _ = CheckLicenseFile(Settings.Default.LicenseFile, Settings.Default.LicensePassphrase);
            }
        }

        /// <summary>
        /// Cloud deployments always return false. Otherwise it unlocks the KeyBlock with the
        /// passphrase and checks the license term. It then builds a device-bound activation key and
        /// passes it to ActivateLicense. Any exception gives false.
        /// </summary>
        public static bool CheckLicenseFile(String LicenseFile, String PassPhrase)
        {
			if (DeploymentProfile.IsCloud)
			{
                return false;
			}

            try
            {
                if (File.Exists(LicenseFile) == false || String.IsNullOrEmpty(PassPhrase) == true)
                    return false;

                // A passphrase stored with the "AES:" prefix is decrypted first; any other
                // passphrase is used as given.
                string password = PassPhrase.StartsWith("AES:") ? SecureStringExt.ToInsecureString(SecureStringExt.DecryptString(PassPhrase)) : PassPhrase;

                KeyBlock keyBlock = null;
                if (VerifyPassword(LicenseFile, password, out keyBlock) == false)
                {
                    return false;
                }

                // Fixed at false, so ApplyBulkLicense always takes the watermark from key3.
                bool IsLegacyLicense = false;

                //Check for invalid license terms
                int LicenseTerm = 0;
                // key4 holds the term in days as character bytes. For example, {0x33, 0x36, 0x35}
                // becomes "333635", then "365", then 365. A missing or unparsable key4 fails
                // TryParse, and a term of 30 is refused.
                if(int.TryParse(ConvertHex(ByteArrayToString(keyBlock.key4 ?? new byte[0]).Replace(" ", "")).Trim('\0'), out LicenseTerm) == false || LicenseTerm == 30) // No 30-day licenses are allowed
                    return false;

                String Watermark;
                String ActivationKey = ApplyBulkLicense(LicenseController.GetInitializationVector(), keyBlock, IsLegacyLicense, LicenseTerm, out Watermark);
                bool SetupSuccess = ActivateLicense(ActivationKey);
                if (SetupSuccess == false)
                    return false;

                // After a successful activation, a passphrase given in plain form is replaced in
                // settings by its encrypted form.
                if (!PassPhrase.StartsWith("AES:"))
                    Settings.Default.LicensePassphrase = (SecureStringExt.ToSecureString(null, PassPhrase)).EncryptString();
                
                return SetupSuccess;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns each pair of hex digits into one character. An odd length or a non-hex pair throws
        /// inside the loop, and then the whole result is an empty string.
        /// </summary>
        private static string ConvertHex(String hexString)
        {
            try
            {
                String ascii = string.Empty;

                for (int i = 0; i < hexString.Length; i += 2)
                {
                    String hs = string.Empty;

                    hs = hexString.Substring(i, 2);
                    uint decval = System.Convert.ToUInt32(hs, 16);
                    char character = System.Convert.ToChar(decval);
                    ascii += character;

                }

                return ascii;
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }

            return string.Empty;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits followed by a space, so {0x0A, 0xFF} gives
        /// "0A FF ". Callers strip the spaces before calling ConvertHex.
        /// </summary>
        private static string ByteArrayToString(byte[] hex)
        {
            StringBuilder sb = new StringBuilder();

            for (int idx = 0; idx < hex.Length; idx++)
            {
                sb.AppendFormat("{0:X02} ", hex[idx]);
            }

            return sb.ToString();
        }


        /// <summary>
        /// The pair of hex conversions turns each byte of key0 and key3 into the character with the
        /// same code, giving the RC2 key and the watermark. Without the legacy flag, the watermark
        /// has NUL padding trimmed and is upper-cased.
        /// </summary>
        private static string ApplyBulkLicense(String uid, KeyBlock keyBlock, bool legacy, int days, out String watermark)
        {
            String rawKey = ConvertHex(ByteArrayToString(keyBlock.key0).Replace(" ", ""));
            watermark = legacy ? "" : ConvertHex(ByteArrayToString(keyBlock.key3).Replace(" ", "")).Trim('\0').ToUpper();

            String License = null;
            // Encrypts the date that lies days from now, in yyyyMMdd form with its first digit
            // dropped to match License. If the key without dashes is not 11 or 22 characters long,
            // the date moves one day later and the loop tries again. For example, with a 365-day
            // term, if today+365 encodes to a different length, today+366 is tried next.
            do
            {
                License = EncryptLicense(System.DateTime.Now.AddDays(days++).ToString("yyyyMMdd").Substring(1), watermark, rawKey, uid);
            }
            while (License.Replace("–", "").Length != 11 && License.Replace("–", "").Length != 22);

            return License;
        }

        /// <summary>
        /// The plaintext is the 7-character date followed by the watermark bytes. It is
        /// RC2-encrypted, Base58-encoded, and split into 4-character groups joined by en dashes:
        /// 4-4-3 for 11 characters, otherwise five groups of four and a remainder. It returns null
        /// on a cryptographic error.
        /// </summary>
        private static string EncryptLicense(string plainText, string watermark, string key, string InitializationVector)
        {
            byte[] cipheredbytes;
            String LicenseKey;
            byte[] plaintextbytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            byte[] textbytes = Encoding.UTF8.GetBytes(watermark);
            byte[] results = new byte[plaintextbytes.Length + textbytes.Length];
            Array.Copy(plaintextbytes, results, plaintextbytes.Length);
            Array.Copy(textbytes, 0, results, plaintextbytes.Length, textbytes.Length);
            var keybytes = System.Text.Encoding.UTF8.GetBytes(key);
            // RC2 uses a 64-bit block, so the IV must be 8 bytes; the 8 ASCII characters from
            // GetInitializationVector supply exactly that.
            var InitializationVectorbytes = System.Text.Encoding.UTF8.GetBytes(InitializationVector);

            try
            {
                using (var rc2 = RC2.Create())
                {
                    using (MemoryStream memorystream = new MemoryStream())
                    {
                        var cryptostream = new CryptoStream(memorystream, rc2.CreateEncryptor(keybytes, InitializationVectorbytes), CryptoStreamMode.Write);
                        cryptostream.Write(results, 0, results.Length);
                        cryptostream.FlushFinalBlock();
                        cipheredbytes = memorystream.ToArray();
                    }
                }
            }
            catch (CryptographicException e)
            {
                Trace.WriteLine("A Cryptographic error occurred: " + e.Message);
                return null;
            }

            LicenseKey = Base58.Encode(cipheredbytes);
            if (LicenseKey.Length == 11)
                return LicenseKey.Substring(0, 4) + "–" + LicenseKey.Substring(4, 4) + "–" + LicenseKey.Substring(8);
            else
                return LicenseKey.Substring(0, 4) + "–" + LicenseKey.Substring(4, 4) + "–" + LicenseKey.Substring(8, 4) + "–" + LicenseKey.Substring(12, 4) + "–" + LicenseKey.Substring(16, 4) + "–" + LicenseKey.Substring(20);
        }

        /// <summary>
        /// Applies only while licensing is required and no license is held. Column 1 of each link
        /// row holds the variant string; widths up to 296 count as S-Series (cap 20) and wider ones
        /// count against a cap of 3. True means the count for the given variant's group has already
        /// reached its cap.
        /// </summary>
        public static bool LicenseESLLimitReached(DataTable linkTable, EslVariant variant)
        {
            if (EslController.License_Required == false || LicenseController.License != null)
                return false;

            if (variant.Width <= 296) //S-Series ESL
            {
                return linkTable.Rows.Cast<DataRow>().Count(p => new EslVariant((String)p.ItemArray[1]).Width <= 296) >= 20;
            }
            else
            {
                return linkTable.Rows.Cast<DataRow>().Count(p => new EslVariant((String)p.ItemArray[1]).Width > 296) >= 3;
            }
        }

        /// <summary>
        /// Checks whether adding the given numbers of small and large ESLs would go over the caps.
        /// For example, 18 linked small ESLs plus 3 more is 21, which exceeds 20 and returns true.
        /// </summary>
        public static bool LicenseESLLimitReached(DataTable linkTable, int smallerESLs, int greaterESLs)
        {
            if (EslController.License_Required == false || LicenseController.License != null)
                return false;

            //Small
            if (linkTable.Rows.Cast<DataRow>().Count(p => new EslVariant((String)p.ItemArray[1]).Width <= 296) + smallerESLs > 20)
                return true;

            //Large
            return linkTable.Rows.Cast<DataRow>().Count(p => new EslVariant((String)p.ItemArray[1]).Width > 296) + greaterESLs > 3;
        }

        /// <summary>
        /// Base stations of the CloudEBS50 variant are not counted; one other base station is
        /// enough to reach the limit.
        /// </summary>
        public static bool LicenseEBSLimitReached()
        {
            //Only one EBS allowed per unlicenced install
            if (!EslController.License_Required || License != null)
			{
                return false;
			}

            return EslNetworkController.BaseStations.Where(t => t.Variant != EslBaseStationVariant.CloudEBS50).Count() >= 1;
        }

        /// <summary>
        /// Cloud deployments always return false. A key is accepted only if it decrypts to a valid
        /// date that has not passed. In that case License and the watermark are set and the key is
        /// saved and persisted; an undecodable or expired key leaves all state unchanged.
        /// </summary>
        public static bool ActivateLicense(String activationKey)
        {
            if (DeploymentProfile.IsCloud)
            {
                return false;
            }

            String waterMark;
            String licenseDecipher = GetLicenseFromActivationKey(activationKey, "YixhttmL", out waterMark);
            if (licenseDecipher != null)
            {
                DateTime Today = DateTime.Now;
                DateTime Expiry = DateTime.ParseExact("2" + licenseDecipher, "yyyyMMdd", null);
                Expiry = Expiry.AddHours(23);
                Expiry = Expiry.AddMinutes(59);
                Expiry = Expiry.AddSeconds(59);

                if (Today < Expiry)
                {
                    LicenseController.License = licenseDecipher;
                    LicenseController.LicenseWatermark = waterMark;
                    // En dashes are removed before saving; Decrypt strips such separators anyway
                    // when the key is read back.
                    Settings.Default.ActivationKey = activationKey.Replace("–", null);
                    SettingsManager.Save();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Asks the registration service for a license for this device and current watermark. 404
        /// leaves everything unchanged, while 401 clears the in-memory license. On 200 the returned
        /// key is activated only if its expiry date is later than the current one, and then
        /// CheckLicense refreshes the flags. Network or parsing errors are logged and return false.
        /// </summary>
        public static async Task<bool> SyncWithLicenseFromRegistrationTool()
        {
			if (DeploymentProfile.IsCloud)
			{
                return false;
			}

            try
            {
                var client = HttpClientHelper.GetHttpClient(HttpClientHelper.ClientName.EWSClient);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "https://registration.vendor.example/api/v1.0/license?deviceId=" + LicenseController.Fingerprint + "&watermark=" + LicenseController.LicenseWatermark);
                request.Headers.Add("ApiKey", LicenseController.RegistrationToolAPIKey);
                var response = await client.SendAsync(request);

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return false; //No license on file for this device, no change required

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    LicenseController.License = null;
                    return false; //Device could not be authenticated with API key. Something's gone wrong!
                }

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var json = JObject.Parse(content);
                    //Get license and expiry date
                    String NewLicense = (string)json["license"];
                    // expiryDate must be in yyyy/MM/dd form; any other format throws and is caught
                    // below.
                    DateTime NewExpiryDate = DateTime.ParseExact((string)json["expiryDate"], "yyyy/MM/dd", null);

                    if (LicenseController.LicenseExpiryDate < NewExpiryDate && LicenseController.ActivateLicense(NewLicense))
                    {
                        LicenseController.CheckLicense();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Decrypts in two stages. First _Ob is decrypted with _Fus as key and cate as IV, which
        /// yields the key for activation keys. The activation key is then decrypted with that key
        /// and the device fingerprint as IV. Trailing NULs are trimmed because Decrypt returns a
        /// buffer sized to the ciphertext.
        /// </summary>
        private static String GetLicenseFromActivationKey(String activationKey, String cate, out String waterMark)
        {
            waterMark = "";

            if (String.IsNullOrEmpty(activationKey))
                return null;

            String _cloak = Decrypt(_Ob, _Fus, cate).TrimEnd('\0');
            String licenseDecipher = Decrypt(activationKey, _cloak, LicenseController.Fingerprint)?.TrimEnd('\0');
            if (licenseDecipher == null)
                return null;

            //Standard license
            if (Regex.IsMatch(licenseDecipher, @"^\d{3}(((0)[0-9])|((1)[0-2]))([0-2][0-9]|(3)[0-1])$"))
                return licenseDecipher;

            //Watermarked license
            if (Regex.IsMatch(licenseDecipher, @"^\d{3}(((0)[0-9])|((1)[0-2]))([0-2][0-9]|(3)[0-1])\w{3}$"))
            {
                waterMark = licenseDecipher.Substring(licenseDecipher.Length - 3);
                return licenseDecipher.Substring(0, licenseDecipher.Length - 3);
            }

            return null;
        }

        /// <summary>
        /// Parses the UID as pairs of hex digits, Base58-encodes the bytes and keeps the last 8
        /// characters. Any failure, such as an odd length, a non-hex character or a result shorter
        /// than 8 characters, falls back to a value computed from fixed bytes.
        /// </summary>
        private static String GetInitializationVector()
        {
            try
            {
                // Trim removes the newline that comes from reading machine-id.
                String uid = GetUID().Trim();
                int numberChars = uid.Length;
                Byte[] uidHoldingBuffer = new byte[numberChars / 2];
                for (int i = 0; i < numberChars; i += 2)
                    uidHoldingBuffer[i / 2] = System.Convert.ToByte(uid.Substring(i, 2), 16);

                String b58 = Base58.Encode(uidHoldingBuffer);
                return b58.Substring(b58.Length - 8);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetInitializationVector: " + ex.Message);
                String globalIV = Base58.Encode(new Byte[] { 0xab, 0xbc, 0xcd, 0x01, 0x12, 0x23 });
                return globalIV.Substring(globalIV.Length - 8);
            }
        }

        /// <summary>
        /// A serial number exists only on EBS50 hosts, where it comes from a script; other hosts
        /// get null.
        /// </summary>
        private static String GetSerial()
        {
            if (SystemHelper.HostedOnEBS50)
            {
                String result = SystemHelper.ExecuteBashCommand("get_serial.sh").Trim(new[] { '\r', '\n' });
                return result;
            }

            return null;
        }

        /// <summary>
        /// On EBS50 the UID is the MAC address without colons in lower case, and it must have at
        /// least 12 characters. Elsewhere it is /etc/machine-id, with fixed hex strings returned
        /// for empty output or any exception, so GetInitializationVector always receives hex
        /// digits.
        /// </summary>
        private static String GetUID()
        {
            try
            {
                if (SystemHelper.HostedOnEBS50)
                {
                    String macAddress = SystemHelper.ExecuteBashCommand("get_mac.sh").Trim(new[] { '\r', '\n' }).Replace(":", "").ToLower();
                    if ((macAddress?.Length ?? 0) < 12)
                        throw new Exception("Could not retrieve MAC address for UID generation.");
                    return macAddress;
                }

                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "/bin/bash",
                        Arguments = "-c \"cat /etc/machine-id\"",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                process.Start();
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // the child process while this thread waits.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (String.IsNullOrEmpty(result))
                    result = "ABC012ABC012";

                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetUID: " + ex.Message);
            }

            return "AABBCC001122";
        }

        /// <summary>
        /// Uses the same RC2 scheme as EncryptLicense but without a watermark. The groups are 4, 4
        /// and the rest, separated by en dashes with spaces around them, which Decrypt's filter
        /// strips again.
        /// </summary>
        public static string Encrypt(string plainText, string key, string InitializationVector)
        {
            byte[] cipheredbytes;
            byte[] plaintextbytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            var keybytes = System.Text.Encoding.UTF8.GetBytes(key);
            var InitializationVectorbytes = System.Text.Encoding.UTF8.GetBytes(InitializationVector);

            try
            {
                using (var rc2 = RC2.Create())
                {
                    using (MemoryStream memorystream = new MemoryStream())
                    {
                        var cryptostream = new CryptoStream(memorystream, rc2.CreateEncryptor(keybytes, InitializationVectorbytes), CryptoStreamMode.Write);
                        cryptostream.Write(plaintextbytes, 0, plaintextbytes.Length);
                        cryptostream.FlushFinalBlock();
                        cipheredbytes = memorystream.ToArray();
                    }
                }
            }
            catch (CryptographicException e)
            {
                Trace.WriteLine("A Cryptographic error occurred: " + e.Message);
                return null;
            }

            string activationCode = Base58.Encode(cipheredbytes);
            return activationCode.Substring(0, 4) + " – " + activationCode.Substring(4, 4) + " – " + activationCode.Substring(8);
        }



        /// <summary>
        /// Removes everything except ASCII letters, digits and '-', so spaces and en dashes in
        /// typed keys are dropped before Base58 decoding. Invalid Base58 text or a decryption
        /// failure, such as a wrong key or bad padding, gives null.
        /// </summary>
        private static string Decrypt(string cipherText, string key, string InitializationVector)
        {
            Regex rgx = new Regex("[^a-zA-Z0-9-]");
            cipherText = rgx.Replace(cipherText, "");
            byte[] cipheredbytes;
            try
            {
                cipheredbytes = Base58.Decode(cipherText);
            }
            catch (FormatException e)
            {
                Trace.WriteLine("Invalid Base58 activation code: " + e.Message);
                return null;
            }

            var keybytes = System.Text.Encoding.UTF8.GetBytes(key);
            var InitializationVectorbytes = System.Text.Encoding.UTF8.GetBytes(InitializationVector);

            try
            {
                var memorystream = new MemoryStream(cipheredbytes);

                var rc2 = RC2.Create();
                var cryptostream = new CryptoStream(memorystream, rc2.CreateDecryptor(keybytes, InitializationVectorbytes), CryptoStreamMode.Read);

                // Sized to the ciphertext, which the plaintext never exceeds. The unused tail
                // stays zero, and callers trim those trailing NULs.
                byte[] decryptedbytes = new Byte[cipheredbytes.Length];
                int readindex = 0;

                byte[] readbuffer = new Byte[InitializationVectorbytes.Length];
                // Reads in chunks the size of the IV until the buffer is full or the stream
                // reports its end.
                while (readindex != decryptedbytes.Length)
                {
                    int read = cryptostream.Read(readbuffer, 0, readbuffer.Length);
                    if (read == 0)
                        break;
                    System.Array.Copy(readbuffer, 0, decryptedbytes, readindex, read);
                    readindex += read;
                }

                // ASCII decoding turns any byte above 127 into '?', which then fails the license
                // patterns.
                return new System.Text.ASCIIEncoding().GetString(decryptedbytes);
            }
            catch (CryptographicException e)
            {
                Trace.WriteLine("A Cryptographic error occurred: " + e.Message);
                return null;
            }
        }
    }
}
