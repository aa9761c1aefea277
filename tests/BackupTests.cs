using System.IO;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    [Collection("Engine")]
    public class BackupTests
    {
        public BackupTests(EngineFixture engine)
        {
        }

        [Fact]
        public void A_backup_brings_back_the_users_removed_after_it()
        {
            AccountTableHelper.CreateUser("Bert", "pw", 2, "Admin");
            string zip = Path.Combine(DataFolder.Root, "backup_test.zip");
            try
            {
                using (MemoryStream backup = ImportExportHelper.ExportBackup())
                    File.WriteAllBytes(zip, backup.ToArray());

                AccountTableHelper.DeleteUser("Bert");
                Assert.True(ImportExportHelper.ImportBackup(zip, false, false, out _));

                AccountTableHelper.ReadUserTable();
                Assert.Equal((PermissionFlags)2, AccountTableHelper.VerifyUser("Bert", "pw"));
            }
            finally
            {
                AccountTableHelper.DeleteUser("Bert");
            }
        }
    }
}
