using System.IO;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// J1: the settings step of the boot normalises the database formats, encrypts passwords and
    /// keeps DatabaseSettings.json in the config folder.
    /// </summary>
    [Collection("Engine")]
    public class BootTests
    {
        public BootTests(EngineFixture engine)
        {
        }

        [Fact]
        public void Boot_normalises_formats_and_encrypts_a_plain_password_once()
        {
            Settings settings = Settings.Default;
            string password = settings.SqlPassword, database = settings.SqlDatabase;
            try
            {
                settings.SqlPassword = "secret";
                settings.LogDbFormat = 0;
                settings.SqlDatabase = "";
                SettingsManager.Save();
                EslController.InitSettings();

                Assert.StartsWith("AES:", settings.SqlPassword);
                string encrypted = settings.SqlPassword;
                Assert.Equal("secret", settings.SqlPassword.DecryptString().ToInsecureString());
                Assert.Equal((decimal)DBaseType.SQLite, settings.LogDbFormat);
                Assert.Equal("esl", settings.SqlDatabase);
                Assert.True(File.Exists(DatabaseSettings.FilePath));

                EslController.InitSettings();
                Assert.Equal(encrypted, settings.SqlPassword);
            }
            finally
            {
                settings.SqlPassword = password;
                settings.SqlDatabase = database;
                SettingsManager.Save();
            }
        }
    }
}
