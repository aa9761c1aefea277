// Stand-in for the label maker's variant catalogue (label variants, displays, colours, radio
// ranges, battery types, base-station variants). The library is not part of this project.
// Plain data, written from its callers in 001_MivanixEslControl/src and 002_EslServer/src.
//
// The catalogue is small on purpose: EE201 is the only variant the code names; the others give
// one variant per display colour set the code handles (black/white, black/white/red,
// black/white/red/yellow) and one BLE label. Names, codes, sizes and address ranges are this
// stand-in's own:
//   name        code  size     bpp  colours  label addresses        range              features
//   EE201       A     200x200  1    BW       B1000000-B1FFFFFF      IS                 one-time battery
//   ESL29_BWR   B     296x128  2    BWR      B2000000-B2FFFFFF      Standard           NFC, button
//   ESL42_BWRY  C     400x300  2    BWRY     B4000000-B4FFFFFF      Standard
//   BLE29_BWR   F     296x128  2    BWR      every 48-bit (BLE) MAC NrfSingleProtocol  NFC, button
// ESL29_BWR and BLE29_BWR share one display, so they share templates. Every variant has one
// page; none is a powered NFC plate (HasPower is false throughout).
// A variant's firmware tag is the first five characters of its name (EE201, ESL29, ESL42,
// BLE29): firmware file names carry it and a firmware version starts with it, e.g. the file
// fw_ESL29_3.0.hex holds version ESL29_3.0, so versions fit ten characters.
using SkiaSharp;

namespace EslNetworkController
{
    public enum EslBaseStationVariant
    {
        Unknown,
        EBS50,
        EBS30,
        EBS305,
        EBS40,
        EBS405,
        CloudEBS50,
        BASESTATION_5,
        ESL50_PI_32bit,
        /// <summary> BLE base station (MQTT gateway). </summary>
        BEM_device,
    }

    public static class MCL_Device
    {
        public const EslBaseStationVariant BEM_device = EslBaseStationVariant.BEM_device;
    }

    public enum RangeVariant
    {
        Standard,
        /// <summary> Labels that may silently drop sleep; they get fast polls. </summary>
        IS,
        /// <summary> nRF single-protocol (BLE) labels; they get no NFC settings. </summary>
        NrfSingleProtocol,
    }

    public enum BatteryTypes
    {
        Standard,
        /// <summary> One-time battery: such labels cannot be deactivated. </summary>
        kSignal1UseOnly,
    }

    /// <summary> Colour set of a display. Palette: the colours it shows; ColorLookupTable: the template colour numbers 0-6 mapped to them. </summary>
    public sealed class ColorVariant
    {
        // Template colour numbers: 0 black, 1 white, 2 red, 3 yellow, 4 orange, 5 blue, 6 green.
        private static readonly SKColor[] SevenColours = { SKColors.Black, SKColors.White, SKColors.Red, SKColors.Gold, SKColors.Orange, SKColors.Blue, SKColors.Green };

        public static readonly ColorVariant UNKNOWN = new ColorVariant("UNKNOWN", new SKColor[0]);
        public static readonly ColorVariant BW = new ColorVariant("BW", SevenColours.Take(2).ToArray());
        public static readonly ColorVariant BWR = new ColorVariant("BWR", SevenColours.Take(3).ToArray());
        public static readonly ColorVariant BWRY = new ColorVariant("BWRY", SevenColours.Take(4).ToArray());
        public static readonly ColorVariant EPD_7C = new ColorVariant("EPD_7C", SevenColours);

        private readonly string Name;

        private ColorVariant(string name, SKColor[] palette)
        {
            Name = name;
            Palette = palette;
            ColorLookupTable = palette.Length == 0 ? palette : SevenColours.Select(c => ImageManipulation.MonoQuantizer.QuantizeColor(c, palette)).ToArray();
        }

        public IReadOnlyList<SKColor> Palette { get; }

        public IReadOnlyList<SKColor> ColorLookupTable { get; }

        public override string ToString() => Name;
    }

    /// <summary> A display (size and colours); variants with the same display share templates. </summary>
    public sealed class DisplayVariant
    {
        public static readonly DisplayVariant UNKNOWN = new DisplayVariant("UNKNOWN");
        internal static readonly DisplayVariant D200x200_BW = new DisplayVariant("200x200 BW");
        internal static readonly DisplayVariant D296x128_BWR = new DisplayVariant("296x128 BWR");
        internal static readonly DisplayVariant D400x300_BWRY = new DisplayVariant("400x300 BWRY");

        private readonly string Name;

        private DisplayVariant(string name)
        {
            Name = name;
        }

        /// <summary> The display of the variant with this one-letter code. </summary>
        public static DisplayVariant FromShortString(char code)
        {
            return new EslVariant(code).DisplayType;
        }

        public override string ToString() => Name;
    }

    public class EslVariant
    {
        public static readonly EslVariant UNKNOWN = new EslVariant("UNKNOWN", '\0', 0, 0, 0, ColorVariant.UNKNOWN, DisplayVariant.UNKNOWN);

        public static readonly EslVariant EE201 = new EslVariant("EE201", 'A', 200, 200, 1, ColorVariant.BW, DisplayVariant.D200x200_BW)
        {
            Range = RangeVariant.IS,
            BatteryType = BatteryTypes.kSignal1UseOnly,
            FirstAddress = 0xB1000000,
            LastAddress = 0xB1FFFFFF,
        };

        private static readonly EslVariant ESL29_BWR = new EslVariant("ESL29_BWR", 'B', 296, 128, 2, ColorVariant.BWR, DisplayVariant.D296x128_BWR)
        {
            HasNfc = true,
            HasButton = true,
            FirstAddress = 0xB2000000,
            LastAddress = 0xB2FFFFFF,
        };

        private static readonly EslVariant ESL42_BWRY = new EslVariant("ESL42_BWRY", 'C', 400, 300, 2, ColorVariant.BWRY, DisplayVariant.D400x300_BWRY)
        {
            FirstAddress = 0xB4000000,
            LastAddress = 0xB4FFFFFF,
        };

        private static readonly EslVariant BLE29_BWR = new EslVariant("BLE29_BWR", 'F', 296, 128, 2, ColorVariant.BWR, DisplayVariant.D296x128_BWR)
        {
            HasNfc = true,
            HasButton = true,
            Range = RangeVariant.NrfSingleProtocol,
        };

        private static readonly EslVariant[] Catalogue = { EE201, ESL29_BWR, ESL42_BWRY, BLE29_BWR };

        /// <summary> The variant a base station's type constant is compared with (EslBaseStation.Variant). </summary>
        public const EslBaseStationVariant ESL_CLOUD = EslBaseStationVariant.CloudEBS50;

        private EslVariant(string name, char code, int width, int height, int bpp, ColorVariant colorInfo, DisplayVariant displayType)
        {
            Name = name;
            Code = code;
            Width = width;
            Height = height;
            Bpp = bpp;
            ColorInfo = colorInfo;
            DisplayType = displayType;
        }

        public EslVariant(EslVariant variant) : this(variant ?? UNKNOWN, 0)
        {
        }

        /// <summary> By one-letter code; an unknown code gives UNKNOWN. </summary>
        public EslVariant(char code) : this(Find(code.ToString()), 0)
        {
        }

        /// <summary> By name or one-letter code (case-insensitive); anything else gives UNKNOWN. </summary>
        public EslVariant(string nameOrCode) : this(Find(nameOrCode), 0)
        {
        }

        private EslVariant(EslVariant v, int copy)
        {
            Name = v.Name;
            Code = v.Code;
            Width = v.Width;
            Height = v.Height;
            Bpp = v.Bpp;
            NrOfPages = v.NrOfPages;
            HasNfc = v.HasNfc;
            HasPower = v.HasPower;
            HasButton = v.HasButton;
            Range = v.Range;
            BatteryType = v.BatteryType;
            ColorInfo = v.ColorInfo;
            DisplayType = v.DisplayType;
            FirstAddress = v.FirstAddress;
            LastAddress = v.LastAddress;
        }

        private static EslVariant Find(string nameOrCode)
        {
            string s = nameOrCode?.Trim() ?? "";
            if (s.Length == 1)
                return Catalogue.FirstOrDefault(v => char.ToUpperInvariant(s[0]) == v.Code) ?? UNKNOWN;
            return Catalogue.FirstOrDefault(v => string.Equals(v.Name, s, StringComparison.OrdinalIgnoreCase)) ?? UNKNOWN;
        }

        private string Name { get; }
        private char Code { get; }
        private ulong FirstAddress { get; set; }
        private ulong LastAddress { get; set; }

        public int Width { get; }
        public int Height { get; }
        public int Bpp { get; }
        public int NrOfPages { get; private set; } = 1;
        public bool HasNfc { get; private set; }
        public bool HasPower { get; private set; }
        public bool HasButton { get; private set; }
        public RangeVariant Range { get; private set; }
        public BatteryTypes BatteryType { get; private set; }
        public ColorVariant ColorInfo { get; }
        public DisplayVariant DisplayType { get; }

        /// <summary> Firmware tag: the start of the firmware versions made for this variant. </summary>
        internal string FirmwareTag => Name.Substring(0, 5);

        /// <summary> Firmware tags of the known variants (firmware file names carry them). </summary>
        public static IEnumerable<string> SupportedVariants => Catalogue.Select(v => v.FirmwareTag);

        /// <summary> The variant a label address belongs to, or UNKNOWN. </summary>
        public static EslVariant ByAddress(MAC_Address mac)
        {
            if (mac == null || !mac.IsValidEsl)
                return UNKNOWN;
            if (mac.IsBle)
                return BLE29_BWR;
            return Catalogue.FirstOrDefault(v => v.LastAddress != 0 && mac.Int64 >= v.FirstAddress && mac.Int64 <= v.LastAddress) ?? UNKNOWN;
        }

        /// <summary> First and last label address of a variant; false (and nulls) when it has no address range. </summary>
        public static bool RangeByVariant(EslVariant variant, out MAC_Address Start, out MAC_Address End)
        {
            EslVariant known = Find(variant?.Name);
            if (known.LastAddress == 0)
            {
                Start = null;
                End = null;
                return false;
            }
            Start = new MAC_Address { Int64 = known.FirstAddress };
            End = new MAC_Address { Int64 = known.LastAddress };
            return true;
        }

        /// <summary> One-letter code ("" for UNKNOWN). </summary>
        public string ToShortString()
        {
            return Code == '\0' ? "" : Code.ToString();
        }

        public override string ToString()
        {
            return Name;
        }

        public override bool Equals(object obj)
        {
            return obj is EslVariant other && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public static bool operator ==(EslVariant a, EslVariant b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(EslVariant a, EslVariant b)
        {
            return !(a == b);
        }
    }
}

namespace Mivanix.EslControl
{
    // 002_EslServer reaches these with only "using Mivanix.EslControl;", so they live here.

    public class VariantInfo
    {
        internal VariantInfo(int bpp)
        {
            Bpp = bpp;
        }

        public int Bpp { get; }
    }

    public static class EslVariantInfo
    {
        /// <summary> Catalogue data of the variant with this one-letter code (Bpp 0 when unknown). </summary>
        public static VariantInfo Info(char code)
        {
            return new VariantInfo(new global::EslNetworkController.EslVariant(code).Bpp);
        }
    }
}
