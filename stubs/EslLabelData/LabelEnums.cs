// Stand-in for the label maker's label library enums (protocol and settings values of a label).
// The library is not part of this project. Plain data, written from the callers in
// 001_MivanixEslControl/src. Where the callers use two
// naming styles for one value, both names are members of the one enum.
using Net = Mivanix.EslControl.EslNetworkController;
using UpdateFlags = Mivanix.EslControl.UpdateFlags;

namespace EslNetworkController
{
    /// <summary> Display option flags; (EslDisplayOptionType)(-1) is used for "unknown". </summary>
    [Flags]
    public enum EslDisplayOptionType
    {
        None = 0,
        DISPLAY_OPTION_NONE = None,
        Disable = 1,
        HighDensity = 2,
    }

    /// <summary> Radio channels a label scans (flags); 0 = none. </summary>
    [Flags]
    public enum EslScanChannelType
    {
        None = 0,
    }

    [Flags]
    public enum EslLedMode
    {
        NLed1On = 1,
        NLed1Flash = 2,
        NLed1Sos = 4,
        All = NLed1On | NLed1Flash | NLed1Sos,
    }

    /// <summary> RGB channels of the LED (orange = Red | Green, white = all three). </summary>
    [Flags]
    public enum EslLedColor
    {
        Red = 1,
        Green = 2,
        Blue = 4,
    }

    public enum EslPowerSavingType
    {
        None = 0,
    }

    public enum EslNfcOptionType
    {
        NoneType = 0,
    }

    public enum EslLedOptionType
    {
        None = 0,
    }

    public enum EslImageFormat
    {
        Unknown = 0,
        Bitmap = 1,
    }

    /// <summary> Command kinds whose last status a label reports (EslStatusses.CommandStatus). </summary>
    public enum EslCmdType
    {
        LedFlash,
        Sound,
        Midi,
        NFC,
    }

    public enum EslResetType
    {
        RESET_IMAGE,
        LoadDefaultImage = RESET_IMAGE,
        FactoryDefault,
        Deactivate,
        /// <summary> Reset with no bit keeper, back to the default option. </summary>
        NoBitKeeper,
    }

    /// <summary>
    /// One note word of the label's buzzer: bits 0-4 the semitone (1-29, C1..B1 = 1..12 in the
    /// base octave 6), bits 5-6 the duration (None = eighth), bit 7 dotted, bits 8-9 octave
    /// limits. EndTune is followed by two raw values.
    /// </summary>
    [Flags]
    public enum EslMidiSoundOptionType
    {
        None = 0,
        C1 = 1,
        D1 = 3,
        E1 = 5,
        F1 = 6,
        G1 = 8,
        A1 = 10,
        B1 = 12,
        EndTune = 31,
        HalfNote = 1 << 5,
        QuarterNote = 2 << 5,
        WholeNote = 3 << 5,
        RepeatNote = 1 << 7,
        OctaveLowerLimit = 1 << 8,
        OctaveUpperLimit = 1 << 9,
    }

    /// <summary> Protection flags of an NFC record. </summary>
    [Flags]
    public enum NfcSecurityOptions
    {
        NfcRecordDoesNotUseProtection = 0,
        NfcRecordIsEncrypted = 1,
        NfcRecordIsProtectedByHmac = 2,
        ReaderMustProvidePassword = 4,
    }

    /// <summary> Image update states, as the product's UpdateFlags they are masked against. </summary>
    public static class ImageStatus
    {
        public const UpdateFlags REQUEST_UPDATE = UpdateFlags.Pending;
        public const UpdateFlags ACK_UPDATE = UpdateFlags.Queued;
        public const UpdateFlags UPDATING = UpdateFlags.Processing;
    }

    /// <summary> Label states under their older name, compared with EslLabel.Status. </summary>
    public static class LabelStatus
    {
        public const Net.EslStatus PollTimeout = Net.EslStatus.PollTimeout;
    }
}
