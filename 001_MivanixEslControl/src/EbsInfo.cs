/*
 * Builds a flat, mostly-string record of one base station for display or binding, from a live
 * EslBaseStation, a DataRow of stored columns, or an EBSfinder discovery record optionally merged
 * with a stored row. The DataRow path tolerates missing or unparsable cells by keeping property
 * defaults. The discovery paths swallow any exception and keep whatever was assigned before it.
 * The static converters turn live stations into display records with localized status text, one at
 * a time or for a whole list. ALLOW_REMOTE_CONNECTIONS is not held per instance but reads and
 * writes the shared application settings.
 */
using Mivanix.EslControl.Languages;
using Mivanix.EslControl.Properties;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;

namespace Mivanix.EslControl
{
    public class EbsInfo
    {
        public string IP { get; set; }
        public int? PORT { get; set; }
        public string MAC { get; set; }
        public string MODEL { get; set; }
        public string LOCAL_NAME { get; set; }

        /// <summary>
        /// The pattern takes exactly four hex digits, and the lookahead runs under (?i), so "ffff"
        /// is rejected as well as "FFFF"; "1a2B" passes, while "123" and "12345" fail.
        /// </summary>
        [RegularExpression("^(?i)(?!FFFF)([A-Fa-f0-9]{4})$", ErrorMessage = "Invalid Format")]   //Exclude the reserved value 0xFFFF
        public string LANID { get; set; }

        [RegularExpression("^(?i)(?!FFFF)([A-Fa-f0-9]{4})$", ErrorMessage = "Invalid Format")]
        public string PANID { get; set; }
        public ushort CHANNEL { get; set; }
        public string VERSION { get; set; }
        public string STATUS { get; set; }


        public bool RADIO_TUNING_SE_RANGE { get; set; }

        /// <summary>
        /// Only on an EBS50 host does this reflect the saved setting; elsewhere it always reads
        /// false and assignments are ignored. On EBS50 the settings are saved only when the value
        /// actually changes.
        /// </summary>
        public bool ALLOW_REMOTE_CONNECTIONS { 
            get {
                if (SystemHelper.HostedOnEBS50) 
                    return Settings.Default.AllowRemoteConnections;
                else
                    return false;                
            }
            set {
                if (SystemHelper.HostedOnEBS50)
                    if (Settings.Default.AllowRemoteConnections != value)
                    {
                        Settings.Default.AllowRemoteConnections = value;
                        SettingsManager.Save();
                    }                
            }
        }

        public int NR_OF_ESL { get; set; }
        /// <summary>
        /// Read once when the instance is created, so later changes to the setting are not seen by
        /// existing instances.
        /// </summary>
        public bool ALLOW_DYNAMIC_POLL_INT { get; set; } = Settings.Default.AllowDynamicPollIntervals;
        public bool DYNAMIC_POLL_INT { get; set; } = true;

        public EbsInfo() { }

        /// <summary>
        /// Returns "" for a null row or a DBNull cell. The column is looked up by the enum member's
        /// name, so those names must match the DataTable's column names.
        /// </summary>
        private string SetValue(DataRow Row, EBS_COLUMN Column)
        {
            if ((Row != null) && (!Convert.IsDBNull(Row[Column.ToString()])))
                return Row[Column.ToString()].ToString();
            else
                return "";
        }

        public EbsInfo(EslBaseStation baseStation)
        {
            IP = baseStation.IpAddress?.ToString() ?? "";
            MAC = baseStation.MAC?.ToString() ?? "";
            MODEL = $"{baseStation.Variant}";
            LOCAL_NAME = baseStation.Name;
            VERSION = baseStation.Version;
            STATUS = baseStation.Connected ? "Connected" : "Disconnected";
            // Formatted as four uppercase hex digits, e.g. 0x1A2 becomes "01A2"; an absent id
            // gives "".
            LANID = baseStation.LanId.HasValue ? $"{baseStation.LanId:X04}" : "";
            PANID = baseStation.PanId.HasValue ? $"{baseStation.PanId:X04}" : "";
            PORT = baseStation.Port;
            DYNAMIC_POLL_INT = baseStation.DynamicPollIntervals.GetValueOrDefault(true);
            RADIO_TUNING_SE_RANGE = baseStation.RadioTuning_SERange.GetValueOrDefault();
            CHANNEL = baseStation.Channel.GetValueOrDefault();
        }

        public EbsInfo(DataRow Row)
        {
            IP = SetValue(Row, EBS_COLUMN.IP_ADDRESS);
            MAC = SetValue(Row, EBS_COLUMN.MAC);
            MODEL = SetValue(Row, EBS_COLUMN.MODEL);
            LOCAL_NAME = SetValue(Row, EBS_COLUMN.NAME);
            VERSION = SetValue(Row, EBS_COLUMN.VERSION);
            LANID = SetValue(Row, EBS_COLUMN.LAN_ID);
            PANID = SetValue(Row, EBS_COLUMN.PAN_ID);
            STATUS = SetValue(Row, EBS_COLUMN.STATUS);

            // SetValue yields "" for a missing cell, which TryParse rejects, so PORT stays null
            // and the counts stay 0.
            if (int.TryParse(SetValue(Row, EBS_COLUMN.PORT), out int Port))
                PORT = Port;

            if (int.TryParse(SetValue(Row, EBS_COLUMN.ESLS), out int nrOfEsls))
                NR_OF_ESL = nrOfEsls;

            if (int.TryParse(SetValue(Row, EBS_COLUMN.CHANNEL), out int Channel))
                CHANNEL = (ushort)Channel;

            // bool.TryParse accepts "True" or "false" in any case; anything else keeps the default
            // of true.
            if (bool.TryParse(SetValue(Row, EBS_COLUMN.DYNAMIC_INTS), out bool dynint))
                DYNAMIC_POLL_INT = dynint;

            if (bool.TryParse(SetValue(Row, EBS_COLUMN.RADIO_TUNING), out bool radioTuning))
                RADIO_TUNING_SE_RANGE = radioTuning;
        }

        public EbsInfo(EBSfinder.EBSboardInfo Ebs, DataRow Row)
        {
            // An exception in any step leaves the later properties unset, with no error reported.
            try
            {
                IP = Ebs.IpAddr?.ToString() ?? "-";
                PORT = Ebs.Port;
                MAC = Ebs.Mac.ToHex48String();
                MODEL = Ebs.Variant.ToString();
                LOCAL_NAME = Ebs.Name;
                LANID = $"{Ebs.LanID:X04}";
                PANID = $"{Ebs.PanID:X04}";
                CHANNEL = Ebs.Channel;
                VERSION = Ebs.Version;
                STATUS = "Found";

                // A stored row overrides the discovery status, and a "Removed" row is shown as
                // "Found" again. A DBNull status cell leaves STATUS as "".
                if (Row != null)
                {
                    if (int.TryParse(SetValue(Row, EBS_COLUMN.ESLS), out int nrOfEsls))
                        NR_OF_ESL = nrOfEsls;

                    STATUS = SetValue(Row, EBS_COLUMN.STATUS);
                    if (STATUS.Equals("Removed"))
                        STATUS = "Found";
                }
            }
            catch { }
        }

        public EbsInfo(EBSfinder.EBSboardInfo Ebs)
        {
            try
            {
                // Unlike the overload taking a row, a missing address leaves IP null rather than
                // "-".
                IP = Ebs.IpAddr?.ToString();
                PORT = Ebs.Port;
                MAC = Ebs.Mac.ToHex48String();
                MODEL = Ebs.Variant.ToString();
                LOCAL_NAME = Ebs.Name;
                LANID = $"{Ebs.LanID:X04}";
                PANID = $"{Ebs.PanID:X04}";
                CHANNEL = Ebs.Channel;
                VERSION = Ebs.Version;
                STATUS = "Found";
            }
            catch { }
        }

        /// <summary>
        /// Blank names and the placeholder "--" become the localized Unknown text. The STATUS set
        /// in the initializer is always replaced by the variant-specific choice below.
        /// </summary>
        public static EbsInfo OutputEslBaseStationAsEbsInfo(EslBaseStation ebs)
        {
            var returnValue = new EbsInfo()
            {
                IP = ebs.IpAddress?.ToString(),
                PORT = ebs.Port,
                MAC = ebs.MAC?.ToHex48String(),
                MODEL = ebs.Variant.ToString(),
                LOCAL_NAME = string.IsNullOrWhiteSpace(ebs.Name) || ebs.Name.Equals("--")
                    ? Strings.Unknown : ebs.Name,
                LANID = ebs.LanId == null ? Strings.Unknown : $"{ebs.LanId:X04}",
                PANID = ebs.PanId == null ? Strings.Unknown : $"{ebs.PanId:X04}",
                CHANNEL = ebs.Channel ?? 0,
                VERSION = ebs.Version == null ? Strings.Unknown : ebs.Version,

                STATUS = ebs.Connected ?
                            ebs.EnergyScanning ? Strings.EnergyScanning
                            : ebs.Reactivating ? Strings.Reactivating
                            : ebs.ExternallyConnected ? Strings.RemoteConnection
                            : Strings.Connected
                            : Strings.NotConnected,

                NR_OF_ESL = ebs.Count,

                DYNAMIC_POLL_INT = ebs.DynamicPollIntervals.GetValueOrDefault(true),
                RADIO_TUNING_SE_RANGE = ebs.RadioTuning_SERange.GetValueOrDefault(),
            };
            // A BASESTATION_5 shows as connected only when some account also has an API key.
            if (ebs.Variant == EslBaseStationVariant.BASESTATION_5)
            {
                returnValue.STATUS = ebs.Connected
                                    && AccountTableHelper.HasUsersWithApiKey
                                ? Strings.Connected : Strings.NotConnected;
            }
            else if (MqttGatewayModel.IsMqttGateway(ebs.Variant))
            {
                returnValue.STATUS = ebs.Connected
                    ? Strings.Connected : Strings.NotConnected;
            }
            else {
                // Priority when connected: energy scanning, then reactivating, then externally
                // connected, then plain connected.
                returnValue.STATUS = ebs.Connected ?
                        ebs.EnergyScanning ? Strings.EnergyScanning
                        : ebs.Reactivating ? Strings.Reactivating
                        : ebs.ExternallyConnected ? Strings.RemoteConnection
                        : Strings.Connected
                    :Strings.NotConnected;
            }
            return returnValue;
        }

        /// <summary>
        /// Keeps the input order, one record per station.
        /// </summary>
        public static System.Collections.Generic.List<EbsInfo> OutputEslBaseStationAsEbsInfo(System.Collections.Generic.List<EslBaseStation> ebsList)
        {
            var result = new System.Collections.Generic.List<EbsInfo>(ebsList.Count);
            foreach (var eslBaseStation in ebsList)
            {
                result.Add(OutputEslBaseStationAsEbsInfo(eslBaseStation));
            }
            return result;
        }
    }
}
