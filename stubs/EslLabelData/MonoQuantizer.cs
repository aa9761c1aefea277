// Stand-in for the label maker's image manipulation library (ImageManipulation.MonoQuantizer),
// which is not part of this project. Plain logic, written from the callers in ESLImgLayout.cs:
// it reduces colours and rendered pages to a label's palette.
using SkiaSharp;

namespace ImageManipulation
{
    public static class MonoQuantizer
    {
        /// <summary>
        /// The palette colour nearest to the colour (RGB distance). A fully transparent colour
        /// (such as Empty) and any colour with an empty palette are returned unchanged.
        /// </summary>
        public static SKColor QuantizeColor(SKColor color, IReadOnlyList<SKColor> palette)
        {
            if (palette == null || palette.Count == 0 || color.Alpha == 0)
                return color;
            return palette[Nearest(color.Red, color.Green, color.Blue, palette)];
        }

        /// <summary>
        /// Reduces the bitmap to the palette with Floyd-Steinberg error diffusion. Transparent
        /// pixels are taken as drawn on white. Pixels already in palette colours stay as they are.
        /// </summary>
        public static void BitmapToMonoChrome(ref SKBitmap bitmap, IReadOnlyList<SKColor> palette)
        {
            if (bitmap == null || palette == null || palette.Count == 0)
                return;

            if (bitmap.ColorType != SKColorType.Bgra8888 && bitmap.ColorType != SKColorType.Rgba8888)
            {
                SKBitmap converted = bitmap.Copy(SKColorType.Bgra8888);
                bitmap.Dispose();
                bitmap = converted;
            }

            int width = bitmap.Width;
            int height = bitmap.Height;
            SKColor[] pixels = bitmap.Pixels;

            // Working values with the diffused error, per channel.
            var r = new float[width * height];
            var g = new float[width * height];
            var b = new float[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                SKColor c = pixels[i];
                float a = c.Alpha / 255f;
                r[i] = c.Red * a + 255f * (1 - a);
                g[i] = c.Green * a + 255f * (1 - a);
                b[i] = c.Blue * a + 255f * (1 - a);
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    SKColor p = palette[Nearest(r[i], g[i], b[i], palette)];
                    pixels[i] = new SKColor(p.Red, p.Green, p.Blue);

                    float er = r[i] - p.Red;
                    float eg = g[i] - p.Green;
                    float eb = b[i] - p.Blue;
                    Spread(r, g, b, width, height, x + 1, y, er, eg, eb, 7f / 16);
                    Spread(r, g, b, width, height, x - 1, y + 1, er, eg, eb, 3f / 16);
                    Spread(r, g, b, width, height, x, y + 1, er, eg, eb, 5f / 16);
                    Spread(r, g, b, width, height, x + 1, y + 1, er, eg, eb, 1f / 16);
                }
            }

            bitmap.Pixels = pixels;
        }

        private static void Spread(float[] r, float[] g, float[] b, int width, int height, int x, int y, float er, float eg, float eb, float weight)
        {
            if (x < 0 || x >= width || y >= height)
                return;
            int i = y * width + x;
            r[i] += er * weight;
            g[i] += eg * weight;
            b[i] += eb * weight;
        }

        private static int Nearest(float red, float green, float blue, IReadOnlyList<SKColor> palette)
        {
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < palette.Count; i++)
            {
                float dr = red - palette[i].Red;
                float dg = green - palette[i].Green;
                float db = blue - palette[i].Blue;
                float distance = dr * dr + dg * dg + db * db;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }
    }
}
