/*
 * Gathers the shared enumerations of the ESL control: connection and data-source choices, event
 * action choices, matching and response flags, column and command identifiers, permissions with
 * their bit flags, and database type names. Most are numbered implicitly in declaration order, so
 * inserting a member shifts the value of every later one, while members appended at the end keep
 * earlier numbers stable. Several carry Display or Description attributes holding text for
 * presentation. Four types are marked [Flags] and can be combined with bitwise OR; the rest hold
 * one value at a time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace Mivanix.EslControl
{
    /// <summary>
    /// TCP_IP is 0 and therefore the value of an unset field.
    /// </summary>
    public enum ConnectionMethod
    {
        TCP_IP, TCP_IP_over_SSH
    }

    /// <summary>
    /// All the action's settings there is available
    /// </summary>
    public enum EventActions
    {
        /// <summary>
        /// These members carry System.ComponentModel Description text in plain words, unlike the
        /// Display names used elsewhere in this file. NoAction is 0 and so the default.
        /// </summary>
        [Description("No action")]
        NoAction,
        [Description("Show next page")]
        ShowNextPage,
        [Description("Show previous page")]
        ShowPrevPage,
        [Description("Show page X")]
        ShowPageX,
        [Description("Show default image")]
        ShowDefaultImage,
        [Description("Refresh image")]
        RefreshImage,
        [Description("Invert image")]
        InvertImage,
        [Description("Turn OFF LED")]
        TurnOffLed,
        [Description("Turn ON LED")]
        TurnOnLed,
        /// <summary>
        /// Disabled is 9 and ToggleLed 10. Because ToggleLed was placed after Disabled, appending
        /// new actions at the end leaves existing numbers unchanged.
        /// </summary>
        [Description("Disabled")]
        Disabled,
        [Description("Toggle LED")]
        ToggleLed,
    }

    /// <summary>
    /// Flags to set table match type
    /// </summary>
    [Flags]
    public enum MatchType
    {
        /// <summary>
        /// Default matching type
        /// </summary>
        Default = 0,
        /// <summary>
        /// Each option is a separate bit, so options combine: ExactMatch | MatchCase is 3, and Not
        /// | LessThan is 12. Default is 0, and Enum.HasFlag(Default) returns true for every value,
        /// so test for Default with equality instead.
        /// </summary>
        ExactMatch = 1 << 0,
        MatchCase = 1 << 1,
        Not = 1 << 2,
        LessThan = 1 << 3,
        GreaterThan = 1 << 4,
    }

    /// <summary>
    /// Flags for table with responses corresponding to each type
    /// </summary>
    [Flags]
    public enum InputResponses
    {
        /// <summary>
        /// Although the enum is marked [Flags], NAK is 3, the bitwise union of ACK and
        /// ACK_NO_RESPONSE, so HasFlag(ACK) is also true for NAK; compare NAK by equality.
        /// NO_RESPONSE and DONE are single bits, so DONE | ACK is 9.
        /// </summary>
        ACK = 1,
        ACK_NO_RESPONSE = 2,
        NAK = 3,
        NO_RESPONSE = 4,
        DONE = 8,
    }

    /// <summary>
    /// Server columns for DSI and I-series
    /// </summary>
    public enum ESL_COLUMNS
    {
        /// <summary>
        /// Values follow declaration order from ID at 0, so MAC is 1 and TOTAL_STATUS 31. Inserting
        /// a column renumbers every later one.
        /// </summary>
        [Display(Name = "ColumnHeaderId")]
        ID,
        [Display(Name = "ColumnHeaderMacAddress")]
        MAC,
        [Display(Name = "ColumnHeaderDescription")]
        DESCRIPTION,
        [Display(Name = "ColumnHeaderImageFile")]
        IMAGE_FILE,
        [Display(Name = "ColumnHeaderPollInterval")]
        POLL_INTERVAL,
        [Display(Name = "ColumnHeaderPollTimeout")]
        POLL_TIMEOUT,
        [Display(Name = "ColumnHeaderScanInterval")]
        SCAN_INTERVAL,
        [Display(Name = "ColumnHeaderChannel")]
        CHANNEL,
        [Display(Name = "ColumnHeaderScanChannels")]
        SCAN_CHANNELS,
        [Display(Name = "ColumnHeaderBatteryStatus")]
        BATTERY_STATUS,
        [Display(Name = "ColumnHeaderBatteryVoltage")]
        BATTERY_VOLTAGE,
        [Display(Name = "ColumnHeaderVariant")]
        VARIANT,
        [Display(Name = "ColumnHeaderFirmwareVersion")]
        FIRMWARE_VERSION,
        [Display(Name = "ColumnHeaderFirmwareSubVersion")]
        SUB_VERSION,
        [Display(Name = "ColumnHeaderImageIdEsl")]
        IMAGE_ID,
        [Display(Name = "ColumnHeaderImageIdLocal")]
        IMAGE_ID_LOCAL,
        [Display(Name = "ColumnHeaderDisplayOptions")]
        DISPLAY_OPTIONS,
        [Display(Name = "ColumnHeaderLqi")]
        LQI,
        [Display(Name = "ColumnHeaderLqiRx")]
        LQI_RX,
        [Display(Name = "ColumnHeaderLastPoll")]
        LAST_POLL,
        [Display(Name = "ColumnHeaderLastInfo")]
        LAST_INFO,
        [Display(Name = "ColumnHeaderLastImage")]
        LAST_IMAGE,
        [Display(Name = "ColumnHeaderBaseStation")]
        BASE_STATION,
        [Display(Name = "ColumnHeaderStatus")]
        STATUS,
        [Display(Name = "ColumnHeaderImageStatus")]
        IMAGE_STATUS,
        [Display(Name = "ColumnHeaderFirmwareStatus")]
        FIRMWARE_STATUS,
        [Display(Name = "ColumnHeaderBootCounter")]
        BOOT_COUNT,
        [Display(Name = "ColumnHeaderTemperature")]
        TEMPERATURE,
        [Display(Name = "ColumnHeaderLanId")]
        LANID,
        [Display(Name = "ColumnHeaderPanId")]
        PANID,
        [Display(Name = "ColumnHeaderLedOptions")]
        LED_OPTIONS,
        [Display(Name = "ColumnHeaderTotalStatus")]
        TOTAL_STATUS,
    }

    /// <summary>
    /// Server columns for C1k
    /// </summary>
    public enum EBS_COLUMN
    {
        /// <summary>
        /// EBS_COLUMN is numbered on its own from MAC at 0 and has no Display names. Its numbers do
        /// not line up with ESL_COLUMNS (STATUS is 9 here and 23 there), so values cannot be cast
        /// between the two.
        /// </summary>
        MAC,
        IP_ADDRESS,
        PORT,
        MODEL,
        NAME,
        LAN_ID,
        PAN_ID,
        CHANNEL,
        VERSION,
        STATUS,
        ESLS,
        MIN_LOAD,
        MAX_LOAD,
        DYNAMIC_INTS,
        RADIO_TUNING,
    }


    /// <summary>
    /// Available actions for ESLs
    /// </summary>
    public enum ESL_ACTION
    {
        /// <summary>
        /// RESET is 0, so default(ESL_ACTION) is RESET, not NONE. NONE is 48 and ERROR 49, so an
        /// unset ESL_ACTION reads as a real command rather than as NONE.
        /// </summary>
        RESET,
        DEFAULT_IMAGE,
        REFRESH_IMAGE,
        RESEND_IMAGE,
        STORE_IMAGE,
        REQUEST_SETTINGS,
        LINK,
        UNLINK,
        REASSOCIATE,
        KICK_FROM_EBS,
        MOVE_TO_EBS,
        SET_LANID,
        CLEAR_LANID,
        REACTIVATE,
        DEACTIVATE,
        FACTORY_DEFAULT,
        RF_TEST,
        PROGRAM_MAC,
        DELETE,
        WAVEFORM,
        SOUND,
        MIDI_SOUND,
        LED,
        INPUT_RESPONSE,
        SYNC_IMAGE_UPDATE,
        NFC_WRITE,
        POLL_INTERVAL,
        POLL_TIMEOUT,
        SCAN_INTERVAL,
        DISPLAY_OPTIONS,
        SCAN_CHANNELS,
        TEMPERATURE,
        STATUS,
        REACTIVATE_START,
        REACTIVATE_STOP,
        DEACTIVATE_RANGE,
        DISCOVER,
        ADD,
        REMOVE,
        ENERGY_SCAN,
        FIRMWARE_UPDATE,
        BALANCE_ESLS,
        REFRESH_ESLS,
        CHANNEL,
        PANID,
        LANID,
        LOCAL_NAME,
        API_ENDPOINT,
        NONE,
        ERROR,
    };

    /// <summary>
    /// Never is 0 and therefore the default.
    /// </summary>
    public enum OverwriteLocalChanges
    {
        Never, Always, IfChanged,
    }


    /// <summary>
    /// Permissions are numbered 0 to 81 straight through the #region blocks, which do not affect
    /// values: ConnectEBS is 0, ReactivateESL 7, Dashboard 29 and ChangeESLConnect 81. Without
    /// [Flags] and with values above 63, these cannot each take one bit of a 64-bit integer;
    /// PermissionFlags is a separate seven-bit set.
    /// </summary>
    public enum Permission
    {
        #region BASE_STATION
        [Display(GroupName = "Base station", Name = "ConnectBaseStation")]
        ConnectEBS,
        [Display(GroupName = "Base station", Name = "DisconnectFromBaseStation")]
        DisconnectEBS,
        [Display(GroupName = "Base station", Name = "LoadBalancing", Description = "DescriptionLoadBalancing")]
        EBSLoadBalancing,
        [Display(GroupName = "Base station", Name = "Roaming", Description = "RoamingDescription")]
        Roaming,
        [Display(GroupName = "Base station", Name = "BaseStationFirmwareUpdate")]
        EBSFirmwareUpdate,
        [Display(GroupName = "Base station", Name = "BaseStationEnergyScan", Description = "DescriptionBaseStationEnergyScan")]
        EBSEnergyScan,
        [Display(GroupName = "Base station", Name = "ChangeEBSSettings", Description = "DescriptionChangeEBSSettings")]
        ChangeEBSSettings,
        #endregion

        #region ESL
        [Display(GroupName = "ESL", Name = "TitleReactivate", Description = "DescriptionESLReactivate")]
        ReactivateESL,
        [Display(GroupName = "ESL", Name = "LinkESL", Description = "DescriptionLinkESL")]
        LinkESL,
        [Display(GroupName = "ESL", Name = "LinkESLForced", Description = "DescriptionLinkESLForced")]
        LinkForceESL,
        [Display(GroupName = "ESL", Name = "UnlinkESL")]
        UnlinkESL,
        [Display(GroupName = "ESL", Name = "UploadLinkCSV")]
        UploadLinkFile,
        [Display(GroupName = "ESL", Name = "RefreshResendESLImage")]
        RefreshResendESLImage,
        [Display(GroupName = "ESL", Name = "DefaultESLImage")]
        DefaultESLImage,
        [Display(GroupName = "ESL", Name = "StoreESLImage")]
        StoreESLImage,
        [Display(GroupName = "ESL", Name = "ResetESL")]
        ResetESL,
        [Display(GroupName = "ESL", Name = "DeleteESL", Description = "DescriptionDeleteESL")]
        DeleteESL,
        [Display(GroupName = "ESL", Name = "FactoryDefaultESL")]
        FactoryDefaultESL,
        [Display(GroupName = "ESL", Name = "RequestESLSettings", Description = "DescriptionRequestESLSettings")]
        RequestESLSettings,
        [Display(GroupName = "ESL", Name = "ESLMoveEBS")]
        ESLMoveEBS,
        [Display(GroupName = "ESL", Name = "ESLChangeLAN", Description = "DescriptionESLChangeLAN")]
        ESLLan,
        [Display(GroupName = "ESL", Name = "ESLDeactivate")]
        ESLDeactivate,
        [Display(GroupName = "ESL", Name = "ESLFirmwareUpdate")]
        ESLFirmwareUpdate,
        [Display(GroupName = "ESL", Name = "ESLFactoryActions")]
        ESLFactoryActions,
        [Display(GroupName = "ESL", Name = "ESLChangePollSettings")]
        ESLChangePollSettings,
        [Display(GroupName = "ESL", Name = "ESLSetDisplayOptions", Description = "DescriptionESLSetDisplayOptions")]
        ESLSetDisplayOptions,
        [Display(GroupName = "ESL", Name = "ESLSetScanChannels", Description = "DescriptionESLSetScanChannels")]
        ESLSetScanChannels,
        [Display(GroupName = "ESL", Name = "ESLSetBuzzerAndLed", Description = "DescriptionESLSetBuzzerAndLed")]
        ESLBuzzerLedCommands,
        [Display(GroupName = "ESL", Name = "ESLAlterNfcContent", Description = "DescriptionESLAlterNfcContent")]
        ESLAlterNfcContent,
        #endregion

        #region VIEW_EDIT
        /// <summary>
        /// Paired view and change permissions in this group share one ShortName; for example,
        /// ViewProducts and ChangeProducts both use "Products". ShortName therefore identifies the
        /// pair rather than a single permission.
        /// </summary>
        [Display(GroupName = "ViewEdit", Name = "TabPageDashboard", ShortName = "TabPageDashboard")]
        Dashboard,
        [Display(GroupName = "ViewEdit", Name = "ViewEBSTab", ShortName = "ViewEBSTab")]
        ViewEBSTab,
        [Display(GroupName = "ViewEdit", Name = "ViewESLTab", ShortName = "ViewESLTab")]
        ViewESLTab,
        [Display(GroupName = "ViewEdit", Name = "ViewAccount", ShortName = "ViewAccount")]
        ViewAccount,
        [Display(GroupName = "ViewEdit", Name = "ViewUsers", ShortName = "Users")]
        ViewUsers,
        [Display(GroupName = "ViewEdit", Name = "ViewLogs", ShortName = "ViewLogs")]
        ViewLogs,
        [Display(GroupName = "ViewEdit", Name = "AlterLogs", ShortName = "ViewLogs")]
        ChangeLogs,
        [Display(GroupName = "ViewEdit", Name = "ViewLinkTable", ShortName = "GroupBoxLinks")]
        ViewLinksTable,
        [Display(GroupName = "ViewEdit", Name = "QuickLink", ShortName = "GroupBoxLinks", Description = "DescriptionQuickLink")]
        ChangeLinks,
        [Display(GroupName = "ViewEdit", Name = "ViewProductTable", ShortName = "Products")]
        ViewProducts,
        [Display(GroupName = "ViewEdit", Name = "AlterProducts", ShortName = "Products", Description = "DescriptionAlterProducts")]
        ChangeProducts,
        [Display(GroupName = "ViewEdit", Name = "ViewTemplates", ShortName = "TabPageTemplates")]
        ViewTemplates,
        [Display(GroupName = "ViewEdit", Name = "AlterTemplates", ShortName = "TabPageTemplates", Description = "DescriptionAlterTemplates")]
        ChangeTemplates,
        [Display(GroupName = "ViewEdit", Name = "ViewDatabaseSettings", ShortName = "DatabaseSettings")]
        ViewDatabaseSettings,
        [Display(GroupName = "ViewEdit", Name = "ChangeDatabaseSettings", ShortName = "DatabaseSettings")]
        ChangeDatabaseSettings,
        [Display(GroupName = "ViewEdit", Name = "ViewCloudDashboardSettings", ShortName = "CloudSettings")]
        ViewCloudDashboardSettings,
        [Display(GroupName = "ViewEdit", Name = "ChangeCloudDashboardSettings", ShortName = "CloudSettings", Description = "DescriptionChangeCloudDashboardSettings")]
        ChangeCloudDashboardSettings,
        [Display(GroupName = "ViewEdit", Name = "ViewEventHandler", ShortName = "TabPageExternalTrigger")]
        ViewEventHandler,
        [Display(GroupName = "ViewEdit", Name = "ChangeEventHandler", ShortName = "TabPageExternalTrigger")]
        ChangeEventHandler,
        /// <summary>
        /// This Name is spaced plain text, while most Names in this enum are identifier-style
        /// strings.
        /// </summary>
        [Display(GroupName = "ViewEdit", Name = "View Calendar settings", ShortName = "Calendar")]
        ViewCalendar,
        [Display(GroupName = "ViewEdit", Name = "Change Calendar settings", ShortName = "Calendar")]
        ChangeCalendar,
        [Display(GroupName = "ViewEdit", Name = "ViewRoles", ShortName = "Roles")]
        ViewRoles,
        [Display(GroupName = "ViewEdit", Name = "ManageRoles", ShortName = "Roles", Description = "Allows you to add, edit, remove and change roles. Only give this permission to admins")]
        ManageRoles,
        [Display(GroupName = "ViewEdit", Name = "ViewGlobalSettings", ShortName = "GlobalSettings")]
        ViewGlobalSettings,
        [Display(GroupName = "ViewEdit", Name = "ChangeGlobalSettings", ShortName = "GlobalSettings")]
        ChangeGlobalSettings,
        [Display(GroupName = "ViewEdit", Name = "ViewLicense", ShortName = "License")]
        ViewLicense,
        [Display(GroupName = "ViewEdit", Name = "ChangeLicense", ShortName = "License")]
        ChangeLicense,
        #endregion

        #region ACCOUNT
        /// <summary>
        /// Account permissions come as Own, Lower and Equal variants of an action, told apart by
        /// Display Name. The exception is ChangeRolesLower and ChangeRolesEqual, which share the
        /// Name "ChangeRoles".
        /// </summary>
        [Display(GroupName = "Account", Name = "Change own password", ShortName = "ChangePassword")]
        ChangePasswordOwn,
        [Display(GroupName = "Account", Name = "Change lower password", ShortName = "ChangePassword")]
        ChangePasswordLower,
        [Display(GroupName = "Account", Name = "Change equal password", ShortName = "ChangePassword")]
        ChangePasswordEqual,
        [Display(GroupName = "Account", Name = "Remove own Account", ShortName = "RemoveAccount", Description = "Permanently remove account")]
        RemoveAccountOwn,
        [Display(GroupName = "Account", Name = "Remove lower Account", ShortName = "RemoveAccount", Description = "Permanently remove account")]
        RemoveAccountLower,
        [Display(GroupName = "Account", Name = "Remove equal Account", ShortName = "RemoveAccount", Description = "Permanently remove account")]
        RemoveAccountEqual,
        [Display(GroupName = "Account", Name = "Change own account details", ShortName = "ChangeAccountDetails")]
        ChangeAccountDetailsOwn,
        [Display(GroupName = "Account", Name = "Change lower account details", ShortName = "ChangeAccountDetails")]
        ChangeAccountDetailsLower,
        [Display(GroupName = "Account", Name = "Change equal account details", ShortName = "ChangeAccountDetails")]
        ChangeAccountDetailsEqual,
        [Display(GroupName = "Account", Name = "Register account of lower role", ShortName = "Register")]
        RegisterLower,
        [Display(GroupName = "Account", Name = "Register account of equal role", ShortName = "Register")]
        RegisterEqual,
        [Display(GroupName = "Account", Name = "ChangeRoles", ShortName = "ChangeRoles")]
        ChangeRolesLower,
        [Display(GroupName = "Account", Name = "ChangeRoles", ShortName = "ChangeRoles")]
        ChangeRolesEqual,
        #endregion

        #region IMPORT_EXPORT
        [Display(GroupName = "ImportExport", Name = "Backup", ShortName = "Backup", Description = "Allows you to back-up and restore settings, templates, product data and links")]
        ImportExportBackup,
        [Display(GroupName = "ImportExport", Name = "Templates", ShortName = "Templates")]
        ImportExportTemplates,
        #endregion

        #region SYSTEM
        [Display(GroupName = "System", Name = "SystemSettings", ShortName = "SystemSettings")]
        SystemSettings,
        [Display(GroupName = "System", Name = "SSHNetworkSettings", ShortName = "SSHNetworkSettings")]
        SSHSystemSettings,
        [Display(GroupName = "System", Name = "MySqlNetworkSettings", ShortName = "MySqlNetworkSettings")]
        MySqlSystemSettings,
        [Display(GroupName = "System", Name = "GroupBoxFirmwareUpdate", ShortName = "GroupBoxFirmwareUpdate")]
        FirmwareUpdateSystemSettings,
        #endregion

        #region NOTIFICATION
        [Display(GroupName = "Notification", Name = "EslsOfflineNotification", ShortName = "EslsOfflineNotification")]
        EslsOffline,
        [Display(GroupName = "Notification", Name = "BaseStationOfflineNotification", ShortName = "BaseStationOfflineNotification")]
        BaseStationOffline,
        [Display(GroupName = "Notification", Name = "UsersWithNonExistentRolesNotification", ShortName = "UsersWithNonExistentRolesNotification")]
        UsersWithNonexistentRoles,
        [Display(GroupName = "Notification", Name = "CloudDashboardOfflineNotification", ShortName = "CloudDashboardOfflineNotification")]
        CloudDashboardOffline,
        [Display(GroupName = "Notification", Name = "CalendarSyncFailedNotification", ShortName = "CalendarSyncFailedNotification")]
        CalendarSyncFailed,
        #endregion        
        #region ESLConnect
        /// <summary>
        /// These two sit in the ESLConnect region but declare GroupName "ViewEdit", so grouping by
        /// the attribute places them with the ViewEdit permissions.
        /// </summary>
        [Display(GroupName = "ViewEdit", Name = "View ESLConnect", ShortName = "ESLConnect")]
        ViewESLConnect,
        [Display(GroupName = "ViewEdit", Name = "Change ESLConnect", ShortName = "ESLConnect", Description = "Allows API key changes and manual ESL key refreshes for ESLConnect.")]
        ChangeESLConnect,
        #endregion
    }


    /// <summary>
    /// Each flag is one bit, from Admin (1) to AlterSettings (64), and rights combine by OR:
    /// AlterEsls | AlterLinks is 34. None, at 0, means no bit is set.
    /// </summary>
    [Flags]
    public enum PermissionFlags
    {
        None = 0,
        Admin = 1 << 0,
        AlterEsls = 1 << 1,
        AlterBaseStations = 1 << 2,
        AlterTemplates = 1 << 3,
        AlterProductData = 1 << 4,
        AlterLinks = 1 << 5,
        AlterSettings = 1 << 6,
    };

    /// <summary>
    /// Succeeded is 0, so an unset ProductSyncStatus reads as success.
    /// </summary>
    public enum ProductSyncStatus
    {
        Succeeded,
        Unchanged,
        Failed
    }
    /// <summary>
    /// Both of these enums start at a neutral member, None and Unknown respectively, which is what
    /// an unset field holds.
    /// </summary>
    public enum ConnectionSourceType { None, Database, File, Sftp, Http, Unsupported }
    public enum ConnectionHealthStatus { Unknown, NotApplicable, Unsupported, Reachable, Unavailable }
    /// <summary>
    /// ManualCSV is 0 and the default. SFTP and SQL carry no Display attribute, unlike the other
    /// three members.
    /// </summary>
    public enum DataRefreshMethod
    {
        [Display(Name = "CSV")]
        ManualCSV,
        SFTP,
        SQL,
        [Display(Name = "API-CSV")]
        ApiCsv,
        [Display(Name = "Manual CMS")]
        ManualCMS
    };

    public enum DBaseType
    {
        /// <summary>
        /// CSV is 0, so an unset DBaseType reads as CSV rather than Unknown (-1). The main names
        /// run from CSV at 0 to Firebird at 8.
        /// </summary>
        CSV,
        MsSql,
        MySQL,
        Oracle,
        SQLite,
        PgSQL,
        ODBC,
        DB2,
        Firebird,

        // Other spellings used by the connection classes and the settings (same numbers)
        PostgreSQL = PgSQL,
        /// <summary>
        /// Each alias shares its target's number; for example, PostgreSQL and PgSQL are both 5.
        /// Enum.Parse accepts either spelling, but ToString on a shared value returns one of the
        /// names with no guaranteed choice, so compare values, not strings.
        /// </summary>
        FireBird = Firebird,
        ODBC_ODBC = ODBC,
        TXT_CSV = CSV,
        // No connection format set
        Unknown = -1
    }

    /// <summary>
    /// Neither member is 0, so default(Opacity) matches no named value.
    /// </summary>
    internal enum Opacity { Opaque = 255, Transparent = 75 }

    /// <summary>
    /// Available HTTP verbs
    /// </summary>
    public enum HttpVerbs
    {
        /// <summary>
        /// Members are the uppercase HTTP method names, so ToString yields the verb text directly.
        /// DELETE is 0 and thus the default.
        /// </summary>
        DELETE, GET, HEAD, OPTIONS, PATCH, POST, PUT, TRACE
    }

    /// <summary>
    /// The linked forms add the NoCaching bit: StagingLinked is 3 and LegacyLinked 5.
    /// HasFlag(NoCaching) is true for both, and HasFlag(Staging) is true for StagingLinked.
    /// </summary>
    [Flags]
    public enum DataOption
    {
        Default = 0,
        NoCaching = 1 << 0,
        Staging = 1 << 1,
        StagingLinked = Staging | NoCaching,
        Legacy = 1 << 2,
        LegacyLinked = Legacy | NoCaching,
    }

    /// <summary>
    /// Normal is 0 and the default.
    /// </summary>
    internal enum SizeMode
    {
        Normal,
        Stretch,
        Fit,
        Crop
    }
}
