// Stand-in for the label maker's network library (a device boundary): one base station (EBS),
// station discovery, and the event arguments, host identity, settings and helpers of that
// library. The library is not part of this project. This is NOT a real radio network: a station
// makes no connection, it reports itself connected when started and its labels are the
// in-process stand-in labels.
// Written from the callers in 001_MivanixEslControl/src.
using System.IO;
using System.Net;
using MivanixSecurityControl;
using Net = Mivanix.EslControl.EslNetworkController;

namespace EslNetworkController
{
    public class EslBaseStation : IDisposable
    {
        public EslBaseStation(IPAddress ip, MAC_Address mac, ushort port, EslBaseStationVariant variant)
        {
            IpAddress = ip;
            MAC = mac;
            Port = port;
            Variant = variant;
        }

        public MAC_Address MAC { get; set; }
        public IPAddress IpAddress { get; private set; }
        public ushort Port { get; private set; }
        public EslBaseStationVariant Variant { get; private set; }
        public string VariantAsText => Variant.ToString();

        /// <summary> Name the station was given; null until it is given one. </summary>
        public string Name { get; set; }
        public string Version { get; private set; }
        public bool Connected { get; private set; }
        public bool ExternallyConnected { get; private set; }
        public bool EnergyScanning { get; private set; }
        public bool Reactivating { get; set; }

        /// <summary> Number of labels on this station. </summary>
        public int Count => Net.LabelsOn(this).Count;

        // Radio settings and API endpoint: the station keeps what it is given.
        public ushort? LanId { get; set; }
        public ushort? PanId { get; set; }
        public ushort? Channel { get; set; }
        public string ApiEndpoint { get; set; }
        public bool? DynamicPollIntervals { get; private set; }
        public bool? RadioTuning_SERange { get; private set; }

        /// <summary> Label firmware version the station holds. </summary>
        public string FirmwareLoaded { get; private set; }
        public bool HasFirmwareLoaded => !string.IsNullOrEmpty(FirmwareLoaded);
        public string FirmwareUpdateStatus { get; private set; }

        public event EventHandler<EslEventArgs> EslReactivateEvent;

        /// <summary>
        /// Connects the station; it reports the connection through BaseStationConnectionEvent, and
        /// its MAC when it was added without one (the stand-in's is its IPv4 address and port).
        /// </summary>
        public void Start()
        {
            Connected = true;
            Net.Answer(() =>
            {
                // a station removed before it answered reports nothing
                if (!Connected)
                    return;
                if (MAC == null)
                    MAC = new MAC_Address(BitConverter.ToString(IpAddress.GetAddressBytes()).Replace("-", "") + Port.ToString("X4"));
                Net.RaiseBaseStationConnection(new EbsEventArgs { ebs = this, Connected = true });
                Net.JoinLabelsInRange(this);
            });
        }

        public void Dispose()
        {
            if (!Connected)
                return;
            Connected = false;
            Net.LeaveStation(this);
            Net.RaiseBaseStationConnection(new EbsEventArgs { ebs = this, Connected = false });
        }

        public void SendReset()
        {
        }

        /// <summary> Wakes the labels on this station; returns 0 (the station answered). </summary>
        public int ReactivateESLs(bool start, int responseMillis)
        {
            return ReactivateESLs(start, responseMillis, null, null, null);
        }

        public int ReactivateESLs(bool start, int responseMillis, MAC_Address rangeStart, MAC_Address rangeEnd, EslVariant variant)
        {
            if (!Connected)
                return -1;
            if (start)
            {
                foreach (EslLabel esl in Net.LabelsOn(this))
                {
                    if (rangeStart != null && rangeEnd != null && (esl.MAC.Int64 < rangeStart.Int64 || esl.MAC.Int64 > rangeEnd.Int64 || esl.Variant != variant))
                        continue;
                    // a deactivated label wakes and joins again
                    if (esl.Status != Net.EslStatus.Associated)
                        esl.ReportAssociation();
                    var args = new EslEventArgs { esl = esl };
                    EslReactivateEvent?.Invoke(this, args);
                    Net.RaiseReactivate(this, args);
                }
            }
            return 0;
        }

        /// <summary>
        /// Loads label firmware into the station. Returns the firmware version (the file name from
        /// the first supported variant tag on, or the whole name) or null when the file is missing.
        /// </summary>
        public string BeginFirmwareUpdate(string hexFile, Action<FirmwareUpdateParams, FirmwareUpdateState, uint> progress)
        {
            if (string.IsNullOrEmpty(hexFile) || !File.Exists(hexFile))
                return null;

            string name = Path.GetFileNameWithoutExtension(hexFile);
            string version = name;
            foreach (string variant in Net.SupportedVariants)
            {
                int index = name.IndexOf(variant);
                if (index >= 0)
                {
                    version = name.Substring(index);
                    break;
                }
            }

            FirmwareUpdateStatus = "Loading " + version;
            Net.Answer(() =>
            {
                FirmwareLoaded = version;
                FirmwareUpdateStatus = "Loaded " + version;
                progress?.Invoke(new FirmwareUpdateParams { BaseStation = this }, FirmwareUpdateState.Complete, 100);
            });
            return version;
        }
    }

    public class EbsEventArgs : EventArgs
    {
        public EslBaseStation ebs;
        public bool Connected;
        public bool ScheduledReset;
        public bool InfoChanged;
        public bool CommandCompleted;
        public bool FatalError;
        public byte[] data;
    }

    public class EslEventArgs : EventArgs
    {
        public EslLabel esl;
        public byte[] data;
        public Net.EslCmdError error;
        public bool Associated;
        public bool Disassociated;
        public bool ImageUpdateQueued;
        public bool ImageUpdateVerifying;
        public bool ImageUpdateCompleted;
        public bool ImageUpdateFailed;
        public bool FirmwareUpdateQueued;
        public bool FirmwareUpdateCompleted;
        public bool FirmwareUpdateFailed;
    }

    public class EslLogEventArgs : EventArgs
    {
        public string User { get; set; }
        public EslBaseStation Ebs { get; set; }
        public EslLabel Esl { get; set; }
        public string Message { get; set; }
        public DateTime TimeStamp { get; set; }
        public string From { get; set; }
        public string To { get; set; }
    }

    /// <summary> Identity the server announces to the network. </summary>
    public class HostInfo
    {
        public HostInfo(string hostname, int port, string version, string mac, EslBaseStationVariant variant, string fingerprint)
        {
            Hostname = hostname;
            Port = port;
            MAC = mac;
        }

        public string Hostname { get; }
        public int Port { get; }
        public string MAC { get; }
    }

    /// <summary> Options of the network library. </summary>
    public static class Config
    {
        public static bool LogComm { get; set; }
        public static bool LogExceptions { get; set; }
        public static bool LogMessages { get; set; }
        public static bool LogUserActions { get; set; }
        public static bool BleImageFlowTraceEnabled { get; set; }
        public static bool RoamingEnabled { get; set; }
        public static bool AllowRemoteConnections { get; set; }
        public static string Ebs50M4ConfigFile { get; set; }
    }

    /// <summary> Trace of the BLE image flow (written with Trace when enabled). </summary>
    public static class BleImageFlowTrace
    {
        public static string LogDirectory { get; set; }

        internal static void Write(EslLabel esl, string message)
        {
            if (Config.BleImageFlowTraceEnabled)
                Trace.WriteLine("BLE image flow " + esl?.MAC + ": " + message);
        }
    }

    public static class MqttGatewayModel
    {
        /// <summary> The BLE gateway (BEM) is the station that connects over MQTT. </summary>
        public static bool IsMqttGateway(EslBaseStationVariant variant)
        {
            return variant == MCL_Device.BEM_device;
        }
    }

    public enum FirmwareUpdateState
    {
        Complete,
        FinishedSuccessfully = Complete,
    }

    public class FirmwareUpdateParams
    {
        public EslBaseStation BaseStation { get; set; }
    }
}

namespace EBSfinder
{
    /// <summary> Network discovery of base stations. </summary>
    public static class EBSfinder
    {
        /// <summary> The stations that answer: every connected station of the in-process network. </summary>
        public static List<EBSboardInfo> Discover()
        {
            return Net.BaseStations.Where(b => b.Connected).Select(b => new EBSboardInfo
            {
                IpAddr = b.IpAddress,
                Port = b.Port,
                Mac = b.MAC,
                Variant = b.Variant,
                Name = b.Name,
                LanID = b.LanId ?? 0,
                PanID = b.PanId ?? 0,
                Channel = b.Channel ?? 0,
                Version = b.Version,
            }).ToList();
        }
    }

    /// <summary> A base station found by network discovery. </summary>
    public class EBSboardInfo
    {
        public IPAddress IpAddr;
        public ushort Port;
        public MAC_Address Mac;
        public EslBaseStationVariant Variant;
        public string Name;
        public ushort LanID;
        public ushort PanID;
        public ushort Channel;
        public string Version;
    }
}
