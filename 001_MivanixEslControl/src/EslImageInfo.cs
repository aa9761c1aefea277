/*
 * Keeps the per-label record that joins a label's XML image layout with its live radio state, and
 * drives image and firmware updates for it. Loading from XML fills position, size, note, settings
 * and the image list, whose first entry after a load is the page 0 main image. Assigning Esl
 * attaches a live label; from then on most getters copy live status or settings into cached
 * fields, so the last readings remain when the label goes away. Update is the periodic step: under
 * a writer lock it reschedules retries, tracks firmware state, queues images with the label,
 * starts the transfer and saves the label status. TotalStatus, WarningStatus and the column
 * helpers turn this state into flags and table text, while ParseLabelStatus and CastProperty
 * restore it from database rows by reflection.
 */
using EslNetwork;
using Ical.Net.CalendarComponents;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace Mivanix.EslControl
{

    /// <summary>
    /// Serialized as the root element EslImageInfo. Only members without XmlIgnore travel through
    /// XML, so live radio state such as status, battery, poll times and retry counters never lands
    /// in the file and is pulled from the attached label on each read.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("EslImageInfo", IsNullable = false)]
    public class EslImageInfo
    {
        /// <summary>
        /// Sections are written as repeated Section elements directly under the root with no
        /// wrapping element, unlike Images, which sit inside an Images container with one Image
        /// element each.
        /// </summary>
        [XmlElement("Section")]
        public List<EslImageSection> Sections = new List<EslImageSection>();

        [XmlArray("Images")]
        [XmlArrayItem("Image")]
        public List<EslImage> Images { get; set; } = new List<EslImage>();

        /// <summary>
        /// Set by Load, InternalLoad and the unknown node and attribute handlers. The constructors
        /// and TryParse clear it before loading and inspect it afterwards, so only errors from the
        /// current load are reported, and when several occur only the last one survives.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private volatile ArgumentException ParsingError;

        /// <summary>
        /// One serializer per instance. InternalLoad hooks this instance's handlers onto it, so
        /// unknown XML content found while deserializing is recorded in this object's ParsingError
        /// and not in the throwaway instance the serializer creates.
        /// </summary>
        [XmlIgnore]
        private XmlSerializer XmlEslSerializer = new XmlSerializer(typeof(EslImageInfo));

        /// <summary>
        /// Guards only Update, which takes it as writer with a one second timeout; the other
        /// members read and write the fields without it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private ReaderWriterLock rwLock = new ReaderWriterLock();

        [System.Xml.Serialization.XmlIgnore]
        private string _Content;

        [System.Xml.Serialization.XmlIgnore]
        private int _X;

        [System.Xml.Serialization.XmlIgnore]
        private int _Y;

        [System.Xml.Serialization.XmlIgnore]
        private int? _Width;

        [System.Xml.Serialization.XmlIgnore]
        private int? _Height;

        [System.Xml.Serialization.XmlIgnore]
        private int _HOffset;

        [System.Xml.Serialization.XmlIgnore]
        private int _VOffset;

        [System.Xml.Serialization.XmlIgnore]
        private string _Group;

        [System.Xml.Serialization.XmlIgnore]
        private string _Layer;

        [System.Xml.Serialization.XmlIgnore]
        private string _Note;

        /// <summary>
        /// Raised by the property setters whenever an XML-relevant value actually changes; it is
        /// cleared only by an explicit assignment through Changed.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool _Changed;

        /// <summary>
        /// Starts unknown; the Variant getter later fills it from the attached label or from the
        /// MAC address.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private EslVariant _Variant = new EslVariant(EslVariant.UNKNOWN);


        /// <summary>
        /// MAC64 and the Label setter write into this object's Int64 rather than replacing it, so
        /// any holder of this reference sees the new address.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual MAC_Address MAC { get; set; } = new MAC_Address();

        /// <summary>
        /// Starts at -1, a value outside the named statuses that means no status seen yet;
        /// ToStrings renders it as a dash.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public EslStatus _Status = (EslStatus)(-1);

        /// <summary>
        /// Null until a live status reports a value or the Encrypted setter runs; the Encrypted
        /// getter reads null as false.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool? _Encrypted;

        // Properties from EslStatusses
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private ushort? _PollInterval;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private ushort? _MinPollInterval;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private ushort? _PollTimeout;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private ushort? _PollInfoRatio;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private ushort? _AssociateInterval;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private EslScanChannelType _ScanChannels;
        /// <summary>
        /// Starts at -1 and stays there until live settings report display options or the setter
        /// runs.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private EslDisplayOptionType _DisplayOptions = (EslDisplayOptionType)(-1);
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private ushort? _Channel;
        /// <summary>
        /// A single cache for all command types, filled by CommandStatus.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private EslStatus _CommandStatus = (EslStatus)(-1);
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private BatteryLevels? _BatteryStatus;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private float? _BatteryVoltage;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private int? _ImageId_Esl;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private int? _ImageId_Local;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private string _Version;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private string _SubVersion;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private int? _BootCount;
        /// <summary>
        /// EslStatusInfo and EslSettingsInfo are the attached label's live status and settings
        /// objects, replaced only by the Esl setter. Each cached field above is overwritten by its
        /// property getter whenever these supply a value and otherwise keeps the last known value,
        /// so a detached record still shows its last readings.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private EslStatusses EslStatusInfo;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private EslSettings EslSettingsInfo;

        [System.Xml.Serialization.XmlIgnore]
        private string _Id;

        [System.Xml.Serialization.XmlIgnore]
        private EslLedSettings _LedSettings;

        [System.Xml.Serialization.XmlIgnore]
        private EslNfcSettings _NfcSettings;

        [System.Xml.Serialization.XmlIgnore]
        private EslButtonSettings _ButtonSettings;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private int? _Lqi;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private int? _Lqi_Rx;

        [System.Xml.Serialization.XmlIgnore]
        private DateTime _LastPoll;

        [System.Xml.Serialization.XmlIgnore]
        private DateTime _LastInfo;

        [System.Xml.Serialization.XmlIgnore]
        private DateTime _LastImage;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private string _MacAddress;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private int? _Temperature;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private int? _TemperatureSetting;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private int? _LanId;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private int? _PanId;

        private EslLabel _Esl;

        /// <summary>
        /// Top-nibble fingerprints of the label-reported image id. Because the template fingerprint
        /// equals the mask, a template id has all four top bits set, while a gallery id has the top
        /// bits 1110.
        /// </summary>
        private const uint EslConnectFingerprintMask = 0xF0000000;
        private const uint EslConnectGalleryFingerprint = 0xE0000000;
        private const uint EslConnectTemplateFingerprint = 0xF0000000;
        /// <summary>
        /// RSSI in dBm below which TotalStatus flags a BLE label as Bad_connection: -91 qualifies,
        /// -90 does not.
        /// </summary>
        private const int BleBadConnectionRssiThreshold = -90;

        /// <summary>
        /// Image-update retry counter. Update sets it to 1 after a base station change or reconnect
        /// while an image has failed, and back to 0 once the label confirms an image; NextRetry
        /// holds the earliest time for the next attempt, and TotalStatus flags Image_not_updating
        /// once it exceeds 3.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int Retries;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public DateTime NextRetry;

        /// <summary>
        /// Counts firmware attempts after connection changes. Update keeps retrying while it stays
        /// at or below twice MaxFirmwareRetries and resets it to 0 once the firmware is confirmed
        /// or the base station holds none.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int FirmwareRetries;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public DateTime FirmwareNextRetry;

        // KeepDefaultImage prevents automatically falling back to the default image (fail-safe)
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public DateTime KeepDefaultImage = DateTime.UtcNow;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool Synchronized;

        /// <summary>
        /// Needed by XmlSerializer, which builds its throwaway instance through it during
        /// InternalLoad; all fields keep their initializers.
        /// </summary>
        public EslImageInfo()
        {
        }

        /// <summary>
        /// An invalid address leaves MAC at zero and the variant unknown; a valid one also sets the
        /// variant derived from the address.
        /// </summary>
        public EslImageInfo(MAC_Address mac)
        {
            if (mac.IsValid)
            {
                MAC64 = mac.Int64;
                Variant = EslNetworkController.EslVariantByAddress(mac);
            }
        }

        /// <summary>
        /// Loads the XML file during construction and throws the recorded ArgumentException when
        /// the file is missing or the XML is malformed or holds unknown nodes or attributes. A null
        /// or empty name yields an empty record without error.
        /// </summary>
        public EslImageInfo(string FileName)
        {
            ParsingError = null;
            if (!string.IsNullOrEmpty(FileName))
            {
                Load(FileName, null);
            }
            // Retrieve ParsingError if exists
            if (ParsingError != null)
            {
                throw ParsingError;
            }
        }

        /// <summary>
        /// Same contract as the file constructor for an in-memory XML document. The stream is read
        /// from its current position and is closed afterwards, because disposing the StreamReader
        /// in Load also disposes the stream.
        /// </summary>
        public EslImageInfo(System.IO.MemoryStream ms)
        {
            ParsingError = null;
            if ((ms != null) && (ms.Length > 0))
            {
                Load(ms, null);
            }
            // Retrieve ParsingError if exists
            if (ParsingError != null)
            {
                throw ParsingError;
            }
        }

        /// <summary>
        /// Assigning through the Esl property also captures the label's live status and settings,
        /// so the cached properties report live values right away.
        /// </summary>
        public EslImageInfo(EslLabel Esl)
        {
            this.Esl = Esl;
            MAC64 = Esl.MAC.Int64;
        }

        /// <summary>
        /// Restores a record from a label-status database row; columns that are missing or fail to
        /// convert keep their defaults.
        /// </summary>
        public EslImageInfo(DataRow row)
        {
            ParseLabelStatus(row);
        }

        /// <summary>
        /// Non-throwing form of the file constructor: returns true with an empty error when no
        /// ParsingError was recorded, and false with its message otherwise. An empty file name
        /// returns true without loading anything, and I/O exceptions other than a missing file
        /// still reach the caller.
        /// </summary>
        public bool TryParse(string filename, out string error)
        {
            ParsingError = null;
            if (!string.IsNullOrEmpty(filename))
            {
                Load(filename, null);
            }
            // Retrieve ParsingError if exists
            error = ParsingError?.Message ?? "";
            return (string.IsNullOrWhiteSpace(error));
        }

        /// <summary>
        /// Reconciles this record with a fresh label snapshot: it reschedules failed images, tracks
        /// firmware update state, queues images that need sending and starts the transfer, applies
        /// the default-image-on-unlink rule and finally writes the label status to the database.
        /// New forces the connection-change handling even for the same label object. All work runs
        /// under the writer lock, and any exception is logged and swallowed, leaving the state as
        /// far as it got.
        /// </summary>
        public void Update(EslLabel Esl, bool New)
        {
            // Inside this method Esl is the parameter, the new snapshot, while this.Esl is the
            // property, which returns null whenever the record is not active.
            bool Locked = false;
            double elapsedSeconds = 0;
            try
            {
                // Acquire a writerlock during database updates
                rwLock.AcquireWriterLock(1000);
                Locked = true;
                // The property side is null for an inactive record, so any non-null snapshot
                // enters this block then; it also runs when a different label object arrives or
                // New is set.
                if ((this.Esl != Esl) || New)
                {
                    // A base station change counts when none is recorded yet or, for non-BLE
                    // labels, when the recorded address differs from the snapshot's base station.
                    // BaseStation still reads through the previous label's status here, because
                    // this.Esl is replaced only further down; BLE labels only count the first
                    // case.
                    bool BsChanged = string.IsNullOrEmpty(BaseStation) || (!Esl.MAC.IsBle && !BaseStation.Equals(Esl.BaseStation?.MAC?.ToHex48String() ?? ""));

                    // Pickup BaseStation changes and offline changes
                    foreach (EslImage image in Images)
                    {
                        if (image.IsFailed)
                        {
                            if (BsChanged || New)
                            {
                                Retries = 1;
                            }
                            // Exponential backoff of 15 * 2^(Retries - 1) seconds: Retries 1 gives
                            // 15 s, 2 gives 30 s and 3 gives 60 s, while Retries 0 is clamped to
                            // exponent 0 and also gives 15 s.
                            NextRetry = DateTime.UtcNow.AddSeconds((15) * (1 << Math.Max(0, Retries - 1)));
                        }
                        // Queued and failed images go back to pending, so the image pass below
                        // treats them as fresh work for the new connection.
                        if (image.IsQueued || image.IsFailed)
                        {
                            image.Status = UpdateFlags.IsPending;
                        }
                    }

                    // Set new esl info
                    EslLabel OldlEsl = this.Esl;
                    // Replacing the label also swaps EslStatusInfo and EslSettingsInfo, so every
                    // property read after this point reports the new snapshot.
                    this.Esl = Esl;

                    // Check firmware update status
                    //  FirmwareOk        - firmware update confirmed
                    //  FirmwarePending   - firmware update queued in BS
                    //
                    if (FirmwareUpdateStatus != UpdateFlags.None && FirmwareUpdateStatus != UpdateFlags.FirmwareOk)
                    {
                        // The update is confirmed when the firmware the base station holds equals
                        // the version the label now reports.
                        if (Esl.BaseStation?.HasFirmwareLoaded == true && Esl.Version != null && Esl.BaseStation.FirmwareLoaded.Equals(Esl.Version))
                        {
                            FirmwareUpdateStatus = UpdateFlags.FirmwareOk;
                            FirmwareRetries = 0;
                        }
                        else
                        {
                            // Correct status when base station or esl connection changed and retry
                            if (OldlEsl != null && (BsChanged || New))
                            {
                                if (FirmwareUpdateStatus == UpdateFlags.FirmwarePending || FirmwareUpdateStatus == UpdateFlags.FirmwareQueued)
                                {
                                    if (BsChanged)
                                    {
                                        // On a base station change the previous label object is
                                        // purged before the retry is scheduled.
                                        OldlEsl.Purge();
                                    }
                                    // Two counts are spent per cycle, so the limit is twice
                                    // MaxFirmwareRetries; thanks to the pre-increment, the attempt
                                    // that reaches the limit still schedules a time.
                                    if (++FirmwareRetries <= (Properties.Settings.Default.MaxFirmwareRetries * 2))
                                    {
                                        // ^ is C#'s bitwise XOR, so the delay is 60 XOR
                                        // ((FirmwareRetries + 1) / 2 - 1) seconds: retries 1 and 2
                                        // wait 60 s, 3 and 4 wait 61 s, 5 and 6 wait 62 s.
                                        FirmwareNextRetry = DateTime.UtcNow.AddSeconds(60 ^ (((FirmwareRetries + 1) / 2) - 1));
                                    }
                                }
                            }
                            // Any unconfirmed update ends as FirmwareFailed here, whether or not a
                            // retry was scheduled; the block below can move it back to pending or
                            // queued.
                            FirmwareUpdateStatus = UpdateFlags.FirmwareFailed;
                        }
                    }
                }

                // Update firmware
                if (Esl.BaseStation?.HasFirmwareLoaded == false)
                {
                    // A base station reporting no loaded firmware clears all firmware state and
                    // the retry counter.
                    FirmwareUpdateStatus = UpdateFlags.None;
                    FirmwareRetries = 0;
                }
                else
                {
                    // With a null base station both checks here fail and the firmware state is
                    // left unchanged.
                    if (Esl.Version != null && Esl.BaseStation?.FirmwareLoaded.Equals(Esl.Version) == true)
                    {
                        FirmwareUpdateStatus = UpdateFlags.FirmwareOk;
                        FirmwareRetries = 0;
                    }
                    else if (Esl.BaseStation?.HasFirmwareLoaded == true)
                    {
                        // An attempt starts when no retry has been counted yet, or when the retry
                        // time has passed and the retry budget is not used up.
                        if ((FirmwareRetries == 0) || (DateTime.UtcNow >= FirmwareNextRetry && FirmwareRetries <= (Properties.Settings.Default.MaxFirmwareRetries * 2)))
                        {
                            try
                            {
                                // Runs only with automatic firmware updates enabled, except that a
                                // label in its boot loader is always served.
                                if (EslImageUpdater.AutomaticFirmwareUpdateEnabled || IsBootLoader)
                                {
                                    // Requires a known variant, a variant the label accepts for
                                    // update, no update already pending or queued, and label info
                                    // already received.
                                    if ((Variant != EslVariant.UNKNOWN) && (Esl.FirmwareUpdateVariantCheck() &&
                                                    (FirmwareUpdateStatus != UpdateFlags.FirmwarePending) &&
                                                    (FirmwareUpdateStatus != UpdateFlags.FirmwareQueued) && (Esl.HasInfo)))
                                    {
                                        // A boot loader label gets firmware unconditionally; any
                                        // other label only on a version mismatch with LQI of at
                                        // least 10, a linked state and no image pending or queued,
                                        // which keeps firmware and image transfers apart.
                                        if (IsBootLoader || ((Esl.BaseStation.FirmwareLoaded.Equals(Esl.Version) == false) &&
                                                    ((Esl.lqi >= 10) && (Esl.Status != EslStatus.Unlinked) && ((ImageStatus & (UpdateFlags.IsPending | UpdateFlags.ImageQueued)) == 0))))
                                        {
                                            // A return of 0 means pending and a positive value
                                            // queued; a negative value leaves the status as it
                                            // was, and exceptions from the attempt are discarded.
                                            int ret = Esl.FirmwareUpdate();
                                            if (ret >= 0)
                                            {
                                                FirmwareUpdateStatus = (ret == 0) ? UpdateFlags.FirmwarePending : UpdateFlags.FirmwareQueued;
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                // Check image status
                //  ImageOk           - image update confirmed
                //  ImageQueued       - image update queued in BS
                //
                bool    ApModified = false;
                // Captured from the label once, before any image is added during this pass.
                bool    HasDefaultImage = Esl.HasDefaultImage;
                // The overwrite permission only applies while the label shows a gallery image; as
                // soon as it does not, the permission is dropped for good.
                if (AllowGalleryImageOverwrite && !IsEslConnectGalleryImage)
                {
                    AllowGalleryImageOverwrite = false;
                }
                // Image work needs an active, not unlinked label with an assigned Id, not in its
                // boot loader and without firmware queued in the base station.
                if ((IsActive == true) && (Status != EslStatus.Unlinked) && !string.IsNullOrEmpty(Id) && !IsBootLoader &&
                            (FirmwareUpdateStatus != UpdateFlags.FirmwareQueued) && Esl != null)
                {
                    // Gallery images are left alone unless overwrite is allowed, and after
                    // failures the work waits for NextRetry while Retries stays within MaxRetries.
                    if ((!IsEslConnectGalleryImage || AllowGalleryImageOverwrite) &&
                            (Retries == 0 || DateTime.UtcNow >= NextRetry && Retries <= Mivanix.EslControl.Properties.Settings.Default.MaxRetries))
                    {
                        // Tri-state: null when the label shows an externally managed image,
                        // reports no image id, or shows an id matching one of ours in the low 7
                        // bits; otherwise true unless some image is already queued. Example: label
                        // id 0x85 against images 0x03 and 0x04 finds no match for 5, so the value
                        // is true when nothing is queued.
                        bool?   AddDefaultImage = (!IsEslConnectManagedImage && ImageId_ESL != null && (Images.Any(obj => ((obj.Id & 0x7F) == (ImageId_ESL & 0x7F))) == false)) ? (ImageStatus & UpdateFlags.ImageQueued) == 0 : null;
                        bool?   QueueExists = Images.Any(image => image.IsPending || image.IsQueued);
                        // All returns true for an empty list, so an empty Images list counts as
                        // fully pending.
                        bool?   ResetStatus = Images.All(image => image.Status == UpdateFlags.IsPending);

                        // Reset if nrOfImages does not match
                        int     nrOfImages = Esl.NrOfImages;
                        // Resets when a queue exists but the label reports no images, when the
                        // label's image count differs from ours, or when every image is pending.
                        // Example: the label reports 2 images while we hold 3, so the label's
                        // images are removed and purged and all three are marked pending for
                        // resending.
                        if (((QueueExists == true && nrOfImages == 0) || (nrOfImages > 0 && Images.Count != nrOfImages)) || (ResetStatus == true))
                        {
                            if (nrOfImages > 0)
                            {
                                Esl.RemoveImages();
                                Esl.Purge();
                            }
                            foreach (EslImage image in Images)
                            {
                                image.Status = UpdateFlags.IsPending;
                            }
                        }

                        // For each image the checks below run in order, and each continue skips
                        // the image for this pass; only images passing all of them reach AddImage.
                        foreach (EslImage image in Images)
                        {
                            if (image.HasBitmap)
                            {
                                // While a queue exists, confirmed images are skipped; without a
                                // queue every image is reconsidered.
                                if ((QueueExists != true) || (image.Status != UpdateFlags.ImageOk))
                                {
                                    // Images marked IsFail or ImageFailed are never resent from
                                    // here.
                                    if ((image.Status != UpdateFlags.IsFail) && (image.Status != UpdateFlags.ImageFailed))
                                    {
                                        BLE_Label boundBleLabel = Esl as BLE_Label;
                                        BLE_Label liveBleLabel;
                                        bool    TableModified;

                                        // Check if awaiting successful image adverisement
                                        if (boundBleLabel != null && !boundBleLabel.HasPendingManualImageResend(image.Id) &&
                                                boundBleLabel.IsAwaitingSuccessfulImageAdvertisement(image.Id, ImageId_ESL, ref elapsedSeconds))
                                        {
                                            // For a BLE label still awaiting this image's
                                            // advertisement, the image counts as delivered: the
                                            // table row is set to ImageOk and, when the helper
                                            // reports no table change, the in-memory status
                                            // follows and the wait time is traced. Either way the
                                            // image is skipped.
                                            ImageTableHelper.UpdateImageStatusInTable(Esl.MAC, (ushort)image.Page, UpdateFlags.ImageOk, image.Id, out TableModified);
                                            if (!TableModified)
                                            {
                                                image.Status = UpdateFlags.ImageOk;
                                                boundBleLabel.TraceSuccessfulImageAwaitingAdvertisement(image.Id, (int)ImageId_ESL, elapsedSeconds);
                                            }
                                            continue;
                                        }

                                        // Check ESL image id
                                        liveBleLabel = Esl as BLE_Label;
                                        // The label already shows this image when its reported id
                                        // matches in the low 7 bits, so 0x105 and 0x05 both match
                                        // 5. Pending or queued work is then confirmed, the retry
                                        // counter and default-image hold are reset and the
                                        // progress display is cleared; a pending manual resend
                                        // bypasses the check, and only BLE labels take this path.
                                        if ((liveBleLabel != null) && (liveBleLabel.HasPendingManualImageResend(image.Id) == false) &&
                                            (IsEslConnectManagedImage == false) && (ImageId_ESL != null) && (image.Id & 0x7F) == (ImageId_ESL & 0x7F))
                                        {
                                            if (image.IsPending || image.IsQueued)
                                            {
                                                bool    WasPendingProgress = image.IsPending || image.IsQueued;
                                                // Successful update reported by ESL
                                                ImageTableHelper.UpdateImageStatusInTable(Esl.MAC, (ushort)image.Page, UpdateFlags.ImageOk, image.Id, out TableModified);
                                                if (TableModified) continue;
                                                image.Status = UpdateFlags.ImageOk;
                                                Retries = 0;
                                                KeepDefaultImage = DateTime.UtcNow;
                                                // Only reset progress bar once!
                                                if (WasPendingProgress) EslImageUpdater.OnUpdateProgressEvent(this, -1, 0);
                                                liveBleLabel.TraceImageAlreadyCurrent(image.Id, (int)ImageId_ESL);
                                                continue;
                                            }
                                        }
                                        // When the label shows none of our images, an idle BLE
                                        // label gets its completed or pending image marked pending
                                        // again so it is resent; non-BLE labels are not touched
                                        // here.
                                        if (AddDefaultImage == true)
                                        {
                                            liveBleLabel = Esl as BLE_Label;
                                            if (liveBleLabel != null)
                                            {
                                                if (!liveBleLabel.IsBusy && !image.IsQueued && !image.IsProcessing && !image.IsFailed && !image.IsError)
                                                {
                                                    if (image.IsCompleted || image.IsPending)
                                                    {
                                                        ImageTableHelper.UpdateImageStatusInTable(Esl.MAC, (ushort)image.Page, UpdateFlags.IsPending, image.Id, out TableModified);
                                                        if (TableModified) continue;
                                                        image.Status &= ~UpdateFlags.ImageOk;
                                                        image.Status |= UpdateFlags.IsPending;
                                                    }
                                                }
                                            }
                                        }

                                        // Queued images are normally left to finish. Non-BLE
                                        // labels always skip them; a BLE label recovers one as
                                        // pending only when the label is idle, shows no externally
                                        // managed image and the image carries IsDone, and skips it
                                        // otherwise.
                                        if (image.IsQueued)
                                        {
                                            liveBleLabel = Esl as BLE_Label;
                                            if (liveBleLabel == null) continue;

                                            bool    Recovered = false;
                                            if (!IsEslConnectManagedImage && !liveBleLabel.IsBusy && (image.Status & UpdateFlags.IsDone) != 0)
                                            {
                                                ImageTableHelper.UpdateImageStatusInTable(Esl.MAC, (ushort)image.Page, UpdateFlags.IsPending, image.Id, out TableModified);
                                                if (!TableModified)
                                                {
                                                    UpdateFlags inMemoryStatus = image.Status;
                                                    image.Status = UpdateFlags.IsPending;
                                                    liveBleLabel.TraceOrphanedQueueRecovered(image.Id, inMemoryStatus, ImageId_ESL);
                                                    Recovered = true;
                                                }
                                            }
                                            if (!Recovered)
                                            {
                                                liveBleLabel.TraceQueuedImageState(image.Id, image.Status, ImageId_ESL);
                                                continue;
                                            }
                                        }

                                        // An image that is both done and pending is not added
                                        // again when the BLE label still holds it at runtime; only
                                        // the update start is requested. Non-BLE labels and busy
                                        // BLE labels skip such images.
                                        if ((image.Status & (UpdateFlags.IsDone | UpdateFlags.IsPending)) == (UpdateFlags.IsDone | UpdateFlags.IsPending))
                                        {
                                            BLE_Label copyTarget = Esl as BLE_Label;
                                            if (copyTarget == null || copyTarget.IsBusy) continue;
                                            if (copyTarget.HasRuntimeImage(image))
                                            {
                                                ApModified = true;
                                                continue;
                                            }
                                        }

                                        // When HasDefaultImage is false only pending images or the
                                        // default-image fallback are sent. When it is true,
                                        // non-pending images wait until KeepDefaultImage has
                                        // passed, which the start of any update below pushes 10
                                        // minutes ahead.
                                        if (HasDefaultImage == false)
                                        {
                                            if (!image.IsPending && (AddDefaultImage != true)) continue;
                                        }
                                        else
                                        {
                                            if (DateTime.UtcNow < KeepDefaultImage && !image.IsPending) continue;
                                        }

                                        // Images on pages other than 0 carry NotAdded in addition
                                        // to their status.
                                        if (image.Page != 0)
                                        {
                                            image.Status |= UpdateFlags.NotAdded;
                                        }
                                        image.Format = Format;
                                        image.NrOfImages = Images.Count;

                                        // A positive result counts as accepted: non-BLE images
                                        // become ImageQueued while BLE images keep their status. A
                                        // negative result marks the image IsFail, and 0 changes
                                        // nothing and does not trigger the update start.
                                        int added = Esl.AddImage(image);
                                        if (added > 0)
                                        {
                                            if (!(Esl is BLE_Label))
                                            {
                                                image.Status = UpdateFlags.ImageQueued;
                                            }
                                            ApModified = true;
                                        }
                                        else if (added < 0)
                                        {
                                            image.Status = UpdateFlags.IsFail;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Start updates if allowed
                if (ApModified)
                {
                    try
                    {
                        // KeepDefaultImage is pushed 10 minutes ahead before starting; if the
                        // start throws, the first image is marked ImageFailed through the
                        // ImageStatus setter and the error is logged.
                        KeepDefaultImage = DateTime.UtcNow.AddMinutes(10);
                        Esl.StartImageUpdate();
                    }
                    catch (Exception ex)
                    {
                        ImageStatus = UpdateFlags.ImageFailed;
                        EslController.LogException(Esl, ex.Message);
                    }
                }

                // this.Esl is null for an inactive record, which makes ExternallyConnected false
                // and lets the block below run.
                bool ExternallyConnected = this.Esl?.BaseStation?.ExternallyConnected == true;
                // Skipped only for a linked label behind an externally connected base station,
                // unless New forces it.
                if ((!ExternallyConnected || Status != EslStatus.Linked) || New)
                {
                    // Complete a pending unlink request once the default image is shown
                    bool pendingUnlinkDefaultImage = EslImageUpdater.HasExplicitDefaultImageOnUnlinkRequest(MAC64);
                    // The pending request is completed once the label reports image id 0; it then
                    // no longer counts as pending for the link table check below.
                    if (pendingUnlinkDefaultImage && Esl.ImageId == 0)
                    {
                        EslImageUpdater.CompleteExplicitDefaultImageOnUnlinkRequest(MAC64);
                        pendingUnlinkDefaultImage = false;
                    }

                    if (Mivanix.EslControl.Properties.Settings.Default.DefaultImageOnUnlink)
                    {
                        if (Status == EslStatus.Unlinked || Status == EslStatus.Pairing || Status == EslStatus.Syncing)
                        {
                            // Resets the label to its default image only when it shows a nonzero
                            // image, its Id is the empty string (a null Id does not qualify), it
                            // is neither in its boot loader nor behind an external connection, and
                            // the link table allows it.
                            if (Esl.ImageId != null && Esl.ImageId > 0 && Id != null && Id.Equals("") && !IsBootLoader && !ExternallyConnected &&
                                EslImageUpdater.IsDefaultImageOnUnlinkAllowedByLinkTable(TableHelper.Links, pendingUnlinkDefaultImage))
                            {
                                Esl.RequestReset(EslResetType.LoadDefaultImage);
                            }
                        }
                    }

                    // Update LabelStatus in database
                    LabelStatusHelper.UpdateLabelStatus(this);
                }
            }
            catch (Exception ex)
            {
                EslController.LogException(Esl, "EslInfo.Update: "+ex.Message);
            }
            finally
            {
                // Release the writerlock
                if (Locked)
                {
                    rwLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Compares image ids on a circle of 127 steps: diff = ((newId &amp; 0x7F) - oldId + 127) %
        /// 127 must lie between 1 and 63. Example: new 5 and old 3 give 2, true; new 3 and old 5
        /// give 125, false; new 2 and old 120 give 9, true across the wrap. oldId is not masked,
        /// and C# % keeps the sign, so a negative sum yields false.
        /// </summary>
        private bool IsImageIdHigher(int newId, int oldId)
        {
            int diff = (((newId & 0x7F) - oldId) + 127) % 127;
            return diff > 0 && diff <= 63;
        }

        /// <summary>
        /// Reads the file as UTF-8 and hands it to InternalLoad. A missing file, whether found up
        /// front or gone before opening, becomes a ParsingError and is logged; other I/O exceptions
        /// reach the caller.
        /// </summary>
        private void Load(string fileName, string label)
        {
            try
            {
                if (System.IO.File.Exists(fileName))
                {
                    using (System.IO.TextReader reader = new System.IO.StreamReader(fileName, Encoding.UTF8))
                    {
                        InternalLoad(reader, label, fileName);
                    }
                }
                else
                {
                    ParsingError = new System.ArgumentException("File " + fileName + " not available");
                    EslController.LogException(ParsingError.Message);
                }
            }
            catch (System.IO.FileNotFoundException ex)
            {
                ParsingError = new System.ArgumentException(ex.Message);
                EslController.LogException(ParsingError.Message);
            }
        }

        /// <summary>
        /// Disposing the reader also closes the given stream, so it cannot be read again
        /// afterwards.
        /// </summary>
        private void Load(System.IO.Stream memoryStream, string label)
        {
            using (System.IO.TextReader reader = new System.IO.StreamReader(memoryStream, Encoding.UTF8))
            {
                InternalLoad(reader, label, null);
            }
        }

        /// <summary>
        /// Takes over the editable content of another record: Id, image file, note, images and the
        /// three settings. For each index both image lists share, the new image is passed by
        /// reference to the old image's CopyImageInfoTo before the whole list is replaced by
        /// newInfo's, so whatever that method copies ends up in the objects that are kept.
        /// Position, size and variant are not merged.
        /// </summary>
        public void Merge(EslImageInfo newInfo)
        {
            Id = newInfo.Id;
            Content = newInfo.Content;
            Note = newInfo.Note;
            for (int i = 0; (i < newInfo.Images.Count) && (i < Images.Count); i++)
            {
                EslImage copyFrom = newInfo.Images[i];
                Images[i].CopyImageInfoTo(ref copyFrom);
            }
            Images = newInfo.Images;
            NfcSettings = newInfo.NfcSettings;
            LedSettings = newInfo.LedSettings;
            ButtonSettings = newInfo.ButtonSettings;
        }

        /// <summary>
        /// Deserializes into a separate instance and copies its XML values into this one. Images is
        /// rebuilt with a page 0 entry made from the ImageFile content and the three settings,
        /// followed by the Image elements from the file. Malformed XML makes XmlSerializer throw
        /// InvalidOperationException, which is recorded as ParsingError.
        /// </summary>
        private void InternalLoad(System.IO.TextReader reader, string label, string fileName)
        {
            XmlEslSerializer.UnknownNode += new XmlNodeEventHandler(OnEslImageInfo_UnknownNode);
            XmlEslSerializer.UnknownAttribute += new XmlAttributeEventHandler(OnEslImageInfo_UnknownAttribute);

            try
            {
                EslImageInfo info = (EslImageInfo)XmlEslSerializer.Deserialize(reader);
                // Going through the setters raises Changed for every value that differs from this
                // instance's current one.
                Content = info.Content;
                X = info.X;
                Y = info.Y;
                Width = info.Width;
                Height = info.Height;
                HOffset = info.HOffset;
                VOffset = info.VOffset;
                Variant = info.Variant;
                Note = info.Note;
                // Settings are cloned from the throwaway instance; the page 0 image built below
                // receives the same clones, so a change to one record's settings object also shows
                // in the other.
                LedSettings = info.LedSettings?.Clone();
                NfcSettings = info.NfcSettings?.Clone();
                ButtonSettings = info.ButtonSettings?.Clone();
                Sections = info.Sections;

                Images.Clear();
                Images.Add(new EslImage()
                {
                    LedSettings = LedSettings,
                    NfcSettings = NfcSettings,
                    ButtonSettings = ButtonSettings,
                    Page = 0,
                    File = Content
                });
                Images.AddRange(info.Images);

                // An explicit label argument wins over the Label element from the file; the Label
                // setter parses the text into MAC and ignores null.
                Label = string.IsNullOrEmpty(label) ? info.Label : label;
                if (!string.IsNullOrEmpty(fileName))
                {
                    // With a file name the Id is the part before the first underscore, so
                    // "4711_front.xml" gives "4711"; without an underscore the ID element is used,
                    // and failing that the whole name without extension. The name is also parsed
                    // as Label while MAC is still zero.
                    string shortName = System.IO.Path.GetFileNameWithoutExtension(fileName);
                    if (Label == null)
                    {
                        Label = shortName;
                    }
                    if (shortName.IndexOf('_') >= 0)
                        Id = shortName.Substring(0, shortName.IndexOf('_'));
                    else if (!string.IsNullOrEmpty(info.Id))
                        Id = info.Id;
                    else
                        Id = shortName;
                }
                else if (!string.IsNullOrEmpty(info.Id))
                {
                    Id = info.Id;
                }
            }
            catch (System.InvalidOperationException ex)
            {
                ParsingError = new System.ArgumentException(ex.Message);
                EslController.LogException(ParsingError.Message);
            }
        }

        /// <summary>
        /// Writes the XML-visible members with the platform line ending, overwriting the file in
        /// StreamWriter's default UTF-8 encoding. X, Y, HOffset and VOffset are left out when 0
        /// because of their DefaultValue attributes, and Width and Height go out through their text
        /// forms.
        /// </summary>
        public void SerializeToXML(String filename)
        {

            System.IO.TextWriter writer = new System.IO.StreamWriter(filename);
            writer.NewLine = Environment.NewLine;
            XmlEslSerializer.Serialize(writer, this);
            writer.Close();
        }

        /// <summary>
        /// Records an unknown node with its position; deserialization continues, and the caller
        /// sees the problem only through ParsingError.
        /// </summary>
        protected void OnEslImageInfo_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            String msg = "Unknown Node: '" + e.Name + "' in XML document (" + e.LineNumber + ", " + e.LinePosition + ").";
            ParsingError = new System.ArgumentException(msg);
        }

        /// <summary>
        /// Records an unknown attribute with its value and position in the same way as an unknown
        /// node.
        /// </summary>
        protected void OnEslImageInfo_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            System.Xml.XmlAttribute attr = e.Attr;
            String msg = "Unknown Attribute " + attr.Name + "='" + attr.Value + "' in XML document (" + e.LineNumber + ", " + e.LinePosition + ").";
            ParsingError = new System.ArgumentException(msg);
        }

        #region Esl Image / Address Properties

        /// <summary>
        /// Plain access to the dirty flag that the setters below raise.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool Changed
        {
            get
            {
                return _Changed;
            }
            set
            {
                _Changed = value;
            }
        }


        /// <summary>
        /// Serialized as ImageFile. As with the other string setters, assigning while the current
        /// value is null always raises Changed, even when assigning null.
        /// </summary>
        [XmlElement("ImageFile", typeof(string))]
        public string Content
        {
            get
            {
                return _Content;
            }
            set
            {
                if ((_Content == null) || !_Content.Equals(value))
                {
                    _Content = value;
                    _Changed = true;
                }
            }
        }

        /// <summary>
        /// A DefaultValue of 0 tells XmlSerializer to omit the element when X is 0 and leaves 0
        /// when it is absent; Y, HOffset and VOffset behave the same way.
        /// </summary>
        [System.ComponentModel.DefaultValueAttribute(0)]
        public int X
        {
            get
            {
                return _X;
            }
            set
            {
                if (value != _X)
                {
                    _X = value;
                    _Changed = true;
                }
            }
        }

        [System.ComponentModel.DefaultValueAttribute(0)]
        public int Y
        {
            get
            {
                return _Y;
            }
            set
            {
                if (value != _Y)
                {
                    _Y = value;
                    _Changed = true;
                }
            }
        }

        /// <summary>
        /// Falls back lazily to the variant size: the first read with no width and a known variant
        /// fills both width and height from the variant without raising Changed. Setting null
        /// clears it again until the next read.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? Width
        {
            get
            {
                if (!_Width.HasValue && (Variant != EslVariant.UNKNOWN))
                {
                    _Width = Variant.Width;
                    _Height = Variant.Height;
                }
                return _Width;
            }
            set
            {
                if (value != _Width)
                {
                    _Width = value;
                    _Changed = true;
                }
            }
        }

        /// <summary>
        /// XML carries Width as text, so a blank or non-numeric value becomes null instead of
        /// failing the load; a null getter result leaves the element out.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Width")]
        public string WidthAsText
        {
            get
            {
                return Width?.ToString();
            }
            set
            {
                int result;
                if (int.TryParse(value, out result))
                {
                    Width = result;
                }
                else
                {
                    Width = null;
                }
            }
        }


        /// <summary>
        /// Mirrors Width: a read with no height and a known variant takes both dimensions from the
        /// variant.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? Height
        {
            get
            {
                if (!_Height.HasValue && (Variant != EslVariant.UNKNOWN))
                {
                    _Width = Variant.Width;
                    _Height = Variant.Height;
                }
                return _Height;
            }
            set
            {
                if (value != _Height)
                {
                    _Height = value;
                    _Changed = true;
                }
            }
        }

        [System.Xml.Serialization.XmlElement("Height")]
        public string HeightAsText
        {
            get
            {
                return Height?.ToString();
            }
            set
            {
                int result;
                if (int.TryParse(value, out result))
                {
                    Height = result;
                }
                else
                {
                    Height = null;
                }
            }
        }

        [System.ComponentModel.DefaultValueAttribute(0)]
        public int HOffset
        {
            get
            {
                return _HOffset;
            }
            set
            {
                if (value != _HOffset)
                {
                    _HOffset = value;
                    _Changed = true;
                }
            }
        }

        [System.ComponentModel.DefaultValueAttribute(0)]
        public int VOffset
        {
            get
            {
                return _VOffset;
            }
            set
            {
                if (value != _VOffset)
                {
                    _VOffset = value;
                    _Changed = true;
                }
            }
        }

        public string Group
        {
            get
            {
                return _Group;
            }
            set
            {
                if ((_Group == null) || !_Group.Equals(value))
                {
                    _Group = value;
                    _Changed = true;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string Layer
        {
            get
            {
                return _Layer;
            }
            set
            {
                if ((_Layer == null) || !_Layer.Equals(value))
                {
                    _Layer = value;
                    _Changed = true;
                }
            }
        }

        public string Note
        {
            get
            {
                return _Note;
            }
            set
            {
                if ((_Note == null) || !_Note.Equals(value))
                {
                    _Note = value;
                    _Changed = true;
                }
            }
        }

        /// <summary>
        /// Label address in text form; the getter returns null while the MAC is zero. The setter
        /// parses text into the existing MAC object, ignores null and raises Changed only when the
        /// 64-bit value differs. It is serialized as Label and filled from the MAC column in
        /// ParseLabelStatus.
        /// </summary>
        public string Label
        {
            get
            {
                return (MAC.Int64 == 0) ? null : MAC + "";
            }
            set
            {
                if (value == null)
                {
                    return;
                }

                MAC_Address tmpmac = new MAC_Address(value);
                if (MAC.Int64 != tmpmac.Int64)
                {
                    MAC.Int64 = tmpmac.Int64;
                    Changed = true;
                }
            }
        }

        /// <summary>
        /// Address text, or null when MAC is not valid; unlike Label, a nonzero but invalid address
        /// also gives null here.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string Label16
        {
            get
            {
                return (MAC.IsValid) ? (MAC + "") : null;
            }
        }

        /// <summary>
        /// For a factory MAC the first four characters of the text are replaced by a single A; any
        /// other valid MAC returns the full text, and an invalid one null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string Label8
        {
            get
            {
                if (!MAC.IsValid)
                {
                    return null;
                }
                string label = MAC + "";
                return MAC.IsFactoryMac ? ("A" + label.Substring(4)) : label;
            }
        }

        /// <summary>
        /// Text shorter than 11 characters gets three zeros inserted after its first character, so
        /// an 8-character text becomes 11 characters; longer text passes through, and an invalid
        /// MAC gives null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string Label11
        {
            get
            {
                if (!MAC.IsValid)
                {
                    return null;
                }
                string label = MAC + "";
                return (label.Length < 11) ? (label.Substring(0, 1) + "000" + label.Substring(1)) : label;
            }
        }

        /// <summary>
        /// The getter hides the label whenever IsActive is false. The setter stores it
        /// unconditionally and swaps in its status and settings objects, or clears them for null;
        /// these objects are what every live-value getter reads.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public EslLabel Esl
        {
            get
            {
                // Only return esl if this is an active esl info group
                if (!IsActive)
                    return null;

                return _Esl;
            }
            set
            {
                _Esl = value;
                EslStatusInfo = _Esl?.StatusInfo;
                EslSettingsInfo = _Esl?.SettingsInfo;
            }
        }

        /// <summary>
        /// Takes the live active poll interval only when it is nonzero, so a zero or missing live
        /// value keeps the cached one. MinPollInterval and AssociateInterval treat zero the same
        /// way, while PollTimeout and PollInfoRatio accept any non-null live value, zero included.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ushort? PollInterval
        {
            get
            {
                _PollInterval = (EslSettingsInfo?.ActivePollInterval ?? 0) != 0 ? EslSettingsInfo.ActivePollInterval : _PollInterval;
                return _PollInterval;
            }
            set
            {
                _PollInterval = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ushort? MinPollInterval
        {
            get
            {
                _MinPollInterval = (EslSettingsInfo?.PollInterval ?? 0) != 0 ? EslSettingsInfo.PollInterval : _MinPollInterval;
                return _MinPollInterval;
            }
            set
            {
                _MinPollInterval = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ushort? PollTimeout
        {
            get
            {
                _PollTimeout = (EslSettingsInfo?.PollTimeout != null) ? EslSettingsInfo.PollTimeout : _PollTimeout;
                return _PollTimeout;
            }
            set
            {
                _PollTimeout = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ushort? PollInfoRatio
        {
            get
            {
                _PollInfoRatio = (EslSettingsInfo?.PollInfoRatio != null) ? EslSettingsInfo.PollInfoRatio : _PollInfoRatio;
                return _PollInfoRatio;
            }
            set
            {
                _PollInfoRatio = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ushort? AssociateInterval
        {
            get
            {
                _AssociateInterval = (EslSettingsInfo?.AssociateInterval ?? 0) != 0 ? EslSettingsInfo.AssociateInterval : _AssociateInterval;
                return _AssociateInterval;
            }
            set
            {
                _AssociateInterval = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public EslScanChannelType ScanChannels
        {
            get
            {
                // ScanChannels is not nullable here, so without live or cached data it stays at
                // the enum's zero value.
                _ScanChannels = (EslSettingsInfo?.ScanChannels != null) ? EslSettingsInfo.ScanChannels.Value : _ScanChannels;
                return _ScanChannels;
            }
            set
            {
                _ScanChannels = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ushort? Channel
        {
            get
            {
                // The channel is read from the live status rather than the settings.
                _Channel = (EslStatusInfo?.Channel != null) ? EslStatusInfo.Channel : _Channel;
                return _Channel;
            }
            set
            {
                _Channel = value;
            }
        }

        /// <summary>
        /// Gets the ESL display options.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public EslDisplayOptionType DisplayOptions
        {
            get
            {
                // Only the setter raises Changed; a refresh from live settings does not.
                // ToDictionary reads the field directly, so it shows the last cached value without
                // refreshing it.
                _DisplayOptions = (EslSettingsInfo?.DisplayOptions != null) ? (EslDisplayOptionType)EslSettingsInfo.DisplayOptions : _DisplayOptions;
                return _DisplayOptions;
            }
            set
            {
                if (value != _DisplayOptions)
                {
                    _DisplayOptions = value;
                    _Changed = true;
                }
            }
        }

        /// <summary>
        /// Mode and colour joined by a pipe character; empty when either is unknown.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string CurrentLedOptions { get { return (CurrentLedMode != null && CurrentLedColor != null) ? (CurrentLedMode + "|" + CurrentLedColor) : ""; } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public EslLedMode? CurrentLedMode
        {
            // Prefers the live setting and falls back to the stored settings; null when neither
            // exists, and CurrentLedColor follows the same rule.
            get { return EslSettingsInfo?.LedMode ?? _LedSettings?.Mode; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public EslLedColor? CurrentLedColor
        {
            get { return EslSettingsInfo?.LedColor ?? _LedSettings?.Color; }
        }

        /// <summary>
        /// Reads the stored settings without refreshing them from the label and defaults to All.
        /// The setter writes into the existing settings object, so LedSettings must already have
        /// been created.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public EslLedMode LedMode
        {
            get
            {
                return (_LedSettings != null) ? _LedSettings.Mode : EslLedMode.All;
            }
            set
            {
                if (value != _LedSettings.Mode)
                {
                    _LedSettings.Mode = value;
                }
            }
        }

        /// <summary>
        /// One cache serves all command types: a type without a live entry returns the status last
        /// read for any type, or -1 before the first one.
        /// </summary>
        public EslStatus CommandStatus(EslCmdType cmdType)
        {
            if (EslStatusInfo?.CommandStatus.ContainsKey(cmdType) == true)
            {
                _CommandStatus = EslStatusInfo.CommandStatus[cmdType];
            }
            return _CommandStatus;
        }

        /// <summary>
        /// Created on first read. While a label is attached, each read overwrites mode and colour
        /// with the live values, defaulting to All and Blue when the label reports none, so local
        /// edits to mode or colour are replaced on the next read.
        /// </summary>
        [XmlElement("Led")]
        public EslLedSettings LedSettings
        {
            get
            {
                if (_LedSettings == null)
                {
                    _LedSettings = new EslLedSettings();
                }
                if (EslSettingsInfo != null)
                {
                    _LedSettings.Mode = EslSettingsInfo?.LedMode ?? EslLedMode.All;
                    _LedSettings.Color = EslSettingsInfo?.LedColor ?? EslLedColor.Blue;
                }
                return _LedSettings;
            }
            set
            {
                if (value != _LedSettings)
                {
                    _LedSettings = value;
                }
            }
        }

        /// <summary>
        /// A live settings object replaces the cached one whenever present; ButtonSettings follows
        /// the same rule, and both setters compare by reference.
        /// </summary>
        [XmlElement("Nfc")]
        public EslNfcSettings NfcSettings
        {
            get
            {
                _NfcSettings = EslSettingsInfo?.NfcSettings ?? _NfcSettings;
                return _NfcSettings;
            }
            set
            {
                if (value != _NfcSettings)
                {
                    _NfcSettings = value;
                }
            }
        }

        [XmlElement("Button")]
        public EslButtonSettings ButtonSettings
        {
            get
            {
                _ButtonSettings = EslSettingsInfo?.ButtonSettings ?? _ButtonSettings;
                return _ButtonSettings;
            }
            set
            {
                if (value != _ButtonSettings)
                {
                    _ButtonSettings = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? Temperature
        {
            get
            {
                // The live value passes through sbyte?, so it is read as a signed 8-bit number,
                // from -128 to 127, before widening back to int.
                _Temperature = (sbyte?)EslStatusInfo?.Temperature ?? _Temperature;
                return _Temperature;
            }
            set
            {
                _Temperature = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? TemperatureSetting
        {
            get
            {
                _TemperatureSetting = EslSettingsInfo?.TemperatureSetting ?? _TemperatureSetting;
                return _TemperatureSetting;
            }
            set
            {
                _TemperatureSetting = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public BatteryLevels? BatteryStatus
        {
            get
            {
                _BatteryStatus = EslStatusInfo?.BatteryStatus ?? _BatteryStatus;
                return _BatteryStatus;
            }
            set
            {
                _BatteryStatus = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public float? BatteryVoltage
        {
            get
            {
                _BatteryVoltage = EslStatusInfo?.BatteryVoltage ?? _BatteryVoltage;
                return _BatteryVoltage;
            }
            set
            {
                _BatteryVoltage = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? BootCounter
        {
            get
            {
                _BootCount = EslStatusInfo?.BootCounter ?? _BootCount;
                return _BootCount;
            }
            set
            {
                _BootCount = value;
            }
        }

        /// <summary>
        /// Shown as four uppercase hex digits, so 418 becomes 01A2, or as a dash when unknown. The
        /// setter accepts only exactly four characters parsed as hex; anything else, the dash
        /// included, is ignored, and parse errors are swallowed.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string LanId
        {
            get
            {
                _LanId = EslStatusInfo?.WhiteListedLanId ?? _LanId;
                return (!_LanId.HasValue) ? "-" : string.Format("{0:X04}", _LanId);
            }
            set
            {
                try
                {
                    if (value != null && value.Length == 4)
                    {
                        _LanId = ushort.Parse(value, System.Globalization.NumberStyles.HexNumber);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Same text rules as LanId, with the value read from the live base station.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string PanId
        {
            get
            {
                _PanId = EslStatusInfo?.BaseStation?.PanId ?? _PanId;
                return (!_PanId.HasValue) ? "-" : string.Format("{0:X04}", _PanId);
            }
            set
            {
                try
                {
                    if (value != null && value.Length == 4)
                    {
                        _PanId = ushort.Parse(value, System.Globalization.NumberStyles.HexNumber);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The image id the label last reported; Update matches its low 7 bits against our image
        /// ids, and its top nibble marks externally managed images.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? ImageId_ESL
        {
            get
            {
                _ImageId_Esl = EslStatusInfo?.ImageId ?? _ImageId_Esl;
                return _ImageId_Esl;
            }
            set
            {
                _ImageId_Esl = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsEslConnectManagedImage
        {
            get
            {
                // The top nibble of the label's image id marks images managed outside this
                // program. 0xE marks a gallery image and 0xF a template image. This only applies
                // to BLE labels.
                return (MAC?.IsBle == true && ImageId_ESL != null) && ((ImageId_ESL & EslConnectFingerprintMask) == EslConnectGalleryFingerprint || (ImageId_ESL & EslConnectFingerprintMask) == EslConnectTemplateFingerprint);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsEslConnectGalleryImage
        {
            get
            {
                return (MAC?.IsBle == true && ImageId_ESL != null) && ((ImageId_ESL & EslConnectFingerprintMask) == EslConnectGalleryFingerprint);
            }
        }

        /// <summary>
        /// Lets Update replace a gallery image; Update clears it as soon as the label no longer
        /// shows one.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool AllowGalleryImageOverwrite { get; set; }

        /// <summary>
        /// Advances the local id, skipping any value whose low 7 bits are 0; null starts at 1.
        /// Example: 127 becomes 128, whose low 7 bits are 0, so the result is 129. ToDictionary
        /// reports only the low 7 bits.
        /// </summary>
        public void NextImageId_Local()
        {
            if (_ImageId_Local != null)
            {
                _ImageId_Local = _ImageId_Local + 1;
                if ((_ImageId_Local & 0x7F) == 0)
                {
                    _ImageId_Local = _ImageId_Local + 1;
                }
            }
            else
            {
                _ImageId_Local = 1;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public int? ImageId_Local
        {
            get
            {
                return _ImageId_Local;
            }
            set
            {
                _ImageId_Local = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? Lqi
        {
            get
            {
                _Lqi = EslStatusInfo?.LQI ?? _Lqi;
                return _Lqi;
            }
            set
            {
                _Lqi = value;
            }
        }

        /// <summary>
        /// True only while the record is active and bound to a BLE label, because the Esl getter
        /// returns null otherwise.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool SignalIsRssi => Esl is BLE_Label;

        /// <summary>
        /// RSSI in dBm for an active BLE label; otherwise the cached LQI, which is also what an
        /// inactive BLE record returns.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int? Signal
        {
            get {
                BLE_Label bleLabel = Esl as BLE_Label;
                if (bleLabel == null)
                    return Lqi;
                return bleLabel.Rssi;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public int? Lqi_Rx
        {
            get
            {
                _Lqi_Rx = EslStatusInfo?.LQI_RX ?? _Lqi_Rx;
                return _Lqi_Rx;
            }
            set
            {
                _Lqi_Rx = value;
            }
        }

        /// <summary>
        /// Converts only UTC values to local time; local, unspecified and default values pass
        /// unchanged.
        /// </summary>
        private static DateTime NormalizeToLocal(DateTime dt)
        {
            if (dt == default(DateTime)) return dt;
            if (dt.Kind == DateTimeKind.Utc) return dt.ToLocalTime();
            if (dt.Kind == DateTimeKind.Unspecified) return dt;
            return dt;
        }

        /// <summary>
        /// The later of the live poll time and LastInfo, after normalising both: a poll at 10:00
        /// and info at 10:05 give 10:05. When both are default the cached value is kept, and a
        /// value set through the setter can be overwritten by the next read.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public DateTime LastPoll
        {
            get
            {
                DateTime lastPoll = NormalizeToLocal(EslStatusInfo?.LastPoll ?? default(DateTime));
                DateTime lastInfo = NormalizeToLocal(LastInfo);                
                if (lastInfo != default(DateTime) && (lastPoll == default(DateTime) || lastInfo > lastPoll))
                {
                    _LastPoll = lastInfo;
                }
                else if (lastPoll != default(DateTime))
                {
                    _LastPoll = lastPoll;
                }
                return _LastPoll;
            }
            set
            {
                _LastPoll = value;
            }
        }

        /// <summary>
        /// Refreshed only from a non-default live value, so a label that has not reported yet
        /// leaves the cached time in place; LastImage behaves the same way.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public DateTime LastInfo
        {
            get
            {
                if (EslStatusInfo != null && EslStatusInfo.LastInfo != default(DateTime))
                    _LastInfo = NormalizeToLocal(EslStatusInfo.LastInfo);
                return _LastInfo;
            }
            set
            {
                _LastInfo = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public DateTime LastImage
        {
            get
            {
                if (EslStatusInfo != null && EslStatusInfo.LastImage != default(DateTime))
                    _LastImage = NormalizeToLocal(EslStatusInfo.LastImage);
                return _LastImage;
            }
            set
            {
                _LastImage = value;
            }
        }

        /// <summary>
        /// False whenever no label status is attached.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool HasInfo
        {
            get
            {
                return EslStatusInfo?.HasInfo ?? false;
            }
        }

        /// <summary>
        /// Assumed true when no base station is known.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DynamicPollInterval
        {
            get
            {
                return EslStatusInfo?.BaseStation?.DynamicPollIntervals ?? true;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RadioTuning_SERange
        {
            get
            {
                return EslStatusInfo?.BaseStation?.RadioTuning_SERange ?? false;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public EslPowerSavingType? PowerSaving
        {
            get
            {
                return EslSettingsInfo?.PowerSaving;
            }
        }

        /// <summary>
        /// 48-bit hex address of the live base station, else the cached one; assigning an empty
        /// string stores null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string BaseStation
        {
            get
            {
                _MacAddress = EslStatusInfo?.BaseStation?.MAC?.ToHex48String() ?? _MacAddress;
                return _MacAddress;
            }
            set
            {
                _MacAddress = (string.IsNullOrEmpty(value)) ? null : value;
            }
        }

        /// <summary>
        /// A version whose second character is A marks the boot loader, so any non-empty version
        /// must have at least two characters.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IsBootLoader
        {
            get
            {
                var version = Version;
                if (string.IsNullOrEmpty(version))
                    return false;
                return version[1] == 'A';
            }
        }

        /// <summary>
        /// Keeps the record and the label in step: a known label variant replaces ours, and a known
        /// variant of ours fills an unknown one on the label. If ours is still unknown and the MAC
        /// is valid, the variant is looked up from the address into the cached field; an invalid
        /// MAC returns a fresh unknown variant without caching it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public EslVariant Variant
        {
            get
            {
                if (_Esl != null)
                {
                    if ((_Esl.Variant != EslVariant.UNKNOWN) && (_Esl.Variant != _Variant))
                    {
                        _Variant = _Esl.Variant;
                    }
                    else if ((_Esl.Variant == EslVariant.UNKNOWN) && (_Variant != EslVariant.UNKNOWN))
                    {
                        _Esl.Variant = _Variant;
                    }
                }
                if (_Variant == EslVariant.UNKNOWN)
                {
                    if (MAC.IsValid == false)
                        return new EslVariant(EslVariant.UNKNOWN);
                    EslNetworkController.EslVariantByAddress(MAC, ref _Variant);
                }
                return _Variant;
            }
            set
            {
                _Variant = value;
            }
        }

        [System.Xml.Serialization.XmlElement("Variant")]
        public string VariantAsText
        {
            get
            {
                return Variant + "";
            }
        }
        #endregion

        #region Active Esl Properties

        /// <summary>
        /// Active means the live base station is connected and the label is not disconnected,
        /// bound, deleted or in the trash bin. With no label attached it is false, which also hides
        /// Esl and blocks the image work in Update.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public virtual bool IsActive
        {
            get
            {
                // Check the base station link
                if (EslStatusInfo?.BaseStation?.Connected != true)
                {
                    return false;
                }

                // Check if disconnected or deactivated
                EslStatus status = EslStatusInfo.Status;
                if (status == EslStatus.Disconnected || status == EslStatus.Bound || status == EslStatus.Deleted || status == EslStatus.TrashBin)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Linked means an Id is set and it is not the configured placeholder for unlinked labels.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public virtual bool IsLinked
        {
            get
            {
                // Return true when this label is linked
                return HasAssignedId && !IsConfiguredUnlinkedId(Id);
            }
        }

        internal bool HasAssignedId
        {
            get { return !string.IsNullOrEmpty(Id); }
        }

        /// <summary>
        /// Exact, case-sensitive match against the UnlinkedId setting; an empty setting matches
        /// nothing.
        /// </summary>
        public static bool IsConfiguredUnlinkedId(string id)
        {
            return !string.IsNullOrEmpty(Properties.Settings.Default.UnlinkedId)
                && string.Equals(id, Properties.Settings.Default.UnlinkedId, StringComparison.Ordinal);
        }

        /// <summary>
        /// True only when a label is attached and reports image id 0, and never for a boot loader;
        /// without live status the fallback of 1 makes it false.
        /// </summary>
        public bool HasDefaultImage
        {
            get
            {
                if (IsBootLoader) return false;
                return (EslStatusInfo?.ImageId ?? 1) == 0;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public EslStatus Status
        {
            get
            {
                _Status = EslStatusInfo?.Status ?? _Status;
                return _Status;
            }
            set
            {
                _Status = value;
            }
        }

        /// <summary>
        /// The setter writes through to the live status, so both agree until the label reports
        /// again.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool Encrypted
        {
            get
            {
                if (EslStatusInfo?.Encrypted != null)
                {
                    _Encrypted = EslStatusInfo.Encrypted;
                }
                return _Encrypted ?? false;
            }
            set
            {
                _Encrypted = value;
                if (EslStatusInfo != null)
                {
                    EslStatusInfo.Encrypted = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string Version
        {
            get
            {
                _Version = EslStatusInfo?.Version ?? _Version;
                return _Version;
            }
            set
            {
                _Version = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string SubVersion
        {
            get
            {
                _SubVersion = EslStatusInfo?.SubVersion ?? _SubVersion;
                return _SubVersion;
            }
            set
            {
                _SubVersion = value;
            }
        }

        /// <summary>
        /// Only variants with 1 or 2 bits per pixel are sent as bitmaps; every other variant gives
        /// Unknown.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public EslImageFormat Format
        {
            get
            {
                if (Variant != EslVariant.UNKNOWN)
                {
                    if (Variant.Bpp == 1 || Variant.Bpp == 2)
                        return EslImageFormat.Bitmap;
                }
                return EslImageFormat.Unknown;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ulong MAC64
        {
            get
            {
                return MAC.Int64;
            }
            set
            {
                MAC.Int64 = value;
            }
        }

        [System.Xml.Serialization.XmlElement("ID", typeof(string))]
        public string Id
        {
            get
            {
                return _Id;
            }
            set
            {
                if ((_Id == null) || !_Id.Equals(value))
                {
                    _Id = value;
                    _Changed = true;
                }
            }
        }
        #endregion

        #region Total Esl Status Properties

        /// <summary>
        /// Bit flags grouped by severity: errors in bits 0 to 7 under the HasErrors mask 0xFFF,
        /// warnings in bits 12 to 17 and 22 under HasWarnings 0x7FF000, and informational states in
        /// bits 23 to 30. The masks cover bits 0 to 11 and 12 to 22, so a test such as (status
        /// &amp; HasErrors) != 0 finds any error.
        /// </summary>
        [Flags]
        public enum TotalStatusSeverity : int
        {
            [System.ComponentModel.DataAnnotations.Display(Name = "Ok")] Ok = 0,
            [System.ComponentModel.DataAnnotations.Display(Name = "Offline")] Offline = 1 << 0,
            [System.ComponentModel.DataAnnotations.Display(Name = "ImageError")] Image_error = 1 << 1,
            [System.ComponentModel.DataAnnotations.Display(Name = "ImageFailed")] Image_failed = 1 << 2,
            [System.ComponentModel.DataAnnotations.Display(Name = "ProductNotFound")] Product_not_found = 1 << 3,
            [System.ComponentModel.DataAnnotations.Display(Name = "BatteryEmpty")] Battery_empty = 1 << 4,
            [System.ComponentModel.DataAnnotations.Display(Name = "ESLInBoot")] ESL_in_boot = 1 << 5,
            [System.ComponentModel.DataAnnotations.Display(Name = "Deactivated")] Deactivated = 1 << 6,
            [System.ComponentModel.DataAnnotations.Display(Name = "AuthenticationError")] AuthenticationFailed = 1 << 7,
            HasErrors = 0xFFF,

            [System.ComponentModel.DataAnnotations.Display(Name = "EventFirmwareUpdateFail")] Firmware_update_failed = 1 << 12,
            [System.ComponentModel.DataAnnotations.Display(Name = "ImageNotUpdating")] Image_not_updating = 1 << 13,
            [System.ComponentModel.DataAnnotations.Display(Name = "FactoryMACAddress")] Factory_MAC_address = 1 << 14,
            [System.ComponentModel.DataAnnotations.Display(Name = "BadConnection")] Bad_connection = 1 << 15,
            [System.ComponentModel.DataAnnotations.Display(Name = "HighPollTime")] High_poll_time = 1 << 16,
            [System.ComponentModel.DataAnnotations.Display(Name = "BatteryLow")] Battery_low = 1 << 17,
            [System.ComponentModel.DataAnnotations.Display(Name = "GatewayKeyMissing")] Gateway_key_missing = 1 << 22,
            HasWarnings = 0x7FF000,

            [System.ComponentModel.DataAnnotations.Display(Name = "Pending")] Pending = 1 << 23,
            [System.ComponentModel.DataAnnotations.Display(Name = "FirmwareUpdatePending")] Firmware_Update_Pending = 1 << 24,
            [System.ComponentModel.DataAnnotations.Display(Name = "EventFirmwareUpdateOk")] Firmware_Update_Complete = 1 << 25,
            [System.ComponentModel.DataAnnotations.Display(Name = "Unlinked")] Unlinked = 1 << 26,
            [System.ComponentModel.DataAnnotations.Display(Name = "Complete")] Image_Update_Complete = 1 << 27,
            [System.ComponentModel.DataAnnotations.Display(Name = "HeaderCalendar")] Calendar = 1 << 28,
            [System.ComponentModel.DataAnnotations.Display(Name = "FirmwareUpdateQueued")] Firmware_Update_Queued = 1 << 29,
            [System.ComponentModel.DataAnnotations.Display(Name = "Claimed")] Encrypted = 1 << 30,
        }

        /// <summary>
        /// Without a configured gateway no key state is reported; with one, an encrypted label is
        /// marked Encrypted and an unencrypted one Gateway_key_missing.
        /// </summary>
        internal static TotalStatusSeverity GetBleKeyStatus(bool encrypted, bool hasConfiguredGateway)
        {
            if (!hasConfiguredGateway) return TotalStatusSeverity.Ok;
            return encrypted ? TotalStatusSeverity.Encrypted : TotalStatusSeverity.Gateway_key_missing;
        }

        /// <summary>
        /// Builds the summary flags from cached and live properties. Product, image and
        /// empty-battery errors count only for linked labels, signal and poll-time warnings only
        /// for active ones. Example: an active, linked BLE label whose product Id is found, at -95
        /// dBm, with image status ImageQueued and firmware Ok yields Bad_connection, Pending and
        /// Firmware_Update_Complete.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public virtual TotalStatusSeverity TotalStatus
        {
            get
            {
                TotalStatusSeverity status = TotalStatusSeverity.Ok;
                bool isActive = IsActive;
                EslStatus eslStatus = Status;

                if (!isActive) status |= TotalStatusSeverity.Offline;
                if (!IsLinked) status |= TotalStatusSeverity.Unlinked;

                if (IsLinked)
                {
                    // Unless content comes from an external system, an Id that is not a product id
                    // is checked as a calendar link: a valid link adds Calendar, and
                    // Product_not_found is added when calendar linking is off or the stricter
                    // check fails, so both flags can appear together.
                    if (!DatabaseHelper.IsExternalContentManagementSolution &&
                        !ProductTableHelper.CheckIndexedIds(Id))
                    {
                        if (CalendarHelper.IsValidICalendarLink(Id, false))
                        {
                            status |= TotalStatusSeverity.Calendar;
                        }
                        if (CalendarHelper.CalendarLinkingPossible == false || CalendarHelper.IsValidICalendarLink(Id, true) == false)
                        {
                            status |= TotalStatusSeverity.Product_not_found;
                        }
                    }

                    if (ImageStatus.HasFlag(UpdateFlags.ImageFailed)) status |= TotalStatusSeverity.Image_error;
                    if (ImageStatus.HasFlag(UpdateFlags.IsFail)) status |= TotalStatusSeverity.Image_failed;
                    if (BatteryStatus == BatteryLevels.EMPTY) status |= TotalStatusSeverity.Battery_empty;
                }

                if (IsBootLoader) status |= TotalStatusSeverity.ESL_in_boot;
                if (eslStatus == EslStatus.Disconnected) status |= TotalStatusSeverity.Deactivated;

                if (FirmwareUpdateStatus.HasFlag(UpdateFlags.FirmwareFailed)) status |= TotalStatusSeverity.Firmware_update_failed;

                if (Retries > 3) status |= TotalStatusSeverity.Image_not_updating;
                if (MAC.IsFactoryMac) status |= TotalStatusSeverity.Factory_MAC_address;

                if (isActive)
                {
                    // A null signal or LQI compares false, so missing readings never raise
                    // Bad_connection; High_poll_time needs a poll interval above 100 while the
                    // minimum is at most 50.
                    if (SignalIsRssi ? Signal < BleBadConnectionRssiThreshold : Lqi < 10) status |= TotalStatusSeverity.Bad_connection;
                    if (PollInterval > 100 && MinPollInterval <= 50) status |= TotalStatusSeverity.High_poll_time;
                }

                if (BatteryStatus == BatteryLevels.LOW) status |= TotalStatusSeverity.Battery_low;

                // Image activity reports Image_Update_Complete when any image carries Done,
                // otherwise Pending.
                if (ImageStatus.HasFlag(UpdateFlags.ImageQueued) ||
                    ImageStatus.HasFlag(UpdateFlags.IsPending) ||
                    status.HasFlag(TotalStatusSeverity.Image_error) ||
                    status.HasFlag(TotalStatusSeverity.Image_failed))
                {
                    if (ImageStatus.HasFlag(UpdateFlags.Done))
                        status |= TotalStatusSeverity.Image_Update_Complete;
                    else
                        status |= TotalStatusSeverity.Pending;
                }

                // A label reporting Booted counts as a failed firmware update whatever
                // FirmwareUpdateStatus holds; otherwise the first of Ok, Pending and Queued found
                // wins.
                if (eslStatus == EslStatus.Booted) status |= TotalStatusSeverity.Firmware_update_failed;
                else if (FirmwareUpdateStatus.HasFlag(UpdateFlags.FirmwareOk)) status |= TotalStatusSeverity.Firmware_Update_Complete;
                else if (FirmwareUpdateStatus.HasFlag(UpdateFlags.FirmwarePending)) status |= TotalStatusSeverity.Firmware_Update_Pending;
                else if (FirmwareUpdateStatus.HasFlag(UpdateFlags.FirmwareQueued)) status |= TotalStatusSeverity.Firmware_Update_Queued;

                return status;
            }
        }

        /// <summary>
        /// Union of all image statuses with IsDone removed. With no images a linked record reports
        /// ImageFailed and an unlinked one None. The setter writes only Images[0] and does nothing
        /// for an empty list.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public UpdateFlags ImageStatus
        {
            get
            {
                if (Images.Count == 0)
                {
                    return IsLinked ? UpdateFlags.ImageFailed : UpdateFlags.None;
                }
                UpdateFlags status = UpdateFlags.None;
                foreach (EslImage image in Images)
                {
                    status |= image.Status;
                }
                status &= ~UpdateFlags.IsDone;
                return status;
            }
            set
            {
                if (Images.Count == 0)
                {
                    return;
                }
                Images[0].Status = value;
            }
        }

        /// <summary>
        /// Kept only in memory and driven by Update; None means there is no firmware to apply.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public UpdateFlags FirmwareUpdateStatus { get; set; }

        #endregion

        /// <summary>
        /// One tab-separated line for logs and lists; the getters used here also refresh the cached
        /// fields.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Id);
            sb.Append("\t");
            sb.Append(MAC + "");
            sb.Append("\t");
            sb.Append(Note ?? "");
            sb.Append("\t");
            sb.Append(Variant + "");
            sb.Append("\t");
            sb.Append("" + Version);
            sb.Append("\t");
            sb.Append("" + Lqi);
            sb.Append("\t");
            sb.Append(Status);
            sb.Append("\t");
            sb.Append(LastPoll);

            return sb.ToString();
        }

        /// <summary>
        /// Created on first use from the ApplicationLanguage setting and cached; the setter
        /// replaces it for all instances.
        /// </summary>
        private static CultureInfo _cultureInfo = null;
        public static CultureInfo CultureInfo
        {
            get
            {
                if (_cultureInfo == null)
                    _cultureInfo = CultureInfo.CreateSpecificCulture(Properties.Settings.Default.ApplicationLanguage);
                return _cultureInfo;
            }
            set { _cultureInfo = value; }
        }

        /// <summary>
        /// Returns the single most important warning for a label address, in the order deactivated,
        /// offline, boot loader, factory MAC, empty battery, or null when none applies. An unknown
        /// address counts as offline. isError is set for all of them except the battery, and for
        /// offline only when the label is unknown or was never polled.
        /// </summary>
        public static string WarningStatus(string MAC, out bool isError)
        {
            EslImageInfo    info = EslImageUpdater.EslList.GetItem(new MAC_Address(MAC.Trim()));
            string          eText = null;
            isError = false;
            TotalStatusSeverity     status = info?.TotalStatus ?? TotalStatusSeverity.Offline;
            if (status.HasFlag(TotalStatusSeverity.Deactivated))
            {
                // A deactivated label is also offline, so this check must come first for its text
                // to appear.
                eText = "Deactivated";
                isError = true;
            }
            else if (status.HasFlag(TotalStatusSeverity.Offline))
            {
                eText = Mivanix.EslControl.Languages.Strings.Offline;
                isError = (info == null || info.LastPoll == DateTime.MinValue);
            }
            else if (status.HasFlag(TotalStatusSeverity.ESL_in_boot))
            {
                eText = Mivanix.EslControl.Languages.Strings.ESLInBoot;
                isError = true;
            }
            else if (status.HasFlag(TotalStatusSeverity.Factory_MAC_address))
            {
                eText = Mivanix.EslControl.Languages.Strings.FactoryMACAddress;
                isError = true;
            }
            else if (status.HasFlag(TotalStatusSeverity.Battery_empty))
            {
                // An empty battery is shown with the battery-low text and does not count as an
                // error.
                eText = Mivanix.EslControl.Languages.Strings.BatteryLow;
            }

            return eText;
        }

        /// <summary>
        /// Reads every column through its property, which also refreshes the cached fields from the
        /// live label. Temperature falls back to the setting, the local image id is reduced to its
        /// low 7 bits, and display options come straight from the field.
        /// </summary>
        public Dictionary<ESL_COLUMNS,object> ToDictionary()
        {
            Dictionary<ESL_COLUMNS, object> d = new Dictionary<ESL_COLUMNS, object>
            {
                { ESL_COLUMNS.ID, Id },
                { ESL_COLUMNS.MAC, (MAC+"") },
                { ESL_COLUMNS.DESCRIPTION, Note },
                { ESL_COLUMNS.IMAGE_FILE, Content },
                { ESL_COLUMNS.POLL_INTERVAL, PollInterval },
                { ESL_COLUMNS.POLL_TIMEOUT, PollTimeout },
                { ESL_COLUMNS.SCAN_INTERVAL, AssociateInterval },
                { ESL_COLUMNS.CHANNEL, Channel },
                { ESL_COLUMNS.SCAN_CHANNELS, ScanChannels },
                { ESL_COLUMNS.BATTERY_STATUS, BatteryStatus },
                { ESL_COLUMNS.BATTERY_VOLTAGE, BatteryVoltage },
                { ESL_COLUMNS.VARIANT, Variant },
                { ESL_COLUMNS.FIRMWARE_VERSION, Version },
                { ESL_COLUMNS.SUB_VERSION, SubVersion },
                { ESL_COLUMNS.IMAGE_ID, ImageId_ESL },
                { ESL_COLUMNS.IMAGE_ID_LOCAL, ImageId_Local & 0x7F },
                { ESL_COLUMNS.DISPLAY_OPTIONS, _DisplayOptions },
                { ESL_COLUMNS.LQI, Lqi },
                { ESL_COLUMNS.LQI_RX, Lqi_Rx },
                { ESL_COLUMNS.LAST_POLL, LastPoll },
                { ESL_COLUMNS.LAST_INFO, LastInfo },
                { ESL_COLUMNS.LAST_IMAGE, LastImage },
                { ESL_COLUMNS.BASE_STATION, BaseStation },
                { ESL_COLUMNS.STATUS, Status },
                { ESL_COLUMNS.IMAGE_STATUS, ImageStatus },
                { ESL_COLUMNS.FIRMWARE_STATUS, FirmwareUpdateStatus },
                { ESL_COLUMNS.BOOT_COUNT, BootCounter },
                { ESL_COLUMNS.TEMPERATURE, (Temperature ?? TemperatureSetting) },
                { ESL_COLUMNS.LANID, LanId },
                { ESL_COLUMNS.PANID, PanId },
                { ESL_COLUMNS.LED_OPTIONS, CurrentLedOptions },
                { ESL_COLUMNS.TOTAL_STATUS, TotalStatus }
            };
            return d;
        }

        /// <summary>
        /// Maps each column to the field or property that ParseLabelStatus writes by reflection;
        /// the names must match public members of this class exactly, and the data table's column
        /// names must equal the enum names. Members without a setter, such as TotalStatus, fail on
        /// assignment there and are skipped.
        /// </summary>
        public static SortedList<ESL_COLUMNS, string> ColumnProperty { get; } = new SortedList<ESL_COLUMNS, string> {
            { ESL_COLUMNS.ID, "Id" },
            { ESL_COLUMNS.MAC, "Label" },
            { ESL_COLUMNS.DESCRIPTION, "Note" },
            { ESL_COLUMNS.IMAGE_FILE, "Content" },
            { ESL_COLUMNS.POLL_INTERVAL, "PollInterval" },
            { ESL_COLUMNS.POLL_TIMEOUT, "PollTimeout" },
            { ESL_COLUMNS.SCAN_INTERVAL, "AssociateInterval" },
            { ESL_COLUMNS.CHANNEL, "Channel" },
            { ESL_COLUMNS.SCAN_CHANNELS, "ScanChannels" },
            { ESL_COLUMNS.BATTERY_STATUS, "BatteryStatus" },
            { ESL_COLUMNS.BATTERY_VOLTAGE, "BatteryVoltage" },
            { ESL_COLUMNS.VARIANT, "Variant" },
            { ESL_COLUMNS.FIRMWARE_VERSION, "Version" },
            { ESL_COLUMNS.SUB_VERSION, "SubVersion" },
            { ESL_COLUMNS.IMAGE_ID, "ImageId_ESL" },
            { ESL_COLUMNS.IMAGE_ID_LOCAL, "ImageId_Local" },
            { ESL_COLUMNS.DISPLAY_OPTIONS, "DisplayOptions" },
            { ESL_COLUMNS.LQI, "Lqi" },
            { ESL_COLUMNS.LQI_RX, "Lqi_Rx" },
            { ESL_COLUMNS.LAST_POLL, "LastPoll" },
            { ESL_COLUMNS.LAST_INFO, "LastInfo" },
            { ESL_COLUMNS.LAST_IMAGE, "LastImage" },
            { ESL_COLUMNS.BASE_STATION, "BaseStation" },
            { ESL_COLUMNS.STATUS, "Status" },
            { ESL_COLUMNS.IMAGE_STATUS, "ImageStatus" },
            { ESL_COLUMNS.FIRMWARE_STATUS, "FirmwareUpdateStatus" },
            { ESL_COLUMNS.BOOT_COUNT, "BootCounter" },
            { ESL_COLUMNS.TEMPERATURE, "Temperature" },
            { ESL_COLUMNS.LANID, "LanId" },
            { ESL_COLUMNS.PANID, "PanId" },
            { ESL_COLUMNS.LED_OPTIONS, "CurrentLedOptions" },
            { ESL_COLUMNS.TOTAL_STATUS, "TotalStatus" }
        };

        /// <summary>
        /// Formats the requested columns in the given order; each must be a key of ToDictionary, or
        /// the lookup throws. Null values give null entries.
        /// </summary>
        public object[] ToStrings(params ESL_COLUMNS[] EslVisibleColumns)
        {
            Dictionary<ESL_COLUMNS, object>     dValues = ToDictionary();
            List<object>    oColumns = new List<object>();
            foreach(ESL_COLUMNS c in EslVisibleColumns)
            {
                String oText = null;
                object oValue = dValues[c];
                // For BLE labels the LQI column shows the RSSI with its unit, for example -72 dBm.
                if (c == ESL_COLUMNS.LQI && SignalIsRssi)
                {
                    oText = Signal.HasValue ? Signal.ToString() + " dBm" : null;
                }
                else if (oValue != null)
                {
                    if (c == ESL_COLUMNS.BASE_STATION)
                    {
                        // Shows the known base station's name, falling back to its address text or
                        // a dash.
                        oText = EslNetworkController.FindBaseStation(new MAC_Address(BaseStation))?.Name ?? BaseStation ?? "-";
                    }
                    else if (oValue.GetType() == typeof(DateTime))
                    {
                        // ToBinary is 0 only for the default DateTime with unspecified kind, so
                        // never-set times show a dash.
                        oText = (((DateTime)oValue).ToBinary() == 0) ? "-" : FormatTableDateTime((DateTime)oValue);
                    }
                    else if (oValue.GetType() == typeof(float))
                    {
                        // Negative voltages show a dash; other values use two decimals in the
                        // current culture.
                        oText = ((float)oValue >= 0) ? ((float)oValue).ToString("0.00", CultureInfo.CurrentCulture) : "-";
                    }
                    else if (oValue.GetType() == typeof(EslStatus))
                    {
                        // The -1 status shows a dash, and the total status appears as its integer
                        // value.
                        oText = ((EslStatus)oValue != (EslStatus)(-1)) ? oValue.ToString() : "-";
                    }
                    else if (oValue.GetType() == typeof(TotalStatusSeverity))
                    {
                        oText = ((int)oValue).ToString() ?? "";
                    }
                    else
                    {
                        oText = oValue.ToString();
                    }
                }
                oColumns.Add(oText);
            }
            return oColumns.ToArray();
        }

        /// <summary>
        /// Short date plus the culture's long time pattern with the hour widened to two digits:
        /// h:mm:ss tt becomes hh:mm:ss tt and H:mm:ss becomes HH:mm:ss.
        /// </summary>
        private static string FormatTableDateTime(DateTime value)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            string timePattern = culture.DateTimeFormat.LongTimePattern;
            if (timePattern.Contains("h") && !timePattern.Contains("hh"))
                timePattern = timePattern.Replace("h", "hh");
            if (timePattern.Contains("H") && !timePattern.Contains("HH"))
                timePattern = timePattern.Replace("H", "HH");
            return value.ToString(culture.DateTimeFormat.ShortDatePattern + " " + timePattern, culture);
        }

        #region Comparing Methods

        /// <summary>
        /// Equal when the exact runtime types match and MAC, Id, image file, note, position,
        /// offsets and size agree. Width and Height go through their getters, so an unset size
        /// compares as the variant size; live state, images and settings are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!object.Equals(this.GetType(), obj.GetType()))
            {
                return false;
            }

            EslImageInfo other = (EslImageInfo)obj;
            if (this.MAC64 != other.MAC64)
            {
                return false;
            }

            if (!String.Equals(this.Id, other.Id))
            {
                return false;
            }

            if (!String.Equals(this.Content, other.Content))
            {
                return false;
            }

            if (!String.Equals(this.Note, other.Note))
            {
                return false;
            }

            if ((this.X != other.X) ||
                (this.Y != other.Y) ||
                (this.Width != other.Width) ||
                (this.Height != other.Height) ||
                (this.VOffset != other.VOffset) ||
                (this.HOffset != other.HOffset))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// XOR of the same members Equals compares, so equal records hash alike; null strings and
        /// sizes contribute 0.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;
            hash = hash ^ this.MAC64.GetHashCode() ^ ((this.Id == null) ? 0 : this.Id.GetHashCode()) ^
                          ((this.Content == null) ? 0 : this.Content.GetHashCode()) ^ ((this.Note == null) ? 0 : this.Note.GetHashCode()) ^
                          this.X.GetHashCode() ^ this.Y.GetHashCode() ^ ((this.Width == null) ? 0 : this.Width.GetHashCode()) ^ ((this.Height == null) ? 0 : this.Height.GetHashCode()) ^
                          this.VOffset.GetHashCode() ^ this.HOffset.GetHashCode();
            return hash;
        }

        #endregion

        /// <summary>
        /// For each mapped column present in the row, looks for a public field of that name first,
        /// else a public property, converts the cell with CastProperty and assigns it. A null
        /// conversion result leaves the member untouched, and any exception is traced per column so
        /// the remaining columns still load; the MAC column, for example, goes through the Label
        /// setter.
        /// </summary>
        public void ParseLabelStatus(DataRow row)
        {
            System.Reflection.FieldInfo FI = null;
            System.Reflection.PropertyInfo MI = null;
            foreach (KeyValuePair<ESL_COLUMNS, string> Entry in ColumnProperty)
            {
                try
                {
                    if (!row.Table.Columns.Contains(Entry.Key.ToString()))
                    {
                        continue;
                    }

                    FI = typeof(EslImageInfo).GetField(Entry.Value);
                    if (FI == null)
                    {
                        MI = typeof(EslImageInfo).GetProperty(Entry.Value);
                        if (MI == null)
                        {
                            continue;
                        }
                    }
                    object obj = row[Entry.Key.ToString()];
                    obj = CastProperty(obj, Entry.Value);
                    if (obj != null)
                    {
                        if (FI != null)
                        {
                            FI.SetValue(this, obj);
                        }
                        else if (MI != null)
                        {
                            MI.SetValue(this, obj, null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Parsing LabelStatus: " + Entry.Key.ToString() + " (" + ex.Message + ")");
                }
            }
        }

        /// <summary>
        /// Converts a database cell to the type of the named public field or property, unwrapping
        /// Nullable first. Returns null for unknown names, DBNull cells and unparsable values,
        /// which ParseLabelStatus treats as keep the current value; the special types are checked
        /// before the generic numeric rules.
        /// </summary>
        public static object CastProperty(object obj, string PropertyName)
        {
            System.Reflection.MemberInfo FI = null, MI = null;
            FI = typeof(EslImageInfo).GetField(PropertyName);
            Type propType;
            if (FI != null)
            {
                propType = ((System.Reflection.FieldInfo)FI).FieldType;
            }
            else
            {
                MI = typeof(EslImageInfo).GetProperty(PropertyName);
                if (MI != null)
                {
                    propType = ((System.Reflection.PropertyInfo)MI).PropertyType;
                }
                else
                {
                    return null;
                }
            }
            if (Nullable.GetUnderlyingType(propType) != null)
                propType = Nullable.GetUnderlyingType(propType);
            TypeCode tc = Convert.GetTypeCode(obj);
            if (propType == typeof(IPAddress))
            {
                IPAddress ipaddress;
                obj = (IPAddress.TryParse(obj.ToString(), out ipaddress)) ? ipaddress : null;
            }
            else if (propType == typeof(EslVariant))
            {
                // DBNull prints as an empty string, so DBNull and empty text both give an unknown
                // variant; a single character and longer text go to different EslVariant
                // constructors.
                if (string.IsNullOrEmpty(obj.ToString()))
                {
                    obj = new EslVariant(EslVariant.UNKNOWN);
                }
                else if (obj.ToString().Length == 1)
                {
                    obj = new EslVariant(obj.ToString()[0]);
                }
                else
                {
                    obj = new EslVariant(obj.ToString());
                }
            }
            else if (propType == typeof(EslNfcOptionType))
            {
                // Enum cells parse by name or number; empty or DBNull cells give null, and
                // unparsable text falls back to NoneType here, and to All, Blue or NORMAL in the
                // branches below.
                if (string.IsNullOrEmpty(obj.ToString()))
                {
                    obj = null;
                }
                else
                {
                    EslNfcOptionType tmp;
                    obj = (EslNfcOptionType.TryParse(obj.ToString(), out tmp)) ? tmp : EslNfcOptionType.NoneType;
                }
            }
            else if (propType == typeof(EslLedMode))
            {
                if (string.IsNullOrEmpty(obj.ToString()))
                {
                    obj = null;
                }
                else
                {
                    EslLedMode tmp;
                    obj = (EslLedMode.TryParse(obj.ToString(), out tmp)) ? tmp : EslLedMode.All;
                }
            }
            else if (propType == typeof(EslLedColor))
            {
                if (string.IsNullOrEmpty(obj.ToString()))
                {
                    obj = null;
                }
                else
                {
                    EslLedColor tmp;
                    obj = (EslLedColor.TryParse(obj.ToString(), out tmp)) ? tmp : EslLedColor.Blue;
                }
            }
            else if (propType == typeof(BatteryLevels))
            {
                if (string.IsNullOrEmpty(obj.ToString()))
                {
                    obj = null;
                }
                else
                {
                    BatteryLevels tmp;
                    obj = obj = (BatteryLevels.TryParse(obj.ToString(), out tmp)) ? tmp : BatteryLevels.NORMAL;
                }
            }
            else if (propType == typeof(DateTime))
            {
                // Cells already typed as DateTime pass through unchanged; text goes through the
                // database date parser, and DBNull or unparsable text gives null.
                if (tc == TypeCode.DBNull)
                {
                    obj = null;
                }
                else if (tc == TypeCode.String)
                {
                    DateTime tmp;
                    if (DatabaseHelper.TryParseToDateTime(obj.ToString(), out tmp))
                    {
                        obj = tmp;
                    }
                    else
                    {
                        obj = null;
                    }
                }
            }
            else if (propType == typeof(float))
            {
                // DBNull or text that does not parse as a float gives null.
                if (tc != TypeCode.DBNull && float.TryParse(obj.ToString(), out var tmp))
                {
                    obj = tmp;
                }
                else
                {
                    obj = null;
                }
            }
            else if (tc == TypeCode.String)
            {
                obj = obj.ToString();
            }
            else if (tc == TypeCode.Int32)
            {
                // Integer cells convert to ushort for ushort targets and stay int otherwise;
                // Convert.ChangeType throws OverflowException for values outside the ushort range,
                // which ParseLabelStatus traces.
                if (propType == typeof(ushort))
                {
                    obj = Convert.ChangeType(obj, typeof(ushort));
                }
                else
                {
                    obj = (int)obj;
                }
            }
            else if (tc == TypeCode.Int64)
            {
                if (propType == typeof(ushort))
                {
                    obj = Convert.ChangeType(obj, typeof(ushort));
                }
                else
                {
                    obj = Convert.ChangeType(obj, typeof(int));
                }
            }
            else if (tc == TypeCode.Decimal)
            {
                // Decimal and float sources round to the nearest integer with halves going to the
                // even neighbour, so 2.5 becomes 2 and 3.5 becomes 4.
                if (propType == typeof(ushort))
                {
                    obj = Convert.ChangeType(obj, typeof(ushort));
                }
                else
                {
                    obj = Convert.ChangeType(obj, typeof(int));
                }
            }
            else if (tc == TypeCode.Single)
            {
                if (propType == typeof(ushort))
                {
                    obj = Convert.ChangeType(obj, typeof(ushort));
                }
                else
                {
                    obj = Convert.ChangeType(obj, typeof(int));
                }
            }
            else if (tc != TypeCode.DBNull)
            {
                // Any other non-null type converts directly to the target type, decimals passing
                // through int first.
                if (obj.GetType() == typeof(decimal))
                {
                    obj = Convert.ChangeType(obj, typeof(int));
                }
                obj = Convert.ChangeType(obj, propType);
            }
            else
            {
                obj = null;
            }
            return obj;
        }

        /// <summary>
        /// Returns the row's values, or null for a missing, detached or deleted row. Calendar-link
        /// rows, marked by a URL equal to the calendar prefix, instead return four items: the
        /// prefix, the number of events to store, the event at index count minus 1 and the NAME
        /// value.
        /// </summary>
        public static object[] GetItemArray(DataRow row)
        {
            object[] ret = null;
            if (row != null && row.RowState != DataRowState.Detached && row.RowState != DataRowState.Deleted)
            {
                if (row.Table.Columns.Contains("URL") && (row["URL"] as string) == Properties.Settings.Default.CalendarLinkTablePrefix)
                {
                    int     NrOfEvents = Convert.ToInt32(row["NROFEVENTSTOSTORE"]);
                    ICalendarModel iCalModel = new ICalendarModel(row);
                    CalendarEvent calendarEvent = iCalModel.GetCalendarEvent(NrOfEvents - 1);
                    ret = new object[] { Mivanix.EslControl.Properties.Settings.Default.CalendarLinkTablePrefix, NrOfEvents, calendarEvent, row["NAME"] };
                }
                else
                {
                    ret = row.ItemArray;
                }
            }
            return ret;
        }

        /// <summary>
        /// Fills this record from a link plus an optional template record and row values. Without a
        /// template the link's MAC must be valid and its variant known, resolved into
        /// link.eVariant, or nothing changes. Id, MAC and variant always come from the link, and
        /// the image file from ImageFile.
        /// </summary>
        public void FillEslInfo(EslImageInfo EslInfo_In, object[] Items, EslLink link, string ImageFile)
        {
            if(EslInfo_In == null)
            {
                // Without input info the variant is taken from the MAC address;
                // without a valid variant there is no image size and the data cannot be used
                if (!link.MAC.IsValid)
                {
                    return;
                }
                EslNetworkController.EslVariantByAddress(link.MAC, ref link.eVariant);
                if (link.eVariant == EslVariant.UNKNOWN)
                {
                    return;
                }
            }
            // Position and size reset to the origin and the variant size when there is no template
            // or it lacks a size. Because Width reads through to a known variant, a template with
            // a known variant counts as sized, and then this record's existing position and size
            // are kept, not copied from the template.
            bool UseOffsets = (EslInfo_In?.Width == null) || (EslInfo_In?.Height == null);
            // Fill in data
            this.Id = link.UniqueId;
            this.MAC64 = link.MAC.Int64;
            this.Variant = link.eVariant;
            if (UseOffsets)
            {
                this.X = 0;
                this.Y = 0;
                if ((this.Variant != EslVariant.UNKNOWN))
                {
                    this.Width = this.Variant.Width;
                    this.Height = this.Variant.Height;
                }
            }
            if ((Items != null) && (EslInfo_In != null))
            {
                // A calendar event as third item selects the short form of the link's UID as note;
                // otherwise the template note is expanded against the row values. Without items or
                // template the note is empty.
                if (Items.Length >= 3 && Items[2] != null && Items[2].GetType() == typeof(CalendarEvent))
                {
                    this.Note = CalendarHelper.UidToShortString(link.UniqueId);
                }
                else
                {
                    this.Note = EslImgLayout.ParseString(EslInfo_In.Note, Items, link);
                }
            }
            else
            {
                this.Note = "";
            }
            this.Content = ImageFile;
        }

    }

}
