// Stand-in for the NuGet package ZXing.Net.Bindings.SkiaSharp (namespaces ZXing.SkiaSharp and
// ZXing.SkiaSharp.Rendering), which is not served here. Written from its callers
// (Barcode/BarCodeFactory.cs: BarcodeWriter with Format/Options/Renderer/Write, and
// SKBitmapRenderer with Foreground/Background). The encoding is left to ZXing.Net
// (ZXing.BarcodeWriter<T>); this only draws the resulting BitMatrix into an SKBitmap.
using SkiaSharp;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.SkiaSharp
{
    /// <summary>
    /// A barcode writer whose output is an SKBitmap.
    /// </summary>
    public class BarcodeWriter : BarcodeWriter<SKBitmap>
    {
        public BarcodeWriter()
        {
            Renderer = new Rendering.SKBitmapRenderer();
        }
    }
}

namespace ZXing.SkiaSharp.Rendering
{
    /// <summary>
    /// Draws a BitMatrix one pixel per module: set modules in Foreground, the rest in Background.
    /// Linear codes get their content as text below the bars unless PureBarcode is set.
    /// </summary>
    public class SKBitmapRenderer : IBarcodeRenderer<SKBitmap>
    {
        public SKColor Foreground { get; set; } = SKColors.Black;
        public SKColor Background { get; set; } = SKColors.White;

        public SKBitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
        {
            return Render(matrix, format, content, new EncodingOptions());
        }

        public SKBitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
        {
            int width = matrix.Width;
            int height = matrix.Height;

            const int fontSize = 10;
            bool drawText = options != null && !options.PureBarcode && !string.IsNullOrEmpty(content)
                && (format & (BarcodeFormat.QR_CODE | BarcodeFormat.DATA_MATRIX | BarcodeFormat.AZTEC | BarcodeFormat.PDF_417 | BarcodeFormat.MAXICODE)) == 0
                && height > fontSize * 2;
            int barHeight = drawText ? height - fontSize - 2 : height;

            var pixels = new SKColor[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    pixels[y * width + x] = y < barHeight && matrix[x, y] ? Foreground : Background;
                }
            }

            var bitmap = new SKBitmap(width, height);
            bitmap.Pixels = pixels;

            if (drawText)
            {
                using (var canvas = new SKCanvas(bitmap))
                using (var font = new SKFont(SKTypeface.Default, fontSize))
                using (var paint = new SKPaint { Color = Foreground, IsAntialias = true })
                {
                    canvas.DrawText(content, width / 2f, height - 2, SKTextAlign.Center, font, paint);
                }
            }

            return bitmap;
        }
    }
}
