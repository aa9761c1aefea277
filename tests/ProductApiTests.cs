/*
 * Changes products through EslService and checks both the in-memory table and the CSV file behind
 * it. Each test writes its own product file with ProductFile and disposes it at the end of its
 * using block. PutProducts only inserts, while PostProducts also updates. ChangeProduct answers
 * with a plain sentence instead of a Result.
 */
using System.Data;
using System.IO;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// Products created, changed, read and deleted through EslService; with the writeable
    /// ManualCSV source every change is written back to Output/dbase.csv.
    /// </summary>
    [Collection("Engine")]
    public class ProductApiTests
    {
        private readonly EslService _service;

        public ProductApiTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        /// <summary>
        /// Clone copies the product table's columns but none of its rows. The columns are made
        /// writable so a row can be added even where the live table marks them read-only. Values go
        /// in column order: id, description, price.
        /// </summary>
        private static DataTable Upload(string id, string description, string price)
        {
            DataTable table = TableHelper.Products.Clone();
            foreach (DataColumn column in table.Columns)
                column.ReadOnly = false;
            table.Rows.Add(id, description, price);
            return table;
        }

        [Fact]
        public void Products_changed_through_the_api_are_written_to_the_source_and_come_back_on_reload()
        {
            using (new ProductFile("ID;DESCRIPTION;PRICE", "7201;Apples;1.99", "7202;Pears;2.49"))
            {
                Assert.Equal("OK", _service.PutProducts(Upload("7203", "Plums", "0.99")).Result);
                // ChangeProduct returns its text directly and quotes the new value.
                Assert.Equal("Article 7201 field PRICE changed to \"1.49\"", _service.ChangeProduct("7201", "PRICE", "1.49"));
                Assert.Equal("OK", _service.DeleteProduct("7202").Result);

                // Reloading from the CSV shows the changes were written to the file and not only
                // held in memory.
                ProductTableHelper.ReloadProductData(DataRefreshMethod.ManualCSV, out _);
                Assert.Equal("1.49", _service.GetProduct("7201").Rows[0]["PRICE"]);
                Assert.Equal("Plums", _service.GetProduct("7203").Rows[0]["DESCRIPTION"]);
                Assert.Null(_service.GetProduct("7202"));
                // The file keeps its header and semicolon separator; the deleted row is gone and
                // the new one is appended.
                Assert.Equal(new[] { "ID;DESCRIPTION;PRICE", "7201;Apples;1.49", "7203;Plums;0.99" }, File.ReadAllLines(ProductFile.Path));
            }
        }

        [Fact]
        public void Put_only_creates_post_also_updates_and_unknown_products_are_reported()
        {
            using (new ProductFile("ID;DESCRIPTION;PRICE", "7201;Apples;1.99"))
            {
                // Put on an existing id fails on the key constraint, and the row is left
                // unchanged, as checked below.
                Assert.StartsWith("New value for the key (7201) is not unique", _service.PutProducts(Upload("7201", "Other", "9.99")).Result);
                // This combination of the two flags is refused as incorrect use.
                Assert.StartsWith("Incorrect use", _service.ProductUpload(Upload("7201", "Other", "9.99"), true, true).Result);
                Assert.Equal("Apples", _service.GetProduct("7201").Rows[0]["DESCRIPTION"]);

                Assert.Equal("OK", _service.PostProducts(Upload("7201", "Green apples", "2.19")).Result);
                Assert.Equal("Green apples", _service.GetProduct("7201").Rows[0]["DESCRIPTION"]);

                Assert.Equal("Could not find article 7299", _service.ChangeProduct("7299", "PRICE", "1"));
                Assert.Equal("Product not found: 7299", _service.DeleteProduct("7299").Result);
            }
        }

        [Fact]
        public void A_change_that_cannot_be_stored_is_answered_with_its_error()
        {
            using (new ProductFile("ID;DESCRIPTION;PRICE", "7201;Apples;1.99", "7202;Pears;2.49"))
            {
                // An unknown column and a duplicate id are both refused, and the row keeps its
                // earlier values.
                Assert.StartsWith("Errors in your input", _service.ChangeProduct("7201", "WEIGHT", "1"));
                Assert.StartsWith("New value for the key (7202) is not unique", _service.ChangeProduct("7201", "ID", "7202"));
                Assert.Equal("Apples", _service.GetProduct("7201").Rows[0]["DESCRIPTION"]);
            }
        }
    }
}
