/*
 * Turns a text value into an SKBitmap barcode using ZXing. Encode first builds encoding options
 * with a zero margin. It then asks TranslateBarcodeType for the ZXing format, and that call also
 * changes the options through ref: it sets PureBarcode, the QR character set, and the Data Matrix
 * shape. Finally Encode hands the whole options object to the writer, swaps in a coloured renderer
 * when both colours are given, and writes the symbol.
 */
using System;
using SkiaSharp;
using ZXing.Common;
using ZXing.SkiaSharp;
using ZXing.SkiaSharp.Rendering;

namespace Mivanix.EslControl.Barcode
{
    internal static class BarcodeFactory
    {
        /// <summary>
        /// Erstellt einen Barcode (QR-Code oder linearen Barcode).
        /// </summary>
        /// <param name="BarType">Barcode Typ</param>
        /// <param name="StringToEncode">decodierter Barcode</param>
        /// <param name="ForeColor">Vordergrundfarbe</param>
        /// <param name="BackColor">Hintergrundfarbe</param>
        /// <param name="Width">Breite in Pixel (0 für automatische Breite)</param>
        /// <param name="Height">Höhe in Pixel (0 für automatische Höhe)</param>
        public static SKBitmap Encode(BarcodeType BarType,
                        string             StringToEncode,
                        SKColor            ForeColor,
                        SKColor            BackColor,
                        int                Width  = 0,
                        int                Height = 0)
        {
            /* 1️⃣ Build encoder-specific options */
            var encOpts = new EncodingOptions                 // ZXing.Common
            {
                Height = Height,
                Width  = Width,
            };
            // A margin of 0 leaves no quiet zone around the symbol. Hints set here and in
            // TranslateBarcodeType always reach the writer.
            encOpts.Hints.Add(ZXing.EncodeHintType.MARGIN, 0);      // same as DM encoder

            /* 2️⃣ Create BarcodeWriter and configure it */
            var writer = new BarcodeWriter
            {
                Format  = TranslateBarcodeType(BarType, ref encOpts),
            };

            /* Apply size only when both dimensions are given */
            if (!(Width > 0 && Height > 0))
            {
                // If either dimension is zero or negative, both values are replaced with the
                // writer's current option values, so a single given dimension is dropped. For
                // example, Width 200 with Height 0 keeps neither number.
                encOpts.Width  = writer.Options.Width;
                encOpts.Height = writer.Options.Height;
            }
            // The options object is assigned only after TranslateBarcodeType has run, so
            // PureBarcode and every hint it added go to the writer together.
            writer.Options = encOpts; 

            /*  custom colours (optional) */
            if (ForeColor != SKColor.Empty &&
                BackColor != SKColor.Empty) {

                // A new renderer is used only when both colours differ from SKColor.Empty. If
                // either colour is empty, the writer keeps its own renderer and both colours are
                // ignored.
                writer.Renderer = new SKBitmapRenderer
                {
                    Foreground = ForeColor,
                    Background = BackColor
                };
            }
            /* 3️⃣ Encode and return */
            return writer.Write(StringToEncode);
        }

        /// <summary>
        /// übersetzt den eigenen BarcodeType enum Wert in den ZXing.BarcodeFormat Enum Wert
        /// </summary>
        /// <param name="BarType">die Art des zu erstellenden Barcodes</param>
        private static ZXing.BarcodeFormat TranslateBarcodeType(BarcodeType BarType, 
                                                                ref EncodingOptions encodingOptions)
        {
            // This is set before the switch, so it applies on every path, including types that
            // have no mapping. It asks ZXing for the bare symbol without the human-readable
            // content text.
            encodingOptions.PureBarcode = true;
            switch (BarType) { 
                // All of these names are drawn with ZXing's EAN-13 writer, so the input must meet
                // EAN-13 rules; nothing here handles ISBN or BOOKLAND separately.
                case BarcodeType.EAN_UPC:
                case BarcodeType.ISBN:  
                case BarcodeType.JAN13:
                case BarcodeType.BOOKLAND:
                case BarcodeType.UCC13:
                case BarcodeType.EAN13:
                    return ZXing.BarcodeFormat.EAN_13;
                case BarcodeType.UPCA:
                case BarcodeType.UCC12:
                    return ZXing.BarcodeFormat.UPC_A; 
                case BarcodeType.UPCE:
                    return ZXing.BarcodeFormat.UPC_E;
                case BarcodeType.UPC_SUPPLEMENTAL_2DIGIT: 
                case BarcodeType.UPC_SUPPLEMENTAL_5DIGIT:
                    return ZXing.BarcodeFormat.UPC_EAN_EXTENSION;
                case BarcodeType.EAN8:
                    return ZXing.BarcodeFormat.EAN_8;
                case BarcodeType.Interleaved2of5:
                case BarcodeType.ITF14:
                    return ZXing.BarcodeFormat.ITF;                    
                case BarcodeType.CODE39:
                case BarcodeType.CODE39Extended:
                case BarcodeType.LOGMARS:
                    return ZXing.BarcodeFormat.CODE_39;
                case BarcodeType.Codabar:
                    return ZXing.BarcodeFormat.CODABAR;                
                // The check-digit variants all share one ZXing format, and nothing here selects
                // between them.
                case BarcodeType.MSI_Mod10:
                case BarcodeType.MSI_2Mod10:
                case BarcodeType.MSI_Mod11:
                case BarcodeType.MSI_Mod11_Mod10:
                case BarcodeType.Modified_Plessey:
                    return ZXing.BarcodeFormat.MSI; 
                case BarcodeType.CODE128:
                case BarcodeType.CODE128A:
                case BarcodeType.CODE128B:
                case BarcodeType.CODE128C:
                    return ZXing.BarcodeFormat.CODE_128;
                case BarcodeType.CODE93:
                    return ZXing.BarcodeFormat.CODE_93;
                case BarcodeType.Standard2of5: 
                case BarcodeType.Industrial2of5:
                case BarcodeType.PostNet:
                case BarcodeType.CODE11:
                case BarcodeType.TELEPEN:
                case BarcodeType.USD8:  
                    return default;         // *kein* ZXing‑Äquivalent
                case BarcodeType.QR_CODE:
                    // Encoding the content as UTF-8 keeps non-ASCII text intact. The margin hint
                    // is overwritten with the same value 0 through the indexer.
                    encodingOptions.Hints[ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8";
                    encodingOptions.Hints[ZXing.EncodeHintType.MARGIN] = 0;
                    return ZXing.BarcodeFormat.QR_CODE;
                case BarcodeType.DATA_MATRIX:
                    // This compares the caller's requested size. A request of 300×100 gives 300 >
                    // 150, so a rectangular symbol is forced. A request of 150×100 fails the test
                    // because 150 is not greater than 150, so the encoder picks the shape. With
                    // automatic size (0×0) the test is always false.
                    if (encodingOptions.Width > encodingOptions.Height * 1.5)
                        encodingOptions.Hints[ZXing.EncodeHintType.DATA_MATRIX_SHAPE] = ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_RECTANGLE;
                    return ZXing.BarcodeFormat.DATA_MATRIX;
                default:
                    // Any other value is matched to a ZXing format by its enum name. Enum.Parse
                    // throws ArgumentException when no ZXing member has that name.
                    return (ZXing.BarcodeFormat)Enum.Parse(typeof(ZXing.BarcodeFormat), BarType.ToString());
           }
        }
 }

}
