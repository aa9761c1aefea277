using EslNetwork;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using SkiaSharp;

namespace Mivanix.EslControl
{
    /// <summary>
    /// One image page of a label: a row of the images table (MAC, PAGE_ID, IMAGE_ID, STATUS, MD5,
    /// LED, NFC, BUTTON, Image), or an image element of a label package XML. The picture is held
    /// as a bitmap while it is drawn and as PNG bytes (ImageArray) once unloaded.
    /// </summary>
    public class EslImage
    {
        public int Id { get; set; }
        public byte Page { get; set; }
        public string File { get; set; }

        [XmlIgnore]
        public UpdateFlags Status { get; set; }

        [XmlIgnore]
        public SKBitmap Bitmap { get; set; }

        /// <summary> The image as PNG bytes, as stored in the Image column. </summary>
        [XmlIgnore]
        public byte[] ImageArray { get; private set; }

        [XmlIgnore]
        public EslImageFormat Format { get; set; }

        [XmlIgnore]
        public int NrOfImages { get; set; }

        [XmlElement("Led")]
        public EslLedSettings LedSettings { get; set; }

        [XmlElement("Nfc")]
        public EslNfcSettings NfcSettings { get; set; }

        [XmlElement("Button")]
        public EslButtonSettings ButtonSettings { get; set; }

        public bool HasBitmap => Bitmap != null || ImageArray?.Length > 0;

        public bool IsPending => (Status & UpdateFlags.Pending) != 0;
        public bool IsQueued => (Status & UpdateFlags.Queued) != 0;
        public bool IsFailed => (Status & UpdateFlags.Failed) != 0;
        public bool IsError => (Status & UpdateFlags.Error) != 0;
        public bool IsCompleted => (Status & UpdateFlags.Completed) != 0;
        public bool IsProcessing => (Status & UpdateFlags.Processing) != 0;

        public EslImage()
        {
        }

        /// <summary> Builds the image from a row of the images table. </summary>
        public EslImage(DataRow row)
        {
            Id = Convert.ToInt32(row["IMAGE_ID"]);
            Page = Convert.ToByte(row["PAGE_ID"]);
            Status = (UpdateFlags)Convert.ToInt32(row["STATUS"]);
            ImageArray = row["Image"] as byte[];
            LedSettings = FromXml<EslLedSettings>(row["LED"]);
            NfcSettings = FromXml<EslNfcSettings>(row["NFC"]);
            ButtonSettings = FromXml<EslButtonSettings>(row["BUTTON"]);
        }

        // The settings columns hold the settings' ToXML() text; empty means none.
        private static T FromXml<T>(object value) where T : class
        {
            string xml = value as string;
            if (string.IsNullOrEmpty(xml))
                return null;
            try
            {
                using (var reader = new StringReader(xml))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary> Encodes the bitmap into ImageArray (PNG) and releases the bitmap. </summary>
        public void UnloadImage()
        {
            if (Bitmap == null)
                return;
            using (SKData data = Bitmap.Encode(SKEncodedImageFormat.Png, 100))
            {
                ImageArray = data.ToArray();
            }
            Bitmap.Dispose();
            Bitmap = null;
        }

        /// <summary> Decodes ImageArray into the bitmap again, when it is not loaded. </summary>
        public void RenderImage()
        {
            if (Bitmap == null && ImageArray?.Length > 0)
            {
                Bitmap = SKBitmap.Decode(ImageArray);
            }
        }

        /// <summary> Copies the runtime data (id, status, format) onto another image. </summary>
        public void CopyImageInfoTo(ref EslImage image)
        {
            image.Id = Id;
            image.Status = Status;
            image.Format = Format;
            image.NrOfImages = NrOfImages;
        }
    }
}
