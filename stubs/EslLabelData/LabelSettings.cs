// Stand-in for the label maker's label library settings types (LED, NFC and button settings sent
// with an image). The library is not part of this project. Plain data, written from the callers
// in 001_MivanixEslControl/src (ESLImgLayout.cs DrawLeds / ToNfcSettings / ToButtonSettings,
// EslImageInfo.cs, ImageTableHelper.cs). They serialise with
// XmlSerializer: inside EslImageInfo as <Led>, <Nfc>, <Button>, and ToXML() gives the same
// element on its own (stored in the image table and compared for change).
using System.Xml;
using System.Xml.Serialization;

namespace EslNetworkController
{
    internal static class SettingsXml
    {
        public static string ToXML<T>(T settings)
        {
            var serializer = new XmlSerializer(typeof(T));
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(writer, settings, namespaces);
                }
                return text.ToString();
            }
        }
    }

    [XmlRoot("Led")]
    public class EslLedSettings
    {
        public EslLedMode Mode { get; set; }
        public EslLedColor Color { get; set; }
        public ushort Period { get; set; }
        public ushort FlashCount { get; set; }
        public byte DutyCycle { get; set; }
        public byte Brightness { get; set; }

        public EslLedSettings Clone()
        {
            return (EslLedSettings)MemberwiseClone();
        }

        public string ToXML()
        {
            return SettingsXml.ToXML(this);
        }
    }

    [XmlRoot("Nfc")]
    public class EslNfcSettings
    {
        public EslNfcSettings()
        {
        }

        public EslNfcSettings(string content)
        {
            URL = content;
        }

        public string URL { get; set; }
        public decimal ProtectionMode { get; set; }
        public decimal PasswordType { get; set; }
        public decimal AllowedFailedAttempts { get; set; }
        public string Key { get; set; }
        public string Salt { get; set; }

        public EslNfcSettings Clone()
        {
            return (EslNfcSettings)MemberwiseClone();
        }

        public string ToXML()
        {
            return SettingsXml.ToXML(this);
        }
    }

    [XmlRoot("Button")]
    public class EslButtonSettings
    {
        // Event values are the codes of Enumerations.EventActions (9 = Disabled).
        public int ShortPressEvent { get; set; }
        public int LongPressEvent { get; set; }
        public int VeryLongPressEvent { get; set; }
        public int DoubleClickEvent { get; set; }
        public int TimeoutEvent { get; set; }
        public ushort Timeout { get; set; }
        // Pages are 0-based.
        public byte ShortPage { get; set; }
        public byte LongPage { get; set; }
        public byte VLongPage { get; set; }
        public byte DoubleClickPage { get; set; }
        public byte TimeoutPage { get; set; }
        public ushort LongPressTime { get; set; }
        public int IndicateOkOptions { get; set; }
        public int IndicateFailOptions { get; set; }
        public bool ExecuteOnSuccess { get; set; }
        public bool ExecuteOnFailure { get; set; }

        public EslButtonSettings Clone()
        {
            return (EslButtonSettings)MemberwiseClone();
        }

        public string ToXML()
        {
            return SettingsXml.ToXML(this);
        }
    }
}
