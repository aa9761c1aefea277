/*
 * Defines a master list of event codes and ten narrower enums, one per event source. Each member
 * of a narrower enum is assigned the ActionEvent value of the same name. Because the numbers
 * match, a subset value can be cast to ActionEvent and back without a lookup table. For example,
 * (ActionEvent)ButtonEvent.DOUBLE_PRESSED is ActionEvent.DOUBLE_PRESSED, value 4. Display names
 * are attached per member on the master list, and ON, OFF, MOVED and ERROR carry none.
 */
using System.ComponentModel.DataAnnotations;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Available actions for ESL send from the cloud-service to the server
    /// </summary>
    public enum ActionEvent
    {
        /// <summary>
        /// UNKNOWN is 0, so default(ActionEvent) and any unassigned ActionEvent field read as
        /// UNKNOWN.
        /// </summary>
        [Display(Name = "Unknown")]
        UNKNOWN,
        [Display(Name = "EventPressed")]
        PRESSED,
        [Display(Name = "EventLongPressed")]
        LONG_PRESSED,
        [Display(Name = "EventVeryLongPressed")]
        VLONG_PRESSED,
        [Display(Name = "EventDoubleClicked")]
        DOUBLE_PRESSED,
        /// <summary>
        /// The Display name here is "EventReleased", and on BATTERY_LOW it is "BatteryEmpty". Code
        /// that matches on display names must therefore use the attribute text, not the member
        /// name.
        /// </summary>
        [Display(Name = "EventReleased")]
        TIMEOUT,
        /// <summary>
        /// ON is pinned to 7, leaving 6 unused, and later members count on implicitly from here:
        /// OFF is 8, ANY 10 and UNLINKED 39. Inserting a member renumbers everything after it,
        /// though the subset enums follow along because they refer to members by name.
        /// </summary>
        ON = 7,
        OFF,
        MOVED,
        [Display(Name = "EventAny")]
        ANY,
        CONNECTED,
        DISCONNECTED,
        [Display(Name = "EventStarted")]
        STARTED,
        [Display(Name = "EventStopped")]
        STOPPED,
        [Display(Name = "EventReset")]
        RESET,
        [Display(Name = "BatteryEmpty")]
        BATTERY_LOW,
        [Display(Name = "EventHardwareFail")]
        HARDWARE_FAIL,
        [Display(Name = "EventImageUpdateFail")]
        IMAGE_UPDATE_FAIL,
        [Display(Name = "EventImageUpdateOk")]
        IMAGE_UPDATE_OK,
        [Display(Name = "EventFirmwareUpdateFail")]
        FIRMWARE_UPDATE_FAIL,
        [Display(Name = "EventFirmwareUpdateOk")]
        FIRMWARE_UPDATE_OK,
        [Display(Name = "EventOnline")]
        ONLINE,
        [Display(Name = "EventOffline")]
        OFFLINE,
        STATUS,
        [Display(Name = "EventModified")]
        MODIFIED,
        DATA_CHANGED,
        ENABLED,
        DISABLED,
        [Display(Name = "EventWarning")]
        WARNING,
        ERROR,
        [Display(Name = "EventException")]
        EXCEPTION,
        [Display(Name = "EventUserAction")]
        USER_ACTION,
        [Display(Name = "EventMessage")]
        MESSAGE,
        [Display(Name = "EventTime")]
        TIME,
        [Display(Name = "EventEntered")]
        ENTERED,
        [Display(Name = "EventRead")]
        READ,
        [Display(Name = "EventLongRead")]
        LONG_READ,
        [Display(Name = "Linked")]
        LINKED,
        [Display(Name = "EventUnlinked")]
        UNLINKED,
    }

    /// <summary>
    /// Casting an ActionEvent that has no member here, such as PRESSED, does not fail; it yields an
    /// unnamed ApplicationEvent value. Enum.IsDefined tells the two cases apart.
    /// </summary>
    public enum ApplicationEvent
    {
        STARTED = ActionEvent.STARTED,
        STOPPED = ActionEvent.STOPPED,
        USER_ACTION = ActionEvent.USER_ACTION,
        MESSAGE = ActionEvent.MESSAGE,
        WARNING = ActionEvent.WARNING,
        EXCEPTION = ActionEvent.EXCEPTION,
        ANY = ActionEvent.ANY,
    }

    public enum BaseStationEvent
    {
        ONLINE = ActionEvent.ONLINE,
        OFFLINE = ActionEvent.OFFLINE,
        MODIFIED = ActionEvent.MODIFIED,
        EXCEPTION = ActionEvent.EXCEPTION,
        ANY = ActionEvent.ANY,
    }
    public enum DatabaseEvent
    {
        MODIFIED = ActionEvent.MODIFIED,
        WARNING = ActionEvent.WARNING,
        EXCEPTION = ActionEvent.EXCEPTION,
        ANY = ActionEvent.ANY,
    }

    public enum EslEvent
    {
        BATTERY_LOW = ActionEvent.BATTERY_LOW,
        HARDWARE_FAIL = ActionEvent.HARDWARE_FAIL,
        IMAGE_UPDATE_OK = ActionEvent.IMAGE_UPDATE_OK,
        IMAGE_UPDATE_FAIL = ActionEvent.IMAGE_UPDATE_FAIL,
        FIRMWARE_UPDATE_OK = ActionEvent.FIRMWARE_UPDATE_OK,
        FIRMWARE_UPDATE_FAIL = ActionEvent.FIRMWARE_UPDATE_FAIL,
        EXCEPTION = ActionEvent.EXCEPTION,
        RESET = ActionEvent.RESET,
        ONLINE = ActionEvent.ONLINE,
        OFFLINE = ActionEvent.OFFLINE,
        LINKED = ActionEvent.LINKED,
        UNLINKED = ActionEvent.UNLINKED,
        ANY = ActionEvent.ANY,
    }

    public enum ButtonEvent
    {
        PRESSED = ActionEvent.PRESSED,
        LONG_PRESSED = ActionEvent.LONG_PRESSED,
        VLONG_PRESSED = ActionEvent.VLONG_PRESSED,
        DOUBLE_PRESSED = ActionEvent.DOUBLE_PRESSED,
        ANY = ActionEvent.ANY,
    }

    /// <summary>
    /// STOPPED here is 14, the same number as ApplicationEvent.STOPPED, so the raw value alone does
    /// not say which source it belongs to.
    /// </summary>
    public enum MotionEvent
    {
        MOVED = ActionEvent.MOVED,
        STOPPED = ActionEvent.STOPPED,
        ANY = ActionEvent.ANY,
    }

    /// <summary>
    /// Unlike the other subsets, TftEvent has no ANY member.
    /// </summary>
    public enum TftEvent
    {
        OFFLINE = ActionEvent.OFFLINE,
        STATUS = ActionEvent.STATUS,
        MODIFIED = ActionEvent.MODIFIED,
        ERROR = ActionEvent.ERROR,
    }

    public enum SwitchEvent
    {
        ON = ActionEvent.ON,
        OFF = ActionEvent.OFF,
        ANY = ActionEvent.ANY,
    }

    public enum NFCEvent
    {
        ENTERED = ActionEvent.ENTERED,
        READ = ActionEvent.READ,
        LONG_READ = ActionEvent.LONG_READ,
        ANY = ActionEvent.ANY,
    }

    /// <summary>
    /// Only TIME, value 34, is defined.
    /// </summary>
    public enum ScheduledEvent
    {
        TIME = ActionEvent.TIME,
    }
}
