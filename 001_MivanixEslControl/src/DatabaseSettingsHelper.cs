/*
 * Builds a complete DatabaseSettings from the flat values in Properties.Settings.Default and
 * stores it in DatabaseSettings.Test, leaving DatabaseSettings.Default alone. The data and logging
 * connections share the same server, port, credentials and database, and differ only in the format
 * setting each one reads. InitializeDatabaseSettingsTestForDbWizard first rebuilds Test this way
 * and then borrows the backup and template connections from Default, so Default must already be
 * set before it is called.
 */
using System;
using static Mivanix.EslControl.Properties.Settings;

namespace Mivanix.EslControl
{
    public class DatabaseSettingsHelper
    {
        public static void InitializeDatabaseSettingsTest()
        {
            DatabaseSettings settings = new DatabaseSettings();
            // When DbFormat equals ODBC_ODBC, SqlFormat takes OdbcFormat as the dialect while
            // SqlConnectionFormat keeps ODBC_ODBC as the transport. Otherwise both take DbFormat.
            // The decimal setting is cast to int and then to DBaseType. In the Ssh block, HostName
            // and UserName store null as given, but the Password setter turns null into "".
            settings.DataConnection = new Connection()
            {
                Sql = new Sql()
                {
                    SqlFormat = (DBaseType)(int)(Default.DbFormat == (decimal)DBaseType.ODBC_ODBC ? Default.OdbcFormat : Default.DbFormat),
                    SqlConnectionFormat = (DBaseType)(int)Default.DbFormat,
                    ServerName = Default.SqlServer,
                    InitPort = Default.SqlPort, // sets Port too; a stored initPort of 0 would clear Port on reading
                    UserName = Default.SqlUserId,
                    Password = Default.SqlPassword,
                    Database = Default.SqlDatabase,
                    ConnectionMethod = ConnectionMethod.TCP_IP,
                },
                Ssh = new Ssh()
                {
                    HostName = null,
                    UserName = null,
                    Password = null,
                }
            };

            // Mirrors the data connection. The only difference is that both format choices read
            // LogDbFormat instead of DbFormat.
            settings.LoggingConnection = new Connection()
            {
                Sql = new Sql()
                {
                    SqlFormat = (DBaseType)(int)(Default.LogDbFormat == (decimal)DBaseType.ODBC_ODBC ? Default.OdbcFormat : Default.LogDbFormat),
                    SqlConnectionFormat = (DBaseType)(int)Default.LogDbFormat,
                    ServerName = Default.SqlServer,
                    InitPort = Default.SqlPort, // sets Port too; a stored initPort of 0 would clear Port on reading
                    UserName = Default.SqlUserId,
                    Password = Default.SqlPassword,
                    Database = Default.SqlDatabase,
                    ConnectionMethod = ConnectionMethod.TCP_IP,
                },
                Ssh = new Ssh()
                {
                    HostName = null,
                    UserName = null,
                    Password = null,
                }
            };

            settings.Settings = new _Settings()
            {
                RequireDatabaseOnStartUp = true,
                DeleteDataFileAfterSFTPTransfer = false,
                OverwriteLocalChanges = Mivanix.EslControl.OverwriteLocalChanges.IfChanged,
                FieldSeparatorChar = Default.FieldSeparator,

                Data = new Data()
                {
                    RefreshMethod = Default.DbFormat == (decimal)DBaseType.TXT_CSV ? DataRefreshMethod.ManualCSV : DataRefreshMethod.SQL,
                    RefreshSchedule = new DataRefreshSchedule()
                    {
                        Interval = TimeSpan.FromSeconds(Default.SqlProcessStagingInterval),
                    },
                    PrimaryKey = new[] { string.IsNullOrWhiteSpace(Default.SqlBarcodeField) ? Default.SqlIdField : Default.SqlBarcodeField },
                    Option = Default.LoadOnlyLinkedProducts ? DataOption.NoCaching : DataOption.Default,
                    Writeable = !Default.ReadOnlyProductTable,
                    Columns = new Columns()
                    {
                        Id = Default.SqlIdField,
                        Barcode = string.IsNullOrWhiteSpace(Default.SqlBarcodeField) ? null : Default.SqlBarcodeField,
                        Description = Default.SqlDescriptionField,
                    },
                },

                Tables = new TableNames()
                {
                    Data = Default.SqlProductTable ?? "products",
                    DataStaging = Default.SqlProductStagingTable ?? "products_staging",
                    LinkedData = Default.SqlLinkedProductTable ?? "products_linked",
                    Link = Default.SqlLinkTable ?? "links",
                    LinkStaging = Default.SqlLinkStagingTable ?? "links_staging",
                    User = Default.SqlUserTable ?? "users",
                    Role = Default.SqlRoleTable ?? "roles",
                    Notification = Default.SqlNotificationsTable ?? "notifications",
                    UnmarkedNotification = Default.SqlUnmarkedNotificationsTable ?? "unmarkednotifications",
                    Image = Default.SqlImageTable ?? "images",
                    Keys = Default.SqlKeysTable ?? "keys",
                    EbsStatus = Default.SqlBaseStationTable ?? "basestationstatus",
                    EslStatus = Default.SqlEslStatusTable ?? "labelstatus",
                    LogMessage = Default.SqlLogMessageTable ?? "esllog",
                    ChangeLog = Default.SqlChangeLogTable ?? "changelog",
                    EventLog = Default.SqlEventLogTable ?? "eventlog",
                    EventAction = Default.SqlEventActionTable ?? "event_actions"
                },
            };

            DatabaseSettings.Test = settings;
        }

        /// <summary>
        /// The backup and template connections are assigned by reference, so Test and Default then
        /// share those Connection objects.
        /// </summary>
        public static void InitializeDatabaseSettingsTestForDbWizard()
        {
            InitializeDatabaseSettingsTest();
            DatabaseSettings.Test.BackupConnection = DatabaseSettings.Default.BackupConnection;
            DatabaseSettings.Test.TemplateConnection = DatabaseSettings.Default.TemplateConnection;
        }
    }
}
