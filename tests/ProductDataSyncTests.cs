/*
 * Checks how the product table follows its CSV source: a reload replaces the rows with the file's,
 * a missing file or duplicate keys mark the sync Failed, an edit made while the source is not
 * writeable survives later reloads, and an SFTP connection test reports why it fails. Each test
 * writes its source inside a ProductFile block.
 */
using System.Data;
using System.IO;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// The product table follows its source, here the default ManualCSV source (Output/dbase.csv).
    /// </summary>
    [Collection("Engine")]
    public class ProductDataSyncTests
    {
        private readonly EngineFixture _engine;

        public ProductDataSyncTests(EngineFixture engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Comma-joins each row's values and space-joins the rows in table order: 7001/Apples/1.49
        /// and 7003/Plums/0.99 give "7001,Apples,1.49 7003,Plums,0.99".
        /// </summary>
        private static string Rows() => string.Join(" ", TableHelper.Products.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));

        [Fact]
        public void A_reload_takes_the_products_of_the_changed_source_file()
        {
            using (new ProductFile("ID;DESCRIPTION;PRICE", "7001;Apples;1.99", "7002;Pears;2.49"))
            {
                // 7002 is gone, 7001 takes the new price and 7003 is added, so a reload replaces
                // the table rather than merging into it.
                Assert.True(ProductFile.Load("ID;DESCRIPTION;PRICE", "7001;Apples;1.49", "7003;Plums;0.99"));
                Assert.Equal(ProductSyncStatus.Succeeded, ProductSyncResult.Latest.Status);
                Assert.Equal("7001,Apples,1.49 7003,Plums,0.99", Rows());
                Assert.Equal("Plums", _engine.Service.GetProduct("7003").Rows[0]["DESCRIPTION"]);
            }
        }

        [Fact]
        public void A_missing_source_keeps_the_products_and_a_bad_one_drops_its_duplicate_keys()
        {
            using (new ProductFile("ID;DESCRIPTION;PRICE", "7001;Apples;1.99"))
            {
                File.Delete(ProductFile.Path);
                // With the file deleted the reload returns false and the table keeps its last
                // rows.
                Assert.False(ProductTableHelper.ReloadProductData(DataRefreshMethod.ManualCSV, out _));
                Assert.Equal(ProductSyncStatus.Failed, ProductSyncResult.Latest.Status);
                Assert.Equal("7001,Apples,1.99", Rows());

                // Two rows share ID 7001; the sync is Failed, yet the table holds the first 7001
                // row and 7002, with the second 7001 dropped.
                ProductFile.Load("ID;DESCRIPTION;PRICE", "7001;Apples;1.99", "7001;Apples again;2.99", "7002;Pears;2.49");
                Assert.Equal(ProductSyncStatus.Failed, ProductSyncResult.Latest.Status);
                Assert.Equal("7001,Apples,1.99 7002,Pears,2.49", Rows());
            }
        }

        [Fact]
        public void An_edit_on_a_read_only_source_is_kept_locally_over_later_reloads()
        {
            Data data = DatabaseSettings.Default.Settings.Data;
            using (new ProductFile("ID;DESCRIPTION;PRICE", "7101;Apples;1.99", "7102;Pears;2.49"))
            {
                // Not writeable: edits must stay local instead of going back to the file.
                data.Writeable = false;
                try
                {
                    _engine.Service.ChangeProduct("7101", "PRICE", "1.49");
                    Assert.DoesNotContain("1.49", File.ReadAllText(ProductFile.Path));

                    ProductFile.Load("ID;DESCRIPTION;PRICE", "7101;Apples;1.99", "7102;Pears;2.59");
                    // The local price 1.49 for 7101 outlasts the reload, while 7102 takes the
                    // file's new 2.59.
                    Assert.Equal("7101,Apples,1.49 7102,Pears,2.59", Rows());
                }
                finally
                {
                    data.Writeable = true;
                    // Drops the locally kept edits so the source's values apply again.
                    ProductTableHelper.DeleteLocalTables();
                }
            }
        }

        [Fact]
        public void An_sftp_source_test_with_a_bad_fingerprint_or_no_user_answers_false_with_the_reason()
        {
            // A fingerprint that is only "SHA256:" is refused with the localized
            // invalid-fingerprint message.
            var badFingerprint = new Connection { Ssh = new Ssh { HostName = "localhost", UserName = "esl", VerifyHostKey = true, HostKeyFingerprint = "SHA256:" } };
            Assert.False(SftpHelper.TestConnection(badFingerprint, out string message));
            Assert.Equal(Languages.Strings.SftpHostKeyFingerprintInvalid, message);
            // With no user name the test fails with a message naming the username.
            Assert.False(SftpHelper.TestConnection(new Connection { Ssh = new Ssh { HostName = "localhost" } }, out message));
            Assert.Contains("username", message);
        }
    }
}
