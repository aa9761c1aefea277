/*
 * Tests the engine's product refresh and logging recovery on the one engine the Engine collection
 * shares. Each test changes parts of DatabaseSettings.Default or the saved settings, then puts
 * them back in finally, because later tests run on the same engine. A database that comes up after
 * the start is imitated with a loopback port. Nothing listens on that port until Forward starts
 * relaying it to the real PostgreSQL or MariaDB server. StartLogging repeats the start's logging
 * steps, and it is used both to set up a first run and to restore the saved connection afterward.
 */
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EslNetworkController;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary> Product refresh from an SQL source or API CSV, and the logging connection's recovery (EslDatabaseWatcher). </summary>
    [Collection("Engine")]
    public class EslDatabaseWatcherTests
    {
        /// <summary>
        /// The EslService of the shared EngineFixture, used by Station to add the base station and
        /// link labels.
        /// </summary>
        private readonly EslService _service;

        /// <summary>
        /// xUnit passes in the collection fixture, so every test in the class works on the same
        /// started engine.
        /// </summary>
        public EslDatabaseWatcherTests(EngineFixture engine)
        {
            _service = engine.Service;
        }

        [Fact]
        public void One_refresh_picks_up_a_product_changed_in_the_sql_source()
        {
            DatabaseSettings settings = DatabaseSettings.Default;
            Data data = settings.Settings.Data;
            // A tuple of the four values the test replaces, so finally can restore them all in one
            // assignment.
            var saved = (settings.DataConnection, data.RefreshMethod, data.Option, settings.Settings.Tables.Data);
            // An SQLite database named "watched" in the data folder serves as the SQL product
            // source.
            settings.DataConnection = new Connection { Sql = new Sql { SqlFormat = DBaseType.SQLite, SqlConnectionFormat = DBaseType.SQLite, Database = Path.Combine(DataFolder.Root, "watched") } };
            (data.RefreshMethod, data.Option, settings.Settings.Tables.Data) = (DataRefreshMethod.SQL, DataOption.Default, "watched_products");
            try
            {
                // The source table must exist before the first Refresh reads it.
                DatabaseHelper.CreateSqlTable("watched_products", "[ID] VARCHAR(40) NOT NULL PRIMARY KEY,[NAME] VARCHAR(40)");
                // The fully qualified name is built once, because Write puts it into raw SQL
                // through string.Format.
                string table = DatabaseHelper.GetFullyQualifiedTableName("watched_products");
                // Each write opens its own DbConn and passes W1 and the name as @ parameters.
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
                // Reloads products with the restored method, so the next test does not see W1.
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
            // A separate SQLite database "legacy"; the Legacy option adds the staging table set on
            // the next line.
            settings.DataConnection = new Connection { Sql = new Sql { SqlFormat = DBaseType.SQLite, SqlConnectionFormat = DBaseType.SQLite, Database = Path.Combine(DataFolder.Root, "legacy") } };
            (data.RefreshMethod, data.Option, tables.Data, tables.DataStaging) = (DataRefreshMethod.SQL, DataOption.Legacy, "legacy_products", "legacy_products_staging");
            try
            {
                DatabaseHelper.CreateSqlTable("legacy_products", "[ID] VARCHAR(40) NOT NULL PRIMARY KEY,[NAME] VARCHAR(40)");
                using (var db = new DbConn(settings.DataConnection))
                    db.ExecuteNonQuery($"INSERT INTO {DatabaseHelper.GetFullyQualifiedTableName("legacy_products")} ([ID],[NAME]) VALUES ('L1','old')", null, false);
                // Loads L1 with "old" into the product table before it is edited.
                EslDatabaseWatcher.Refresh();

                ProductTableHelper.GetRealRow("L1")["NAME"] = "new";
                // In Legacy mode, saving puts the edit into the staging table only, and the main
                // table keeps "old".
                ProductTableHelper.SaveData(Properties.Settings.Default.NormalizedOutputFolder, ProductTableHelper.ProductTable);
                Assert.Single(DatabaseHelper.GetSqlTable("legacy_products_staging").Rows);
                Assert.Equal("old", DatabaseHelper.GetSqlTable("legacy_products").Rows[0]["NAME"]);

                // One refresh moves the staged row into the main table, empties staging and leaves
                // the edit in memory.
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

        [Fact]
        public void Api_csv_refreshes_ask_for_the_changes_since_the_last_download_between_full_downloads()
        {
            DatabaseSettings settings = DatabaseSettings.Default;
            Data data = settings.Settings.Data;
            var saved = (settings.DataConnection, data.RefreshMethod);
            // Holds the request line of each HTTP request, which is where the modified_since query
            // shows.
            var queries = new List<string>();
            // Port 0 lets the system pick a free port, read back on the next lines.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            // A minimal HTTP server: it reads the request line, skips the headers up to the blank
            // line, replies with one CSV row and closes.
            Task.Run(async () =>
            {
                const string csv = "ID;DESCRIPTION;GROUP;FROMPRICE;PRICE\r\n4711;Apples;Fruit;2.49;1.99\r\n";
                while (true)
                {
                    using TcpClient client = await server.AcceptTcpClientAsync();
                    var reader = new StreamReader(client.GetStream());
                    queries.Add(reader.ReadLine());
                    // Stops at the empty line that ends the headers, or at end of stream when
                    // ReadLine returns null.
                    while (reader.ReadLine() is { Length: > 0 }) { }
                    // Content-Length uses csv.Length, which equals the byte count because the text
                    // is ASCII.
                    byte[] reply = System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nDate: {DateTime.UtcNow:R}\r\nContent-Length: {csv.Length}\r\nConnection: close\r\n\r\n{csv}");
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            });
            // CompleteReloadInterval 1 sets how often full downloads fall between incremental ones
            // in this test.
            settings.DataConnection = new Connection { ApiCsv = new ApiCsv { HostName = $"http://127.0.0.1:{port}/products.csv", CompleteReloadInterval = 1 } };
            data.RefreshMethod = DataRefreshMethod.ApiCsv;
            // no connection checks meanwhile: they ask the same address
            EslDatabaseWatcher.Pause();
            try
            {
                // The product file holds only the header while the three refreshes run; Dispose
                // restores the earlier file and reloads it.
                using (new ProductFile("ID;DESCRIPTION;GROUP;FROMPRICE;PRICE"))
                {
                    // The counter is reset so that the first refresh is a full download.
                    ApiCsvHelper.CurrentReloadCounter = -1;
                    for (int i = 0; i < 3; i++)
                        EslDatabaseWatcher.Refresh();
                }
            }
            finally
            {
                (settings.DataConnection, data.RefreshMethod) = saved;
                // Resume(false) lets connection checks run again after Pause.
                EslDatabaseWatcher.Resume(false);
                server.Stop();
            }
            // Expected requests: full download, then changes since that download, then full again.
            Assert.Equal(new[] { false, true, false }, queries.Select(q => q.Contains("?modified_since=")));
        }

        [Fact]
        public void A_label_change_held_in_memory_is_written_before_a_logging_check_reads_the_table_again()
        {
            using (var station = new Station(_service))
            {
                // The label is linked and associated before the watcher is stopped.
                string mac = station.Link("B2000801");
                // With the watcher stopped, the poll interval change can only be held in memory.
                EslDatabaseWatcher.Stop();
                Assert.Equal("OK", _service.SetEslProperty(mac, "POLL_INTERVAL", new[] { "47" }).Result);
                // a start checks the connections at its first tick
                EslDatabaseWatcher.Start();
                // Waits up to 10 seconds for the status table row of this MAC to show 47, meaning
                // the held change was written.
                Assert.True(Station.WaitFor(() => DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.EslStatus, "[POLL_INTERVAL]", $"[MAC]='{mac}'")
                    .Rows.Cast<DataRow>().Any(row => Convert.ToInt32(row[0]) == 47), 10000));
            }
        }

        [Theory]
        [InlineData("PgSQL")]
        [InlineData("MariaDB")]
        public void A_logging_database_down_at_the_start_is_read_and_written_once_it_is_up(string engine)
        {
            // Server builds a new Sql on each call, so moving this one to a local port affects no
            // other test.
            Sql sql = DatabaseHelperTests.Server(engine);
            if (sql == null)
                return;
            DatabaseSettings settings = DatabaseSettings.Default;
            Connection saved = settings.LoggingConnection;
            // Saved so finally can restore the status table interval changed below.
            int interval = Properties.Settings.Default.SqlUpdateIntervalStatusTables;
            // the database is reached through a port nothing listens on until it "comes up"
            (string host, int port) = (sql.ServerName, sql.Port);
            (sql.ServerName, sql.Port) = ("127.0.0.1", FreePort());
            // Created but not started, so connections to the port are refused until Forward starts
            // it.
            var proxy = new TcpListener(IPAddress.Loopback, sql.Port);
            try
            {
                // the start's logging steps (EslController.Start) with the database down
                EslDatabaseWatcher.Stop();
                // The start's logging steps run against the unreachable port, so the logging
                // connection is marked not OK.
                settings.LoggingConnection = new Connection { Sql = sql };
                LogTableHelper.InitLogging(false);
                Assert.False(LogTableHelper.LoggingConnectionOK);

                // From here on, the local port relays to the real server: the database has come
                // up.
                Forward(proxy, host, port);
                // Interval 1 so the watcher rechecks the logging connection within the wait below.
                Properties.Settings.Default.SqlUpdateIntervalStatusTables = 1;
                EslDatabaseWatcher.Start();
                // Waits up to 20 seconds for the connection to be OK and for no recovery work to
                // be pending.
                Assert.True(Station.WaitFor(() => LogTableHelper.LoggingConnectionOK && !LogTableHelper.LoggingRecoveryPending, 20000));
                // A GUID makes the message unique, so the search finds this entry and no older
                // one.
                string word = "recovered" + Guid.NewGuid().ToString("N");
                EslController.LogUserAction("Tester", word);
                Assert.Equal(word, LoggingTests.Search(LogTableHelper.LoggingTables.ChangeLog, word)["MESSAGE"]);
            }
            finally
            {
                // Restore order: stop the watcher, restore the interval, restart logging on the
                // saved connection, then start the watcher again.
                EslDatabaseWatcher.Stop();
                Properties.Settings.Default.SqlUpdateIntervalStatusTables = interval;
                StartLogging(saved);
                EslDatabaseWatcher.Start();
                proxy.Stop();
            }
        }

        [Theory]
        [InlineData("PgSQL")]
        [InlineData("MariaDB")]
        public void A_price_dropped_while_the_logging_database_is_down_at_the_start_shows_on_its_label_once_it_is_up(string engine)
        {
            Sql sql = DatabaseHelperTests.Server(engine);
            if (sql == null)
                return;
            DatabaseSettings settings = DatabaseSettings.Default;
            Connection saved = settings.LoggingConnection;
            // Both template settings are read so the default template can be restored in finally.
            string folder = Properties.Settings.Default.NormalizedTemplateFolder, selection = Properties.Settings.Default.DefaultTemplateFile;
            // a template that shows the description and price as a QR code
            File.WriteAllText(Path.Combine(folder, "w-price.xml"), "<EslLayoutInfo><EslTemplate><Object><Barcode><X>10</X><Y>10</Y><Width>108</Width><Height>108</Height>"
                + "<Content>%1% %4%</Content><Type>34</Type></Barcode></Object><Variant>B</Variant><Width>296</Width><Height>128</Height></EslTemplate></EslLayoutInfo>");
            // The default template selection points to w-price.xml, whose QR code shows
            // description and price.
            File.WriteAllText(Path.Combine(folder, "w-selection.xml"), "<EslLayoutInfo><EslTemplate><Variant>B</Variant><FileName>w-price.xml</FileName></EslTemplate></EslLayoutInfo>");
            Properties.Settings.Default.DefaultTemplateFile = "w-selection.xml";
            // Reads the label's stored image and decodes its QR text; null when no image is stored
            // or no code is found.
            string Shown(string mac)
            {
                if (!ImageTableHelper.GetImageFromDatabase(new MAC_Address(mac), out DataRow row))
                    return null;
                using (SkiaSharp.SKBitmap image = SkiaSharp.SKBitmap.Decode((byte[])row["Image"]))
                    return Barcodes.Read(image, ZXing.BarcodeFormat.QR_CODE);
            }
            // A second Sql from Server, so sql keeps the real address for the first run and for
            // Forward.
            Sql down = DatabaseHelperTests.Server(engine);
            (down.ServerName, down.Port) = ("127.0.0.1", FreePort());
            // Not started, so the port refuses connections until Forward.
            var proxy = new TcpListener(IPAddress.Loopback, down.Port);
            try
            {
                using (new ProductFile("ID;DESCRIPTION;GROUP;FROMPRICE;PRICE", "2501;Apples;Fruit;2.49;1.99", "2502;Pears;Fruit;3.49;2.99"))
                using (var station = new Station(_service))
                {
                    // a first run with the logging database up: the labels' links and images are kept there
                    EslDatabaseWatcher.Stop();
                    // A first run on the reachable database, so the links and images of both
                    // labels are stored there.
                    StartLogging(new Connection { Sql = sql });
                    station.Link("B2002501", "2501");
                    station.Link("B2002502", "2502");
                    // Both labels show their first prices before the status is written.
                    Assert.True(Station.WaitFor(() => Shown("B2002501") == "Apples 1.99" && Shown("B2002502") == "Pears 2.99", 20000));
                    // Writes the status tables to the reachable database before the next start is
                    // imitated.
                    DatabaseHelper.UpdateStatusTables(true);

                    // the next start, its links not read: the database is reached through a port nothing listens on until it "comes up"
                    StartLogging(saved);
                    // The next start: logging goes to the unreachable port and is marked not OK.
                    settings.LoggingConnection = new Connection { Sql = down };
                    LogTableHelper.InitLogging(false);
                    Assert.False(LogTableHelper.LoggingConnectionOK);
                    // A file drop lowers only the price of 2501 while the logging database is
                    // down.
                    StartAndFileDropTests.Drop("w-price.csv", "ID;DESCRIPTION;GROUP;FROMPRICE;PRICE", "2501;Apples;Fruit;2.49;0.55");
                    // The new price reaches the in-memory product table even with logging down.
                    Assert.True(Station.WaitFor(() => ProductTableHelper.GetRealRow("2501")?["PRICE"].ToString() == "0.55"));

                    // The database comes up: the proxy relays to the real server.
                    Forward(proxy, sql.ServerName, sql.Port);
                    EslDatabaseWatcher.Start();
                    Assert.True(Station.WaitFor(() => LogTableHelper.LoggingConnectionOK && !LogTableHelper.LoggingRecoveryPending, 20000));
                    // The image of 2501 must show the lower price once logging recovers. Shown is
                    // passed as the message if the wait fails.
                    Assert.True(Station.WaitFor(() => Shown("B2002501") == "Apples 0.55", 20000), Shown("B2002501"));
                    // The label whose product did not change keeps its old image.
                    Assert.Equal("Pears 2.99", Shown("B2002502"));
                }
            }
            finally
            {
                EslDatabaseWatcher.Stop();
                Properties.Settings.Default.DefaultTemplateFile = selection;
                StartLogging(saved);
                EslDatabaseWatcher.Start();
                proxy.Stop();
            }
        }

        /// <summary> The start's logging steps (EslController.Start) on the connection, its tables and links read. </summary>
        private static void StartLogging(Connection connection)
        {
            // Same order as the start: set the connection, set up logging, read the status tables,
            // then reload the links.
            DatabaseSettings.Default.LoggingConnection = connection;
            LogTableHelper.InitLogging(false);
            DatabaseHelper.ReadStatusTables();
            LinkTableHelper.ReloadLinks(true);
        }

        /// <summary> The database "comes up": the proxy port forwards each connection to the server. </summary>
        private static void Forward(TcpListener proxy, string host, int port)
        {
            // Listening starts only now, so earlier connection attempts to the port were refused.
            proxy.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    // For each client, a connection to the real server is opened and bytes are
                    // copied both ways without awaiting, so the loop can accept the next client at
                    // once.
                    TcpClient client = await proxy.AcceptTcpClientAsync(), server = new TcpClient(host, port);
                    _ = client.GetStream().CopyToAsync(server.GetStream());
                    _ = server.GetStream().CopyToAsync(client.GetStream());
                }
            });
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port, which is read back and released;
            // the number is free only at the moment it is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
