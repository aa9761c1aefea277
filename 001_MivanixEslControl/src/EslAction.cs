/*
 * Runs one requested action on a batch of label MAC addresses and reports the outcome for each
 * address in two dictionaries, one for errors and one for results. Action resets the shared static
 * state, then calls PreAction once, ExecuteEslAction for each MAC that is not already marked as an
 * error, and AfterAction once. Per-MAC work goes to ExecuteOnline for labels found in the
 * updater's list, and to ExecuteOffline for link, unlink and delete. Those three queue EslLink
 * entries into Links, and AfterAction passes the whole queue to EslLink in one batch. The helpers
 * read action, MACs and args from static fields, and each Action call reassigns them, so their
 * contents belong to the latest call.
 */
#nullable enable
using Mivanix.EslControl.Languages;
using System.Data;

namespace Mivanix.EslControl
{
    public static class EslAction
    {
        /// <summary>
        /// Outcome maps keyed by MAC text, or "MAC (Layer x)" for layered unlinks. A MAC already in
        /// errorMACs when the main loop starts is skipped.
        /// </summary>
        private static Dictionary<string, string> errorMACs = null;
        private static Dictionary<string, string> resultMACs = null;
        /// <summary>
        /// Entry for the MAC being processed. ExecuteEslAction, Link and FirmwareUpdate set it, and
        /// the online handlers and UnLink read it.
        /// </summary>
        private static EslImageInfo EslInfo = null;
        /// <summary>
        /// Link changes queued by UnLink, Delete and Link, which AfterAction submits together.
        /// </summary>
        private static List<EslLink> Links = null;
        /// <summary>
        /// Filled only by PreAction for MOVE_TO_EBS. Action does not reset it, so a list from an
        /// earlier call stays until PreAction replaces it.
        /// </summary>
        private static List<EbsInfo> EbsList = null;

        private static ESL_ACTION action;
        private static string[] MACs;
        private static string[] args;

        /// <summary>
        /// The result tuple returns the two dictionaries created at the start of this call.
        /// </summary>
        public static (Dictionary<string, string> error, Dictionary<string, string> result) Action(ESL_ACTION _action, string[] _MACs, params string[] _args)
        {
            /* Setup useful variables */
            errorMACs = new Dictionary<string, string>();
            resultMACs = new Dictionary<string, string>();
            Links = new List<EslLink>();

            /* Save investigated variables */
            action = _action;
            MACs = _MACs;
            args = _args;

            // Check if action requires preaction
            PreAction();
            // Except skips MACs that PreAction already failed; it also yields distinct values, so
            // a MAC listed twice is processed once.
            foreach (string mac in MACs.Except(errorMACs.Keys))
            {
                // Execute the main action
                ExecuteEslAction(mac);
            }
            // Check whether action requires afteraction
            AfterAction();

            // Each call creates new dictionaries, so maps returned by an earlier call are not
            // changed by later calls.
            return (errorMACs, resultMACs);
        }

        /// <summary>
        /// Only MOVE_TO_EBS with fewer than three arguments needs setup here: the first argument is
        /// either a base station MAC or a "pan|lan|channel" string.
        /// </summary>
        private static void PreAction()
        {
            // Some actions require a preaction
            if (action == ESL_ACTION.MOVE_TO_EBS && args != null && args.Length < 3)
            {
                // "1A2B|0003|11" splits into three parts and replaces args, so MoveToEBS later
                // reads PAN 0x1A2B, LAN 0x0003 and channel 11.
                string[] result = args[0].Split('|');
                // Fewer than three parts means the argument is a base station MAC, which MoveToEBS
                // must look up in a freshly discovered list.
                if (result.Length < 3) // device detection mac,pan,channel
                {
                    // Discover base stations
                    EbsList = new EslService().SingularDiscoverBaseStations("WebService");
                    EbsController.AddLocalEBS50ToList(ref EbsList);
                    // When discovery yields no list, every MAC is marked failed, so the main loop
                    // processes none of them.
                    if (EbsList == null)
                    {
                        foreach (string mac in MACs)
                        {
                            AddToErrorMACs(mac, Strings.ErrorDiscoverBaseStation);
                        }
                        return;
                    }
                } else
                {
                    args = result;
                }
            }
        }

        /// <summary>
        /// Insert or overwrite, so a later message for the same key replaces the earlier one; the
        /// two maps are independent, so a key can end up in both.
        /// </summary>
        private static void AddToResultMACs(string mac, string result)
        {
            if (!resultMACs.ContainsKey(mac))
                resultMACs.Add(mac, result);
            else
                resultMACs[mac] = result;
        }

        private static void AddToErrorMACs(string mac, string result)
        {
            if (!errorMACs.ContainsKey(mac))
                errorMACs.Add(mac, result);
            else
                errorMACs[mac] = result;
        }

        /// <summary>
        /// Looks the MAC up in the updater's list, runs the online handler when a label is
        /// attached, and always runs ExecuteOffline afterwards.
        /// </summary>
        private static void ExecuteEslAction(string mac)
        {
            try
            {
                EslInfo = EslImageUpdater.EslList.GetItem(new MAC_Address(mac));
                EslLabel? esl = EslInfo?.Esl;
                if (esl != null) // Success if we retrieve an esl
                {
                    ExecuteOnline(esl, mac);
                }
                else
                {
                    // With no label attached, only the three link-table actions can proceed; any
                    // other action is recorded as an error.
                    if (action != ESL_ACTION.UNLINK && action != ESL_ACTION.DELETE && action != ESL_ACTION.LINK)
                    {
                        AddToErrorMACs(mac, Strings.InvalidActionForOfflineESL);
                    }
                }
                // Runs for every MAC, but its switch acts only on UNLINK, DELETE and LINK, so it
                // does nothing for the online actions.
                ExecuteOffline(mac);
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so a MAC whose processing throws appears in neither
                // returned map.
                EslController.LogException(ex.Message);
            }
        }

        private static void ExecuteOnline(EslLabel esl, string mac)
        {
            // TryParse writes 0 when parsing fails, so index stays -1 only when there are no
            // arguments; a non-numeric first argument becomes index 0.
            int index = -1;
            if ((args?.Length ?? 0) > 0)
                Int32.TryParse(args[0], out index);

            switch (action)
            {
                case ESL_ACTION.RESET:
                    esl.RequestReset();
                    AddToResultMACs(mac, Strings.ResetSuccessfully);
                    break;

                case ESL_ACTION.DEFAULT_IMAGE:
                    ShowDefaultImage(EslInfo, mac);
                    break;

                case ESL_ACTION.REFRESH_IMAGE:
                    // With no arguments, index -1 becomes 0.
                    EslImageUpdater.RefreshImage(EslInfo, index != -1 ? index : 0, false);
                    AddToResultMACs(mac, Strings.RefreshedImageSuccessfully);
                    break;

                case ESL_ACTION.REASSOCIATE:
                    esl.Disassociate();
                    AddToResultMACs(mac, Strings.KickedSuccessfully);
                    break;

                case ESL_ACTION.KICK_FROM_EBS:
                    esl.Disassociate(10); // CDisassociateCommand.Reason.Kick
                    AddToResultMACs(mac, Strings.KickedSuccessfully);
                    break;

                case ESL_ACTION.MOVE_TO_EBS:
                    MoveToEBS(esl, mac);
                    break;

                case ESL_ACTION.REQUEST_SETTINGS:
                    esl.RequestSettings();
                    AddToResultMACs(mac, Strings.SettingsRequestedSuccessfully);
                    break;

                case ESL_ACTION.RESEND_IMAGE:
                    // Without an index, the overload that takes no index is used.
                    if(index == -1)
                        EslImageUpdater.ResendImage(EslInfo);
                    else
                        EslImageUpdater.ResendImage(EslInfo, index);
                    AddToResultMACs(mac, Strings.ImageResentSuccessfully);
                    break;

                case ESL_ACTION.STORE_IMAGE:
                    EslImageUpdater.StoreImage(EslInfo, index != -1 ? index : 0);
                    AddToResultMACs(mac, Strings.ImageStoredSuccessfully);
                    break;

                case ESL_ACTION.DEACTIVATE:
                    Deactivate(esl, mac);
                    break;

                case ESL_ACTION.FACTORY_DEFAULT:
                    // The same ten-minute KeepDefaultImage window that RequestDefaultImage sets,
                    // applied before the factory-default reset.
                    EslInfo.KeepDefaultImage = DateTime.UtcNow.AddMinutes(10);
                    esl.RequestReset(EslResetType.FactoryDefault);
                    AddToResultMACs(mac, Strings.FactoryResetSuccessfully);
                    break;

                case ESL_ACTION.SET_LANID:
                    esl.SetLanId();
                    AddToResultMACs(mac, Strings.LANIDSetSuccessfully);
                    break;

                case ESL_ACTION.CLEAR_LANID:
                    esl.ClearLanId();
                    AddToResultMACs(mac, Strings.LANIDClearedSuccessfully);
                    break;

                case ESL_ACTION.RF_TEST:
                    AddToErrorMACs(mac, "not implemented yet");
                    break;

                case ESL_ACTION.PROGRAM_MAC:
                    ProgramMac(esl, mac);
                    break;

                case ESL_ACTION.SCAN_CHANNELS:
                    ScanChannels(esl, mac);
                    break;

                case ESL_ACTION.DISPLAY_OPTIONS:
                    DisplayOptions(esl, mac);
                    break;
            }
        }

        private static void ExecuteOffline(string mac)
        {
            switch (action)
            {
                case ESL_ACTION.UNLINK:
                    UnLink(mac);
                    break;

                case ESL_ACTION.DELETE:
                    Delete(mac);
                    break;

                case ESL_ACTION.LINK:
                    Link(mac);
                    break;
            }
        }

        /// <summary>
        /// LINK is skipped, as noted below; for UNLINK and DELETE the queued Links are submitted,
        /// and any exception is only logged, so results already recorded stay as they are.
        /// </summary>
        private static void AfterAction()
        {
            // Some actions requires afterAction NOT FOR LINKING ACTIONS SINCE THIS IS ALREADY DONE IN EslList AND EslLink
            if (action != ESL_ACTION.LINK)
            {
                if (action == ESL_ACTION.UNLINK)
                {
                    try { EslLink.UnlinkEsls(Links!); } catch (Exception ex) { EslController.LogException("Processing Link Staging Tables: " + ex.Message); }
                }
                else if (action == ESL_ACTION.DELETE)
                {
                    try { EslLink.LinkEsls(Links!, true); } catch (Exception ex) { EslController.LogException("Processing Link Staging Tables: " + ex.Message); }
                }
                else if (action == ESL_ACTION.FIRMWARE_UPDATE)
                {
                    FirmwareUpdate();
                }
            }
        }

        /// <summary>
        /// 0xFFFF for PAN and LAN and 0 for channel mean "not set"; the label is associated only
        /// once all three have other values.
        /// </summary>
        private static void MoveToEBS(EslLabel esl, string mac)
        {
            ushort panId = 0xFFFF;
            ushort lanId = 0xFFFF;
            byte channel = 0;

            try
            {
                if (args.Length >= 3)
                {
                    // PAN and LAN are parsed as hex, so "1A2B" gives 6699; the channel below is
                    // parsed as decimal.
                    panId = UInt16.Parse(args?[0], System.Globalization.NumberStyles.HexNumber);
                    lanId = UInt16.Parse(args?[1], System.Globalization.NumberStyles.HexNumber);
                    channel = Byte.Parse(args?[2]);
                }
                else if (EbsList != null) // Then it is a MAC address
                {
                    // The base station is matched by Object.Equals between its MAC and the
                    // argument string.
                    EbsInfo? ebs = EbsList.FirstOrDefault(p => Object.Equals(p.MAC, args?[0]) == true);
                    if (ebs != null)
                    {
                        lanId = UInt16.Parse(ebs.LANID, System.Globalization.NumberStyles.HexNumber);
                        panId = UInt16.Parse(ebs.PANID, System.Globalization.NumberStyles.HexNumber);
                        channel = (byte)ebs.CHANNEL;
                    }
                    else
                    {
                        AddToErrorMACs(mac, Strings.CouldNotFindBaseStation);
                    }
                }
            }
            catch
            {
                // Any parse failure lands here and leaves at least one value at its marker, so the
                // check below skips association.
                AddToErrorMACs(mac, "Something went wrong while moving to ebs");
            }
            // A parsed PAN or LAN of 0xFFFF, or a channel of 0, is treated as unset as well, and
            // then neither map gets an entry.
            if (channel != 0 && panId != 0xFFFF && lanId != 0xFFFF)
            {
                esl.Associate(channel, panId, lanId);
                AddToResultMACs(mac, Strings.MovedSuccessfully);
            }

        }

        /// <summary>
        /// The checks run in order: bootloader version first, then a single-use battery, and only
        /// then the deactivate reset.
        /// </summary>
        private static void Deactivate(EslLabel esl, string mac)
        {
            // Check for bootloader mode, is not going to work on BUILD > 9 since no one knows about their battery
            if (esl.Version != null && esl.Version[1] == 'A') 
            {
                AddToErrorMACs(mac, Strings.DeactivationErrorBootloader);
            }
            // For old 9.9 ESLs check to make sure the battery type is not "signal one time use"
            else if(esl.Variant.BatteryType == BatteryTypes.kSignal1UseOnly)
            {
                AddToErrorMACs(mac, Strings.DeactivationErrorNoBattery);
            }
            else
            {
                esl.RequestReset(EslResetType.Deactivate);
                AddToResultMACs(mac, Strings.DeactivatedSuccessfully);
            }
        }

        /// <summary>
        /// Three guards, each recording its own error: an argument is present, it is a valid MAC,
        /// and the label still has its factory MAC.
        /// </summary>
        private static void ProgramMac(EslLabel esl, string mac)
        {
            MAC_Address? newMac;
            if (args == null || args.Length == 0)
            {
                AddToErrorMACs(mac, Strings.NoNewMACSupplied);
                return;
            }
            newMac = new MAC_Address(args[0]);
            if (!newMac.IsValid)
            {
                AddToErrorMACs(mac, Strings.NoValidNewMACSupplied);
                return;
            }
            if(!esl.MAC.IsFactoryMac)
            {
                AddToErrorMACs(mac, Strings.MACAlreadyProgrammed);
                return;
            }
            // The address change is requested only when the new MAC's text starts with "B";
            // otherwise neither map gets an entry for this MAC.
            if (newMac.ToString().StartsWith("B"))
            {
                esl.RequestAddressChange(newMac);
                AddToResultMACs(mac, Strings.MACProgrammedSuccessfully);
            }
        }

        private static void ScanChannels(EslLabel esl, string mac)
        {
            EslScanChannelType scanChannelType;
            // Enum.TryParse accepts enum names and also numeric strings, including values the enum
            // does not define.
            if (Enum.TryParse<EslScanChannelType>(args![0], out scanChannelType))
            {
                esl.ScanChannels = scanChannelType;
                esl.ApplySettings();
                AddToResultMACs(mac, Strings.ScanChannelsUpdatedSuccessfully);
            } else
            {
                AddToErrorMACs(mac, Strings.InvalidInput);
            }
        }

        private static void DisplayOptions(EslLabel esl, string mac)
        {
            EslDisplayOptionType displayoption;
            // Success is reported even when nothing changed; settings are pushed and the image is
            // refreshed only when the flags actually changed.
            if (Enum.TryParse<EslDisplayOptionType>(args![0], out displayoption))
            {
                var updated = DisplayOptionsChanged(esl, displayoption);
                AddToResultMACs(mac, Strings.DisplayOptionsUpdatedSuccessfully);
                if(updated) {
                    esl!.ApplySettings();
                    EslImageUpdater.RefreshImage(EslInfo, 0, false);
                }
            }
            else
            {
                AddToErrorMACs(mac, Strings.InvalidInput);
            }
        }

        /// <summary>
        /// Treats DisplayOptions as flags. None clears Disable and HighDensity, HighDensity adds
        /// HighDensity and keeps Disable, and any other value adds Disable. For example, a current
        /// value of Disable with a HighDensity request gives Disable|HighDensity and returns true.
        /// </summary>
        public static bool DisplayOptionsChanged(EslLabel esl, EslDisplayOptionType displayOptions)
        {
            EslDisplayOptionType newDisplayOption = esl.DisplayOptions ?? 0;
            if (displayOptions == EslDisplayOptionType.None)
            {
                newDisplayOption &= ~(EslDisplayOptionType.Disable | EslDisplayOptionType.HighDensity);
            }
            else if (displayOptions == EslDisplayOptionType.HighDensity)
            {
                newDisplayOption |= EslDisplayOptionType.HighDensity;
            }
            else
            {
                newDisplayOption |= EslDisplayOptionType.Disable;
            }

            // When the label has no value, comparing against null is false, so the new value is
            // stored and true is returned even for None.
            if (newDisplayOption == esl.DisplayOptions)
                return false;

            esl.DisplayOptions = newDisplayOption;
            return true;
        }

        /// <summary>
        /// Finds the link rows for the MAC under the link-table lock and queues one EslLink per row
        /// for AfterAction.
        /// </summary>
        private static void UnLink(string mac)
        {
            try
            {
                lock (LinkTableHelper.LinkTableLockObject)
                {
                    DataTable dtLinks = TableHelper.Links;

                    DataRow[]? rows = null;
                    // Without layering there is at most one row per MAC.
                    if (!Properties.Settings.Default.Layering)
                    {
                        DataRow? linkRow = LinkTableHelper.FindLinkRow(mac);
                        if (linkRow != null)
                        {
                            rows = new DataRow[] { linkRow };
                        }
                    }
                    else
                    {
                        // With layering, exactly one non-null argument is taken as the layer;
                        // otherwise every layer's row for the MAC is selected.
                        if (args != null && args.Length == 1 && args[0] != null) // User provided layer
                        {
                            DataRow? linkRow = LinkTableHelper.FindLinkRow(mac, args[0]);
                            if (linkRow != null)
                            {
                                rows = new DataRow[] { linkRow };
                            }
                        }
                        else // Giant search method only if user did not provide layer info
                        {
                            // Matches the third column against the MAC in DataTable expression
                            // syntax; single quotes are doubled, so O'1 becomes 'O''1'.
                            string expr = dtLinks.Columns[2]?.ToString() + " = '" + mac?.Replace("'", "''") + "'";
                            rows = dtLinks.Select(expr);
                        }
                    }

                    if (rows != null && rows.Length != 0)
                    {
                        foreach (DataRow? row in rows)
                        {
                            if (row != null)
                            {
                                try
                                {
                                    Links.Add(new EslLink(row.ItemArray));
                                    // With layering, the key carries the row's fourth column, so
                                    // each layer gets its own result entry.
                                    AddToResultMACs(Properties.Settings.Default.Layering ? $"{mac} (Layer {row[3]})" : mac, Strings.UnlinkedSuccessfully);
                                }
                                catch (Exception ex)
                                {
                                    AddToErrorMACs(Properties.Settings.Default.Layering ? $"{mac} (Layer {row[3]})" : mac, Strings.UnlinkingFailed);
                                    EslController.LogException("Unlinking failed: " + ex.Message);
                                }
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(Properties.Settings.Default.UnlinkedId)) // We did not find any row to unlink, but we are not supposed to disvover this ESL
                    {
                        MAC_Address lookupMac = new MAC_Address(mac);
                        // Prefers the variant from this MAC's list entry, and falls back to a
                        // lookup by address.
                        EslVariant? variant = EslInfo?.Variant ?? EslNetworkController.EslVariantByAddress(lookupMac);
                        // A layer is used only with layering on and exactly one argument;
                        // otherwise it is empty.
                        string layer = (Properties.Settings.Default.Layering && args!= null && args.Length == 1) ? args[0] ?? "" : "";
                        Links.Add(new EslLink(Properties.Settings.Default.UnlinkedId, variant, lookupMac, layer));
                        AddToResultMACs(Properties.Settings.Default.Layering ? mac + " (Layer " + layer + ")" : mac, Strings.UnlinkedSuccessfully);
                    } 
                    else if (CanShowDefaultImageAfterAlreadyUnlinked(EslInfo))
                    {
                        // We cannot unlink the label since we have not linked it to unlinked, but we can show the default image
                        ShowDefaultImage(EslInfo, mac);
                    }
                    else
                    {
                        AddToErrorMACs(mac, Strings.LabelUnlinkError);
                    }
                }
            }
            catch (Exception ex)
            {
                AddToErrorMACs(mac, Strings.LabelUnlinkError);
                EslController.LogException(ex.Message);
            }
        }

        /// <summary>
        /// We support this use case.
        /// The label is already unlinked and there is no need to add it to controller,
        /// because the default image was stored when the user originally
        /// unlinked this label.
        /// </summary>
        internal static bool CanShowDefaultImageAfterAlreadyUnlinked(EslImageInfo? eslInfo)
        {
            // Default image support enabled?
            if (Properties.Settings.Default.DefaultImageOnUnlink
                && eslInfo != null
                // Did we store a default image for this label?
                && eslInfo.Esl?.ImageId > 0)
            {
                return true;
            }

            // A null Esl gives a null ImageId, and the lifted comparison with 0 is false, so that
            // case returns false.
            return false;
        }

        /// <summary>
        /// Sets a ten-minute UTC KeepDefaultImage window, then requests a NoBitKeeper reset;
        /// eslInfo.Esl must not be null.
        /// </summary>
        internal static void RequestDefaultImage(EslImageInfo eslInfo)
        {
            // Reset with a NBK going to GIPOPT_DEFAULT option
            eslInfo.KeepDefaultImage = DateTime.UtcNow.AddMinutes(10);
            eslInfo.Esl!.RequestReset(EslResetType.NoBitKeeper);
        }

        private static void ShowDefaultImage(EslImageInfo eslInfo, string mac)
        {
            RequestDefaultImage(eslInfo);
            AddToResultMACs(mac, Strings.DefaultImageSuccessfully);
        }

        /// <summary>
        /// Two independent stages: queue removal entries for the MAC's link rows, then remove the
        /// MAC from the label status table.
        /// </summary>
        private static void Delete(string mac)
        {
            try
            {
                DataTable dtLinks = TableHelper.Links;
                lock (LinkTableHelper.LinkTableLockObject)
                {
                    DataRow[]? rows = null;
                    if (!Properties.Settings.Default.Layering)
                    {
                        try
                        {
                            DataRow? linkRow = LinkTableHelper.FindLinkRow(mac);
                            if (linkRow != null)
                            {
                                rows = new DataRow[] { linkRow };
                            }
                        }
                        catch (Exception ex)
                        {
                            EslController.LogException("Could not perform search on Link table to delete an ESL. Info: " + ex.Message);
                        }
                    }
                    else
                    {
                        // Same quote-escaped select on the third column as in UnLink; with
                        // layering it returns every layer's row.
                        string expr = dtLinks.Columns[2]?.ToString() + " = '" + mac?.Replace("'", "''") + "'";
                        rows = dtLinks.Select(expr);
                    }

                    if (rows != null && rows.Length != 0 && rows[0] != null)
                    {
                        foreach (DataRow? row in rows)
                        {
                            try
                            {
                                // Five-element row: two nulls, the MAC text, the layer when
                                // layering (else null) and true. AfterAction passes these to
                                // LinkEsls with true for DELETE.
                                var temp = new Object[5] { null!, null!, row[2].ToString()!, Properties.Settings.Default.Layering ? row[3].ToString()! : null!, true };
                                Links.Add(new EslLink(temp));
                            }
                            catch (Exception ex)
                            {
                                AddToErrorMACs(mac, Strings.UnlinkingFailed);
                                EslController.LogException("Unlinking failed: " + ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddToErrorMACs(mac, Strings.LabelUnlinkError);
                EslController.LogException(ex.Message);
            }
            // Runs even if the link stage failed, so one MAC can end up in both maps.
            try
            {
                if (LabelStatusHelper.RemoveFromLabelStatusTable(new MAC_Address(mac)))
                    AddToResultMACs(mac, Strings.DeletedSuccessfully);
                else
                    AddToErrorMACs(mac, Strings.DeletingEslFailed);
            }
            catch (Exception ex)
            {
                AddToErrorMACs(mac, Strings.DeletingEslFailed);
                EslController.LogException("Deleting ESL failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Queues links for the MAC. Links already indexed for the label's MAC64 are reused, so all
        /// of its current links are kept; otherwise one new link is built from the variant id, size
        /// and MAC.
        /// </summary>
        private static void Link(string mac)
        {
            try
            {
                // Refreshes the shared EslInfo, because ExecuteOnline is not reached for LINK.
                EslInfo = EslImageUpdater.EslList.GetItem(new MAC_Address(mac));

                string variantId = EslInfo.Id;
                string variantSizeId = EslInfo.Variant.ToShortString();
                var links = new List<EslLink>();
                if (EslInfo != null && LinkTableHelper.IndexedLinksByMac.ContainsKey(EslInfo.MAC64)) {
                    links = LinkTableHelper.IndexedLinksByMac[EslInfo.MAC64];
                } else if (Properties.Settings.Default.Layering)
                {
                    // With layering, args[0] is the layer and is required; a missing argument
                    // throws and is caught below.
                    string layer = args[0] ?? "";
                    links.Add(new EslLink(new object[] { variantId, variantSizeId, mac, layer }));
                } else
                {
                    links.Add(new EslLink(new object[] { variantId, variantSizeId, mac }));
                }
                foreach (var link in links) {
                    Links.Add(link);
                }
            }
            catch
            {
                // Every failure is caught here, including a MAC not found in the list, where
                // reading EslInfo.Id throws.
                AddToErrorMACs(mac, Strings.LinkNotEstablished);
            }
        }

        /// <summary>
        /// args[0] names the firmware. Labels are grouped by base station, each station loads the
        /// firmware once when needed, and each label is either started now or left pending until
        /// the station's load completes.
        /// </summary>
        private static void FirmwareUpdate()
        {
            string? DetectedVersion = null;
            if (args == null || String.IsNullOrEmpty(args[0]))
            {
                return; // should not happen
            }
            // Keyed by the base station's MAC text, so each station appears once however many of
            // its labels are listed.
            Dictionary<string, EslBaseStation> bdict = new Dictionary<string,EslBaseStation>();
            List<EslLabel> ESLs = new List<EslLabel>();
            foreach (string mac in MACs)
            {
                EslInfo = EslImageUpdater.EslList.GetItem(new MAC_Address(mac));
                if (EslInfo?.Esl?.BaseStation != null) {
                    // Clears the label's previous firmware status before a new run.
                    EslInfo.FirmwareUpdateStatus = 0;
                    EslLabel esl = EslInfo.Esl;
                    ESLs.Add(esl);
                    if (!bdict.ContainsKey(esl.BaseStation.MAC!.ToString()))
                        bdict.Add(esl.BaseStation.MAC.ToString(), esl.BaseStation);
                }
            }
            foreach (EslBaseStation bdict_entry in bdict.Values) {
                // The station already has this firmware when the name of its loaded firmware
                // occurs inside args[0].
                bool isloaded = bdict_entry.HasFirmwareLoaded && args[0].Contains(bdict_entry.FirmwareLoaded!);
                // Callback passed to BeginFirmwareUpdate. It captures the DetectedVersion
                // variable, not a copy, so it sees the value assigned by the latest
                // BeginFirmwareUpdate call.
                void progress(FirmwareUpdateParams p, FirmwareUpdateState state, UInt32 progress) {
                    if (state.Equals(FirmwareUpdateState.Complete)) {
                        if (EslImageUpdater.AutomaticFirmwareUpdateEnabled)
                        {
                            // On completion, automatic updating is switched off when the updater's
                            // file does not contain the station's loaded firmware name ("-" when
                            // the station is null).
                            if (EslImageUpdater.FirmwareFile == null || !EslImageUpdater.FirmwareFile.Contains(p.BaseStation?.FirmwareLoaded ?? "-"))
                            {
                                EslImageUpdater.AutomaticFirmwareUpdateEnabled = false;
                                EslImageUpdater.FirmwareFile = null;
                            }                            
                        }

                        // After the station finishes loading, each of its labels whose version
                        // differs from DetectedVersion starts its own update.
                        foreach (EslLabel esl in ESLs) {
                            if (esl?.BaseStation == p.BaseStation && esl.Version != null && !esl.Version.Equals(DetectedVersion)) {
                                esl.FirmwareUpdate();
                            }
                        }
                    }
                };
                if (!isloaded) {
                    // Returns the detected version of the firmware; null marks it as invalid, and
                    // the label loop below reports that.
                    DetectedVersion = bdict_entry.BeginFirmwareUpdate(args[0], progress);
                }

                foreach (EslLabel esl in ESLs) {
                    if (esl?.BaseStation == bdict_entry) {
                        if (isloaded) {
                            // Result codes: -1 invalid, -2 to -4 incompatible, 1 queued, and any
                            // other value pending. Keys are the label's MAC text, not the caller's
                            // string.
                            var result = esl.FirmwareUpdate();
                            if (result == -1) {
                                AddToErrorMACs($"{esl.MAC}", "Invalid firmware");
                            } else if (result == -2 || result == -3 || result == -4) {
                                AddToErrorMACs($"{esl.MAC}", "Incompatible firmware");
                            } else if (result == 1) {
                                AddToResultMACs($"{esl.MAC}", Strings.FirmwareUpdateQueued);
                            } else {
                                AddToResultMACs($"{esl.MAC}", Strings.FirmwareUpdatePending);
                            }
                        } else {
                            if (DetectedVersion == null) {
                                AddToErrorMACs($"{esl.MAC}", "Invalid firmware");
                            } else if (esl.Version != null) {
                                if (esl.Version.Equals(DetectedVersion)) {
                                    AddToResultMACs($"{esl.MAC}", $"{DetectedVersion} already installed (skipped)");
                                } else if (esl.Version.StartsWith(DetectedVersion.Substring(0, 4))) {
                                    AddToResultMACs($"{esl.MAC}", Strings.FirmwareUpdatePending);
                                } else {
                                    AddToErrorMACs($"{esl.MAC}", "Incompatible firmware " + DetectedVersion);
                                }
                            } else {
                                AddToErrorMACs($"{esl.MAC}", "Current version unknown");
                            }
                        }
                    }
                }
            }
        }
    }
}
