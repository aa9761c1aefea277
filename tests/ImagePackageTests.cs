/*
 * Handles pre-rendered packages: an XML file naming a PNG image and a label. The first test drops
 * a package into the input folder and waits until the label's image row is marked completed and
 * carries the label's image id. The second hands a package with a wrongly sized image straight to
 * ProcessXmlFile. The first test switches the data refresh method to ManualCMS and adds a station
 * if none exists. Its finally block undoes both and deletes the link and the stored images.
 */
using System.Data;
using System.IO;
using EslNetworkController;
using Mivanix.EslControl.Properties;
using SkiaSharp;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// A pre-rendered image package (label XML naming its image) is stored for the label and
    /// sent to it.
    /// </summary>
    [Collection("Engine")]
    public class ImagePackageTests
    {
        private readonly EngineFixture _engine;

        public ImagePackageTests(EngineFixture engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Writes a white PNG of the given size and an EslImageInfo XML that names it, the label,
        /// and an ID of P followed by the MAC; both files are named after the MAC.
        /// </summary>
        private static void WritePackage(string folder, string mac, int width, int height)
        {
            using (var bitmap = new SKBitmap(width, height))
            using (var file = File.Create(Path.Combine(folder, mac + ".png")))
            {
                bitmap.Erase(SKColors.White);
                bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
            }
            File.WriteAllText(Path.Combine(folder, mac + ".xml"), $"<EslImageInfo><ImageFile>{mac}.png</ImageFile><Label>{mac}</Label><ID>P{mac}</ID></EslImageInfo>");
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1000)] // the image arrives a second after its XML
        public void A_package_dropped_into_Input_is_stored_and_delivered_to_its_label(int imageDelay)
        {
            // Packages come from an outside content system: the data source is ManualCMS.
            Data data = DatabaseSettings.Default.Settings.Data;
            DataRefreshMethod? method = data.RefreshMethod;
            data.RefreshMethod = DataRefreshMethod.ManualCMS;
            var mac = new MAC_Address("B2000C01");
            // a station for the label to join, unless one is there (the demo licence allows one)
            bool added = EslNetworkController.BaseStations.Count == 0 && _engine.Service.AddEbs("0A0B0C0D0E0C", "127.0.0.12", 7353, "EBS30").Result == "OK";
            try
            {
                // Files are written in a staging folder and moved in, so that each appears in the
                // input folder whole.
                string staging = Directory.CreateDirectory(Path.Combine(DataFolder.Root, "package")).FullName;
                WritePackage(staging, "B2000C01", 296, 128);
                File.Move(Path.Combine(staging, "B2000C01.xml"), Path.Combine(Settings.Default.NormalizedInputFolder, "B2000C01.xml"));
                // The XML goes first and the image follows after imageDelay ms; with 1000 the XML
                // must wait a second for its image.
                Thread.Sleep(imageDelay);
                File.Move(Path.Combine(staging, "B2000C01.png"), Path.Combine(Settings.Default.NormalizedInputFolder, "B2000C01.png"));

                DataRow row = null;
                // Delivered once the row exists and its STATUS has the Completed flag set.
                bool Delivered() => ImageTableHelper.GetImageFromDatabase(mac, out row)
                    && ((UpdateFlags)Convert.ToInt32(row["STATUS"]) & UpdateFlags.Completed) != 0;
                for (int i = 0; i < 200 && !Delivered(); i++)
                    Thread.Sleep(100);
                // The message tells a missing row apart from a row stuck in some other status.
                Assert.True(Delivered(), row == null ? "no image row" : "status " + row["STATUS"]);
                // IMAGE_ID must equal the ImageId the network controller holds for the label,
                // looked up by the MAC's Int64 form.
                Assert.Equal(Convert.ToInt32(row["IMAGE_ID"]), EslNetworkController.EslList[mac.Int64].ImageId);
                // The handled XML is moved to Processed under the output folder.
                Assert.True(File.Exists(Path.Combine(Settings.Default.NormalizedOutputFolder, "Processed", "B2000C01.xml")));
            }
            finally
            {
                data.RefreshMethod = method;
                if (added)
                    _engine.Service.RemoveEbs("0A0B0C0D0E0C");
                _engine.Service.DeleteLink(mac.ToString());
                ImageTableHelper.ProcessImageDeletesForMac(mac, null);
            }
        }

        [Fact]
        public void A_package_with_an_image_of_the_wrong_size_is_refused_and_left_in_place()
        {
            // This package stays outside the input folder and is processed directly.
            string folder = Directory.CreateDirectory(Path.Combine(DataFolder.Root, "bad-package")).FullName;
            // 200 by 200, where the first test uses 296 by 128.
            WritePackage(folder, "B2000C02", 200, 200);

            Assert.False(EslImageGenerator.ProcessXmlFile(Path.Combine(folder, "B2000C02.xml")));
            Assert.False(ImageTableHelper.HasImageInDatabase(new MAC_Address("B2000C02")));
            // The refused package's image stays where it was.
            Assert.True(File.Exists(Path.Combine(folder, "B2000C02.png")));
        }
    }
}
