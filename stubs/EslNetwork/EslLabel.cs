// Stand-in for the label maker's label library (a device boundary: the proxy of one electronic
// shelf label behind a base station). The library is not part of this project. This is NOT a
// real label: it sends nothing over the air. It keeps the state a label would report and
// answers commands, image and firmware updates through the network controller's events, on the
// thread pool after a short delay (see EslNetworkController.cs).
// Written from the callers in 001_MivanixEslControl/src.
using System.Threading;
using EslNetwork;
using EslImage = Mivanix.EslControl.EslImage;
using UpdateFlags = Mivanix.EslControl.UpdateFlags;
using Net = Mivanix.EslControl.EslNetworkController;

namespace MivanixSecurityControl
{
    /// <summary> Battery level a label reports; -1 = no value. Names of several generations share values. </summary>
    public enum BatteryLevels
    {
        Undefined = -1,
        eUnknown = Undefined,
        Range_0_9 = 0,
        EMPTY = Range_0_9,
        Empty = Range_0_9,
        Range_20_39 = 1,
        LOW = Range_20_39,
        Range_40_59 = 2,
        NORMAL = Range_40_59,
        Range_60_79 = 3,
        Range_80_100 = 4,
    }

    /// <summary> Event codes in data[0] of an input event. Button codes equal the ActionEvent numbers. </summary>
    public static class esl_label_control
    {
        public const byte BUTTON_NONE = 0;
        public const byte BUTTON_SHORT_PRESS = 1;
        public const byte BUTTON_LONG_PRESS = 2;
        public const byte BUTTON_DOUBLE_PRESS = 4;
        public const byte NFC_ENTERED = 0x10;
        public const byte NFC_LONG_READED = 0x11;
        public const byte BUTTON_NFC_INTERMEDIATE_LONGREAD = 0x12;
    }

    /// <summary> Last response sent to a label input. </summary>
    public class EslInputResponse
    {
        public uint SeqNumber { get; set; }
    }

    public class EslLabel
    {
        public const byte ERROR_INVALID = (byte)Net.EslCmdError.INVALID;
        public const byte ERROR_TIMEOUT = (byte)Net.EslCmdError.TIMEOUT;
        public const byte ERROR_UNKNOWN_IMAGE = (byte)Net.EslCmdError.UNKNOWN_IMAGE;
        public const byte ERROR_UNKNOWN_PRODUCT = (byte)Net.EslCmdError.UNKNOWN_PRODUCT;
        public const byte ERROR_NO_SPACE = (byte)Net.EslCmdError.NO_SPACE;
        public const byte ERROR_HARDWARE_VERSION = (byte)Net.EslCmdError.HARDWARE_VERSION;
        public const byte ERROR_INVALID_VERSION = (byte)Net.EslCmdError.INVALID_VERSION;
        public const byte ERROR_INVALID_DATA = (byte)Net.EslCmdError.INVALID_DATA;
        public const byte ERROR_INVALID_DESTINATION = (byte)Net.EslCmdError.INVALID_DESTINATION;
        public const byte ERROR_GROUP_HARDWARE_VERSION = (byte)Net.EslCmdError.GROUP_HARDWARE_VERSION;

        // One device activity (poll, command, transfer) at a time.
        private readonly object DeviceLock = new object();
        // Images queued for the next transfer, being transferred, and stored on the label (page -> id).
        private readonly object ImageLock = new object();
        private readonly List<EslImage> QueuedImages = new List<EslImage>();
        private readonly List<EslImage> TransferImages = new List<EslImage>();
        private readonly Dictionary<int, int> StoredImages = new Dictionary<int, int>();

        public EslLabel(MAC_Address mac, EslBaseStation ebs)
        {
            MAC = mac;
            BaseStation = ebs;
            Variant = EslVariant.ByAddress(mac);
            StatusInfo = new EslStatusses
            {
                BaseStation = ebs,
                Status = ebs != null ? Net.EslStatus.Associated : Net.EslStatus.UNASSOCIATED,
                BatteryStatus = BatteryLevels.Range_80_100,
                BatteryVoltage = 3.0f,
                HasInfo = ebs != null,
                // A label reports its firmware version with its info; same form as a station's FirmwareLoaded.
                Version = Variant.FirmwareTag + "_1.0",
                ImageId = 0,
                LQI = 50,
                LQI_RX = 50,
                LastInfo = DateTime.UtcNow,
                LastPoll = DateTime.UtcNow,
            };
            SettingsInfo = new EslSettings
            {
                ActivePollInterval = 30,
                PollInterval = 30,
                PollTimeout = 300,
                PollInfoRatio = 10,
                AssociateInterval = 60,
                DisplayOptions = EslDisplayOptionType.None,
            };
        }

        public MAC_Address MAC { get; }
        public EslBaseStation BaseStation { get; internal set; }
        public EslVariant Variant { get; set; }
        public EslStatusses StatusInfo { get; }
        public EslSettings SettingsInfo { get; }

        public string Version => StatusInfo.Version;
        public Net.EslStatus Status => StatusInfo.Status;
        public BatteryLevels? BatteryStatus => StatusInfo.BatteryStatus;
        public bool HasInfo => StatusInfo.HasInfo;
        public int? ImageId => StatusInfo.ImageId;
        public bool HasDefaultImage => StatusInfo.ImageId == 0;
        public int lqi => StatusInfo.LQI ?? 0;
        public DateTime LastPoll => StatusInfo.LastPoll;
        public EslInputResponse LastInputResponse { get; private set; }

        public int NrOfImages
        {
            get
            {
                lock (ImageLock)
                    return StoredImages.Count;
            }
        }

        public EslDisplayOptionType? DisplayOptions
        {
            get { return SettingsInfo.DisplayOptions; }
            set { SettingsInfo.DisplayOptions = value; }
        }

        public EslScanChannelType? ScanChannels
        {
            get { return SettingsInfo.ScanChannels; }
            set { SettingsInfo.ScanChannels = value; }
        }

        /// <summary> The label polls at the interval it is given. </summary>
        public ushort? PollInterval
        {
            get { return SettingsInfo.PollInterval; }
            set { SettingsInfo.PollInterval = SettingsInfo.ActivePollInterval = value; }
        }

        public ushort? PollTimeout
        {
            get { return SettingsInfo.PollTimeout; }
            set { SettingsInfo.PollTimeout = value; }
        }

        public ushort? AssociateInterval
        {
            get { return SettingsInfo.AssociateInterval; }
            set { SettingsInfo.AssociateInterval = value; }
        }

        public EslLedOptionType? LedOptions { get; set; }
        public EslNfcOptionType? NfcOptions { get; set; }

        /// <summary> True while an image transfer runs. </summary>
        protected bool Transferring
        {
            get
            {
                lock (ImageLock)
                    return TransferImages.Count > 0;
            }
        }

        #region Commands

        public void RequestReset()
        {
            Command(null);
        }

        public void RequestReset(EslResetType type)
        {
            Command(() =>
            {
                if (type == EslResetType.RESET_IMAGE || type == EslResetType.LoadDefaultImage || type == EslResetType.FactoryDefault)
                    StatusInfo.ImageId = 0;
                if (type == EslResetType.FactoryDefault)
                {
                    lock (ImageLock)
                        StoredImages.Clear();
                }
                if (type == EslResetType.Deactivate)
                    StatusInfo.Status = Net.EslStatus.Disconnected;
            });
        }

        public void Disassociate()
        {
            Disassociate(0);
        }

        /// <summary> The label leaves its station, then joins it again. </summary>
        public void Disassociate(int reason)
        {
            EslBaseStation ebs = BaseStation;
            if (ebs?.Connected != true)
                return;
            Net.Answer(() =>
            {
                lock (DeviceLock)
                {
                    Net.Leave(this);
                    StatusInfo.Status = Net.EslStatus.UNASSOCIATED;
                    Net.RaiseAssociate(ebs, new EslEventArgs { esl = this, Disassociated = true });
                    Net.RaiseOffline(MAC);
                }
                Thread.Sleep(Net.AnswerDelayMs);
                if (Net.IsRunning && ebs.Connected && Net.Rejoin(this))
                    ReportAssociation();
            });
        }

        public void Associate(byte channel, ushort panId, ushort lanId)
        {
            Command(null);
        }

        public void RequestSettings()
        {
            Command(null);
        }

        public void SetLanId()
        {
            Command(null);
        }

        public void ClearLanId()
        {
            Command(null);
        }

        public void RequestAddressChange(MAC_Address newMac)
        {
            Command(null);
        }

        public void ApplySettings()
        {
            Command(null);
        }

        public void RequestImageRefresh(byte page)
        {
            Command(() =>
            {
                lock (ImageLock)
                {
                    if (StoredImages.TryGetValue(page, out int id))
                        StatusInfo.ImageId = id;
                }
            });
        }

        public void InputResponse(byte eventCode, byte response, uint seqNr)
        {
            LastInputResponse = new EslInputResponse { SeqNumber = seqNr };
            Command(null);
        }

        public void InputResponse(EslInputResponse response)
        {
            Command(null);
        }

        /// <summary> Flashes the LED; the label keeps the colour and the pattern as its LED mode (without one, its own mode). </summary>
        public void LedFlash(EslLedColor color, ushort frequency, ushort onTime, EslLedMode? pattern, ushort repeats)
        {
            Command(EslCmdType.LedFlash, () =>
            {
                SettingsInfo.LedColor = color;
                SettingsInfo.LedMode = pattern ?? SettingsInfo.LedMode ?? 0;
            });
        }

        public void Sound(ushort pitch, ushort length, ushort nrOfNotes, ushort interval)
        {
            Command(EslCmdType.Sound, null);
        }

        public void Midi(byte[][] frames)
        {
            Command(EslCmdType.Midi, null);
        }

        public void Nfc(bool enable, string type, string content)
        {
            Command(EslCmdType.NFC, null);
        }

        #endregion

        #region Images and firmware

        /// <summary> Queues an image: 1 = added, 0 = already queued or being transferred. </summary>
        public int AddImage(EslImage image)
        {
            lock (ImageLock)
            {
                if (QueuedImages.Exists(i => i.Page == image.Page && i.Id == image.Id) ||
                    TransferImages.Exists(i => i.Page == image.Page && i.Id == image.Id))
                    return 0;
                QueuedImages.RemoveAll(i => i.Page == image.Page);
                QueuedImages.Add(image);
                return 1;
            }
        }

        /// <summary> Transfers the queued images: Queued, then Completed, for each image. </summary>
        public void StartImageUpdate()
        {
            EslBaseStation ebs = BaseStation;
            if (ebs?.Connected != true)
                throw new InvalidOperationException("Label " + MAC + " is not connected");
            Net.Answer(() =>
            {
                lock (DeviceLock)
                {
                    List<EslImage> images;
                    lock (ImageLock)
                    {
                        images = new List<EslImage>(QueuedImages);
                        QueuedImages.Clear();
                        TransferImages.AddRange(images);
                    }
                    try
                    {
                        foreach (EslImage image in images)
                            Net.RaiseImageUpdate(ebs, new EslEventArgs { esl = this, ImageUpdateQueued = true, data = new[] { ImageByte(image) } });

                        Thread.Sleep(Net.AnswerDelayMs);

                        lock (ImageLock)
                        {
                            foreach (EslImage image in images)
                            {
                                StoredImages[image.Page] = image.Id;
                                ImageStored(image.Id);
                            }
                            if (images.Count > 0)
                                StatusInfo.ImageId = StoredImages.TryGetValue(0, out int shown) ? shown : images[0].Id;
                        }
                        StatusInfo.LastImage = DateTime.UtcNow;

                        foreach (EslImage image in images)
                            Net.RaiseImageUpdate(ebs, new EslEventArgs { esl = this, ImageUpdateCompleted = true, data = new[] { ImageByte(image) } });
                    }
                    finally
                    {
                        lock (ImageLock)
                            TransferImages.Clear();
                    }
                }
            });
        }

        public void RemoveImages()
        {
            lock (ImageLock)
                StoredImages.Clear();
        }

        public void Purge()
        {
            lock (ImageLock)
                QueuedImages.Clear();
        }

        /// <summary> True when the label has (or had) a stored image page with this id. </summary>
        protected bool HasStoredImage(EslImage image)
        {
            lock (ImageLock)
                return StoredImages.TryGetValue(image.Page, out int id) && id == image.Id;
        }

        protected virtual void ImageStored(int imageId)
        {
        }

        private static byte ImageByte(EslImage image)
        {
            return (byte)(image.Id & 0x7F);
        }

        /// <summary> True when the firmware loaded in the station is made for this label's variant. </summary>
        public bool FirmwareUpdateVariantCheck()
        {
            return Variant != EslVariant.UNKNOWN && BaseStation?.FirmwareLoaded?.StartsWith(Variant.FirmwareTag) == true;
        }

        /// <summary>
        /// Starts a firmware update from the station: 1 = queued, -1 = no firmware in the station,
        /// -2 = the firmware is made for another variant (the label keeps its own).
        /// </summary>
        public int FirmwareUpdate()
        {
            EslBaseStation ebs = BaseStation;
            if (ebs?.Connected != true || !ebs.HasFirmwareLoaded)
                return -1;
            if (!FirmwareUpdateVariantCheck())
                return -2;
            Net.Answer(() =>
            {
                lock (DeviceLock)
                {
                    Net.RaiseFirmwareUpdate(ebs, new EslEventArgs { esl = this, FirmwareUpdateQueued = true });
                    Thread.Sleep(Net.AnswerDelayMs);
                    StatusInfo.Version = ebs.FirmwareLoaded;
                    Net.RaiseFirmwareUpdate(ebs, new EslEventArgs { esl = this, FirmwareUpdateCompleted = true });
                }
            });
            return 1;
        }

        #endregion

        #region Stand-in device behaviour

        /// <summary> Reports that the label joined its station. </summary>
        internal void ReportAssociation()
        {
            Net.Answer(() =>
            {
                lock (DeviceLock)
                {
                    StatusInfo.Status = Net.EslStatus.Associated;
                    StatusInfo.HasInfo = true;
                    StatusInfo.LastInfo = DateTime.UtcNow;
                    Net.RaiseAssociate(BaseStation, new EslEventArgs { esl = this, Associated = true });
                }
            });
        }

        /// <summary> One poll of an associated label, with its battery level. </summary>
        internal void Poll()
        {
            lock (DeviceLock)
            {
                if (BaseStation?.Connected != true || StatusInfo.Status != Net.EslStatus.Associated)
                    return;
                StatusInfo.LastPoll = DateTime.UtcNow;
                Net.RaisePoll(BaseStation, new EslEventArgs { esl = this });
            }
        }

        /// <summary> Applies a command on the label and reports the answer through EslCommandEvent. </summary>
        private void Command(Action apply)
        {
            EslBaseStation ebs = BaseStation;
            if (ebs?.Connected != true)
                return;
            Net.Answer(() =>
            {
                lock (DeviceLock)
                {
                    apply?.Invoke();
                    Net.RaiseCommand(ebs, new EslEventArgs { esl = this });
                }
            });
        }

        /// <summary> A command whose status the label reports: Queued when sent, Completed once applied. </summary>
        private void Command(EslCmdType type, Action apply)
        {
            if (BaseStation?.Connected != true)
                return;
            StatusInfo.CommandStatus[type] = Net.EslStatus.Queued;
            Command(() =>
            {
                apply?.Invoke();
                StatusInfo.CommandStatus[type] = Net.EslStatus.Completed;
            });
        }

        #endregion
    }

    /// <summary> A BLE label; it reports its current image in its advertisements. </summary>
    public class BLE_Label : EslLabel
    {
        private readonly HashSet<int> ManualResends = new HashSet<int>();

        public BLE_Label(MAC_Address mac, EslBaseStation ebs) : base(mac, ebs)
        {
        }

        public bool IsBusy => Transferring;

        /// <summary> Signal strength of the last advertisement; null while none was received. </summary>
        public int? Rssi { get; internal set; }

        public bool TryRequestManualImageResend(int imageId)
        {
            lock (ManualResends)
                return ManualResends.Add(imageId);
        }

        public bool HasPendingManualImageResend(int imageId)
        {
            lock (ManualResends)
                return ManualResends.Contains(imageId);
        }

        public void ClearManualImageResend()
        {
            lock (ManualResends)
                ManualResends.Clear();
        }

        protected override void ImageStored(int imageId)
        {
            lock (ManualResends)
                ManualResends.Remove(imageId);
        }

        /// <summary> The stand-in reports a stored image at once, so it never waits for an advertisement. </summary>
        public bool IsAwaitingSuccessfulImageAdvertisement(int imageId, int? eslImageId, ref double elapsedSeconds)
        {
            return false;
        }

        public bool HasRuntimeImage(EslImage image)
        {
            return HasStoredImage(image);
        }

        public void TraceSuccessfulImageAwaitingAdvertisement(int imageId, int eslImageId, double elapsedSeconds)
        {
            BleImageFlowTrace.Write(this, $"image {imageId} confirmed by advertisement {eslImageId} after {elapsedSeconds:0.0} s");
        }

        public void TraceImageAlreadyCurrent(int imageId, int eslImageId)
        {
            BleImageFlowTrace.Write(this, $"image {imageId} already current ({eslImageId})");
        }

        public void TraceOrphanedQueueRecovered(int imageId, UpdateFlags status, int? eslImageId)
        {
            BleImageFlowTrace.Write(this, $"image {imageId} recovered from queue ({status}, {eslImageId})");
        }

        public void TraceQueuedImageState(int imageId, UpdateFlags status, int? eslImageId)
        {
            BleImageFlowTrace.Write(this, $"image {imageId} queued ({status}, {eslImageId})");
        }
    }
}
