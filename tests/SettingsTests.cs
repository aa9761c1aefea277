/*
 * Checks that values saved through SettingsManager come back after LoadFromJsonIfPresent: a
 * string, a decimal, and a StringCollection changed in place. The original values are recorded
 * first and saved again in finally, so the shared settings file ends as it began. This class does
 * not join the Engine collection; its constructor only calls DataFolder.Use.
 */
using System.Collections.Specialized;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            DataFolder.Use();
        }

        [Fact]
        public void Saved_settings_come_back_after_a_reload()
        {
            // as at start (EslController.InitSettings)
            SettingsManager.LoadFromJsonIfPresent();
            Settings settings = Settings.Default;
            string variant = settings.ReactivateVariant;
            decimal maxLogRecords = settings.MaxLogRecords;
            // Copies the entries, because the Add below changes settings.BaseStations itself, and
            // keeping only the reference would lose the old contents.
            var baseStations = new StringCollection();
            foreach (string station in settings.BaseStations)
                baseStations.Add(station);
            try
            {
                settings.ReactivateVariant = "variant under test";
                settings.MaxLogRecords = 1234;
                SettingsManager.Save();
                // A collection changed in place raises no PropertyChanged (EbsController adds base
                // stations so); Save has to find the change by comparing with the saved file.
                settings.BaseStations.Add("EBS50:10.0.0.9:443");
                SettingsManager.Save();

                // Changes all three values without saving, so the reload has to bring back the
                // saved values in place of these.
                settings.ReactivateVariant = "not saved";
                settings.MaxLogRecords = 1;
                // Replaces the collection with a new empty one, so the added station can only come
                // back from the file.
                settings.BaseStations = new StringCollection();
                SettingsManager.LoadFromJsonIfPresent();

                Assert.Equal("variant under test", settings.ReactivateVariant);
                Assert.Equal(1234m, settings.MaxLogRecords);
                Assert.Contains("EBS50:10.0.0.9:443", settings.BaseStations.Cast<string>());
            }
            finally
            {
                // later tests load the same settings file
                settings.ReactivateVariant = variant;
                settings.MaxLogRecords = maxLogRecords;
                settings.BaseStations = baseStations;
                SettingsManager.Save();
            }
        }
    }
}
