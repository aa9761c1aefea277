// Stand-in for the label maker's label library data type MAC_Address (the library is not part
// of this project). Plain data, no device I/O; written from its callers in
// 001_MivanixEslControl/src.
//
// Address forms this stand-in accepts (separators ':', '-', '.' and spaces are ignored):
//   8 hex   "B2401234"            label address (first digit A-F)
//   11 hex  "B0002401234"         wide label form; with "000" after the first digit it is the
//                                 same label as the 8-hex form, otherwise a factory address
//   12 hex  "AABBCCDDEEFF"        48-bit MAC (base station, or BLE label)
//   16 hex  "AABBCCFFFEDDEEFF"    EUI-64 form of a 48-bit MAC (FFFE in the middle); a 16-hex
//                                 label address (leading zeros) is also accepted
// Anything else (ids, headers, null) gives Int64 == 0 and IsValid == false; nothing throws.
//
// Int64 is the numeric key: the label number for label addresses, the EUI-64 value for 48-bit
// MACs, so the kind of address can be told from the number alone (Int64 is settable).
namespace EslNetworkController
{
    public class MAC_Address : IEquatable<MAC_Address>
    {
        private const ulong LabelMax = 0xFFFFFFFFUL;
        private const ulong WideMax = 0xFFFFFFFFFFFUL;
        private const ulong Eui64Marker = 0xFFFEUL;

        public MAC_Address()
        {
        }

        public MAC_Address(string mac)
        {
            Int64 = Parse(mac);
        }

        public ulong Int64 { get; set; }

        private bool IsLabel => Int64 >= 0xA0000000UL && Int64 <= LabelMax;

        private bool IsMac48 => Int64 > LabelMax && ((Int64 >> 24) & 0xFFFFUL) == Eui64Marker;

        public bool IsFactoryMac => Int64 > LabelMax && Int64 <= WideMax && !IsMac48 && (Int64 >> 40) >= 0xA;

        public bool IsValid => IsLabel || IsMac48 || IsFactoryMac;

        /// <summary> Every address form accepted here names a label (a 48-bit MAC may also be a base station's). </summary>
        public bool IsValidEsl => IsValid;

        /// <summary> BLE labels carry a 48-bit MAC instead of a label number. </summary>
        public bool IsBle => IsMac48;

        /// <summary> The 48-bit MAC (for label addresses the low 48 bits). </summary>
        private ulong Mac48 => IsMac48 ? ((Int64 >> 40) << 24) | (Int64 & 0xFFFFFFUL) : Int64 & 0xFFFFFFFFFFFFUL;

        /// <summary> Canonical short form: 8 hex for labels, 11 for factory addresses, 12 for 48-bit MACs. </summary>
        public override string ToString()
        {
            if (IsLabel)
                return Int64.ToString("X8");
            if (IsFactoryMac)
                return Int64.ToString("X11");
            if (IsMac48)
                return Mac48.ToString("X12");
            return Int64 == 0 ? "" : Int64.ToString("X16");
        }

        /// <summary> 16 hex digits: the EUI-64 form of a 48-bit MAC, the zero-padded number of a label. </summary>
        public string ToLongString()
        {
            return Int64.ToString("X16");
        }

        /// <summary> 11-hex wide form for labels, "AA:BB:CC:DD:EE:FF" for 48-bit MACs. </summary>
        public string ToMediumString()
        {
            if (IsLabel)
                return Int64.ToString("X8").Insert(1, "000");
            if (IsMac48)
                return string.Join(":", Octets());
            return ToString();
        }

        /// <summary> 48-bit form with dots, "AA.BB.CC.DD.EE.FF" (17 characters). </summary>
        public string ToHex48String()
        {
            return string.Join(".", Octets());
        }

        private IEnumerable<string> Octets()
        {
            string hex = Mac48.ToString("X12");
            for (int i = 0; i < 12; i += 2)
                yield return hex.Substring(i, 2);
        }

        private static ulong Parse(string mac)
        {
            if (mac == null)
                return 0;

            var sb = new System.Text.StringBuilder();
            foreach (char c in mac.Trim())
            {
                if (c == ':' || c == '-' || c == '.' || c == ' ')
                    continue;
                if (!Uri.IsHexDigit(c))
                    return 0;
                sb.Append(char.ToUpperInvariant(c));
            }
            string hex = sb.ToString();

            switch (hex.Length)
            {
                case 8:
                    return hex[0] >= 'A' ? Convert.ToUInt64(hex, 16) : 0;
                case 11:
                    if (hex[0] < 'A')
                        return 0;
                    if (hex.Substring(1, 3) == "000")
                        return Convert.ToUInt64(hex.Remove(1, 3), 16);
                    return Convert.ToUInt64(hex, 16);
                case 12:
                    ulong mac48 = Convert.ToUInt64(hex, 16);
                    return ((mac48 >> 24) << 40) | (Eui64Marker << 24) | (mac48 & 0xFFFFFFUL);
                case 16:
                    var parsed = new MAC_Address { Int64 = Convert.ToUInt64(hex, 16) };
                    return parsed.IsValid ? parsed.Int64 : 0;
                default:
                    return 0;
            }
        }

        public bool Equals(MAC_Address other)
        {
            return !ReferenceEquals(other, null) && other.Int64 == Int64;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MAC_Address);
        }

        public override int GetHashCode()
        {
            return Int64.GetHashCode();
        }
    }
}
