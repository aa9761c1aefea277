namespace Mivanix.EslControl
{
    /// <summary>
    /// Where an event-action rule is triggered from. Stored by name in the TRIGGER column of the
    /// event tables (Enum.Parse / ToString), so the names must not change.
    /// </summary>
    public enum TriggerSource
    {
        BUTTON,
        NFC,
        ESL,
        BASESTATION,
        SCHEDULED,
        APPLICATION
    }
}
