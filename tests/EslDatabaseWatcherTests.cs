using System.IO;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> Product refresh from an SQL source (EslDatabaseWatcher). </summary>
    [Collection("Engine")]
    public class EslDatabaseWatcherTests
    {
        public EslDatabaseWatcherTests(EngineFixture engine)
        {
        }

        [Fact]
        public void One_refresh_picks_up_a_product_changed_in_the_sql_source()
        {
            DatabaseSettings settings = DatabaseSettings.Default;
            Data data = settings.Settings.Data;
            var saved = (settings.DataConnection, data.RefreshMethod, data.Option, settings.Settings.Tables.Data);
            settings.DataConnection = new Connection { Sql = new Sql { SqlFormat = DBaseType.SQLite, SqlConnectionFormat = DBaseType.SQLite, Database = Path.Combine(DataFolder.Root, "watched") } };
            (data.RefreshMethod, data.Option, settings.Settings.Tables.Data) = (DataRefreshMethod.SQL, DataOption.Default, "watched_products");
            try
            {
                DatabaseHelper.CreateSqlTable("watched_products", "[ID] VARCHAR(40) NOT NULL PRIMARY KEY,[NAME] VARCHAR(40)");
                string table = DatabaseHelper.GetFullyQualifiedTableName("watched_products");
                void Write(string sql, string name)
                {
                    using (var db = new DbConn(settings.DataConnection))
                        db.ExecuteNonQuery(string.Format(sql, table), new Dictionary<string, string> { { "@id", "W1" }, { "@name", name } }, false);
                }
                Write("INSERT INTO {0} ([ID],[NAME]) VALUES (@id,@name)", "old");
                EslDatabaseWatcher.Refresh();
                Write("UPDATE {0} SET [NAME]=@name WHERE [ID]=@id", "new");
                EslDatabaseWatcher.Refresh();
                Assert.Equal("new", ProductTableHelper.GetRealRow("W1")?["NAME"]);
            }
            finally
            {
                (settings.DataConnection, data.RefreshMethod, data.Option, settings.Settings.Tables.Data) = saved;
                ProductTableHelper.ReloadProductData(data.RefreshMethod, out _);
            }
        }

        [Fact]
        public void An_edit_saved_in_legacy_mode_reaches_the_product_table_through_staging_in_one_refresh()
        {
            DatabaseSettings settings = DatabaseSettings.Default;
            Data data = settings.Settings.Data;
            TableNames tables = settings.Settings.Tables;
            var saved = (settings.DataConnection, data.RefreshMethod, data.Option, tables.Data, tables.DataStaging);
            settings.DataConnection = new Connection { Sql = new Sql { SqlFormat = DBaseType.SQLite, SqlConnectionFormat = DBaseType.SQLite, Database = Path.Combine(DataFolder.Root, "legacy") } };
            (data.RefreshMethod, data.Option, tables.Data, tables.DataStaging) = (DataRefreshMethod.SQL, DataOption.Legacy, "legacy_products", "legacy_products_staging");
            try
            {
                DatabaseHelper.CreateSqlTable("legacy_products", "[ID] VARCHAR(40) NOT NULL PRIMARY KEY,[NAME] VARCHAR(40)");
                using (var db = new DbConn(settings.DataConnection))
                    db.ExecuteNonQuery($"INSERT INTO {DatabaseHelper.GetFullyQualifiedTableName("legacy_products")} ([ID],[NAME]) VALUES ('L1','old')", null, false);
                EslDatabaseWatcher.Refresh();

                ProductTableHelper.GetRealRow("L1")["NAME"] = "new";
                ProductTableHelper.SaveData(Properties.Settings.Default.NormalizedOutputFolder, ProductTableHelper.ProductTable);
                Assert.Single(DatabaseHelper.GetSqlTable("legacy_products_staging").Rows);
                Assert.Equal("old", DatabaseHelper.GetSqlTable("legacy_products").Rows[0]["NAME"]);

                EslDatabaseWatcher.Refresh();
                Assert.Equal("new", DatabaseHelper.GetSqlTable("legacy_products").Rows[0]["NAME"]);
                Assert.Empty(DatabaseHelper.GetSqlTable("legacy_products_staging").Rows);
                Assert.Equal("new", ProductTableHelper.GetRealRow("L1")?["NAME"]);
            }
            finally
            {
                (settings.DataConnection, data.RefreshMethod, data.Option, tables.Data, tables.DataStaging) = saved;
                ProductTableHelper.ReloadProductData(data.RefreshMethod, out _);
            }
        }
    }
}
