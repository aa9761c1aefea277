using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Dispatcher of the write and action calls (web service, rule actions, API command files):
    /// resolves the action name, runs it for the MAC, logs the user action and answers with the
    /// result or the error.
    /// </summary>
    public static class SqlController
    {
        /// <summary>
        /// EslAction keeps its state in static fields, so only one label action runs at a time.
        /// </summary>
        private static readonly object ActionLock = new object();

        /// <summary>
        /// Runs an action for one label or base station. The action is an ESL_ACTION name, with an
        /// optional "EBS." prefix. Unknown names come back with an "ERROR:" result.
        /// </summary>
        public static EslServerApiObject ExecuteAction(string user, string action, string mac, params object[] args)
        {
            // Values are passed on as text; trailing empty slots (e.g. unused Param4/Param5 of a
            // command file) are dropped.
            List<string> argList = (args ?? new object[0])
                .Select(a => a == null || Convert.IsDBNull(a) ? null : Convert.ToString(a, CultureInfo.InvariantCulture))
                .ToList();
            while (argList.Count > 0 && argList[argList.Count - 1] == null)
            {
                argList.RemoveAt(argList.Count - 1);
            }
            string[] arguments = argList.ToArray();

            string name = (action ?? "").Trim();
            if (name.StartsWith("EBS.", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(4);
            }
            name = name.ToUpperInvariant();

            if (!Enum.IsDefined(typeof(ESL_ACTION), name) || name == ESL_ACTION.NONE.ToString() || name == ESL_ACTION.ERROR.ToString())
            {
                EslController.LogException("Unknown action '" + action + "' requested by " + user);
                return new EslServerApiObject { Action = action ?? "", MAC = mac, Result = "ERROR: Unknown action " + action };
            }
            ESL_ACTION eslAction = (ESL_ACTION)Enum.Parse(typeof(ESL_ACTION), name);

            EslController.LogUserAction(user, "Action " + eslAction + (string.IsNullOrEmpty(mac) ? "" : " on " + mac)
                + (arguments.Length > 0 ? " (" + string.Join(", ", arguments) + ")" : ""));

            string result;
            List<EBSfinder.EBSboardInfo> found = new List<EBSfinder.EBSboardInfo>();
            try
            {
                result = Execute(user, eslAction, mac ?? "", arguments, found);
            }
            catch (Exception ex)
            {
                result = "ERROR: " + ex.Message;
            }

            if (result.StartsWith("ERROR", StringComparison.Ordinal))
            {
                EslController.LogException("Action " + eslAction + (string.IsNullOrEmpty(mac) ? "" : " on " + mac) + ": " + result);
            }
            return new EslServerApiObject(eslAction, mac, result, args) { BaseStations = found };
        }

        private static string Arg(string[] args, int index)
        {
            return args.Length > index ? args[index] : null;
        }

        private static string Execute(string user, ESL_ACTION action, string mac, string[] args, List<EBSfinder.EBSboardInfo> found)
        {
            MAC_Address address = new MAC_Address(mac);
            EslBaseStation ebs = address.IsValid ? EslNetworkController.FindBaseStation(address) : null;

            switch (action)
            {
                case ESL_ACTION.ADD:
                    {
                        if (LicenseController.LicenseEBSLimitReached())
                            return "ERROR: The licence does not allow more base stations";
                        IPAddress ip = IPAddress.Parse(Arg(args, 0));
                        ushort port = ushort.Parse(Arg(args, 1), CultureInfo.InvariantCulture);
                        if (!Enum.TryParse(Arg(args, 2), true, out EslBaseStationVariant variant))
                            return "ERROR: Unknown base station variant " + Arg(args, 2);
                        EslBaseStation added = EbsController.AddBaseStation(ip, port, variant, address.IsValid ? address : null);
                        return added != null ? "OK" : "ERROR: Base station could not be added";
                    }

                case ESL_ACTION.REMOVE:
                    if (ebs == null)
                        return "ERROR: Base station not found: " + mac;
                    EbsController.RemoveBaseStation(ebs);
                    return "OK";

                case ESL_ACTION.REACTIVATE_START:
                    {
                        string message;
                        bool started;
                        TimeSpan? duration = ParseDuration(Arg(args, 0));
                        if (duration.HasValue)
                            started = EbsController.TryStartReactivation(address, null, null, null, user, out _, out message, true, (int)duration.Value.TotalMilliseconds);
                        else
                            started = EbsController.TryStartReactivation(address, null, null, null, user, out _, out message);
                        return started ? "OK, " + message : "ERROR: " + message;
                    }

                case ESL_ACTION.REACTIVATE_STOP:
                    EbsController.StopReactivate();
                    return "OK";

                case ESL_ACTION.REFRESH_ESLS:
                    return "OK, " + EslImageUpdater.RefreshLabels() + " labels refreshed";

                case ESL_ACTION.BALANCE_ESLS:
                    return "OK, " + EslNetworkController.BalanceEsls() + " labels moved";

                case ESL_ACTION.DISCOVER:
                    found.AddRange(EBSfinder.EBSfinder.Discover());
                    return "OK, " + found.Count + " base stations found";

                case ESL_ACTION.LOCAL_NAME:
                case ESL_ACTION.CHANNEL:
                case ESL_ACTION.PANID:
                case ESL_ACTION.LANID:
                case ESL_ACTION.API_ENDPOINT:
                    if (ebs != null)
                        return SetBaseStation(ebs, action, Arg(args, 0));
                    return RunEslAction(action, new[] { mac }, args);

                case ESL_ACTION.RESET:
                    if (ebs != null)
                    {
                        ebs.SendReset();
                        return "OK";
                    }
                    return RunEslAction(action, new[] { mac }, args);

                case ESL_ACTION.FIRMWARE_UPDATE:
                    if (ebs != null)
                    {
                        // all labels of this base station
                        string[] macs = EslImageUpdater.EslList.List.Values
                            .Where(i => i?.Esl?.BaseStation == ebs)
                            .Select(i => i.MAC.ToString())
                            .ToArray();
                        return RunEslAction(action, macs, args);
                    }
                    return RunEslAction(action, new[] { mac }, args);

                case ESL_ACTION.LINK:
                    return Link(address, args);

                default:
                    return RunEslAction(action, new[] { mac }, args);
            }
        }

        /// <summary>
        /// Sets a setting on the station and in its row: CHANNEL in decimal, PANID and LANID as
        /// hex (FFFF is reserved), API_ENDPOINT as an absolute URI.
        /// </summary>
        private static string SetBaseStation(EslBaseStation ebs, ESL_ACTION action, string value)
        {
            switch (action)
            {
                case ESL_ACTION.LOCAL_NAME:
                    ebs.Name = value;
                    break;
                case ESL_ACTION.CHANNEL:
                    ebs.Channel = byte.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case ESL_ACTION.API_ENDPOINT:
                    ebs.ApiEndpoint = new Uri(value, UriKind.Absolute).ToString();
                    break;
                default:
                    ushort id = ushort.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (id == 0xFFFF)
                        return "ERROR: FFFF is reserved";
                    if (action == ESL_ACTION.PANID)
                        ebs.PanId = id;
                    else
                        ebs.LanId = id;
                    break;
            }
            EbsController.UpdateBaseStationStatus(ebs, info_changed: true);
            return "OK";
        }

        /// <summary>
        /// LINK: args are product id, variant (optional, used when the network does not know the
        /// label) and layer (optional).
        /// </summary>
        private static string Link(MAC_Address address, string[] args)
        {
            string id = Arg(args, 0);
            if (string.IsNullOrEmpty(id))
                return "ERROR: No product id given";
            if (!address.IsValid)
                return "ERROR: Invalid MAC address";

            EslVariant variant = EslNetworkController.EslVariantByAddress(address);
            string variantArg = Arg(args, 1);
            if (variant == EslVariant.UNKNOWN && !string.IsNullOrEmpty(variantArg))
            {
                variant = variantArg.Length == 1 ? new EslVariant(variantArg[0]) : new EslVariant(variantArg);
            }
            if (variant == EslVariant.UNKNOWN)
                return "ERROR: Unknown ESL variant for " + address;

            string layer = Properties.Settings.Default.Layering ? (Arg(args, 2) ?? "") : null;
            EslLink link = new EslLink(id, variant, address, layer);
            if (LinkTableHelper.FindLinkRow(link) == null && LicenseController.LicenseESLLimitReached(TableHelper.Links, variant))
                return "ERROR: The licence does not allow more linked ESLs";

            EslLink.LinkEsls(new List<EslLink> { link }, false);
            return "OK";
        }

        private static string RunEslAction(ESL_ACTION action, string[] macs, string[] args)
        {
            Dictionary<string, string> errors;
            Dictionary<string, string> results;
            lock (ActionLock)
            {
                (errors, results) = EslAction.Action(action, macs, args);
            }
            if (errors.Count > 0)
                return "ERROR: " + string.Join("; ", errors.Select(e => macs.Length > 1 ? e.Key + ": " + e.Value : e.Value));
            if (results.Count > 0)
                return string.Join("; ", results.Select(r => macs.Length > 1 ? r.Key + ": " + r.Value : r.Value));
            return "ERROR: " + action + " is not supported for this target";
        }

        /// <summary>
        /// "hh:mm", "hhmm" or "hh:mm:ss"; null when empty or not readable.
        /// </summary>
        private static TimeSpan? ParseDuration(string time)
        {
            if (string.IsNullOrWhiteSpace(time))
                return null;
            time = time.Trim();
            if (time.Length == 4 && time.All(char.IsDigit))
                time = time.Substring(0, 2) + ":" + time.Substring(2);
            if (TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out TimeSpan span) && span > TimeSpan.Zero)
                return span;
            return null;
        }
    }
}
