/*
 * Exposes application settings as typed, nested groups: CSV import layout and folders, database
 * connection, table and field names, logging, and several groups that hold only plain fields, such
 * as GUI, NFC, templates and factory options. Properties in the CSV, SQL and Logging groups read
 * and write straight through to Properties.Settings.Default, so every instance sees the same
 * values and a write is visible to all readers at once. The public fields in the other groups hold
 * per-instance values with no settings backing. GUI.EslVisibleColumns turns the comma-separated
 * visible-columns setting into a sorted map from column names to localized captions.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using Mivanix.EslControl;
using Mivanix.EslControl.Languages;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Configurations instellingen voor database, export bestanden, log bestanden,
    /// connectie instellingen.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Instance value with no settings backing; the settings-backed database type is
        /// SQL.Connection.SqlFormat.
        /// </summary>
        public DBaseType DataBaseFormat { get; set; }

        public Configuration() { }

        /// <summary>
        /// These shared groups are created once, when the class is first used. Their properties
        /// forward to the settings store, so a new instance of the same nested class reads exactly
        /// the values these static instances show.
        /// </summary>
        public static CSV CsvSettings = new();
        public static SQL SqlSettings = new();
        public static Logging LogSettings = new();

        // Control set specific
        public class CSV
        {
            //     General CSV settings:
            readonly CsvFields _fields = new();
            /// <summary>
            /// Returns the same CsvFields object on every call; that object keeps no state of its
            /// own beyond the shared settings.
            /// </summary>
            public CsvFields Fields { get { return _fields; } }

            //     General CSV settings:
            readonly CsvFolders _folders = new();
            public CsvFolders Folder { get { return _folders; } }

            //     General CSV settings:
            readonly CsvOptions _options = new();
            public CsvOptions Options { get { return _options; } }

            public class CsvFields
            {
                //      CSV file column layout
                public int IdFieldNr
                {
                    // The stored column number is cast to int and read from settings on each
                    // access, so a change made through the setter shows up on the next read.
                    get { return (int)Properties.Settings.Default.IdFieldNr; }
                    set { Properties.Settings.Default.IdFieldNr = value; }
                }
                public int BarcodeFieldNr
                {
                    get { return (int)Properties.Settings.Default.BarcodeFieldNr; }
                    set { Properties.Settings.Default.BarcodeFieldNr = value; }
                }
                public int DescriptionFieldNr
                {
                    get { return (int)Properties.Settings.Default.DescriptionFieldNr; }
                    set { Properties.Settings.Default.DescriptionFieldNr = value; }
                }
                public int GroupFieldNr
                {
                    get { return (int)Properties.Settings.Default.GroupFieldNr; }
                    set { Properties.Settings.Default.GroupFieldNr = value; }
                }
                public int FromPriceFieldNr
                {
                    get { return (int)Properties.Settings.Default.FromPriceFieldNr; }
                    set { Properties.Settings.Default.FromPriceFieldNr = value; }
                }
                public int SellPriceFieldNr
                {
                    get { return (int)Properties.Settings.Default.SellPriceFieldNr; }
                    set { Properties.Settings.Default.SellPriceFieldNr = value; }
                }
            }

            // User specific
            public class CsvFolders
            {
                /// <summary>
                /// Folder paths are returned exactly as stored; nothing here checks that they exist
                /// or normalizes them.
                /// </summary>
                public string InputFolder
                {
                    // The CSV input file.
                    get { return Properties.Settings.Default.InputFolder; }
                    set { Properties.Settings.Default.InputFolder = value; }
                }
                public string OutputFolder
                {
                    // The EslControl.db (SQLite) result.
                    get { return Properties.Settings.Default.OutputFolder; }
                    set { Properties.Settings.Default.OutputFolder = value; }
                }
                public string ImageFolder
                {
                    // Optional foto’s
                    get { return Properties.Settings.Default.ImageFolder; }
                    set { Properties.Settings.Default.ImageFolder = value; }
                }
            }

            // Experimental
            public class CsvOptions
            {
                /// <summary>
                /// Stored as a single char, so a separator longer than one character cannot be
                /// expressed through this setting.
                /// </summary>
                public char FieldSeparator
                {
                    get { return Properties.Settings.Default.FieldSeparator; }
                    set { Properties.Settings.Default.FieldSeparator = value; }
                }
            }
        }
        public class SQL
        {
            /// <summary>
            /// This SqlConnection is the nested settings class declared below, not the ADO.NET
            /// connection type; this file does not import System.Data.SqlClient.
            /// </summary>
            readonly SqlConnection _connection = new();
            public SqlConnection Connection { get { return _connection; } }

            readonly SqlTables _tables = new();
            public SqlTables Tables { get { return _tables; } }

            readonly SqlFields _sqlFields = new();
            public SqlFields Fields { get { return _sqlFields; } }

            readonly SqlOptions _sqlOptions = new();
            public SqlOptions Options { get { return _sqlOptions; } }

            public class SqlConnection
            {
                //   ESLControl database access configuration
                public DBaseType SqlFormat
                {
                    // Stored as an integer and cast through int to the enum; a stored number that
                    // matches no DBaseType member still casts without error and passes through
                    // unchanged.
                    get { return (DBaseType)(int)Properties.Settings.Default.DbFormat; }
                    set 
                    { 
                        // Writing the database format also overwrites LogDbFormat, so
                        // Logging.LogDbFormat follows the main database type unless it is set
                        // again afterwards.
                        Properties.Settings.Default.DbFormat = (int)value;
                        Properties.Settings.Default.LogDbFormat = (int)value;                        
                    }
                }
                public string ServerName
                {
                    get { return Properties.Settings.Default.SqlServer; }
                    set { Properties.Settings.Default.SqlServer = value; }
                }
                public string UserId
                {
                    get { return Properties.Settings.Default.SqlUserId; }
                    set { Properties.Settings.Default.SqlUserId = value; }
                }
                public string Password
                {
                    // The setting holds the encrypted form; each read decrypts it and converts the
                    // resulting secure string back to plain text.
                    get { return ((Properties.Settings.Default.SqlPassword).DecryptString().ToInsecureString()); }
                    // Writing runs the reverse path: the text is turned into a secure string and
                    // then encrypted, so the stored setting holds the encrypted output rather than
                    // the value passed in.
                    set { Properties.Settings.Default.SqlPassword = (SecureStringExt.ToSecureString(null, value)).EncryptString(); }
                }
                public string Database
                {
                    get { return Properties.Settings.Default.SqlDatabase; }
                    set { Properties.Settings.Default.SqlDatabase = value; }
                }
            }

            // User specific
            public class SqlTables
            {
                //   Data import tables
                public string EslStatusTable;
                /// <summary>
                /// The table-name fields in this block are plain fields with no settings backing,
                /// so each new SqlTables instance starts with all of them null.
                /// </summary>
                public string LogMessageTable;
                public string BaseStationTable;
                public string ChangeLogTable;
                public string UserTable;
                public string EventLogTable;
                public string EventActionTable;
                public string LinkedProductTable;
                public string ImageTable;
                public string ServerStatusTable;

                /// <summary>
                /// The product and link table names, including their staging variants, are
                /// settings-backed and therefore shared across every SqlTables instance.
                /// </summary>
                public string ProductTable
                {
                    get { return Properties.Settings.Default.SqlProductTable; }
                    set { Properties.Settings.Default.SqlProductTable = value; }
                }
                public string ProductStagingTable
                {
                    get { return Properties.Settings.Default.SqlProductStagingTable; }
                    set { Properties.Settings.Default.SqlProductStagingTable = value; }
                }
                public string LinkTable
                {
                    get { return Properties.Settings.Default.SqlLinkTable; }
                    set { Properties.Settings.Default.SqlLinkTable = value; }
                }
                public string LinkStagingTable
                {
                    get { return Properties.Settings.Default.SqlLinkStagingTable; }
                    set { Properties.Settings.Default.SqlLinkStagingTable = value; }
                }
            }

            // User specific
            public class SqlFields
            {
                /// <summary>
                /// Column names for the product table, all stored in settings and read on each
                /// access.
                /// </summary>
                public string UniqueId
                {
                    get { return Properties.Settings.Default.SqlIdField; }
                    set { Properties.Settings.Default.SqlIdField = value; }
                }
                public string Barcode
                {
                    get { return Properties.Settings.Default.SqlBarcodeField; }
                    set { Properties.Settings.Default.SqlBarcodeField = value; }
                }
                public string Group
                {
                    get { return Properties.Settings.Default.SqlGroupField; }
                    set { Properties.Settings.Default.SqlGroupField = value; }
                }
                public string Description
                {
                    get { return Properties.Settings.Default.SqlDescriptionField; }
                    set { Properties.Settings.Default.SqlDescriptionField = value; }
                }
            }

            public class SqlOptions
            {
                //   Advanced database access parameters
                public decimal SqlProcessStagingInterval;
                /// <summary>
                /// SqlOptions holds only plain fields; its decimal MaxLogRecords is an instance
                /// value separate from the settings-backed Logging.MaxLogRecords.
                /// </summary>
                public decimal SqlUpdateIntervalStatusTables;
                public string SqlCultureInfo;
                public decimal MaxLogRecords; // Determines the maximum number of database log records
                public bool LoadOnlyLinkedProducts;
                public bool ReadOnlyProductTable;
                public bool StoreImagesInDb;
            }
        }

        /// <summary>
        /// API, base-station and ESL groups below carry plain fields only; nothing in this file
        /// fills them.
        /// </summary>
        public class API
        {
            /// <summary>
            /// Enables API requests towards ESL Control
            /// </summary>
            public string Protocol;
            public decimal HttpPort;
            public bool Enabled;
        }

        /// <summary>
        /// Settings related specifically with base station
        /// </summary>
        public class BaseStationSettings
        {
            public string EbsUsername;
            public string EbsPassword;          
        }

        public class EslSettings
        {
            /// <summary>
            /// This will update ESL without doing ping first. It will just do a hard refresh
            /// </summary>
            public bool FastImageUpdate;
            /// <summary>
            /// When activating this, the ESL will be reset to its first loaded image when unlinked
            /// </summary>
            public bool DefaultImageOnUnlink;
        }

        public class Logging
        {
            /// <summary>
            /// The clean-up values are per-instance fields, while the properties that follow go to
            /// the shared settings store.
            /// </summary>
            public decimal CleanUpOptions;
            public decimal CleanUpPeriod;
            public bool CleanUpOnNextStartup;

            public int LogDbFormat
            {
                // Reads the same LogDbFormat setting that SqlConnection.SqlFormat also writes.
                get { return (int)Properties.Settings.Default.LogDbFormat; }
                set { Properties.Settings.Default.LogDbFormat = value; }
            }
            public int MaxLogRecords // Determines the maximum number of database log records
            {
                // Cast to int from the stored setting on every read.
                get { return (int)Properties.Settings.Default.MaxLogRecords; }
                set { Properties.Settings.Default.MaxLogRecords = value; }
            }
            public bool LogExceptions
            {
                get { return Properties.Settings.Default.LogExceptions; }
                set { Properties.Settings.Default.LogExceptions = value; }
            }
            public bool LogMessages
            {
                get { return Properties.Settings.Default.LogMessages; }
                set { Properties.Settings.Default.LogMessages = value; }
            }
        }

        /// <summary>
        /// Apart from EslVisibleColumns, the GUI group is plain fields; Columns is overwritten each
        /// time EslVisibleColumns is read.
        /// </summary>
        public class GUI
        {
            public string Font;
            public string OdbcDSN;
            public decimal OdbcFormat;
            public decimal SelectedFilterMode;
            public bool MinimizeToTray;
            public bool CloseToTray;
            public bool StartAsTrayIcon;
            public StringCollection EslFilterValues1; 
            public StringCollection EslFilterValues2;
            public List<int> Columns;

            /// <summary>
            /// Gets the visible columns.
            /// </summary>
            public SortedDictionary<string, string> EslVisibleColumns
            {
                get
                {
                    // Every read replaces Columns with a fresh list, so reading this property also
                    // refreshes Columns as a side effect.
                    Columns = new List<int>();

                    var buildDict = new SortedDictionary<string, string>();

                    // An empty setting leaves both Columns and the result empty. Each
                    // comma-separated piece goes through int.Parse, so an empty or non-numeric
                    // piece, as in "13,,15", throws FormatException and no dictionary is returned.
                    if (Properties.Settings.Default.EslVisibleColumns.Length > 0)
                    {
                        foreach (var column in Properties.Settings.Default.EslVisibleColumns.Split(','))
                        {
                            Columns.Add(int.Parse(column));
                        }
                    }

                    // Indexes start at 13 for the first ColumnProperty entry and rise by one per
                    // entry in enumeration order, selected or not. Example: the setting "13,15"
                    // selects the first and third entries and skips the second.
                    var styleIndex = 13;
                    foreach (KeyValuePair<ESL_COLUMNS, string> parameter in EslImageInfo.ColumnProperty)
                    {
                        if (Columns.Contains(styleIndex))
                        {
                            // The caption is looked up in the Strings resources by the enum
                            // member's Name display value; ResourceManager.GetString returns null
                            // when no resource matches, and that null is stored as the caption.
                            var name = Strings.ResourceManager.
                                        GetString(EnumHelper<ESL_COLUMNS>.
                                        GetDisplayValue(parameter.Key, "Name", true));
                            // Keyed by the enum member name, so the SortedDictionary orders
                            // entries by that name rather than by column index.
                            buildDict.Add(parameter.Key.ToString(), name);
                        }

                        // Incremented for every entry, so the index keeps counting even past
                        // unselected columns.
                        styleIndex++;
                    }

                    return buildDict;
                }
            }
            public string ApplicationLanguage;
            public StringCollection SerialComports;
            public int PassWordSessionTimeout;
        }

        /// <summary>
        /// The remaining groups hold only plain fields that callers fill and read themselves.
        /// </summary>
        public class Service
        {
            public string ServiceName;
        }

        public class Templates
        {
            public string DefaultTemplateFile;
            public string TemplateFolder;
            public string Default24bppFormat;
            public bool Layering;
            public string CurrencySymbol;
            public string DefaultImageFormat;
        }

        public class NFC
        {
            public string NfcRedirectURL;
            public bool NfcEnabled;
            public string NfcServerAddress;
            public string NfcUserName;
            public string NfcPassword;
        }

        public class Reactivation
        {
            public string ReactivateRangeStart;
            public string ReactivateRangeEnd;
            public string ReactivateVariant;

        }

        public class Deactivation
        {
            public bool Enabled;
            public string DeactivateRangeStart;
            public string DeactivateRangeEnd;
        }

        public class EventHandler
        {
            public bool TriggerActionsEnabled;
        }

        public class WebApplication
        {
            public string WebAppFolderSql;
            public string WebAppURL;
        }

        public class LoadBalancing
        {
            public bool Enabled;
            public int AutoBalancingInt;
            public DateTime AutoBalancingTime;
        }

        public class Factory
        {
            public bool DisplayTestEnabled;
            public decimal RfTestMinLQI;
            public bool AllowDeactivation;
            public bool AllowChannel27_28;
            public bool EnableRfTestMode;
            public bool AllowMacProgramming;
            public bool AllowDynamicPollIntervals;
        }
    }
}
