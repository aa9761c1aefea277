/*
 * Resolves a requested action name and runs it for one MAC, answering with result text that starts
 * with "OK" or "ERROR". ExecuteAction turns the arguments into invariant-culture text, normalizes
 * and checks the name, logs the request and calls Execute inside a catch, so parse failures come
 * back as "ERROR: " text rather than exceptions. Execute looks up whether the MAC names a base
 * station. It then sends station settings to SetBaseStation, link requests to Link and live-label
 * settings to LabelCommand. Most other actions go through RunEslAction, which serializes EslAction
 * calls on ActionLock and folds its per-MAC errors and results into one string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Mivanix.EslControl.Languages;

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
            // Only trailing nulls go; a null in the middle stays, so positions hold and Arg(args,
            // 2) is still the third parameter. Example: ("a", null, "b", null, null) becomes ["a",
            // null, "b"].
            while (argList.Count > 0 && argList[argList.Count - 1] == null)
            {
                argList.RemoveAt(argList.Count - 1);
            }
            string[] arguments = argList.ToArray();

            // A null action becomes "", which fails the IsDefined check below and is answered as
            // an unknown action.
            string name = (action ?? "").Trim();
            if (name.StartsWith("EBS.", StringComparison.OrdinalIgnoreCase))
            {
                // 4 is the length of "EBS."; for example "ebs.reset" becomes "reset" and then
                // "RESET".
                name = name.Substring(4);
            }
            // Enum.IsDefined with a string compares names case-sensitively, and the ESL_ACTION
            // names used here are upper case, so the name is upper-cased first.
            name = name.ToUpperInvariant();
            // SetEslProperty's names for two label commands
            name = name == "MIDI" ? ESL_ACTION.MIDI_SOUND.ToString() : name == "NFC" ? ESL_ACTION.NFC_WRITE.ToString() : name;

            // IsDefined checks names only, so numeric text such as "3" is rejected and Enum.Parse
            // below only sees a member name. NONE and ERROR are members but are not runnable.
            if (!Enum.IsDefined(typeof(ESL_ACTION), name) || name == ESL_ACTION.NONE.ToString() || name == ESL_ACTION.ERROR.ToString())
            {
                EslController.LogException("Unknown action '" + action + "' requested by " + user);
                // The answer echoes the action text as given, not the normalized name, and the
                // request is not written to the user action log.
                return new EslServerApiObject { Action = action ?? "", MAC = mac, Result = "ERROR: Unknown action " + action };
            }
            ESL_ACTION eslAction = (ESL_ACTION)Enum.Parse(typeof(ESL_ACTION), name);

            // The request is logged before it runs, so failed attempts appear in the user log as
            // well.
            EslController.LogUserAction(user, "Action " + eslAction + (string.IsNullOrEmpty(mac) ? "" : " on " + mac)
                + (arguments.Length > 0 ? " (" + string.Join(", ", arguments) + ")" : ""));

            string result;
            // Only DISCOVER fills this list; for every other action the answer carries an empty
            // list.
            List<EBSfinder.EBSboardInfo> found = new List<EBSfinder.EBSboardInfo>();
            try
            {
                // A null MAC is passed on as "", so MAC_Address always gets a string; it is then
                // simply not valid.
                result = Execute(user, eslAction, mac ?? "", arguments, found);
            }
            catch (Exception ex)
            {
                // Parse errors from Execute and its helpers (IPAddress.Parse, ushort.Parse,
                // byte.Parse, new Uri) land here, and the caller sees the exception message after
                // "ERROR: ".
                result = "ERROR: " + ex.Message;
            }

            // Each failure text built in this class starts with "ERROR", so this ordinal prefix
            // test is how a failure is recognized for logging.
            if (result.StartsWith("ERROR", StringComparison.Ordinal))
            {
                EslController.LogException("Action " + eslAction + (string.IsNullOrEmpty(mac) ? "" : " on " + mac) + ": " + result);
            }
            // The answer carries the original argument objects, not the trimmed text list.
            return new EslServerApiObject(eslAction, mac, result, args) { BaseStations = found };
        }

        /// <summary>
        /// A missing position gives null; callers treat that as an absent optional value, or let
        /// the following Parse call fail.
        /// </summary>
        private static string Arg(string[] args, int index)
        {
            return args.Length > index ? args[index] : null;
        }

        private static string Execute(string user, ESL_ACTION action, string mac, string[] args, List<EBSfinder.EBSboardInfo> found)
        {
            // The MAC may be empty or invalid (e.g. DISCOVER, REFRESH_ESLS); ebs is then null. For
            // several actions a known station MAC selects the station path instead of the label
            // path.
            MAC_Address address = new MAC_Address(mac);
            EslBaseStation ebs = address.IsValid ? EslNetworkController.FindBaseStation(address) : null;

            switch (action)
            {
                case ESL_ACTION.ADD:
                    {
                        // ADD arguments: IP address, port and base station variant; the MAC is
                        // optional and passed on only when valid.
                        if (LicenseController.LicenseEBSLimitReached())
                            return "ERROR: The licence does not allow more base stations";
                        IPAddress ip = IPAddress.Parse(Arg(args, 0));
                        // The port must fit a ushort (0 to 65535); anything larger throws
                        // OverflowException, which ExecuteAction turns into an error result.
                        ushort port = ushort.Parse(Arg(args, 1), CultureInfo.InvariantCulture);
                        if (!Enum.TryParse(Arg(args, 2), true, out EslBaseStationVariant variant))
                            return "ERROR: Unknown base station variant " + Arg(args, 2);
                        EslBaseStation added = EbsController.AddBaseStation(ip, port, variant, address.IsValid ? address : null);
                        // A null return from AddBaseStation is reported as a failure.
                        return added != null ? "OK" : "ERROR: Base station could not be added";
                    }

                case ESL_ACTION.REMOVE:
                    // REMOVE needs the MAC of a base station known to the network.
                    if (ebs == null)
                        return "ERROR: Base station not found: " + mac;
                    EbsController.RemoveBaseStation(ebs);
                    return "OK";

                case ESL_ACTION.REACTIVATE_START:
                    {
                        string message;
                        bool started;
                        // The duration is optional; example "0130" gives 01:30, passed as
                        // 5,400,000 milliseconds. Without it the shorter overload is used.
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
                    // Stations added to found travel back with the answer in
                    // EslServerApiObject.BaseStations.
                    found.AddRange(EBSfinder.EBSfinder.Discover());
                    return "OK, " + found.Count + " base stations found";

                case ESL_ACTION.LOCAL_NAME:
                case ESL_ACTION.CHANNEL:
                case ESL_ACTION.PANID:
                case ESL_ACTION.LANID:
                case ESL_ACTION.API_ENDPOINT:
                    // These names serve both targets: a known station MAC changes the station, any
                    // other MAC is handed to EslAction as a label action.
                    if (ebs != null)
                        return SetBaseStation(ebs, action, Arg(args, 0));
                    return RunEslAction(action, new[] { mac }, args);

                case ESL_ACTION.RESET:
                    if (ebs != null)
                    {
                        // RESET follows the same rule: a station MAC resets the station, otherwise
                        // the label action runs.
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
                        // With more than one MAC, RunEslAction prefixes each error or result with
                        // its MAC.
                        return RunEslAction(action, macs, args);
                    }
                    return RunEslAction(action, new[] { mac }, args);

                case ESL_ACTION.LINK:
                    // LINK works from the MAC address and does not use the station lookup.
                    return Link(address, args);

                case ESL_ACTION.POLL_INTERVAL:
                case ESL_ACTION.POLL_TIMEOUT:
                case ESL_ACTION.SCAN_INTERVAL:
                case ESL_ACTION.INPUT_RESPONSE:
                case ESL_ACTION.LED:
                case ESL_ACTION.SOUND:
                case ESL_ACTION.MIDI_SOUND:
                case ESL_ACTION.NFC_WRITE:
                    // These need the label to be online; LabelCommand answers an error for an
                    // offline label.
                    return LabelCommand(action, address, args);

                case ESL_ACTION.REACTIVATE:
                    {
                        // variant, first and last MAC of the range
                        bool started = EbsController.TryStartReactivation(address, Arg(args, 0), Arg(args, 1), Arg(args, 2), user, out _, out string message);
                        return started ? "OK, " + message : "ERROR: " + message;
                    }

                case ESL_ACTION.DEACTIVATE_RANGE:
                    {
                        // variant, first and last MAC, as for REACTIVATE: DEACTIVATE on the station's labels in that range
                        if (ebs == null)
                            return "ERROR: Base station not found: " + mac;
                        EslVariant variant = new EslVariant(Arg(args, 0));
                        MAC_Address from = new MAC_Address(Arg(args, 1)), to = new MAC_Address(Arg(args, 2));
                        // An unreadable variant or either unreadable MAC yields the invalid range
                        // error.
                        if (variant == EslVariant.UNKNOWN || !from.IsValid || !to.IsValid)
                            return "ERROR: " + Strings.InvalidRange;
                        // The range is inclusive at both ends, compared as 64-bit numbers; from
                        // 0x...01 to 0x...03 takes 01, 02 and 03. When from is above to nothing
                        // matches.
                        string[] macs = EslImageUpdater.EslList.List.Values
                            .Where(i => i?.Esl?.BaseStation == ebs && i.Variant == variant && i.MAC.Int64 >= from.Int64 && i.MAC.Int64 <= to.Int64)
                            .Select(i => i.MAC.ToString())
                            .ToArray();
                        // The plain DEACTIVATE action runs on the matched labels, with the same
                        // arguments passed along.
                        return macs.Length > 0 ? RunEslAction(ESL_ACTION.DEACTIVATE, macs, args) : "ERROR: No labels in range";
                    }

                default:
                    // All other actions run as EslAction label actions on the single MAC.
                    return RunEslAction(action, new[] { mac }, args);
            }
        }

        /// <summary>
        /// Sets a setting on the station and in its row: CHANNEL in decimal, PANID and LANID as
        /// hex, API_ENDPOINT as an absolute URI.
        /// </summary>
        private static string SetBaseStation(EslBaseStation ebs, ESL_ACTION action, string value)
        {
            switch (action)
            {
                case ESL_ACTION.LOCAL_NAME:
                    // The name is taken as given; a missing argument sets null.
                    ebs.Name = value;
                    break;
                case ESL_ACTION.CHANNEL:
                    // Decimal 0 to 255; "300" throws OverflowException, reported through
                    // ExecuteAction's catch.
                    ebs.Channel = byte.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case ESL_ACTION.API_ENDPOINT:
                    // A relative or malformed value throws UriFormatException; an accepted value
                    // is stored in Uri's normalized text form.
                    ebs.ApiEndpoint = new Uri(value, UriKind.Absolute).ToString();
                    break;
                default:
                    // Hex without a "0x" prefix: "1A2B" gives 6699. Only PANID and LANID reach
                    // this branch, as Execute calls this method for five actions only.
                    ushort id = ushort.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (action == ESL_ACTION.PANID)
                        ebs.PanId = id;
                    else
                        ebs.LanId = id;
                    break;
            }
            // The change is reported with info_changed set after any of the four settings.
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

            // The variant known to the network wins; the argument is used only when the network
            // does not know the label.
            EslVariant variant = EslNetworkController.EslVariantByAddress(address);
            string variantArg = Arg(args, 1);
            if (variant == EslVariant.UNKNOWN && !string.IsNullOrEmpty(variantArg))
            {
                // A single character uses the char constructor, longer text the string
                // constructor.
                variant = variantArg.Length == 1 ? new EslVariant(variantArg[0]) : new EslVariant(variantArg);
            }
            if (variant == EslVariant.UNKNOWN)
                return "ERROR: Unknown ESL variant for " + address;

            // With Layering on, a missing layer becomes "" rather than null; with Layering off the
            // layer is always null.
            string layer = Properties.Settings.Default.Layering ? (Arg(args, 2) ?? "") : null;
            EslLink link = new EslLink(id, variant, address, layer);
            // The licence limit is checked only when no link row exists yet, so relinking an
            // existing link is not blocked by the limit.
            if (LinkTableHelper.FindLinkRow(link) == null && LicenseController.LicenseESLLimitReached(TableHelper.Links, variant))
                return "ERROR: The licence does not allow more linked ESLs";

            EslLink.LinkEsls(new List<EslLink> { link }, false);
            return "OK";
        }

        /// <summary>
        /// Settings and commands of one live label. POLL_INTERVAL, POLL_TIMEOUT, SCAN_INTERVAL:
        /// seconds, applied as EslAction applies SCAN_CHANNELS. INPUT_RESPONSE: event, response and
        /// sequence number (hex), as %EVENT% and %SEQNR% give them to a BUTTON rule. LED, SOUND, MIDI,
        /// NFC: the arguments of EslService.SetEslProperty, MIDI frames in base64; the label reports
        /// their status (EslImageInfo.CommandStatus).
        /// </summary>
        private static string LabelCommand(ESL_ACTION action, MAC_Address address, string[] args)
        {
            // GetItem may return null, and an entry may have no live Esl; both count as offline.
            EslLabel esl = EslImageUpdater.EslList.GetItem(address)?.Esl;
            if (esl == null)
                return "ERROR: " + Strings.InvalidActionForOfflineESL;
            try
            {
                switch (action)
                {
                    case ESL_ACTION.POLL_INTERVAL:
                        // A missing or non-numeric required value throws FormatException in Number
                        // and is answered with InvalidInput below.
                        esl.PollInterval = Number(args, 0);
                        esl.ApplySettings();
                        break;

                    case ESL_ACTION.POLL_TIMEOUT:
                        esl.PollTimeout = Number(args, 0);
                        esl.ApplySettings();
                        break;

                    case ESL_ACTION.SCAN_INTERVAL:
                        esl.AssociateInterval = Number(args, 0);
                        esl.ApplySettings();
                        break;

                    case ESL_ACTION.INPUT_RESPONSE:
                        // Event and response are parsed by name, ignoring case, then sent as
                        // bytes; the sequence number is hex, e.g. "ff" gives 255.
                        esl.InputResponse((byte)(ActionEvent)Enum.Parse(typeof(ActionEvent), Arg(args, 0), true),
                            (byte)(InputResponses)Enum.Parse(typeof(InputResponses), Arg(args, 1), true),
                            uint.Parse(Arg(args, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        break;

                    case ESL_ACTION.LED:
                        // color, frequency, on_time, pattern (the LED mode), repeats
                        esl.LedFlash((EslLedColor)Enum.Parse(typeof(EslLedColor), Arg(args, 0), true), Number(args, 1), Number(args, 2, true),
                            Arg(args, 3) == null ? null : (EslLedMode)Enum.Parse(typeof(EslLedMode), Arg(args, 3), true), Number(args, 4, true));
                        break;

                    case ESL_ACTION.SOUND:
                        // pitch, length, nr_of_notes, interval
                        esl.Sound(Number(args, 0), Number(args, 1), Number(args, 2, true), Number(args, 3, true));
                        break;

                    case ESL_ACTION.MIDI_SOUND:
                        if (args.Length == 0)
                            return "ERROR: " + Strings.InvalidInput;
                        // Each argument is one base64 MIDI frame; invalid base64 throws
                        // FormatException, answered as InvalidInput.
                        esl.Midi(args.Select(Convert.FromBase64String).ToArray());
                        break;

                    case ESL_ACTION.NFC_WRITE:
                        // "enable" with the message type and content, or "disable"
                        string type = Arg(args, 1)?.ToLowerInvariant();
                        if (string.Equals(Arg(args, 0), "disable", StringComparison.OrdinalIgnoreCase))
                            esl.Nfc(false, null, null);
                        else if (string.Equals(Arg(args, 0), "enable", StringComparison.OrdinalIgnoreCase) && new[] { "text", "url", "email", "wifi" }.Contains(type) && Arg(args, 2) != null)
                            esl.Nfc(true, type, Arg(args, 2));
                        else
                            return "ERROR: " + Strings.InvalidInput;
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                // Only format, argument (including null argument) and overflow errors map here,
                // e.g. Enum.Parse on an unknown name or ushort.Parse; other exceptions reach
                // ExecuteAction's catch with their own message.
                return "ERROR: " + Strings.InvalidInput;
            }
            return "OK";
        }

        /// <summary> A number argument; a missing optional one is 0. </summary>
        private static ushort Number(string[] args, int index, bool optional = false)
        {
            string arg = Arg(args, index);
            // Example: optional and missing gives 0; required and missing parses "" and throws
            // FormatException; "70000" throws OverflowException.
            return arg == null && optional ? (ushort)0 : ushort.Parse(arg ?? "", CultureInfo.InvariantCulture);
        }

        private static string RunEslAction(ESL_ACTION action, string[] macs, string[] args)
        {
            Dictionary<string, string> errors;
            Dictionary<string, string> results;
            // The lock holds only around the EslAction call; building the answer text needs no
            // lock.
            lock (ActionLock)
            {
                (errors, results) = EslAction.Action(action, macs, args);
            }
            // Any error wins and the results are dropped; keys are shown only when several MACs
            // were sent.
            if (errors.Count > 0)
                return "ERROR: " + string.Join("; ", errors.Select(e => macs.Length > 1 ? e.Key + ": " + e.Value : e.Value));
            if (results.Count > 0)
                return string.Join("; ", results.Select(r => macs.Length > 1 ? r.Key + ": " + r.Value : r.Value));
            // Neither errors nor results means EslAction did nothing for this action and target.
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
            // Four digits get a colon inserted: "0130" becomes "01:30"; other lengths are parsed
            // as they are.
            if (time.Length == 4 && time.All(char.IsDigit))
                time = time.Substring(0, 2) + ":" + time.Substring(2);
            // TimeSpan reads "01:30" as one hour thirty minutes; a zero or negative span returns
            // null, so the caller falls back to the overload without a duration.
            if (TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out TimeSpan span) && span > TimeSpan.Zero)
                return span;
            return null;
        }
    }
}
