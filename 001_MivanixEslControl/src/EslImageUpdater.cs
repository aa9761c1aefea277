/*
 * Tracks the image and firmware update state of each electronic shelf label and moves that state
 * forward in response to network controller events. Init resets the progress counters, subscribes
 * to the image generator's product change and delete events, reloads products and links, and then
 * rebuilds every label's image info in ReadImages. Start subscribes to the controller's image,
 * firmware, base station connection and command events, and replays the connection event for base
 * stations that are already connected. Image state flows through ReadImage into UpdateImageStatus,
 * which sets per-image flags, adjusts the shared Pending and Total sets through
 * OnUpdateProgressEvent, and saves the result through LabelStatusHelper. Firmware updates are
 * scheduled per base station with 30-second one-shot timers kept in DelayedFirmwareUpdates, keyed
 * by the station's MAC string.
 */
using ImageManipulation;
using EslNetworkController;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Mivanix.EslControl.Properties;
using System.IO;
using System.Threading;
using Ical.Net;
using SkiaSharp;

#pragma warning disable CA1416 // Disable Platform Compatibility Warnings

namespace Mivanix.EslControl
{
    /// <summary>
    /// Provides EslImageUpdater.
    /// </summary>
    public class EslImageUpdater
    {
    #region Static Members
        /// <summary>   Gets the list of label image infos. </summary>
        public static EslList EslList = new EslList();

        /// <summary>   Gets the labels with pending images. </summary>
        public static SortedList<UInt64, EslImageInfo> Pending = new SortedList<ulong, EslImageInfo>();

        /// <summary>   Gets the labels counted in the total number of images. </summary>
        public static SortedList<UInt64, EslImageInfo> Total = new SortedList<ulong, EslImageInfo>();

        /// <summary>
        /// Path of the .hex firmware file to push to base stations. AutomaticFirmwareUpdate sets
        /// it, and OnBaseStationConnectionEvent sets it back to null once the file no longer
        /// exists. While it is null, connecting base stations get no firmware update scheduled and
        /// StartFirmwareUpdate does nothing.
        /// </summary>
        public static string FirmwareFile { get; set; }
        /// <summary>
        /// Set to false when AutomaticFirmwareUpdate schedules a new file, and set to true by
        /// UpdateProgress when a base station reports FinishedSuccessfully.
        /// </summary>
        public static bool AutomaticFirmwareUpdateEnabled { get; set; }

        /// <summary>
        /// Lock object for the request set below; every method that reads or changes that set takes
        /// this lock first.
        /// </summary>
        private static readonly object ExplicitDefaultImageOnUnlinkLock = new object();
        /// <summary>
        /// MACs, as 64-bit values, of labels for which a default image was explicitly requested on
        /// unlink. A pending entry lets UpdateImageStatus reset the label to its default image even
        /// when the link table is empty, and the entry is removed once the label is seen showing
        /// image 0.
        /// </summary>
        private static readonly HashSet<ulong> ExplicitDefaultImageOnUnlinkRequests = new HashSet<ulong>();

        /// <summary>
        /// Adds each nonzero MAC under the lock. A null sequence is ignored, zero MACs are skipped,
        /// and a MAC that is already registered stays a single entry because the set holds each
        /// value once.
        /// </summary>
        internal static void RegisterExplicitDefaultImageOnUnlinkRequests(IEnumerable<ulong> macs)
        {
            if (macs == null)
                return;

            lock (ExplicitDefaultImageOnUnlinkLock)
            {
                foreach (var mac in macs)
                {
                    if (mac != 0UL)
                        ExplicitDefaultImageOnUnlinkRequests.Add(mac);
                }
            }
        }

        /// <summary>
        /// Read by UpdateImageStatus on its unlink path to decide whether a default-image reset may
        /// go ahead without any rows in the link table.
        /// </summary>
        internal static bool HasExplicitDefaultImageOnUnlinkRequest(ulong mac)
        {
            lock (ExplicitDefaultImageOnUnlinkLock)
            {
                return ExplicitDefaultImageOnUnlinkRequests.Contains(mac);
            }
        }

        /// <summary>
        /// Removing a MAC that was never registered has no effect, so this can be called without
        /// checking first.
        /// </summary>
        internal static void CompleteExplicitDefaultImageOnUnlinkRequest(ulong mac)
        {
            lock (ExplicitDefaultImageOnUnlinkLock)
            {
                ExplicitDefaultImageOnUnlinkRequests.Remove(mac);
            }
        }

        internal static void ClearExplicitDefaultImageOnUnlinkRequests()
        {
            lock (ExplicitDefaultImageOnUnlinkLock)
            {
                ExplicitDefaultImageOnUnlinkRequests.Clear();
            }
        }

        /// <summary>
        /// Returns true when the link table exists and has at least one row, or when an explicit
        /// request is pending. For example, a null or empty table with no explicit request gives
        /// false and blocks the reset, while an empty table with an explicit request gives true.
        /// </summary>
        internal static bool IsDefaultImageOnUnlinkAllowedByLinkTable(DataTable linkTable, bool explicitDefaultImageRequest)
        {
            return (linkTable != null && linkTable.Rows.Count > 0) || explicitDefaultImageRequest;
        }

        /// <summary>
        /// Raised by OnUpdateProgressEvent with a null sender and the current sizes of the Pending
        /// and Total sets.
        /// </summary>
        public static event EventHandler<ProgressEventArgs> UpdateProgressEvent;

    #endregion

    #region Init
        /// <summary>
        /// The order matters here. The counters are cleared first, the product events are hooked
        /// up, and the product and link tables are reloaded before ReadImages, which reads the link
        /// index and the label status table.
        /// </summary>
        public static void Init()
        {
            // A null label info clears both Pending and Total and fires the event with zero
            // counts.
            OnUpdateProgressEvent(null, 0, 0);

            EslImageGenerator.ProductChangedEvent += OnProductChangedEvent;
            EslImageGenerator.ProductDeletedEvent += OnProductDeletedEvent;

            // Must run before ReadImages, which reads LinkTableHelper.IndexedLinksByMac together
            // with the product and label status tables.
            DatabaseHelper.ReloadProductsAndLinks();

            ReadImages();
        }
    #endregion

        public static bool Started { get; set; }
        /// <summary>
        /// Hooks the handlers onto the network controller's events. Started is set only at the end,
        /// and until then ResendImage and UpdateImageStatus skip their fast-poll and label
        /// notification steps.
        /// </summary>
        public static void Start()
        {
            EslNetworkController.EslImageUpdateEvent += OnEslImageUpdateEvent;
            EslNetworkController.EslFirmwareUpdateEvent += OnEslFirmwareUpdateEvent;
            EslNetworkController.BaseStationConnectionEvent += OnBaseStationConnectionEvent;
            EslNetworkController.EslCommandEvent += OnEslCommandEvent;
            
            // check if there are any basestations already connected.
            foreach (var ebs in EslNetworkController.BaseStations)
            {
                if (ebs.Connected)
                {
                    OnBaseStationConnectionEvent(new EbsEventArgs
                    {
                        ebs = ebs,
                        Connected = true
                    });
                }
            }

            // Once true, UpdateImageStatus and ResendImage are allowed to push EslList.Update
            // calls to labels.
            Started = true;
        }

        /// <summary>
        /// Any command event refreshes the label's entry in EslList so that status changes become
        /// visible.
        /// </summary>
        private static void OnEslCommandEvent(EslBaseStation Base, EslEventArgs args)
        {
            EslList.Update(args.esl);
        }

        /// <summary>   Updates the progress described by EslInfo, Pending and Total. </summary>
        ///
        /// <param name="EslInfo">  The EslInfo. </param>
        /// <param name="Pending">  The storePending and EslInfo. </param>
        /// <param name="Total">    The storeTotal number of images. </param>
        ///
        /// <returns>   A void. </returns>
        public static void OnUpdateProgressEvent(EslImageInfo EslInfo, int Pending, int Total)
        {
            // The handler is read once into a local before the sets are changed, and this local is
            // the one that gets invoked.
            EventHandler<ProgressEventArgs> progressEvent = UpdateProgressEvent;
            if (EslInfo is not null)
            {
                if (Pending > 0 && !EslImageUpdater.Pending.ContainsKey(EslInfo.MAC64))
                {
                    EslImageUpdater.Pending.Add(EslInfo.MAC64, EslInfo);
                }
                else if(Pending < 0 && EslImageUpdater.Pending.ContainsKey(EslInfo.MAC64))
                {
                    EslImageUpdater.Pending.Remove(EslInfo.MAC64);
                }
                if (Total > 0 && !EslImageUpdater.Total.ContainsKey(EslInfo.MAC64))
                {
                    EslImageUpdater.Total.Add(EslInfo.MAC64, EslInfo);
                }
                else if (Total < 0 && EslImageUpdater.Total.ContainsKey(EslInfo.MAC64))
                {
                    EslImageUpdater.Total.Remove(EslInfo.MAC64);
                }
            }
            else
            {
                // The null case serves as a reset, both in Init and at the start of the second
                // pass of ReadImages.
                EslImageUpdater.Pending.Clear();
                EslImageUpdater.Total.Clear();
            }

            if (!(UpdateProgressEvent is null))
            {
                var args = new ProgressEventArgs
                {
                    Pending = EslImageUpdater.Pending.Count,
                    Processed = EslImageUpdater.Total.Count,
                    Total = EslImageUpdater.Total.Count
                };
                progressEvent.Invoke(null, args);
            }
        }

        /// <summary>
        /// Handles firmware update results for a known label. On failure the status becomes Failed,
        /// FirmwareRetries is incremented and a next retry time is set while the retry budget
        /// lasts. On completion the retry count returns to zero, and a queued update marks the
        /// label Pending. A label that is not in EslList still gets its EslList.Update call at the
        /// end.
        /// </summary>
        private static void OnEslFirmwareUpdateEvent(EslBaseStation ebs, EslEventArgs args)
        {
            EslLabel esl = args.esl;

            EslImageInfo eslInfo = EslList.GetItem(esl.MAC);
            if (eslInfo != null)
            {
                if (args.FirmwareUpdateFailed)
                {
                    eslInfo.FirmwareUpdateStatus = UpdateFlags.ImgUpd_Failed;
                    try
                    {
                        // Odd retry counts (1, 3, 5 and so on) force the label to reconnect: a
                        // bootloader label is reset and any other label is disassociated. Even
                        // counts only wait. Exceptions from these requests are swallowed so that
                        // the retry bookkeeping below still runs.
                        if (++eslInfo.FirmwareRetries % 2 == 1)
                        {
                            // reconnect and reset.
                            if (eslInfo.IsBootLoader)
                            {
                                esl.RequestReset();
                            }
                            else
                            {
                                esl.Disassociate();
                            }
                        }
                    }
                    catch
                    {
                    }

                    // The budget allows two attempts per configured retry. For example, with
                    // MaxFirmwareRetries at 3, failures 1 through 6 get a new FirmwareNextRetry,
                    // and from the seventh failure on the existing value is left unchanged.
                    if (eslInfo.FirmwareRetries <= (Properties.Settings.Default.MaxFirmwareRetries) * 2)
                    {
                        // wait interval is increased after 2 tries.
                        eslInfo.FirmwareNextRetry = DateTime.UtcNow.AddSeconds(120 ^ ((eslInfo.FirmwareRetries + 1) / 2) - 1);
                    }
                }
                else if (args.FirmwareUpdateCompleted)
                {
                    eslInfo.FirmwareUpdateStatus = UpdateFlags.ImgUpd_Completed;
                    eslInfo.FirmwareRetries = 0;
                }
                else if (args.FirmwareUpdateQueued)
                {
                    eslInfo.FirmwareUpdateStatus = UpdateFlags.ImgUpd_Pending;
                }
            }
            // Signal app to update Esl status changes
            EslList.Update(esl);
        }

        /// <summary>
        /// Handling the event that an image is updated 
        /// </summary>
        ///
        /// <param name="ebs">  The ebs. </param>
        /// <param name="args"> The arguments. </param>
        private static void OnEslImageUpdateEvent(EslBaseStation ebs, EslEventArgs args)
        {
            // Matches the event to one of the label's stored images by the low 7 bits of the image
            // ID, then updates that image according to which flag the event carries: verifying,
            // queued, completed or failed. Every state change is written to the image table. A
            // failure for an ID with no matching image requeues or fails every queued image
            // instead. Label status is saved afterwards for any known label.
            EslLabel esl = args.esl;

            EslImageInfo eslInfo = EslList.GetItem(esl.MAC);
            if (!ReferenceEquals(eslInfo, null))
            {
                EslImage image = null;
                // The ID comes from the payload. For a failure with at least two bytes it is byte
                // 1, because the failure branch reads the error code from byte 0; otherwise it is
                // byte 0. With no payload it falls back to the label's ImageId_ESL. The top bit is
                // always masked off, so 0x85 becomes 0x05.
                byte imgId = args.data?.Length > 0
                    ? (args.ImageUpdateFailed && args.data.Length >= 2)
                        ? (byte)(args.data[1] & 0x7F)
                        : (byte)(args.data[0] & 0x7F)
                    : (byte)(eslInfo.ImageId_ESL & 0x7F).Value;
                // eventImageId is null when there is no payload or the ID is 0. It is passed to
                // UpdateImageStatusInTable so that the table helper can detect completions that
                // belong to an older image.
                int? eventImageId = (args.data == null || args.data.Length == 0 || imgId == 0) ? null : imgId;

                // The stored ID is masked the same way, so 0x05 and 0x85 match the same image.
                if (eslInfo.Images.Any(obj => ((obj.Id & 0x7F) == imgId)))
                    image = eslInfo.Images.First(obj => ((obj.Id & 0x7F) == imgId));

                // For BLE labels on BEM_device base stations the in-memory list may not contain
                // the image. If the database holds images for the label (checked on page 0), all
                // of them are reloaded and the match is tried again.
                if (image == null && esl is BLE_Label && ebs?.Variant == MCL_Device.BEM_device &&
                    ImageTableHelper.HasImageInDatabase(esl.MAC, 0))
                {
                    eslInfo.Images = ImageTableHelper.GetAllImagesForDatabase(esl.MAC);
                    if (eslInfo.Images.Any(obj => ((obj.Id & 0x7F) == imgId)))
                        image = eslInfo.Images.First(obj => ((obj.Id & 0x7F) == imgId));
                }

                if (!ReferenceEquals(image, null))
                {
                    // The event flags are tested in this order and only the first one that is set
                    // applies. Verifying adds a bit to the current status, while queued replaces
                    // the status with Pending.
                    if (args.ImageUpdateVerifying)
                    {
                        image.Status |= UpdateFlags.ImgUpd_Verifying;
                    }
                    else if (args.ImageUpdateQueued)
                    {
                        image.Status = UpdateFlags.ImgUpd_Pending;
                    }
                    else if (args.ImageUpdateCompleted)
                    {
                        bool isStaleCompletion;
                        // The completion is saved first, along with eventImageId, so that the
                        // table helper can report it as stale. A stale completion only logs and
                        // leaves the in-memory status unchanged.
                        ImageTableHelper.UpdateImageStatusInTable(esl.MAC, (ushort)image.Page, UpdateFlags.ImgUpd_Completed, eventImageId, out isStaleCompletion);
                        if (isStaleCompletion)
                        {
                            EslController.LogMessage(esl, $"Ignoring stale Display Update Completed: {eslInfo.Id} (event image ID {imgId})");
                        }
                        else
                        {
                            image.Status &= ~UpdateFlags.ImgUpd_Verifying;
                            EslController.LogMessage(esl, $"Display Update Completed: {eslInfo.Id} ({imgId}, {eslInfo.ImageId_Local & 0x7F})");
                            // Only an image that was still queued or pending takes the label out
                            // of the Pending set. This check must come before Status is
                            // overwritten with Completed on the next line.
                            if (image.IsQueued || image.IsPending)
                            {
                                OnUpdateProgressEvent(eslInfo, -1, 0);
                            }
                            image.Status = UpdateFlags.ImgUpd_Completed;

                            // Set time to keep the default image on the label until it times out
                            {
                                // If no other image of this label is still pending or queued,
                                // KeepDefaultImage is set to now. Otherwise it is set ten minutes
                                // ahead.
                                if (eslInfo.Images.Find((EslImage obj) => obj.IsPending || obj.IsQueued) is null)
                                {
                                    eslInfo.KeepDefaultImage = DateTime.UtcNow;
                                }
                                else
                                {
                                    eslInfo.KeepDefaultImage = DateTime.UtcNow.AddMinutes(10);
                                }
                            }
                            // A successful completion resets the retry count, so the next failure
                            // starts the backoff again at 15 seconds.
                            eslInfo.Retries = 0;
                        }
                    }
                    else if (args.ImageUpdateFailed)
                    {
                        if (!image.IsPending || !image.IsFailed)
                        {
                            image.Status &= ~UpdateFlags.ImgUpd_Verifying;
                            try
                            {
                                // A payload of two or more bytes carries an error code in byte 0
                                // and is treated as final. The image is marked Failed and the
                                // label is added to the Pending set. Both branches below do this
                                // and differ only in the log text.
                                if (args.data != null && args.data.Length >= 2)
                                {
                                    if (args.data[0] == (byte)EslCmdError.IMGUPD_TIMEOUT || 
                                        args.data[0] == (byte)EslCmdError.LINKLAYER_MISSINGDATA)
                                    {
                                        // A timeout is reported as an empty battery when the label
                                        // has no info, reports an EMPTY battery, or is of the
                                        // EE201 variant. Any other timeout, and any missing-data
                                        // error, is logged with its error name.
                                        if (args.data[0] == (byte)EslCmdError.IMGUPD_TIMEOUT && 
                                            ((!esl.HasInfo || esl.BatteryStatus == BatteryLevels.EMPTY) || 
                                            ((args.esl?.Variant ?? EslVariant.UNKNOWN) == EslVariant.EE201)))
                                        {
                                            EslController.LogException(esl, "Display Update Failed: " + eslInfo.Id + " (Battery Empty)");
                                        }
                                        else
                                        {
                                            EslController.LogException(esl, "Display Update Failed: " + eslInfo.Id + " (" + (EslCmdError)args.data[0] + ")");
                                        }
                                        image.Status = UpdateFlags.ImgUpd_Failed;
                                        OnUpdateProgressEvent(eslInfo, 1, 0);
                                    }
                                    else
                                    {
                                        EslController.LogException(esl, "Display Update Failed: " + eslInfo.Id + " (" + (EslCmdError)args.data[0] + ")");
                                        image.Status = UpdateFlags.ImgUpd_Failed;    // Error bit set for empty image slot, or firmware images
                                        OnUpdateProgressEvent(eslInfo, 1, 0);
                                    }
                                }
                                else if (++eslInfo.Retries <= Settings.Default.MaxRetries)
                                {
                                    // A payload shorter than two bytes is treated as transient.
                                    // Retries is incremented in the else-if condition above, and
                                    // while the count is within MaxRetries the error logged is
                                    // byte 0 if present, or args.error otherwise.
                                    var error = (args.data != null && args.data.Length > 0) 
                                        ? (EslCmdError)args.data[0] 
                                        : args.error;

                                    EslController.LogMessage(esl, "Display Update Failed: " + eslInfo.Id + " (" +
                                                              error + ", waiting to retry)");
                                    // The backoff doubles with each retry: 15 × 2^(Retries−1)
                                    // seconds. Retries 1 waits 15 s, 2 waits 30 s and 3 waits 60
                                    // s. The Max(0, …) keeps the shift amount from going negative.
                                    eslInfo.NextRetry = DateTime.UtcNow.AddSeconds(15 * (1 << Math.Max(0, eslInfo.Retries - 1)));
                                    image.Status = UpdateFlags.ImgUpd_PendingRetry;

                                    // Revert to Pending all images in the transaction
                                    foreach (EslImage img in eslInfo.Images)
                                    {
                                        // Other images of the same label that are still queued go
                                        // back to Pending and are saved, so they are sent again
                                        // together with the image being retried.
                                        if (!ReferenceEquals(img, image) && img.IsQueued)
                                        {
                                            img.Status = UpdateFlags.ImgUpd_Pending;
                                            ImageTableHelper.UpdateImageStatusInTable(esl.MAC, (ushort)img.Page, img.Status);
                                        }
                                    }
                                }
                                else
                                {
                                    // Once the retries are used up the image is marked Failed.
                                    // Retries is not reset here, so the count stays above
                                    // MaxRetries until a completion or a new resend resets it.
                                    EslController.LogException(esl, "Display Update Failed: " + eslInfo.Id);
                                    image.Status = UpdateFlags.ImgUpd_Failed;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Once an image has ended in Failed, a BLE label's manual resend request is
                    // cleared. For labels that are not BLE the cast yields null and the call is
                    // skipped.
                    if (args.ImageUpdateFailed && image.Status == UpdateFlags.ImgUpd_Failed)
                    {
                        BLE_Label bleLabel = esl as BLE_Label;
                        bleLabel?.ClearManualImageResend();
                    }

                    // Finally, save image status in app's database
                    if (!args.ImageUpdateCompleted)
                    {
                        // Completion status is saved above with staleness information
                        ImageTableHelper.UpdateImageStatusInTable(esl.MAC, (ushort)image.Page, image.Status);
                    }
                }
                else if (args.ImageUpdateCompleted)
                {
                    // A completion for an ID with no matching image is only logged; no status
                    // changes.
                    EslController.LogMessage(esl, $"Unexpected Display Update Completed({imgId}, {eslInfo.ImageId_Local & 0x7F})");
                }
                else if (args.ImageUpdateFailed)
                {
                    // A failure whose ID matches no stored image is applied to every image that is
                    // still queued. These images are either rescheduled or failed, and each change
                    // is saved to the image table.
                    EslController.LogException(esl, $"Display Update Error({imgId}, {eslInfo.ImageId_Local & 0x7F})");

                    var queuedImages = eslInfo.Images.Where(image => image.IsQueued).ToList();
                    if (queuedImages.Count > 0)
                    {
                        // Retries is raised to at least 1 but is not incremented here, so repeated
                        // failures of this kind keep the same backoff. With Retries at 1 the next
                        // retry comes 15 seconds later.
                        eslInfo.Retries = Math.Max(1, eslInfo.Retries);
                        if (eslInfo.Retries <= Settings.Default.MaxRetries)
                        {
                            eslInfo.NextRetry = DateTime.UtcNow.AddSeconds(15 * (1 << Math.Max(0, eslInfo.Retries - 1)));
                            
                            foreach (var queuedImage in queuedImages)
                            {
                                queuedImage.Status = UpdateFlags.ImgUpd_PendingRetry;
                                ImageTableHelper.UpdateImageStatusInTable(esl.MAC, (ushort)queuedImage.Page, queuedImage.Status);
                            }

                            EslController.LogMessage(esl, $"Requeued {queuedImages.Count} image(s) (waiting to retry)");
                        }
                        else
                        {
                            foreach (var queuedImage in queuedImages)
                            {
                                queuedImage.Status = UpdateFlags.ImgUpd_Failed;
                                ImageTableHelper.UpdateImageStatusInTable(esl.MAC, (ushort)queuedImage.Page, queuedImage.Status);
                            }
                            
                            EslController.LogException(esl, $"Display Update Failed: {imgId} no longer exists)");
                        }
                    }
                }

                // Runs for every known label, whichever branch above applied, so the stored label
                // status follows the in-memory state.
                LabelStatusHelper.UpdateLabelStatus(eslInfo);
            }
            // Signal app to update Esl status changes
            EslList.Update(esl);
        }

        /// <summary>
        /// Fires the UNLINKED event actions, passing "1" when a live label object is attached and
        /// "0" otherwise. It then calls UpdateImageStatus with Undefined, which takes the unlink
        /// path: images are dropped, Id and Note are cleared, the entry is removed from EslList,
        /// and the label may be reset to its default image. Any exception is swallowed.
        /// </summary>
        public static void OnProductDeletedEvent(EslImageInfo EslInfo, UpdateFlags UpdateFlags)
        {
            if(EslInfo is null)
                return;

            try
            {
                // Trigger unlink event.
                EslActionEventWatcher.CheckEventActions(TriggerSource.ESL, ActionEvent.UNLINKED,
                    (EslInfo?.Esl != null) ? "1" : "0", eslInfo: EslInfo);

                UpdateImageStatus(EslInfo, UpdateFlags.Undefined);
            }
            catch { }
        }

        /// <summary>
        /// Fires the LINKED event actions, then rebuilds the label's image state through ReadImage,
        /// using the current links for its MAC when there are any.
        /// </summary>
        public static void OnProductChangedEvent(EslImageInfo EslInfo, UpdateFlags UpdateFlags)
        {
            Dictionary<ulong, List<EslLink>> links = LinkTableHelper.IndexedLinksByMac;

            // Trigger Linked event.
            EslActionEventWatcher.CheckEventActions(TriggerSource.ESL, ActionEvent.LINKED, 
                (EslInfo?.Esl != null) ? "1" : "0", eslInfo: EslInfo);

            if (DatabaseHelper.IsExternalContentManagementSolution || !ReferenceEquals(EslInfo, null))
            {
                // The lookup uses MAC64. When no links are found, null is passed, and ReadImage
                // then clears Id and Note and sends the label down the unlink path.
                if (links.ContainsKey(EslInfo?.MAC64 ?? 0))
                {
                    ReadImage(EslInfo, links[EslInfo.MAC64], UpdateFlags);
                }
                else
                {
                    ReadImage(EslInfo, null, UpdateFlags);
                }
            }
        }

        /// <summary>
        /// Start firmware update for base station.
        /// </summary>
        /// <param name="ebs"></param>
        private static void StartFirmwareUpdate(object ebs)
        {
            if (FirmwareFile != null && File.Exists(FirmwareFile) &&
                !ReferenceEquals(ebs, null) && ((EslBaseStation)ebs).Connected)
            {
                ((EslBaseStation)ebs).BeginFirmwareUpdate(FirmwareFile, UpdateProgress);
            }
        }

        /// <summary>
        /// Monitor base stations for connection status changes.
        /// </summary>
        /// <param name="args"></param>
        public static void OnBaseStationConnectionEvent(EbsEventArgs args)
        {
            // Any delayed timer already set for this base station is removed and disposed first,
            // so reconnects do not pile up timers. A disconnect only cancels. A connect with a
            // firmware file that still exists schedules a new 30-second one-shot timer. All
            // exceptions are swallowed.
            try
            {
                EslBaseStation ebs = args.ebs;
                if ((ebs.MAC is not null) && DelayedFirmwareUpdates.ContainsKey(ebs.MAC.ToString()))
                {
                    Timer tmr = DelayedFirmwareUpdates[ebs.MAC.ToString()];

                    DelayedFirmwareUpdates.Remove(ebs.MAC.ToString());
                    tmr.Dispose();
                }

                if (ebs.Connected && FirmwareFile != null)
                {
                    // If the file has disappeared, FirmwareFile is cleared, so later connections
                    // skip scheduling until AutomaticFirmwareUpdate sets a new file.
                    if (!File.Exists(FirmwareFile))
                    {
                        // automatic upgrade no longer needed, no pending file.
                        FirmwareFile = null;
                    }
                    else
                    {
                        var ebsMAC = ebs.MAC;
                        if (ebsMAC is not null)
                        {
                            // A period of -1 makes the timer fire only once, 30 seconds after the
                            // connection.
                            Timer tmr = new Timer(StartFirmwareUpdate, ebs, 30 * 1000, -1);

                            DelayedFirmwareUpdates.Add(ebsMAC.ToString(), tmr);
                        }
                    }
                }
            }
            catch { }
        }

    #region General
        /// <summary>   Remove from list. </summary>
        ///
        /// <param name="mac">  The MAC. </param>
        public static EslImageInfo RemoveFromList(MAC_Address mac, bool removeCompletely = false)
        {
            // Detaches a label from its live object. For a label with an assigned ID, every queued
            // or failed image is marked Aborted and saved, and queued ones are logged. A pending
            // firmware update becomes Failed. The label then becomes LOST if it was active, it is
            // removed from EslList, and its status is saved. Returns the info, or null when the
            // MAC is unknown or any step throws.
            try
            {
                EslImageInfo eslInfo = EslList.GetItem(mac);
                if (!ReferenceEquals(eslInfo, null))
                {
                    // Read before the live label reference is cleared below; it decides whether
                    // the label is marked LOST.
                    bool isActive = eslInfo.IsActive;
                    if (eslInfo.HasAssignedId)
                    {
                        foreach (EslImage image in eslInfo.Images)
                        {
                            // Images that are already Aborted are skipped, and images in other
                            // states, such as Completed or Pending, are left as they are.
                            if (image.Status != UpdateFlags.ImgUpd_Aborted)
                            {
                                if (image.IsQueued || image.IsFailed)
                                {
                                    if (image.IsQueued)
                                    {
                                        if (!ReferenceEquals(eslInfo.Esl, null))
                                            EslController.LogException(eslInfo.Esl, "Display Update Aborted: " + eslInfo.Id);
                                        else
                                            EslController.LogException(mac, "Display Update Aborted: " + eslInfo.Id);
                                    }
                                    image.Status = UpdateFlags.ImgUpd_Aborted;
                                    ImageTableHelper.UpdateImageStatusInTable(mac, (ushort)image.Page, image.Status);
                                }
                            }

                            // This runs once per image, but only the first pass changes anything:
                            // Retries goes from 0 to 1, and NextRetry ends up 15 seconds from now.
                            if (eslInfo.Retries == 0)
                                eslInfo.Retries++;

                            eslInfo.NextRetry = DateTime.UtcNow.AddSeconds(15);
                        }

                        if (eslInfo.FirmwareUpdateStatus == UpdateFlags.ImgUpd_Pending)
                        {
                            if (!ReferenceEquals(eslInfo.Esl, null))
                                EslController.LogException(eslInfo.Esl, "Firmware Update Aborted: " + eslInfo.Id);
                            else
                                EslController.LogException(mac, "Firmware Update Aborted: " + eslInfo.Id);
                            eslInfo.FirmwareUpdateStatus = UpdateFlags.ImgUpd_Failed;
                        }
                    }

                    if (!ReferenceEquals(eslInfo.Esl, null))
                    {
                        // The reference is cleared while holding the lock on the label object
                        // itself.
                        lock (eslInfo.Esl)
                        {
                            eslInfo.Esl = null;
                        }
                    }

                    if (isActive)
                    {
                        eslInfo.Status = EslStatus.LOST;
                    }

                    // removeCompletely chooses between EslList.RemoveCompletely and
                    // EslList.Remove.
                    if (removeCompletely)
                        EslList.RemoveCompletely(eslInfo.MAC);
                    else
                        EslList.Remove(eslInfo.MAC);

                    LabelStatusHelper.UpdateLabelStatus(eslInfo);

                    return eslInfo;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>   Reads the images. </summary>
        public static void ReadImages()
        {
            // Works in two passes. The first pass goes over every MAC in the link index, loads the
            // stored images, and regenerates them from the default template when the label's Id
            // lacks the first link's unique ID, the link ID is a configured unlinked ID, the
            // status is Undefined or an error, or no stored image matches the active local image
            // ID. The second pass marks labels LOST and rebuilds their state through ReadImage.
            Dictionary<ulong, List<EslLink>> IndexedLinks = null;

            try
            {
                IndexedLinks = LinkTableHelper.IndexedLinksByMac;

                // Get all old label status rows, at the very beginning.
                DataTable LabelStatus = TableHelper.LabelStatus;

                try
                {
                    //  only generate links that match our template.
                    if (IndexedLinks is not null && IndexedLinks.Count > 0)
                    {
                        // A single info object and the default template list are created once and
                        // shared by every GenerateImage call in the loop.
                        EslImageGenerator.CreateEslInfo(out EslImageInfo EslInfo);
                        List<EslTemplate> templates = EslImgLayout.ParseTemplateFile(Path.Combine(Settings.Default.NormalizedTemplateFolder, Settings.Default.DefaultTemplateFile));

                        foreach (var links in IndexedLinks.Values)
                        {
                            if(links.Count == 0)
                                continue;

                            // Only the first link of each MAC is used for the ID test, but the
                            // whole list is passed to GenerateImage.
                            EslLink link = links[0];
                            EslImageInfo info;

                            if (EslList.ContainsKey(link.MAC))
                            {
                                info = EslList.GetItem(link.MAC);
                            }
                            else
                            {
                                info = new EslImageInfo(link.MAC);
                            }

                            try
                            {
                                bool needsGeneration = false;

                                if (ImageTableHelper.HasImageInDatabase(info.MAC, 0))
                                {
                                    info.Images = ImageTableHelper.GetAllImagesForDatabase(info.MAC);
                                }

                                // Id holds unique IDs joined with ';', as ReadImage builds it. For
                                // example, an Id of "A;B" contains a link ID of "B", so this test
                                // alone does not cause regeneration.
                                if (ReferenceEquals(info, null) || !info.HasAssignedId || !info.Id.Split(';').Contains(link.UniqueId))
                                {
                                    // We need to extract the images from the product data so the info's ID is correct.
                                    needsGeneration = true;
                                }
                                else if (EslImageInfo.IsConfiguredUnlinkedId(link.UniqueId))
                                {
                                    needsGeneration = true;
                                }
                                else if (info.ImageStatus == UpdateFlags.Undefined || (info.ImageStatus & UpdateFlags.ImgUpd_Error) != 0)
                                {
                                    // label has no image status or an error, so regenerate
                                    needsGeneration = true;
                                }
                                else if (!info.Images.Any(obj => (obj.Id & 0x7F) == (info.ImageId_Local & 0x7F)))
                                {
                                    // link ID does not match active image
                                    needsGeneration = true;
                                }

                                if (needsGeneration)
                                {
                                    // GenerateImage returns the new info through its out
                                    // parameter, and the LINKED actions fire with "0".
                                    EslImageGenerator.GenerateImage(templates, EslInfo, links, out info);

                                    // Trigger event
                                    EslActionEventWatcher.CheckEventActions(TriggerSource.ESL, ActionEvent.LINKED, "0", eslInfo: info);
                                }
                            }
                            catch (Exception e)
                            {
                                EslController.LogException(link.MAC, "Error generating image: " + e.Message);

                                // If generation throws, the label info is still filled from the
                                // link and its status is saved.
                                info.FillEslInfo(EslInfo, null, link, null);
                                LabelStatusHelper.UpdateLabelStatus(info);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    EslController.LogException("Error validating links: " + e.Message);
                }

                // Throwing here skips the second pass; the outer catch logs it as a fatal loading
                // error.
                if (LabelStatus is null)
                    throw new Exception("Loading Label status failed");

                // The Pending and Total sets start from zero, because UpdateImageStatus, called
                // through ReadImage below, adds each label back.
                OnUpdateProgressEvent(null, 0, 0);

                foreach (var eslInfo in EslList.List.Values)
                {
                    // Every label except those that are unpaired, unassociated or transferred to
                    // the cloud is marked LOST, and its status is saved.
                    if ((eslInfo.Status != EslStatus.UNPAIRED) && (eslInfo.Status != EslStatus.UNASSOCIATED) && 
                        (eslInfo.Status != EslStatus.TRANSFERRED_TO_CLOUD))
                    {
                        eslInfo.Status = EslStatus.LOST;
                        LabelStatusHelper.UpdateLabelStatus(eslInfo);
                    }

                    if (eslInfo.HasAssignedId && eslInfo.MAC64 != 0)
                    {
                        try
                        {
                            // In external content management mode the label's own Id and Variant
                            // form its single link, and the label's images come from the database.
                            if (DatabaseHelper.IsExternalContentManagementSolution)
                            {
                                if (eslInfo.HasAssignedId)
                                {
                                    // images are stored in the database.
                                    ReadImage(eslInfo, new List<EslLink>
                                    {
                                        new EslLink(eslInfo.Id, eslInfo.Variant, eslInfo.MAC)
                                    }, UpdateFlags.Undefined);
                                }
                                else
                                {
                                    // no links
                                    ReadImage(eslInfo, null, UpdateFlags.Undefined);
                                }
                            }
                            else
                            {
                                // A status that was still Queued at load becomes Pending, and an
                                // Undefined status becomes Completed. For example,
                                // Queued|Transaction becomes Pending|Transaction. The result is
                                // passed to ReadImage as its flag.
                                UpdateFlags flags = eslInfo.ImageStatus;

                                if((flags & UpdateFlags.ImgUpd_Queued) != 0)
                                {
                                    // image not updated
                                    flags &= ~UpdateFlags.ImgUpd_Queued;
                                    flags |= UpdateFlags.ImgUpd_Pending;
                                }
                                if (flags == UpdateFlags.Undefined)
                                {
                                    flags = UpdateFlags.ImgUpd_Completed;
                                }

                                // ImageStatus is reset before ReadImage runs; UpdateImageStatus
                                // counts a label into Total when it finds ImageStatus Undefined.
                                eslInfo.ImageStatus = UpdateFlags.Undefined;

                                // When the MAC has no link but the product table is loaded, a
                                // label that was linked or has a note goes through ReadImage with
                                // null links, which clears its Id and Note. A label still marked
                                // linked also fires its UNLINKED actions.
                                if (IndexedLinks?.ContainsKey(eslInfo.MAC64) != true && TableHelper.Products is not null)
                                {
                                    // try to regenerate image when not Linked.
                                    if (eslInfo.IsLinked || !String.IsNullOrEmpty(eslInfo.Note) || (eslInfo.ImageStatus != UpdateFlags.Undefined))
                                    {
                                        // Handle deleted
                                        if (eslInfo.IsLinked)
                                            EslActionEventWatcher.CheckEventActions(TriggerSource.ESL, ActionEvent.UNLINKED, "0", eslInfo: eslInfo);

                                        ReadImage(eslInfo, null, flags);
                                    }
                                }
                                else if (LabelStatus.Rows.Contains(eslInfo.MAC.ToString()))
                                {
                                    // A label that has a saved status row and links is read again
                                    // with its links and the flags carried over from above.
                                    // Without links it goes down the unlink path.
                                    if (IndexedLinks?.ContainsKey(eslInfo.MAC64) == true)
                                    {
                                        ReadImage(eslInfo, IndexedLinks[eslInfo.MAC64], flags);
                                    }
                                    else
                                    {
                                        ReadImage(eslInfo, null, UpdateFlags.Undefined);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            EslController.LogException(eslInfo.MAC, "Error reading image: " + e.Message);
                        }
                    }
                }

                EslController.LogMessage("Processing ESL status...Done");
            }
            catch (Exception e)
            {
                EslController.LogFatalException(e.Message, "Loading Image");
            }
        }

        /// <summary>   Reads an images. </summary>
        ///
        /// <param name="EslInfo">    Information describing the esl. </param>
        /// <param name="Links">      The links. </param>
        /// <param name="updateFlag"> The update flag.</param>
        private static void ReadImage(EslImageInfo EslInfo, List<EslLink>? Links, UpdateFlags updateFlag)
        {
            // In external content management mode, with an assigned ID and content, the images are
            // loaded from the database, their statuses normalized, and the label's row in the
            // Links table inserted or updated. If no image is stored, Links is dropped so that the
            // label is treated as unlinked.
            if (DatabaseHelper.IsExternalContentManagementSolution && EslInfo.HasAssignedId && 
                !String.IsNullOrEmpty(EslInfo.Content))
            {
                if (ImageTableHelper.HasImageInDatabase(EslInfo.MAC, 0))
                {
                    EslInfo.Images = ImageTableHelper.GetAllImagesForDatabase(EslInfo.MAC);
                    foreach (EslImage image in EslInfo.Images)
                    {
                        // When there are no links and the flag is Undefined, each image becomes
                        // Undefined. Otherwise an image in any state besides Undefined or
                        // Completed becomes Pending, unless the caller passed Error. Remaining
                        // images take the passed flag, or Completed when that flag is Undefined.
                        if (Links == null && updateFlag == UpdateFlags.Undefined)
                        {
                            // this is for not linked items
                            image.Status = UpdateFlags.Undefined;
                        }
                        else
                        {
                            // Assume no image has been updated, label will test and request update.
                            if (image.Status != UpdateFlags.Undefined && image.Status != UpdateFlags.ImgUpd_Completed &&
                                (updateFlag != UpdateFlags.ImgUpd_Error))
                            {
                                // leave error flag in case image couldn't be stored.
                                image.Status = UpdateFlags.ImgUpd_Pending;
                            }
                            else if (updateFlag != UpdateFlags.Undefined)
                            {
                                image.Status = updateFlag;
                            }
                            else
                            {
                                image.Status = UpdateFlags.ImgUpd_Completed;
                            }
                        }
                    }
                    // From here on the flag is the aggregate status of the loaded images, not the
                    // value the caller passed.
                    updateFlag = EslInfo.ImageStatus;

                    // When in EXTERNAL-CMS mode, and the image is updated in the Platform's
                    // Database, the Mivanix 'LINKS' table will not be updated and needs to be updated
                    // whether they are Linked or not to prevent mivanix_action error.
                    if (updateFlag != UpdateFlags.Undefined)
                    {
                        try
                        {
                            // The Links table may not be loaded yet; when it is null it is
                            // reloaded before the row lookup below.
                            if (TableHelper.Links is null)
                            {
                                // when called from webserver, the links table has not been loaded.
                                LinkTableHelper.ReloadLinks(false, false);
                            }

                            // The row is found by the MAC string. A new row gets ID, Variant, MAC
                            // and Description. An existing row has ID, Variant and Description
                            // updated, and its MAC is left unchanged.
                            DataRow link = LinkTableHelper.FindLinkRow(EslInfo.MAC.ToString());
                            if (link is null)
                            {
                                link = TableHelper.Links.NewRow();

                                link["ID"] = EslInfo.Id;
                                link["Variant"] = EslInfo.Variant.ToString();
                                link["MAC"] = EslInfo.MAC.ToString();
                                link["Description"] = EslInfo.Note;

                                TableHelper.Links.Rows.Add(link);
                            }
                            else
                            {
                                link["ID"] = EslInfo.Id;
                                link["Variant"] = EslInfo.Variant.ToString();
                                link["Description"] = EslInfo.Note;
                            }
                            // Since this is not platform writing to link table, we need to trigger the link
                            // change event because the linking is handled by UpdateProductLink.

                            ProductTableHelper.ProcessPendingShadowSync();

                            if (Links is null)
                            {
                                // A single link built from the label's own fields, so that the Id
                                // rebuild below runs for this label.
                                Links = new List<EslLink>
                                {
                                    new EslLink(EslInfo.Id, EslInfo.Variant, EslInfo.MAC)
                                };
                            }
                        }
                        catch (Exception e)
                        {
                            EslController.LogException("Error linking: " + e.Message);
                        }
                    }

                }
                else
                {
                    // only occurs when a table is read during host platform shutdown, so don't
                    // mark it as an 'error' or it will be mivanix action scanned and ignored.
                    updateFlag = UpdateFlags.Undefined;

                    // With no stored images, Links is set to null, and the label falls through to
                    // the branch that clears its Id and Note.
                    Links = null;
                }
            }

            if (Links is not null && Links.Count >= 1)
            {
                // Id is rebuilt from the links. For example, unique IDs "P1" and "P2" give
                // "P1;P2;", and the trim removes the trailing separator.
                EslInfo.Id = "";
                foreach (var link in Links)
                {
                    EslInfo.Id += link.UniqueId + ";";
                }
                // Remove the trailing ';'.
                EslInfo.Id = EslInfo.Id.TrimEnd(';');
                // A label with no assigned ID or no content gets Undefined and takes the unlink
                // path in UpdateImageStatus. A label whose images are missing gets Error.
                if (!EslInfo.HasAssignedId || String.IsNullOrEmpty(EslInfo.Content))
                {
                    updateFlag = UpdateFlags.Undefined;
                }
                else if (ImageTableHelper.HasImageInDatabase(EslInfo.MAC, 0))
                {
                    // A linked image with no label update status means generated
                    // at program startup. We are not allowed to run mivanix_action
                    // so we can only wait until a label contact to set the status.
                    if (!DatabaseHelper.IsExternalContentManagementSolution)
                    {
                        // Outside external content management mode the images are reloaded from
                        // the database, and an Undefined flag becomes Completed, so the actual
                        // upload state is only settled once the label contacts the server.
                        EslInfo.Images = ImageTableHelper.GetAllImagesForDatabase(EslInfo.MAC);

                        if (Links == null && updateFlag != UpdateFlags.Undefined)
                        {
                            foreach (EslImage image in EslInfo.Images)
                            {
                                image.Status = updateFlag;
                            }
                        }
                        else if (Links != null && updateFlag == UpdateFlags.Undefined)
                        {
                            // delay image check until a label contacts us.
                            // the image may or may not be uploaded.
                            updateFlag = UpdateFlags.ImgUpd_Completed;
                        }
                    }
                }
                else
                {
                    // We don't have a image, generate a new.
                    updateFlag = UpdateFlags.ImgUpd_Error;
                }
            }
            else
            {
                // A label with no links gets an empty Id and Note and the Undefined flag, which
                // sends it down the unlink path of UpdateImageStatus.
                EslInfo.Id = "";
                EslInfo.Note = "";
                updateFlag = UpdateFlags.Undefined;
            }

            UpdateImageStatus(EslInfo, updateFlag);
        }

        /// <summary>   Resend image without re-generation. </summary>
        ///
        /// <param name="EslInfo">  Information describing the esl. </param>
        /// <param name="page">     (Optional)</param>
        public static bool RefreshImage(EslImageInfo EslInfo, int page = 0, bool LinkedOnly = false)
        {
            if (!ReferenceEquals(EslInfo, null) && (page < EslInfo.Images.Count))
            {

                if (ReferenceEquals(EslInfo.Esl, null))
                {
                    return false;
                }

                // no refresh if image has been deleted.
                EslImage image = EslInfo.Images[page];
                if (LinkedOnly && ReferenceEquals(image, null))
                {
                    return false;
                }

                // The page number is passed as a byte, and KeepDefaultImage is set to now once the
                // request has been sent.
                EslInfo.Esl.RequestImageRefresh((byte)page);   // Ask the device for an image refresh

                // Set time to keep the default image on the label until it times out
                {
                    EslInfo.KeepDefaultImage = DateTime.UtcNow;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        ///     Request that the label image be renereated and resent.
        /// </summary>
        /// <param name="EslInfo"></param>
        /// <param name="page">page number or null for all pages</param>
        public static void ResendImage(EslImageInfo EslInfo, int? page = null)
        {
            // GetValueOrDefault turns a null page into 0, so even a request for all pages needs at
            // least one image. For example, with Images.Count at 0 nothing happens.
            if (!ReferenceEquals(EslInfo, null) && (page.GetValueOrDefault() < EslInfo.Images.Count))
            {
                // Labels showing an ESL Connect gallery image get AllowGalleryImageOverwrite set
                // before the images are rendered again.
                if (EslInfo.IsEslConnectGalleryImage)
                {
                    EslInfo.AllowGalleryImageOverwrite = true;
                }

                // find cached image or generate new one
                List<EslImage> images;
                // A null page resends every image; otherwise only the page given is resent.
                if (!page.HasValue)
                    images = EslInfo.Images;
                else
                {
                    images = new List<EslImage>();
                    images.Add(EslInfo.Images[page.Value]);
                }

                bool IsFastPoll = false;
                EslLabel eslLabel = EslInfo.Esl;
                foreach (var image in images)
                {
                    // Each image is rendered again before it is marked Pending.
                    image.RenderImage();

                        if (eslLabel is BLE_Label bleLabel && (bleLabel.BaseStation?.Variant != MCL_Device.BEM_device))
                    {
                        // On BLE labels not attached to a BEM_device base station, a refused
                        // manual resend request skips this image: its status, the retry count and
                        // the progress sets are left unchanged.
                        if(!bleLabel.TryRequestManualImageResend(image.Id))
                            continue;
                    }

                        // this calls EshImageInfo.UpdateStatus and should always be called before setting the
                        // image status.
                        if (!image.IsPending && !image.IsQueued)
                        {
                            // The label enters the Pending set only if this image was not already
                            // pending or queued, and because the set holds labels, several images
                            // count once.
                            OnUpdateProgressEvent(EslInfo, 1, 0);
                        }
                        image.Status = UpdateFlags.ImgUpd_Pending;
                    EslInfo.Retries = 0;

                    if (eslLabel is not null && Started)
                    {
                        // The fast-poll condition is tested per image but acts only once, after
                        // the loop. It needs fast image update turned on or an IS-range label, an
                        // aggregate status of Pending without Queued, and a poll within the last
                        // five minutes.
                        if (Settings.Default.FastImageUpdate || (eslLabel.Variant.Range == RangeVariant.IS))
                        {
                            // IS-labels can silently drop sleep before we push the image, if the label doesn't sleep.
                            // we request a fast poll so it won't. if not, do nothing
                            if ((EslInfo.ImageStatus & (UpdateFlags.ImgUpd_Pending | UpdateFlags.ImgUpd_Queued)) == UpdateFlags.ImgUpd_Pending &&
                                DateTime.UtcNow - eslLabel.LastPoll < TimeSpan.FromMinutes(5))
                            {
                                IsFastPoll = true;
                            }
                        }
                    }

                    // Set time to keep the default image on the label until it times out
                    {
                        EslInfo.KeepDefaultImage = DateTime.UtcNow;
                    }
                }
                
                // fast poll if needed.
                if (IsFastPoll)
                {
                    try
                    {
                        EslList.Update(eslLabel);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        ///     Store image in cache for later use.
        /// </summary>
        /// <param name="EslInfo"></param>
        /// <param name="page">page number</param>
        public static void StoreImage(EslImageInfo EslInfo, int page = 0)
        {
            // Marks one page as Pending with the Generate bit and puts the label into the Pending
            // set. A null image or one in Error is left alone, but KeepDefaultImage is still set
            // to now for any valid page.
            if (!ReferenceEquals(EslInfo, null) && (page < EslInfo.Images.Count))
            {
                // find cached image or generate new one
                EslImage image = EslInfo.Images[page];
                if (!ReferenceEquals(image, null) && image.Status != UpdateFlags.ImgUpd_Error)
                {
                    // this calls EshImageInfo.UpdateStatus and should always be called before setting the
                    // image status.
                    if (!image.IsPending && !image.IsQueued)
                    {
                        OnUpdateProgressEvent(EslInfo, 1, 0);
                    }
                    image.Status = UpdateFlags.ImgUpd_Pending | UpdateFlags.ImgUpd_Generate;   // indicates image will be generated
                    EslInfo.Retries = 0;
                }

                // Set time to keep the default image on the label until it times out
                {
                    EslInfo.KeepDefaultImage = DateTime.UtcNow;
                }
            }
        }



        /// <summary>   Updates the image status described by EslInfo. </summary>
        ///
        /// <param name="EslInfo">      Information describing the esl. </param>
        /// <param name="updateFlags">  The update flags. </param>
        private static void UpdateImageStatus(EslImageInfo EslInfo, UpdateFlags updateFlags)
        {
            // The counters start at zero and move by at most one each, because
            // OnUpdateProgressEvent only looks at their sign.
            int tempPendingCount = 0;
            int tempTotalCount = 0;

            if (EslInfo == null)
            {
                return;
            }

            try
            {
                // update link.
                UInt64 mac = EslInfo.MAC64;
                // The live label object is taken from the network controller's list while holding
                // that list's lock. If the MAC is not there and the label was active, it becomes
                // LOST.
                lock (EslNetworkController.EslList)
                {
                    if (EslNetworkController.EslList.ContainsKey(mac))
                    {
                        EslInfo.Esl = EslNetworkController.EslList[mac];
                    }
                    else if (EslInfo.IsActive)
                    {
                        EslInfo.Status = EslStatus.LOST;
                    }
                }
            }
            catch
            {
            }

            EslLabel esl = EslInfo.Esl;
            // Any flag other than Undefined takes the link path. Total gains the label when it had
            // no status before. Pending gains it when the new flag is Pending or Error and the
            // label had none of Pending, Queued or Error. For example, going from Completed to
            // Pending adds to Pending only.
            if (updateFlags != UpdateFlags.Undefined)
            {
                if (EslInfo.ImageStatus == UpdateFlags.Undefined)
                {
                    tempTotalCount++;
                }
                if (((updateFlags & (UpdateFlags.ImgUpd_Pending | UpdateFlags.ImgUpd_Error)) != 0) &&
                    ((EslInfo.ImageStatus & (UpdateFlags.ImgUpd_Pending | UpdateFlags.ImgUpd_Queued | UpdateFlags.ImgUpd_Error)) == 0))
                {
                    tempPendingCount++;
                }

                foreach (EslImage image in EslInfo.Images)
                {
                    // Pending keeps each image's Transaction and Final bits, and Error overrides
                    // everything. Any other flag keeps an image in Error, turns pending, queued
                    // and failed images into Pending, and marks the rest Completed.
                    if ((updateFlags & UpdateFlags.ImgUpd_Pending) != 0)
                    {
                        // n.b. don't clear the transaction flags for images already Queued.
                        image.Status = UpdateFlags.ImgUpd_Pending | (image.Status & (UpdateFlags.ImgUpd_Transaction | UpdateFlags.ImgUpd_Final));
                    }
                    else if ((updateFlags & UpdateFlags.ImgUpd_Error) != 0)
                    {
                        image.Status = UpdateFlags.ImgUpd_Error;
                    }
                    else
                    {
                        // preserve pending or failed state.
                        bool pending = image.IsPending || image.IsQueued || image.IsFailed;
                        bool failed = image.IsError;

                        // For example, a Failed image with a Completed flag becomes Pending and is
                        // sent again.
                        image.Status = failed ? UpdateFlags.ImgUpd_Error : (pending ? UpdateFlags.ImgUpd_Pending : UpdateFlags.ImgUpd_Completed);
                    }
                }
                if ((tempPendingCount != 0) || (tempTotalCount != 0))
                {
                    OnUpdateProgressEvent(EslInfo, tempPendingCount, tempTotalCount);
                }

                EslInfo.Retries = 0;

                // Signal app to update ImageInfos modified.
                if (!EslList.ContainsKey(EslInfo.MAC))
                {
                    // The label is added to EslList if absent, and replaced otherwise.
                    EslList.Add(EslInfo);
                }
                else
                {
                    EslList.Replace(EslInfo);
                }

                // fast poll for label to detect and queue the changed image.
                if (esl is not null && Started)
                {
                    // BLE labels are always notified. Other labels are notified only under the
                    // same fast-poll condition that ResendImage uses. Exceptions from the update
                    // are swallowed.
                    if (esl.MAC.IsBle)
                    {
                        // deliver update notification to label.
                        try
                        {
                            EslList.Update(esl);
                        }
                        catch
                        {
                        }
                    }
                    else if (Settings.Default.FastImageUpdate || (esl.Variant.Range == RangeVariant.IS))
                    {
                        // IS-labels can silently drop sleep before we push the image, if the label doesn't sleep.
                        // we request a fast poll so it won't drop sleep. if not, do nothing
                        if ((EslInfo.ImageStatus & (UpdateFlags.ImgUpd_Pending | UpdateFlags.ImgUpd_Queued)) == UpdateFlags.ImgUpd_Pending &&
                            DateTime.UtcNow - esl.LastPoll < TimeSpan.FromMinutes(5))
                        {
                            try
                            {
                                EslList.Update(esl);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            else
            {
                // Unlink path: a label that was pending, queued, failed or in error leaves the
                // Pending set, and its live label has its images removed and purged. A label that
                // had any status leaves Total.
                if ((EslInfo.ImageStatus & (UpdateFlags.ImgUpd_Pending | UpdateFlags.ImgUpd_Queued | UpdateFlags.ImgUpd_Failed | UpdateFlags.ImgUpd_Error)) != 0)
                {
                    tempPendingCount--;

                    if (esl is not null)
                    {
                        esl.RemoveImages();
                        esl.Purge();
                    }
                }
                if (EslInfo.ImageStatus != UpdateFlags.Undefined)
                {
                    tempTotalCount--;
                }
                if ((tempPendingCount != 0) || (tempTotalCount != 0))
                {
                    OnUpdateProgressEvent(EslInfo, tempPendingCount, tempTotalCount);
                }
                // Bitmaps are released before the list is cleared, and Id and Note are emptied
                // before the label is removed from EslList.
                foreach (EslImage image in EslInfo.Images)
                {
                    image.Bitmap = null;
                }
                EslInfo.Images.Clear();
                EslInfo.Retries = 0;
                EslInfo.Id = "";
                EslInfo.Note = "";

                // Signal app to remove ImageInfo from display.
                EslList.Remove(EslInfo.MAC);

                // An explicit request counts as done when the live label already shows image 0. It
                // is then completed and not used for the reset decision below.
                bool hasExplicitDefaultImageRequest = HasExplicitDefaultImageOnUnlinkRequest(EslInfo.MAC64);

                if (hasExplicitDefaultImageRequest && esl is not null && esl.ImageId == 0)
                {
                    // The label already shows the default image, so the explicit request is done.
                    CompleteExplicitDefaultImageOnUnlinkRequest(EslInfo.MAC64);
                    hasExplicitDefaultImageRequest = false;
                }

                // A reset to the default image needs the DefaultImageOnUnlink setting, a live
                // label showing a nonzero image, and either a link table with rows or an explicit
                // request. For example, with an empty link table and no explicit request, no reset
                // is sent.
                if (esl is not null && Settings.Default.DefaultImageOnUnlink &&
                    IsDefaultImageOnUnlinkAllowedByLinkTable(TableHelper.Links, hasExplicitDefaultImageRequest) &&
                    esl.ImageId > 0)
                {
                    // don't reset esl if it doesn't have an image.
                    esl.RequestReset(EslResetType.RESET_IMAGE);
                }

                // deliver update notification to label.
                try
                {
                    // Only BLE labels get the notification here, and only after Start has run.
                    if (esl is not null && Started && esl.MAC.IsBle)
                    {
                        EslList.Update(esl);
                    }
                }
                catch
                {
                }
            }

            // Save changed status
            LabelStatusHelper.UpdateLabelStatus(EslInfo);
        }

        /// <summary>
        /// Calls RefreshImage for page 0 with LinkedOnly on every label in EslList and counts the
        /// calls that return true. An exception stops the loop; the count reached so far is logged
        /// and returned.
        /// </summary>
        public static int RefreshLabels()
        {
            int requested = 0;

            try
            {
                foreach (var link in EslList.List)
                {
                    if (RefreshImage(link.Value, 0, true))
                    {
                        requested++;
                    }
                }
            }
            catch
            {
            }
            EslController.LogMessage("Refreshed: " + requested + " labels");

            return requested;
        }

    #endregion
    #region Automatic Firmware Update

        /// <summary>
        /// Holds at most one one-shot timer per base station, keyed by its MAC string. A timer is
        /// removed and disposed whenever a new one replaces it or the station reconnects.
        /// </summary>
        private static Dictionary<string, Timer> DelayedFirmwareUpdates = new Dictionary<string, Timer>();

        /// <summary>
        /// Every firmware progress state other than FinishedSuccessfully is ignored.
        /// </summary>
        private static void UpdateProgress(FirmwareUpdateParams p, FirmwareUpdateState state, uint progress)
        {
            if (state == FirmwareUpdateState.FinishedSuccessfully)
            {
                AutomaticFirmwareUpdateEnabled = true;
            }
        }

        /// <summary>
        /// Accepts only existing files with a .hex extension, compared in lower case, so ".HEX" is
        /// accepted too. It stores the path, clears AutomaticFirmwareUpdateEnabled, and for each
        /// base station replaces any pending timer. Connected stations get a new 30-second timer,
        /// and others are picked up later by OnBaseStationConnectionEvent.
        /// </summary>
        public static bool AutomaticFirmwareUpdate(string Version, string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                // nothing to update,
                return false;
            }

            if (!File.Exists(filename))
            {
                // invalid file name.
                return false;
            }
            try
            {
                if (Path.GetExtension(filename).ToLower().Equals(".hex"))
                {
                    FirmwareFile = filename;
                    AutomaticFirmwareUpdateEnabled = false;
                    foreach (EslBaseStation ebs in EslNetworkController.BaseStations)
                    {
                        Timer tmr = null;
                        try
                        {
                            if (ebs.MAC is not null && DelayedFirmwareUpdates.ContainsKey(ebs.MAC.ToString()))
                            {
                                Timer timer = DelayedFirmwareUpdates[ebs.MAC.ToString()];
                                DelayedFirmwareUpdates.Remove(ebs.MAC.ToString());
                                timer.Dispose();
                            }

                            if (ebs.Connected)
                            {
                                tmr = new Timer(StartFirmwareUpdate, ebs, 30 * 1000, -1);
                                DelayedFirmwareUpdates.Add(ebs.MAC?.ToString(), tmr);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error for one base station is logged and the loop goes on to the
                            // next.
                            EslController.LogException(ebs, ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EslController.LogException(ex.Message);
            }
            return false;
        }
    #endregion
    }
}
