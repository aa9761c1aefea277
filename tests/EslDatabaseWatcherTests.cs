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
    }
}
