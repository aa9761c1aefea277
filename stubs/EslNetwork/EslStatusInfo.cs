// Stand-in for the label maker's network library (a device boundary): the status and settings
// snapshots a label reports (EslLabel.StatusInfo / EslLabel.SettingsInfo). The library is not
// part of this project; in the stand-in these hold what the in-process stand-in label reports.
// EslSettings here is the label's device settings, not Mivanix.EslControl.Configuration.EslSettings.
// Written from the callers in EslImageInfo.cs.
using Net = Mivanix.EslControl.EslNetworkController;

namespace EslNetwork
{
    public class EslStatusses
    {
        public Net.EslStatus Status { get; set; } = (Net.EslStatus)(-1);
        public EslBaseStation BaseStation { get; set; }
        public ushort? Channel { get; set; }
        public Dictionary<EslCmdType, Net.EslStatus> CommandStatus { get; } = new Dictionary<EslCmdType, Net.EslStatus>();
        public sbyte? Temperature { get; set; }
        public BatteryLevels? BatteryStatus { get; set; }
        public float? BatteryVoltage { get; set; }
        public int? BootCounter { get; set; }
        public int? WhiteListedLanId { get; set; }
        public int? ImageId { get; set; }
        public int? LQI { get; set; }
        public int? LQI_RX { get; set; }
        public DateTime LastPoll { get; set; }
        public DateTime LastInfo { get; set; }
        public DateTime LastImage { get; set; }
        public bool HasInfo { get; set; }
        public bool? Encrypted { get; set; }
        public string Version { get; set; }
        public string SubVersion { get; set; }
    }

    public class EslSettings
    {
        public ushort? ActivePollInterval { get; set; }
        public ushort? PollInterval { get; set; }
        public ushort? PollTimeout { get; set; }
        public ushort? PollInfoRatio { get; set; }
        public ushort? AssociateInterval { get; set; }
        public EslScanChannelType? ScanChannels { get; set; }
        public EslDisplayOptionType? DisplayOptions { get; set; }
        public EslLedMode? LedMode { get; set; }
        public EslLedColor? LedColor { get; set; }
        public EslNfcSettings NfcSettings { get; set; }
        public EslButtonSettings ButtonSettings { get; set; }
        public int? TemperatureSetting { get; set; }
        public EslPowerSavingType? PowerSaving { get; set; }
    }
}
