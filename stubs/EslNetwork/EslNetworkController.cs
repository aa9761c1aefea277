// Stand-in for the label maker's network controller library (a device boundary: the runtime
// that owns the radio links to the base stations and the list of live labels). The library is
// not part of this project. This is NOT a real radio network: it makes no network traffic.
// Base stations "connect" at once; every valid label address the product names (through
// EslVariantByAddress) is treated as a label in range, which joins the first connected base
// station (with auto-balancing on, the one with the fewest labels), polls every PollPeriodMs,
// and answers commands and image updates through the same events a real network raises, on the
// thread pool after a short delay.
// Written from the callers in 001_MivanixEslControl/src.
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Mivanix.EslControl
{
    public static class EslNetworkController
    {
        /// <summary> Label status as reported by the label; (EslStatus)(-1) = unknown. </summary>
        public enum EslStatus
        {
            Unlinked,
            Linked,
            Associated,
            Pairing,
            Syncing,
            POLLING,
            /// <summary> Also reached as LabelStatus.PollTimeout (EslList.cs), compared with EslLabel.Status. </summary>
            PollTimeout,
            LOST,
            UNPAIRED,
            UNASSOCIATED,
            TRANSFERRED_TO_CLOUD,
            Booted,
            Disconnected,
            Bound,
            Deleted,
            TrashBin,
            /// <summary> Status of a label command (EslStatusses.CommandStatus). </summary>
            Queued,
            Completed,
        }

        /// <summary> Error codes a label returns; carried as a byte in EslEventArgs.data[0]. </summary>
        public enum EslCmdError : byte
        {
            NONE = 0,
            INVALID,
            TIMEOUT,
            UNKNOWN_IMAGE,
            UNKNOWN_PRODUCT,
            NO_SPACE,
            HARDWARE_VERSION,
            INVALID_VERSION,
            INVALID_DATA,
            INVALID_DESTINATION,
            GROUP_HARDWARE_VERSION,
            IMGUPD_TIMEOUT,
            LINKLAYER_MISSINGDATA,
        }

        /// <summary> Response code for EslLabel.InputResponse (same value as InputResponses.ACK). </summary>
        public const byte BUTTON_OK = 1;

        // Delegates of the controller events
        public delegate void BaseStationConnectionDelegate(EbsEventArgs args);
        public delegate void BaseStationDelegate(EbsEventArgs args);
        public delegate void EslAssociateDelegate(EslBaseStation ebs, EslEventArgs args);
        public delegate void EslPollDelegate(EslBaseStation ebs, EslEventArgs args);
        public delegate void EslCommandDelegate(EslBaseStation ebs, EslEventArgs args);
        public delegate void EslReactivateDelegate(EslBaseStation ebs, EslEventArgs args);
        public delegate void EslInputDelegate(EslBaseStation ebs, EslEventArgs args);
        public delegate void EslImageUpdateDelegate(EslBaseStation ebs, EslEventArgs args);
        public delegate void EslFirmwareUpdateDelegate(EslBaseStation ebs, EslEventArgs args);
        public delegate void EslErrorDelegate(EslBaseStation ebs, EslEventArgs args);
        public delegate void EslOfflineDelegate(MAC_Address mac);
        public delegate void EslLogMessageDelegate(EslLogEventArgs args);

        public static event BaseStationConnectionDelegate BaseStationConnectionEvent;
        public static event BaseStationDelegate BaseStationCommandEvent;
        public static event BaseStationDelegate BaseStationTimeoutEvent;
        public static event EslAssociateDelegate EslAssociateEvent;
        public static event EslPollDelegate EslPollEvent;
        public static event EslCommandDelegate EslCommandEvent;
        public static event EslReactivateDelegate EslReactivateEvent;
        public static event EslInputDelegate EslInputEvent;
        public static event EslImageUpdateDelegate EslImageUpdateEvent;
        public static event EslFirmwareUpdateDelegate EslFirmwareUpdateEvent;
        public static event EslErrorDelegate EslErrorEvent;
        public static event EslOfflineDelegate EslOfflineEvent;
        public static event EslLogMessageDelegate EslLogExceptionEvent;
        public static event EslLogMessageDelegate EslLogMessageEvent;

        /// <summary> Period of the stand-in label polls. </summary>
        internal const int PollPeriodMs = 2000;

        /// <summary> Short delay before a stand-in label or station answers. </summary>
        internal const int AnswerDelayMs = 50;

        /// <summary>
        /// Every station added through AddBaseStation: a copy, so a caller may remove stations
        /// while it walks the list (EbsController.RemoveBaseStationsFromConfig).
        /// </summary>
        public static List<EslBaseStation> BaseStations
        {
            get
            {
                lock (Stations)
                    return new List<EslBaseStation>(Stations);
            }
        }

        private static readonly List<EslBaseStation> Stations = new List<EslBaseStation>();

        /// <summary> Live labels keyed by MAC_Address.Int64; lock it while reading. </summary>
        public static Dictionary<ulong, EslLabel> EslList { get; } = new Dictionary<ulong, EslLabel>();

        public static HostInfo HostInformation { get; private set; }

        public static bool IsRunning { get; private set; }

        /// <summary> Variant tags searched in firmware file names. </summary>
        public static IEnumerable<string> SupportedVariants => EslVariant.SupportedVariants;

        // Label addresses the product has named; they join when a station is connected.
        private static readonly Dictionary<ulong, MAC_Address> LabelsInRange = new Dictionary<ulong, MAC_Address>();

        private static Timer PollTimer;
        private static int Polling;
        private static bool AutoBalancing;

        /// <summary> With auto-balancing on, a label joins the connected station with the fewest labels. </summary>
        public static void EnabledAutoBalancing(bool autoBalancing, int autoBalancingInt, DateTime autoBalancingTime)
        {
            AutoBalancing = autoBalancing;
        }

        /// <summary>
        /// Moves labels from the connected station with the most labels to the one with the fewest
        /// until their counts differ by at most one; each station answers. Returns the labels moved.
        /// </summary>
        public static int BalanceEsls()
        {
            List<EslBaseStation> stations = BaseStations.Where(b => b.Connected).ToList();
            int moved = 0;
            lock (EslList)
            {
                while (stations.Count > 1)
                {
                    EslBaseStation fewest = stations.OrderBy(b => b.Count).First();
                    EslBaseStation most = stations.OrderBy(b => b.Count).Last();
                    if (most.Count - fewest.Count < 2)
                        break;
                    EslLabel esl = LabelsOn(most).Last();
                    esl.BaseStation = fewest;
                    esl.StatusInfo.BaseStation = fewest;
                    esl.ReportAssociation();
                    moved++;
                }
            }
            foreach (EslBaseStation ebs in stations)
                Answer(() => BaseStationCommandEvent?.Invoke(new EbsEventArgs { ebs = ebs, CommandCompleted = true }));
            return moved;
        }

        public static void Init(HostInfo hostInfo)
        {
            HostInformation = hostInfo;
        }

        public static void Start()
        {
            IsRunning = true;
            PollTimer?.Dispose();
            PollTimer = new Timer(PollLabels, null, PollPeriodMs, PollPeriodMs);
        }

        public static void Stop()
        {
            IsRunning = false;
            PollTimer?.Dispose();
            PollTimer = null;
        }

        /// <summary> Stops the network, drops every station and empties EslList. </summary>
        public static void Terminate()
        {
            Stop();
            List<EslBaseStation> stations;
            lock (Stations)
            {
                stations = new List<EslBaseStation>(Stations);
                Stations.Clear();
            }
            foreach (EslBaseStation ebs in stations)
            {
                ebs.Dispose();
            }
            lock (EslList)
            {
                EslList.Clear();
            }
            lock (LabelsInRange)
            {
                LabelsInRange.Clear();
            }
        }

        public static EslBaseStation AddBaseStation(IPAddress ip, MAC_Address mac, ushort port, EslBaseStationVariant variant, string user, string password)
        {
            lock (Stations)
            {
                EslBaseStation ebs = Stations.Find(b => Equals(b.IpAddress, ip) && b.Port == port);
                if (ebs == null)
                {
                    ebs = new EslBaseStation(ip, mac, port, variant);
                    Stations.Add(ebs);
                }
                return ebs;
            }
        }

        public static void RemoveBaseStation(EslBaseStation ebs)
        {
            if (ebs == null)
                return;
            lock (Stations)
            {
                Stations.Remove(ebs);
            }
            ebs.Dispose();
        }

        public static void RemoveBaseStation(IPAddress ip)
        {
            RemoveBaseStation(FindBaseStation(ip));
        }

        public static EslBaseStation FindBaseStation(IPAddress ip)
        {
            lock (Stations)
            {
                return Stations.Find(b => Equals(b.IpAddress, ip));
            }
        }

        public static EslBaseStation FindBaseStation(MAC_Address mac)
        {
            if (mac == null)
                return null;
            lock (Stations)
            {
                return Stations.Find(b => b.MAC != null && b.MAC.Int64 == mac.Int64);
            }
        }

        /// <summary> The stand-in never runs inside an EBS50 box. </summary>
        public static bool IsLocalEbs50(EslBaseStation ebs)
        {
            return false;
        }

        public static bool IsEslConnect(EslBaseStation ebs)
        {
            return ebs?.Variant == EslBaseStationVariant.CloudEBS50;
        }

        // The variant catalogue itself is plain data (EslVariant.ByAddress / RangeByVariant / SupportedVariants).
        public static EslVariant EslVariantByAddress(MAC_Address mac)
        {
            NoteLabel(mac);
            return EslVariant.ByAddress(mac);
        }

        public static bool EslVariantByAddress(MAC_Address mac, ref EslVariant variant)
        {
            EslVariant found = EslVariantByAddress(mac);
            if (found == EslVariant.UNKNOWN)
                return false;
            variant = found;
            return true;
        }

        public static bool EslRangeByVariant(EslVariant variant, out MAC_Address Start, out MAC_Address End)
        {
            return EslVariant.RangeByVariant(variant, out Start, out End);
        }

        #region Logging

        public static void LogException(string message)
        {
            LogException(null, null, message);
        }

        public static void LogException(MAC_Address mac, string message)
        {
            LogException(null, LabelFor(mac), message);
        }

        public static void LogException(EslBaseStation ebs, EslLabel esl, string message)
        {
            if (!Config.LogExceptions)
                return;
            RaiseLog(EslLogExceptionEvent, ebs, esl, message);
        }

        public static void LogMessage(MAC_Address mac, string message)
        {
            LogMessage(null, LabelFor(mac), message);
        }

        public static void LogMessage(EslBaseStation ebs, EslLabel esl, string message)
        {
            if (!Config.LogMessages)
                return;
            RaiseLog(EslLogMessageEvent, ebs, esl, message);
        }

        // The live label, or a detached one that only carries the MAC for the log record.
        private static EslLabel LabelFor(MAC_Address mac)
        {
            if (mac == null)
                return null;
            lock (EslList)
            {
                if (EslList.TryGetValue(mac.Int64, out EslLabel esl))
                    return esl;
            }
            return new EslLabel(mac, null);
        }

        private static void RaiseLog(EslLogMessageDelegate handler, EslBaseStation ebs, EslLabel esl, string message)
        {
            var args = new EslLogEventArgs
            {
                Ebs = ebs,
                Esl = esl,
                Message = message,
                TimeStamp = DateTime.Now
            };
            if (handler != null)
                handler(args);
            else
                Trace.WriteLine(args.TimeStamp + " " + (esl?.MAC?.ToString() ?? ebs?.MAC?.ToHex48String() ?? "") + " : " + message);
        }

        #endregion

        #region Stand-in network

        /// <summary> Remembers a label address the product names and lets it join a connected station. </summary>
        private static void NoteLabel(MAC_Address mac)
        {
            if (mac == null || !mac.IsValidEsl)
                return;
            lock (LabelsInRange)
            {
                if (!LabelsInRange.ContainsKey(mac.Int64))
                    LabelsInRange.Add(mac.Int64, mac);
            }
            EslBaseStation ebs = FirstConnectedStation();
            if (ebs != null)
                Join(mac, ebs);
        }

        private static EslBaseStation FirstConnectedStation()
        {
            lock (Stations)
            {
                return Stations.Find(b => b.Connected);
            }
        }

        /// <summary> Called when a station connects: every label in range joins it. </summary>
        internal static void JoinLabelsInRange(EslBaseStation ebs)
        {
            List<MAC_Address> macs;
            lock (LabelsInRange)
            {
                macs = new List<MAC_Address>(LabelsInRange.Values);
            }
            foreach (MAC_Address mac in macs)
            {
                Join(mac, ebs);
            }
        }

        /// <summary> Puts a label into EslList and reports its association. </summary>
        internal static void Join(MAC_Address mac, EslBaseStation ebs)
        {
            EslLabel esl;
            lock (EslList)
            {
                if (EslList.ContainsKey(mac.Int64))
                    return;
                if (AutoBalancing)
                    ebs = BaseStations.Where(b => b.Connected).OrderBy(b => b.Count).FirstOrDefault() ?? ebs;
                esl = mac.IsBle ? new BLE_Label(mac, ebs) : new EslLabel(mac, ebs);
                EslList.Add(mac.Int64, esl);
            }
            esl.ReportAssociation();
        }

        /// <summary> Puts a label that left back into EslList; false when its MAC is already there. </summary>
        internal static bool Rejoin(EslLabel esl)
        {
            lock (EslList)
            {
                if (EslList.ContainsKey(esl.MAC.Int64))
                    return false;
                EslList.Add(esl.MAC.Int64, esl);
                return true;
            }
        }

        /// <summary> Takes a label out of EslList; it stays in range. </summary>
        internal static void Leave(EslLabel esl)
        {
            lock (EslList)
            {
                if (EslList.TryGetValue(esl.MAC.Int64, out EslLabel current) && ReferenceEquals(current, esl))
                    EslList.Remove(esl.MAC.Int64);
            }
        }

        /// <summary> Labels that left their station; they are removed from EslList. </summary>
        internal static void LeaveStation(EslBaseStation ebs)
        {
            lock (EslList)
            {
                foreach (var entry in EslList.Where(e => e.Value?.BaseStation == ebs).ToList())
                    EslList.Remove(entry.Key);
            }
        }

        internal static List<EslLabel> LabelsOn(EslBaseStation ebs)
        {
            lock (EslList)
            {
                return EslList.Values.Where(e => e != null && e.BaseStation == ebs).ToList();
            }
        }

        private static void PollLabels(object state)
        {
            if (Interlocked.Exchange(ref Polling, 1) == 1)
                return;
            try
            {
                List<EslLabel> labels;
                lock (EslList)
                {
                    labels = EslList.Values.Where(e => e != null).ToList();
                }
                foreach (EslLabel esl in labels)
                {
                    if (!IsRunning)
                        break;
                    esl.Poll();
                }
            }
            finally
            {
                Interlocked.Exchange(ref Polling, 0);
            }
        }

        /// <summary> Runs a device answer on the thread pool after a short delay; a stopped network answers nothing. </summary>
        internal static void Answer(Action action)
        {
            Task.Run(() =>
            {
                Thread.Sleep(AnswerDelayMs);
                if (!IsRunning)
                    return;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Network stand-in: " + ex.Message);
                }
            });
        }

        internal static void RaiseBaseStationConnection(EbsEventArgs args) => BaseStationConnectionEvent?.Invoke(args);
        internal static void RaiseAssociate(EslBaseStation ebs, EslEventArgs args) => EslAssociateEvent?.Invoke(ebs, args);
        internal static void RaisePoll(EslBaseStation ebs, EslEventArgs args) => EslPollEvent?.Invoke(ebs, args);
        internal static void RaiseCommand(EslBaseStation ebs, EslEventArgs args) => EslCommandEvent?.Invoke(ebs, args);
        internal static void RaiseReactivate(EslBaseStation ebs, EslEventArgs args) => EslReactivateEvent?.Invoke(ebs, args);
        internal static void RaiseImageUpdate(EslBaseStation ebs, EslEventArgs args) => EslImageUpdateEvent?.Invoke(ebs, args);
        internal static void RaiseFirmwareUpdate(EslBaseStation ebs, EslEventArgs args) => EslFirmwareUpdateEvent?.Invoke(ebs, args);
        internal static void RaiseOffline(MAC_Address mac) => EslOfflineEvent?.Invoke(mac);

        #endregion
    }
}
