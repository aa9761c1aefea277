/*
 * Writes barcode templates into the configured template folder, enables them in a temporary
 * selection file, and renders a product row. It then reads the drawn code back with ZXing through
 * Barcodes.Read to see which template was chosen. Changed settings and files are restored or
 * deleted in a finally block. The second test calls EslImgLayout.CreateBitmap twice on one
 * in-memory template to check that each render gives the same code and button settings.
 */
using System.IO;
using EslNetworkController;
using Mivanix.EslControl.Properties;
using SkiaSharp;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// Templates chosen in the template selection (Template) by their condition, and
    /// drawn for a product row with its barcode (EAN) or QR code (EslImgLayout).
    /// </summary>
    [Collection("Engine")]
    public class TemplateRenderingTests
    {
        public TemplateRenderingTests(EngineFixture engine)
        {
        }

        /// <summary>
        /// Builds a one-object 296 by 128 template with a barcode of the given type at (10, 10),
        /// size px high and twice that wide. A content of %n% takes the row value at index n, so
        /// %2% is the EAN and %1% is the description.
        /// </summary>
        private static string Code(int type, int size, string content) =>
            $"<EslLayoutInfo><EslTemplate><Object><Barcode><X>10</X><Y>10</Y><Width>{size * 2}</Width><Height>{size}</Height><Content>{content}</Content><Type>{type}</Type></Barcode></Object>"
            + "<Variant>B</Variant><Width>296</Width><Height>128</Height></EslTemplate></EslLayoutInfo>";

        [Fact]
        public void The_template_whose_condition_matches_the_product_draws_its_code()
        {
            string folder = Settings.Default.NormalizedTemplateFolder;
            string selection = Settings.Default.DefaultTemplateFile;
            File.WriteAllText(Path.Combine(folder, "t-barcode.xml"), Code(0, 100, "%2%"));
            File.WriteAllText(Path.Combine(folder, "t-offer.xml"), Code(34, 108, "%1%"));
            // Points the selection at a temporary file so that the configured selection file is
            // not touched.
            Settings.Default.DefaultTemplateFile = "t-selection.xml";
            try
            {
                // as the template manager enables them: one plain, one for offers (column 3 > 0)
                Template.SaveTemplates("t-barcode.xml", true);
                Template.SaveTemplates("t-offer.xml", 0, "%3%>0");
                Assert.Equal(new[] { "t-barcode.xml", "t-offer.xml" }, Template.InitTemplateSelector().Where(t => t.Enabled).Select(t => t.Template.FileName));

                SKBitmap Draw(string offer)
                {
                    SKBitmap bitmap = null;
                    var link = new EslLink("7401", new EslVariant("ESL29_BWR"), new MAC_Address("B2000D01"), null);
                    // The row holds the id, description, EAN and offer flag, in that order.
                    EslImageGenerator.GeneratePreviewImage(ref bitmap, null, new object[] { "7401", "Apples", "4006381333931", offer }, link);
                    return bitmap;
                }
                using (SKBitmap plain = Draw("0"))
                {
                    // With an offer of 0 the offer condition fails, so only the plain EAN template
                    // is drawn and no QR code is found.
                    Assert.Equal("4006381333931", Barcodes.Read(plain, ZXing.BarcodeFormat.EAN_13));
                    Assert.Null(Barcodes.Read(plain, ZXing.BarcodeFormat.QR_CODE));
                }
                using (SKBitmap offer = Draw("1"))
                    Assert.Equal("Apples", Barcodes.Read(offer, ZXing.BarcodeFormat.QR_CODE));

                // Delete removes both the file and its entry in the selection.
                Template.Delete("t-offer.xml");
                Assert.False(File.Exists(Path.Combine(folder, "t-offer.xml")));
                Assert.Equal(new[] { "t-barcode.xml" }, Template.InitTemplateSelector().Where(t => t.Enabled).Select(t => t.Template.FileName));
            }
            finally
            {
                Settings.Default.DefaultTemplateFile = selection;
                foreach (string file in new[] { "t-barcode.xml", "t-offer.xml", "t-selection.xml" })
                    File.Delete(Path.Combine(folder, file));
            }
        }

        [Fact]
        public void Each_render_gives_the_label_what_the_template_holds()
        {
            var link = new EslLink("7401", new EslVariant("ESL29_BWR"), new MAC_Address("B2000D01"), null);
            // a code of automatic size (0) and a button that indicates success with option 1
            var template = new EslTemplate { Width = 296, Height = 128, Objects = new List<EslImgLayout.EslObject>
            {
                new EslImgLayout.EslObject { Barcode = new EslImgLayout.EslBarcode { X = 10, Y = 10, Type = 34, Content = "%1%" } },
                new EslImgLayout.EslObject { Button = new EslImgLayout.EslButton { IndicateOkOptions = 1 } }
            } };
            // Rendering twice checks that the first render leaves the template unchanged for the
            // next.
            for (int i = 0; i < 2; i++)
            {
                SKBitmap bitmap = null;
                var image = new EslImage();
                var info = new EslImageInfo { Variant = link.eVariant };
                // The QR content mixes non-ASCII letters and symbols, so reading it back shows the
                // encoding keeps them.
                EslImgLayout.CreateBitmap(ref bitmap, ref image, template, new object[] { "7401", "Grüße € Ω" }, false, 0, link, true, ref info);
                using (bitmap)
                    Assert.Equal("Grüße € Ω", Barcodes.Read(bitmap, ZXing.BarcodeFormat.QR_CODE));
                // The button's option is carried into the image's button settings on every render.
                Assert.Equal(1, image.ButtonSettings.IndicateOkOptions);
            }
        }
    }
}
