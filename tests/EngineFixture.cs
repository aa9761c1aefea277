using System;
using System.IO;
using Xunit;

// The engine keeps its state in static classes, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// Every test works in one temporary data folder: settings, databases, Input, Output and
    /// Templates all go there (EWS_PERSISTENT_DATA_DIR), never into the user's own.
    /// </summary>
    public static class DataFolder
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "esl-tests-" + Guid.NewGuid().ToString("N"));

        public static void Use()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable(PathHelper.PersistentDataDirectoryEnvironmentVariable, Root);
        }
    }

    /// <summary>
    /// One engine for the tests that need it, started the way EslServer's Program starts it.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        public EslService Service { get; }

        public EngineFixture()
        {
            DataFolder.Use();
            EslController.Init(true);
            Assert.True(EslController.Start(true, "1.0.0"));
            Service = new EslService();
        }

        public void Dispose()
        {
            EslController.Stop();
        }
    }

    /// <summary>
    /// Puts the given product CSV lines in place of Output/dbase.csv (the ManualCSV source) and
    /// loads them; Dispose puts the previous file back and reloads it.
    /// </summary>
    public sealed class ProductFile : IDisposable
    {
        public static string Path => System.IO.Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, ProductTableHelper.ProductCsvFile);
        private readonly string _saved = File.Exists(Path) ? File.ReadAllText(Path) : null;

        public ProductFile(params string[] lines)
        {
            Load(lines);
        }

        public static bool Load(params string[] lines)
        {
            File.WriteAllLines(Path, lines);
            return ProductTableHelper.ReloadProductData(DataRefreshMethod.ManualCSV, out _);
        }

        public void Dispose()
        {
            if (_saved == null)
                File.Delete(Path);
            else
                File.WriteAllText(Path, _saved);
            ProductTableHelper.ReloadProductData(DataRefreshMethod.ManualCSV, out _);
        }
    }

    public static class Barcodes
    {
        /// <summary> The text of the first code of the format found in the bitmap, or null. </summary>
        public static string Read(SkiaSharp.SKBitmap bitmap, ZXing.BarcodeFormat format)
        {
            var reader = new ZXing.BarcodeReaderGeneric { Options = { PossibleFormats = new[] { format }, TryHarder = true } };
            return reader.Decode(new ZXing.RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32))?.Text;
        }
    }

    /// <summary>
    /// A connected stand-in base station on 127.0.0.1 (the demo licence allows one), added and its
    /// labels linked through EslService; Dispose unlinks the labels and removes the station.
    /// </summary>
    public sealed class Station : IDisposable
    {
        public const string Mac = "AABBCCDDEE50";
        private readonly EslService _service;
        private readonly List<string> _labels = new List<string>();

        public Station(EslService service)
        {
            _service = service;
            Assert.Equal("OK", service.AddEbs(Mac, "127.0.0.1", 7353, "EBS50").Result);
        }

        /// <summary> Links the label to the product; the label is associated when this returns. </summary>
        public string Link(string mac, string id = "1")
        {
            Assert.Equal("OK", _service.SetEslProperty(mac, "LINK", new[] { id }).Result);
            _labels.Add(mac);
            Assert.True(WaitFor(() => _service.GetEslInfo(mac).FirstOrDefault()?.STATUS == "Associated"));
            return mac;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            for (var watch = System.Diagnostics.Stopwatch.StartNew(); !condition(); Thread.Sleep(50))
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
            return true;
        }

        public void Dispose()
        {
            foreach (string mac in _labels)
                _service.SetEslProperty(mac, "UNLINK", null);
            _service.RemoveEbs(Mac);
        }
    }

    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture>
    {
    }
}
