/*
 * Turns network-controller callbacks about base stations and labels into event-log records and
 * runs the user-defined actions that match them. Each handler writes a record through
 * LogTableHelper.AddEventLogRecord and hands it to CheckEventActionRow. That method walks the
 * TableHelper.EventActions rows and, for each enabled match, sends an HTTP request, runs an XML
 * API command, runs an SQL file or starts an external script. %NAME% and %n% placeholders in the
 * action templates are filled in from the event, the linked product row and label properties. A
 * background thread re-evaluates a scheduled TIME event once a minute and raises
 * DailyMidnightEvent at 00:00. The static logging hooks feed application exceptions and user
 * actions through the same matching.
 */
using EslNetworkController;
using Ical.Net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using Ebs = EslNetworkController.EslBaseStation;
using Esl = MivanixSecurityControl.EslLabel;
using Newtonsoft.Json;
using MivanixSecurityControl;
using Mivanix.EslControl;
using Mivanix.EslControl.Properties;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Each instance hooks its handlers to the static controller events and starts its own clock
    /// thread in the constructor; Stop ends that thread.
    /// </summary>
    public class EslActionEventWatcher
    {
        #region Actions on sustained events

        /// <summary>
        /// Wakes once a second to compare the wall-clock minute with the last one seen.
        /// </summary>
        private Thread DailyEventWatchThread;
        /// <summary>
        /// Volatile so the watch thread sees the false written by Stop on another thread, rather
        /// than a cached true.
        /// </summary>
        private volatile bool running;
                
        /// <summary>
        /// triggerDate is DateTime.Now taken at the moment of raising, which is within the 00:00
        /// minute.
        /// </summary>
        public delegate void DailyMidnightDelegate(object sender, EventArgs e, DateTime triggerDate);
        /// <summary>
        /// Static, so it is shared by all instances; handlers run on the watch thread, not on the
        /// caller's thread.
        /// </summary>
        public static event DailyMidnightDelegate DailyMidnightEvent;

        /// <summary>
        /// Handlers are subscribed before the thread starts. The first scheduled TIME check runs
        /// about one second after construction.
        /// </summary>
        public EslActionEventWatcher()
        {

            // register for events from the controller
            EslNetworkController.BaseStationConnectionEvent += new EslNetworkController.BaseStationConnectionDelegate(EventWatcher_BaseStationConnectionEvent);
            EslNetworkController.EslAssociateEvent += new EslNetworkController.EslAssociateDelegate(EventWatcher_EslAssociateEvent);
            EslNetworkController.EslPollEvent += new EslNetworkController.EslPollDelegate(EventWatcher_EslPollEvent);

            EslNetworkController.EslImageUpdateEvent += new EslNetworkController.EslImageUpdateDelegate(EventWatcher_EslImageUpdateEvent);
            EslNetworkController.EslFirmwareUpdateEvent += new EslNetworkController.EslFirmwareUpdateDelegate(EventWatcher_EslFirmwareUpdateEvent);
            EslNetworkController.EslErrorEvent += new EslNetworkController.EslErrorDelegate(EventWatcher_EslErrorEvent);
            EslNetworkController.EslInputEvent += new EslNetworkController.EslInputDelegate(EventWatcher_EslInputEvent);
                       
            // Must be true before Start, otherwise the loop in DoWatchTimeEvents would exit at
            // once.
            running = true;
            DailyEventWatchThread = new Thread(DoWatchTimeEvents) { Name = "DailyEventWatchThread" };
            DailyEventWatchThread.Start();
        }

        /// <summary>
        /// Builds one template TIME row and reuses it every minute. Its TIME column stays at the
        /// moment the thread started.
        /// </summary>
        private void DoWatchTimeEvents()
        {
            DataRow EventRow = null;
            int MinutesBefore;
            try
            {
                DataTable events = TableHelper.EventLog;
                // The schema is read under the log-table lock so it is not taken while another
                // thread is changing the event log table.
                lock (LogTableHelper.EventLogTableLockObject)
                {
                    // Clone copies only the columns, so the new row is detached and never becomes
                    // part of the logged table.
                    EventRow = events.Clone().NewRow();
                    EventRow["TRIGGER"] = TriggerSource.SCHEDULED.ToString();
                    EventRow["EVENT"] = ActionEvent.TIME.ToString();
                    EventRow["TIME"] = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                // If the template cannot be built, the thread ends here and neither minute checks
                // nor midnight events ever fire for this instance.
                Trace.WriteLine("Error reading event log" + e.Message);
                return;
            }


            // -1 can never equal a real minute (0–59), so the first pass after the first sleep
            // always counts as a new minute.
            MinutesBefore = -1;

            while (running)
            {
                try
                {
                    // Stop's Interrupt wakes this sleep with ThreadInterruptedException, which
                    // ends the loop even between one-second ticks.
                    Thread.Sleep(1000);
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }

                try
                {

                    #region Every new minute
                    // Only the minute field is compared. For example, 10:59 to 11:00 changes 59 to
                    // 0 and counts as new, while further ticks inside 11:00 do nothing.
                    if (MinutesBefore != DateTime.Now.Minute)
                    {
                        // The minute is stored before the work runs, so a minute whose check
                        // throws is not retried on the next tick.
                        MinutesBefore = DateTime.Now.Minute;
                        // No base station or label is passed, so condition evaluation for
                        // scheduled triggers has no ESL info and no product row.
                        CheckEventActionRow(EventRow, null, (EslLabel)null);

                        // every new day..
                        if (DateTime.Now.Hour == 0)
                        {
                            // This sits inside the new-minute branch, so the midnight event fires
                            // once, on the first tick of 00:00, and not on every tick of that
                            // minute.
                            if (DateTime.Now.Minute == 0)
                            {
                                DailyMidnightEvent?.Invoke(this, EventArgs.Empty, DateTime.Now);
                            }
                        }
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // If an interrupt from Stop arrives while the thread is blocked elsewhere in
                    // an iteration, it is absorbed here, and the cleared running flag then ends
                    // the loop.
                    Trace.WriteLine("Daily event handler: " + e.Message);
                }
            }
        }
        #endregion

        #region interface towards network controller

        /// <summary>
        /// Only associated labels are checked. Every poll of a label whose battery reads Empty logs
        /// BATTERY_LOW again and re-runs the matching actions.
        /// </summary>
        private void EventWatcher_EslPollEvent(Ebs Base, EslEventArgs args)
        {
            if (args.esl != null && args.esl.Status == EslNetworkController.EslStatus.Associated)
            {

                if (args.esl.BatteryStatus == MivanixSecurityControl.BatteryLevels.Empty)
                {
                    CheckEventActions(TriggerSource.ESL, ActionEvent.BATTERY_LOW, "1", null, null, args.esl?.BaseStation, args.esl);
                }
            }
        }

        private void EventWatcher_EslReactivateEvent(Ebs Base, EslEventArgs args)
        {
        }

        private void EventWatcher_EslCommandEvent(Ebs Base, EslEventArgs args)
        {
            if (args.esl != null && args.esl.Status == EslNetworkController.EslStatus.Associated)
            {

                if (args.esl.BatteryStatus == MivanixSecurityControl.BatteryLevels.Empty)
                {
                    CheckEventActions(TriggerSource.ESL, ActionEvent.BATTERY_LOW, "1", null, null, args.esl?.BaseStation, args.esl);
                }
            }
        }

        /// <summary>
        /// A failed update goes through the error handler, which chooses its log records from
        /// args.error. A completed update logs IMAGE_UPDATE_OK. With neither flag set, nothing is
        /// logged.
        /// </summary>
        private void EventWatcher_EslImageUpdateEvent(Ebs Base, EslEventArgs args)
        {
            if (args.ImageUpdateFailed)
            {
                EventWatcher_EslErrorEvent(Base, args);
            }
            else if (args.ImageUpdateCompleted)
            {
                CheckEventActions(TriggerSource.ESL, ActionEvent.IMAGE_UPDATE_OK, "1", null, null, args.esl?.BaseStation, args.esl);
            }
        }

        /// <summary>
        /// Same routing as image updates: failure goes to the error handler, completion logs
        /// FIRMWARE_UPDATE_OK, and anything else is ignored.
        /// </summary>
        private void EventWatcher_EslFirmwareUpdateEvent(Ebs Base, EslEventArgs args)
        {
            if (args.FirmwareUpdateFailed)
            {
                EventWatcher_EslErrorEvent(Base, args);
            }
            else if (args.FirmwareUpdateCompleted)
            {
                CheckEventActions(TriggerSource.ESL, ActionEvent.FIRMWARE_UPDATE_OK, "1", null, null, args.esl?.BaseStation, args.esl);
            }
        }

        private void EventWatcher_EslRfTestEvent(Ebs Base, EslEventArgs args)
        {
        }

        /// <summary>
        /// Splits input frames into two paths. Labels with both NFC and power get the NFC read
        /// path. All other labels are decoded as button presses with sequence numbers.
        /// </summary>
        private void EventWatcher_EslInputEvent(Ebs Base, EslEventArgs args)
        {
            #region Connected eslPlate with Button Control
            // Is this a NFC plate?
            if (args.esl?.Variant?.HasNfc == true && args.esl?.Variant?.HasPower == true)
            {
                // args.data[0] holds the event code. The two long-read codes give LONG_READ, and
                // every other code, including unknown ones, counts as READ.
                ActionEvent action;
                string value = "";
                string mac = "";

                // parse event
                switch (args.data[0])
                {
                    // entered NFC range
                    case MivanixSecurityControl.esl_label_control.NFC_ENTERED:
                        action = ActionEvent.ENTERED;
                        break;

                    // long read
                    case MivanixSecurityControl.esl_label_control.NFC_LONG_READED:
                    case MivanixSecurityControl.esl_label_control.BUTTON_NFC_INTERMEDIATE_LONGREAD:
                        action = ActionEvent.LONG_READ;
                        break;

                    // read
                    default:
                        action = ActionEvent.READ;
                        break;
                }


                // get NFC data
                if (args.error != EslNetworkController.EslCmdError.INVALID_DATA)
                {
                    // normal read

                    if (args.data.Length >= 5)
                    {
                        // Normal read layout: data[1] is the payload length, bytes 2–5 start the
                        // id, the payload follows at byte 6, and any bytes after it extend the id.
                        // Example: a 10-byte frame with data[1]=2 gives mac from bytes 2–5 plus
                        // 8–9, and value from bytes 6–7.
                        mac = ByteArrayToString(args.data, 2, 4);

                        // If the frame is shorter than the declared payload, value stays empty and
                        // mac keeps only the first four bytes.
                        if (args.data.Length >= 6 + args.data[1])
                        {
                            value = ByteArrayToString(args.data, 6, args.data[1]);
                            mac += ByteArrayToString(args.data, 6 + args.data[1], args.data.Length - 6 - args.data[1]);
                        }
                    }
                }
                else
                {
                    // large data read
                    if (args.data.Length >= 22)
                    {
                        // Large reads reported as INVALID_DATA use a fixed layout: 21 id bytes
                        // from offset 1, then everything from byte 22 as the value.
                        mac = ByteArrayToString(args.data, 1, 21);
                        value = ByteArrayToString(args.data, 22, args.data.Length - 22);
                    }
                }
                // Logged as action, hex value and hex id, e.g. "READ: 0a0b (01020304)". Frames too
                // short to parse still log and still trigger, with empty strings.
                EslController.LogMessage(args.esl, action.ToString() + ": " + value + " (" + mac + ")");
                              
                // NFC-event action
                CheckEventActions(TriggerSource.NFC, action, value, mac, null, null, args.esl);
            }
            #endregion

            #region Esl plate
            else
            {
                // parse event
                switch (args.data[0])
                {
                    case MivanixSecurityControl.esl_label_control.BUTTON_NONE:
                    case MivanixSecurityControl.esl_label_control.BUTTON_SHORT_PRESS:
                    case MivanixSecurityControl.esl_label_control.BUTTON_DOUBLE_PRESS:
                    case MivanixSecurityControl.esl_label_control.BUTTON_LONG_PRESS:
                        // The button code is cast straight to ActionEvent, so these four
                        // ActionEvent values must equal the button codes.
                        ActionEvent action = (ActionEvent)args.data[0];
                        string value = "";
                        string mac = "";
                        string itemsIndex = null;

                        // Frames under 6 bytes produce no trigger and no acknowledgement.
                        if (args.data.Length >= 6)
                        {
                            // Bytes 2–5 are also the sequence number below, so mac carries the
                            // sequence number as hex, e.g. 00 00 01 2C gives "0000012c". That is
                            // what %SEQNR% returns through Message.
                            mac = ByteArrayToString(args.data, 2, 4);
                            if (args.data[1] != 0)
                            {
                                // data[1] packs two nibbles: the high one picks the image whose Id
                                // has that low nibble, and the low one is the item. Example:
                                // data[1]=0x23 with an image Id 0x12 gives "12" + "03" = "1203";
                                // an image that is not found gives "00".
                                int ImageId_part = (args.data[1] & 0xF0) >> 4;
                                EslImageInfo EslInfo = EslImageUpdater.EslList.GetItem(args.esl.MAC);

                                EslImage Image = EslInfo?.Images.Find(obj => (obj.Id & 0xF) == ImageId_part);
                                itemsIndex = string.Format("{0:X2}", Image?.Id ?? 0);
                                itemsIndex += string.Format("{0:X2}", args.data[1] & 0x0F);

                                // While an update is pending, each image's status is appended as
                                // two more hex digits, so the value grows by 2 characters per
                                // image.
                                if (EslInfo != null && (EslInfo.ImageStatus & (ImageStatus.UPDATING | ImageStatus.REQUEST_UPDATE | ImageStatus.ACK_UPDATE)) != 0)
                                {
                                    foreach (EslImage img in EslInfo.Images)
                                    {
                                        itemsIndex += string.Format("{0:X2}", (int)img.Status);
                                    }
                                }
                            }

                            // Big-endian: bytes 2,3,4,5 = 00 00 01 2C give 300.
                            uint SeqNr = ((uint)args.data[2] << 24)
                                + ((uint)args.data[3] << 16)
                                + ((uint)args.data[4] << 8)
                                + args.data[5];

                            // A frame whose sequence number equals that of the stored last
                            // response is a repeat. It is answered with the stored response and
                            // does not run actions again.
                            if ((args.esl.LastInputResponse == null)
                                || (args.esl.LastInputResponse.SeqNumber != SeqNr))
                            {
                                // A lower sequence number than the last answered one is dropped
                                // with no response. With no stored response the bound is 0, which
                                // a uint is never below.
                                if (SeqNr < (args.esl.LastInputResponse?.SeqNumber ?? 0)) {
                                    break;
                                }

                                // Returns true whenever an enabled trigger matched source and
                                // event, even if its condition then failed. In that case no
                                // default acknowledgement is sent below.
                                bool EventActionHandled = CheckEventActions(TriggerSource.BUTTON, action, itemsIndex, mac, null, null, args.esl);
                                if (args.esl == null)
                                {
                                    break;
                                }

                                if (args.data.Length >= 6)
                                {
                                    if (EventActionHandled == false)
                                    {
                                        try
                                        {
                                            // Default acknowledgement for unhandled presses; any
                                            // failure while sending it is ignored.
                                            args.esl.InputResponse(args.data[0], EslNetworkController.BUTTON_OK, SeqNr);
                                        }
                                        catch { }
                                    }
                                }
                            }
                            else
                            {
                                args.esl.InputResponse(args.esl.LastInputResponse);
                                break;
                            }
                        }

                        break;
                    default:
                        // Codes outside the four button codes are only logged and get no response.
                        EslNetworkController.LogException("Unknown button event: " + args.data[0].ToString());
                        break;
                }
            }
            #endregion
        }

        /// <summary>
        /// Maps controller error codes to log records and then runs action matching once on
        /// EventRow.
        /// </summary>
        private void EventWatcher_EslErrorEvent(Ebs Base, EslEventArgs args)
        {
            Esl esl = args.esl;
            EslNetworkController.EslCmdError error = args.error;
            DataRow EventRow = null;
            switch (error)
            {
                // hardware errors
                case (EslCmdError)Esl.ERROR_INVALID:
                case (EslCmdError)Esl.ERROR_TIMEOUT:
                    // The failure code is the first data byte, or 0 when there is no data.
                    byte HardwareFailCode = (args.data != null && args.data.Length > 0) ? args.data[0] : (byte)0;
                    // A timeout on a label whose info shows an empty battery is recorded with
                    // "Battery empty (n)" as the message.
                    if (error == (EslCmdError)(Esl.ERROR_TIMEOUT) && esl != null && esl.HasInfo && esl.BatteryStatus == MivanixSecurityControl.BatteryLevels.Empty)
                    {
                        EventRow = LogTableHelper.AddEventLogRecord(TriggerSource.ESL, ActionEvent.HARDWARE_FAIL, "1", "Battery empty (" + HardwareFailCode.ToString() + ")", null, null, esl);
                    }
                    else
                    {
                        EventRow = LogTableHelper.AddEventLogRecord(TriggerSource.ESL, ActionEvent.HARDWARE_FAIL, "1", HardwareFailCode.ToString(), null, null, esl);
                    }
                    // EventRow is overwritten here, so when images exist only this
                    // IMAGE_UPDATE_FAIL record goes through action matching below, not the
                    // HARDWARE_FAIL one.
                    if (esl != null && esl.NrOfImages > 0)
                    {
                        EventRow = LogTableHelper.AddEventLogRecord(TriggerSource.ESL, ActionEvent.IMAGE_UPDATE_FAIL, "1", "Hardware failure: " + HardwareFailCode.ToString(), null, null, esl);
                    }
                    break;

                // image/product errors
                case (EslCmdError)(Esl.ERROR_UNKNOWN_IMAGE):
                case (EslCmdError)(Esl.ERROR_UNKNOWN_PRODUCT):
                case (EslCmdError)(Esl.ERROR_NO_SPACE):
                    EventRow = LogTableHelper.AddEventLogRecord(TriggerSource.ESL, ActionEvent.IMAGE_UPDATE_FAIL, "1", error.ToString(), null, null, esl);
                    break;

                case (EslCmdError)(Esl.ERROR_HARDWARE_VERSION):
                    EventRow = LogTableHelper.AddEventLogRecord(TriggerSource.ESL, ActionEvent.FIRMWARE_UPDATE_FAIL, "1", error.ToString(), null, null, esl);
                    break;

                // ignore these
                case (EslCmdError)(Esl.ERROR_INVALID_VERSION):
                case (EslCmdError)(Esl.ERROR_INVALID_DATA):
                case (EslCmdError)(Esl.ERROR_INVALID_DESTINATION):
                case (EslCmdError)(Esl.ERROR_GROUP_HARDWARE_VERSION):
                    return;

                default:
                    return;
            }

            if (EventRow != null)
            {
                // No label is passed, so conditions and templates for these triggers see no ESL
                // info or product row.
                CheckEventActionRow(EventRow, Base, (EslLabel)null);
            }

        }

        /// <summary>
        /// Only a clean transition is reported: exactly one of Disassociated and Associated set.
        /// Both or neither logs nothing.
        /// </summary>
        private void EventWatcher_EslAssociateEvent(Ebs Base, EslEventArgs args)
        {
            // disassociated
            if (args.Disassociated && !args.Associated)
            {
                CheckEventActions(TriggerSource.ESL, ActionEvent.OFFLINE, "0", null, null, args.esl?.BaseStation, args.esl);
            }
            // associated
            else if (!args.Disassociated && args.Associated)
            {
                CheckEventActions(TriggerSource.ESL, ActionEvent.ONLINE, "1", null, null, args.esl?.BaseStation, args.esl);
            }
        }
        #endregion


        #region Controller Logging

        /// <summary>
        /// Per-async-flow guard: a LogException call that reaches LogException again on the same
        /// flow returns at once instead of recursing. Other threads keep their own flag.
        /// </summary>
        static readonly AsyncLocal<bool> _handlingException = new AsyncLocal<bool>();

        /// <summary>
        /// Each call adds one more subscription to both static events, so calling it twice runs
        /// every log entry twice.
        /// </summary>
        public static void InitLogging()
        {
            EslNetworkController.EslLogExceptionEvent += LogException;
            EslController.EslLogUserActionEvent += LogUserAction;
        }

        /// <summary>
        /// The source is chosen by what is present: a label gives ESL with value "1", only a base
        /// station gives BASESTATION, and neither gives APPLICATION.
        /// </summary>
        public static void LogException(EslLogEventArgs args)
        {
            if (_handlingException.Value)
            {
                return;
            }
            _handlingException.Value = true;

            try
            {
                string messageActual = LogTableHelper.LimitLogMessage(args.Message);
                DataRow EventRow = null;
                if (args.Esl != null)
                {
                    EventRow = LogTableHelper.AddEventLogRecord(TriggerSource.ESL, ActionEvent.EXCEPTION, "1", messageActual, args.User, args.Ebs, args.Esl);
                }
                else if (args.Ebs != null)
                {
                    EventRow = LogTableHelper.AddEventLogRecord(TriggerSource.BASESTATION, ActionEvent.EXCEPTION, null, messageActual, args.User, args.Ebs, null);
                }
                else
                {
                    EventRow = LogTableHelper.AddEventLogRecord(TriggerSource.APPLICATION, ActionEvent.EXCEPTION, null, messageActual, args.User, args.Ebs, null);
                }

                if (EventRow != null)
                {
                    CheckEventActionRow(EventRow, args.Ebs, args.Esl);
                }
            }
            finally
            {
                // Reset in finally so that an exception during logging or actions does not leave
                // later exceptions suppressed on this flow.
                _handlingException.Value = false;
            }
        }

        /// <summary>
        /// No re-entrancy guard here, unlike LogException.
        /// </summary>
        public static void LogUserAction(EslLogEventArgs args)
        {
            DataRow EventRow = LogTableHelper.AddEventLogRecord(TriggerSource.APPLICATION, ActionEvent.USER_ACTION, null, args.Message, args.User, args.Ebs, args.Esl);
            if (EventRow != null)
            {
                CheckEventActionRow(EventRow, args.Ebs, args.Esl);
            }
        }
        #endregion

        #region Event trigger handling

        /// <summary>
        /// running is cleared before the interrupt, so whichever check the thread reaches next ends
        /// the loop. If the thread already exited on its own, Interrupt has no effect and the waits
        /// return at once.
        /// </summary>
        public void Stop()
        {
            running = false;

            DailyEventWatchThread.Interrupt();
            while (DailyEventWatchThread.IsAlive)
            {
                Thread.Sleep(1);
            }
            DailyEventWatchThread.Join();
        }

        /// <summary>
        /// Returns false when no record was created. Otherwise it returns whether any enabled
        /// trigger matched, not whether its action succeeded.
        /// </summary>
        public static bool CheckEventActions(TriggerSource Source, ActionEvent Event, string Value, string Message, string User, EslBaseStation Ebs, EslLabel Esl)
        {
            DataRow EventRow = LogTableHelper.AddEventLogRecord(Source, Event, Value, Message, User, Ebs, Esl, false);
            if (EventRow == null)
            {
                return false;
            }

            return CheckEventActionRow(EventRow, Ebs, Esl);
        }

        /// <summary>
        /// Same as the label overload, but starts from an EslImageInfo and skips the lookup in the
        /// image updater's list.
        /// </summary>
        public static bool CheckEventActions(TriggerSource Source, ActionEvent Event, string Value, string Message = null, string User = null, EslBaseStation Ebs = null, EslImageInfo eslInfo = null)
        {
            DataRow EventRow = LogTableHelper.AddEventLogRecord(Source, Event, Value, Message, User, Ebs, eslInfo, false);
            return (EventRow == null) ? false : CheckEventActionRow(EventRow, Ebs, eslInfo);
        }

        /// <summary>
        /// Scheduled resets are skipped, so planned restarts do not fire OFFLINE/ONLINE actions.
        /// The message is the station IP, or "" when it has none.
        /// </summary>
        private void EventWatcher_BaseStationConnectionEvent(EbsEventArgs args)
        {
            #region Basestation event trigger box
            Ebs ebs = args.ebs;
            if (args.ScheduledReset)
            {
                return;
            }

            DataRow Row = LogTableHelper.AddEventLogRecord(TriggerSource.BASESTATION, ebs.Connected ? ActionEvent.ONLINE : ActionEvent.OFFLINE, ebs.Connected ? "1" : "0", ebs.IpAddress?.ToString() ?? "", null, ebs, null);

            if (Row != null)
            {
                CheckEventActionRow(Row, ebs, (EslLabel)null);
            }
            #endregion
        }

        /// <summary>
        /// Maps each column name to its value as text; DBNull becomes "". A null row gives an empty
        /// dictionary, which serializes as an empty JSON object or an empty products element.
        /// </summary>
        static Dictionary<string, string> GetRowInfo(DataRow Row)
        {
            Dictionary<string, string> RowInfo = new Dictionary<string, string>();

            if (Row == null)
            {
                return RowInfo;
            }

            foreach (DataColumn column in Row.Table.Columns)
            {
                RowInfo.Add(column.ColumnName, Row[column].ToString());
            }

            return RowInfo;
        }

        /// <summary>
        /// Each key becomes an element name, so column names must be valid XML names or the
        /// XElement constructor throws.
        /// </summary>
        public static XElement DictToXml(Dictionary<string, string> inputDict, string elmName)
        {
            XElement Row = new XElement(elmName);
            foreach (string key in inputDict.Keys)
            {
                XElement data = new XElement(key, inputDict[key]);
                Row.Add(data);
            }
            return Row;
        }

        // Check if event matches or conditions
        private static bool CheckEventActionRow(DataRow EventRow, EslBaseStation Ebs, EslLabel Esl)
        {
            EslImageInfo EslInfo = null;
            if (Esl != null)
            {
                EslInfo = EslImageUpdater.EslList.GetItem(Esl.MAC);
                if (EslInfo == null)
                {
                    EslInfo = new EslImageInfo(Esl);
                }
            }

            return CheckEventActionRow(EventRow, Ebs, EslInfo);
        }

        // Check if event matches triggers
        private static bool CheckEventActionRow(DataRow EventRow, EslBaseStation Ebs, EslImageInfo EslInfo)
        {

            #region Event-Action matching
            if (Settings.Default.TriggerActionsEnabled == false)
            {
                return false;
            }

            DataTable Triggers = TableHelper.EventActions;
            if (Triggers == null)
            {
                return false;
            }

            // Built once and shared by every matching trigger in this pass.
            ExtTriggerEvent evt = new ExtTriggerEvent(EventRow, Ebs, EslInfo);
            bool EventActionHandled = false;

            // loop through all defined event-action pairings
            foreach (DataRow TriggerRow in Triggers.Rows)
            {
                ExtTrigger PairRow = new ExtTrigger(TriggerRow);

                if ((PairRow.Enabled == true) &&
                    (PairRow.Trigger == evt.Trigger))
                {
                    if ((PairRow.TriggerEvent == evt.TriggerEvent) || (PairRow.TriggerEvent == ActionEvent.ANY))
                    {
                        EventActionHandled = true;

                        // read SQL input data
                        DataRow rw = null;
                        try
                        {
                            // The product row is only loaded for linked labels; any failure leaves
                            // rw null, so %n% placeholders stay unresolved.
                            if ((EslInfo != null) && (EslInfo.IsLinked == true))
                            {
                                rw = ProductTableHelper.GetRealRow(EslInfo.Id);
                            }
                        }
                        catch { }

                        // evaluate condition
                        string Condition = ParseParameters(PairRow.Condition, evt, rw, false);
                        // The condition is substituted without URL escaping. An empty condition
                        // always passes.
                        if (string.IsNullOrEmpty(Condition) == false && EslImgLayout.ParseCondition(Condition, rw?.ItemArray, EslInfo)==false)
                        {
                            continue;
                        }

                        // event -> API request?
                        if (PairRow.Action.ToLower().StartsWith("http"))
                        {
                            // event -> start HTTP request

                            string url = PairRow.Action.Trim();

                            try
                            {
                                // The text before the first '{' is the URL parameter template,
                                // substituted with URL escaping. With exactly one '{', the text
                                // after it only signals that a body is wanted: the body becomes
                                // the product row as XML or JSON. With more than one '{', the body
                                // stays empty.
                                string[] split = PairRow.Parameters.Split('{');
                                string Body = "";
                                string url_parameters = ParseParameters(split[0], evt, rw, true);
                                try
                                // queries in body; USE LEGACY IF BODY IS EMPTY
                                {
                                    if (split.Length == 2)
                                    {
                                        Body = split[1].Trim(new char[] { '{', '}' });

                                        if (Settings.Default.WebServiceProtocolXml)
                                        {
                                            Body = DictToXml(GetRowInfo(rw), "products").ToString();
                                        }
                                        else
                                        {
                                            Body = JsonConvert.SerializeObject(GetRowInfo(rw), Formatting.Indented);
                                        }
                                    }
                                }                                
                                catch (Exception e) { Trace.WriteLine(e.Message);  }

                                string Method = "POST";
                                if (url.IndexOf(' ') > 0)
                                {
                                    // HTTP method is defined
                                    Method = url.Substring(url.LastIndexOf(' ') + 1);
                                    url = url.Substring(0, url.LastIndexOf(' '));
                                }

                                // HTTP headers and body
                                (string Headers, string Body) BodyParamSplit = ParseHttpRequestContent(PairRow, evt, rw, Body);

                                // call API asynchronously
                                _ = HandleApiAsync(url, Method, evt, url_parameters, BodyParamSplit.Headers, BodyParamSplit.Body);
                            }
                            catch (Exception e)
                            {
                                EslController.LogException("Executing of HTTP-request failed: " + e.Message);
                            }
                        }
                        else if (Path.GetExtension(PairRow.Action).ToLower().Equals(".xml"))
                        {
                            // event -> execute API command
                            try
                            {
                                // The action file is parsed into an API object and its action, MAC
                                // and five parameters are executed with "Filesystem" as the
                                // source.
                                EslServerApiObject Input = new EslServerApiObject(PairRow.Action);
                                string[] parameters = { Input.Param1, Input.Param2, Input.Param3, Input.Param4, Input.Param5 };
                                SqlController.ExecuteAction("Filesystem", Input.Action?.ToString() ?? "", Input.MAC, parameters);
                            }
                            catch (Exception e)
                            {
                                EslController.LogException("Executing of XML-file failed: " + e.Message);
                            }
                        }
                        else if (Path.GetExtension(PairRow.Action).ToLower().Equals(".sql"))
                        {
                            // event -> send results to SQL database
                            try
                            {
                                // The announcement is skipped for triggers listening to the
                                // APPLICATION source or to USER_ACTION events, which are the kind
                                // of record LogUserAction above produces.
                                if ((PairRow.Trigger != TriggerSource.APPLICATION) && (PairRow.TriggerEvent != ActionEvent.USER_ACTION))
                                {
                                    EslController.LogUserAction("System", "Executing SQL-file: " + PairRow.Action);
                                }

                                // Placeholders become named values for the query; see
                                // ParseSqlParameters for defaults and key rules.
                                Dictionary<string, string> Data = ParseSqlParameters(PairRow.Parameters, evt);
                                DatabaseHelper.ExecuteQuery(PairRow.Action, Data);
                            }
                            catch (Exception e)
                            {
                                EslController.LogException("Executing of SQL-file failed: " + e.Message);
                            }
                        }
                        else
                        {
                            // event -> call script
                            string Parameters = BuildScriptArguments(PairRow.Parameters, evt, rw);

                            CallScript(Ebs, EslInfo, PairRow.Action, Parameters, null);

                        }
                    }
                }
            }

            return EventActionHandled;
            #endregion
        }

        /// <summary>
        /// Headers use the trigger's Headers template. The body uses the trigger's Body template,
        /// or the legacy body when that is empty.
        /// </summary>
        internal static (string Headers, string Body) ParseHttpRequestContent(ExtTrigger actionTrigger, ExtTriggerEvent eventData, DataRow items, string legacyBody)
        {
            string headers = ParseParameters(actionTrigger.Headers, eventData, items, false);
            string body = ParseParameters(string.IsNullOrEmpty(actionTrigger.Body) ? legacyBody : actionTrigger.Body, eventData, items, false);

            return (headers, body);
        }

        // execute API http request
        public static Task HandleApiAsync(string uri, string Method, ExtTriggerEvent Event, string Parameters, string Body)
        {
            return HandleApiAsync(uri, Method, Event, Parameters, "", Body);
        }

        /// <summary>
        /// Sends the request, then treats the response as an API object. For non-loopback targets,
        /// an Action in the response is either forwarded to a local controller endpoint or executed
        /// as an internal action.
        /// </summary>
        public static async Task HandleApiAsync(string uri, string Method, ExtTriggerEvent Event, string Parameters, string Headers, string Body)
        {
            Trace.WriteLine($"Calling API: {uri} {Method ?? "POST"} {Parameters}");

            EslServerApiObject Response;

            // call API with custom headers
            Response = await EslWebClient.EslWebRequestAsync(uri, Method, Event, Parameters, "", Body, Headers);
            EslServerApiObject apiResult = Response;

            try
            {
                // call internal API's asynchronously
                if (EslWebClient.IsLocalLoopBackUri(uri) == false && !string.IsNullOrEmpty(apiResult.Action))
                {

                    // The endpoint test uses the lower-cased action, but the path keeps the
                    // original case. Param1 is the HTTP method and Param2–Param5 form the path,
                    // with empty ones skipped: Action "labels", Param2 "abc", Param4 "x" gives
                    // "labels/abc/x".
                    if (EslController.ControllerEndpoints.Contains(apiResult.Action.ToLower()))
                    {
                        string url_parameters = apiResult.Action;
                        url_parameters += string.IsNullOrEmpty(apiResult.Param2) ? "" : "/" + apiResult.Param2;
                        url_parameters += string.IsNullOrEmpty(apiResult.Param3) ? "" : "/" + apiResult.Param3;
                        url_parameters += string.IsNullOrEmpty(apiResult.Param4) ? "" : "/" + apiResult.Param4;
                        url_parameters += string.IsNullOrEmpty(apiResult.Param5) ? "" : "/" + apiResult.Param5;

                        Trace.WriteLine($"Calling internal API: https://localhost:{EslController.HttpsPort} {apiResult.Param1 ?? "POST"} {url_parameters}");

                        // Fire-and-forget call to the local HTTPS port using the response's API
                        // key. Its result is not inspected.
                        _ = Task.Run(() => {
                            return EslWebClient.EslWebRequestAsync($"https://localhost:{EslController.HttpsPort}", apiResult.Param1, Event, url_parameters, apiResult.XApiKey, "");
                        });

                        return;
                    }

                    Trace.WriteLine($"Calling internal ACTION: {apiResult.Action} {apiResult.MAC} {apiResult.Param1} {apiResult.Param2} {apiResult.Param3} {apiResult.Param4} {apiResult.Param5}");
                    string[] parameters = { apiResult.Param1, apiResult.Param2, apiResult.Param3, apiResult.Param4, apiResult.Param5 };
                    // Actions that are not endpoint names run through SqlController with
                    // "WebRequest" as the source.
                    SqlController.ExecuteAction("WebRequest", apiResult.Action, apiResult.MAC, parameters);
                }
            }
            catch (Exception e)
            {
                EslController.LogException($"API Call failed: {uri} {Method} {Parameters}: " + e.Message);
            }
        }

        // Substitute parameters per argument of the template, so each value stays a single argument
        private static string BuildScriptArguments(string Template, ExtTriggerEvent Event, DataRow Items)
        {
            if (Template == null)
            {
                return "";
            }

            List<string> arguments = new List<string>();
            foreach (Match m in Regex.Matches(Template, "\"([^\"]*)\"|(\\S+)"))
            {
                string token = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                arguments.Add(QuoteArgument(ParseParameters(token, Event, Items, false)));
            }
            return string.Join(" ", arguments);
        }

        /// <summary>
        /// Windows command-line quoting: backslashes are doubled only before a quote or at the end,
        /// and quotes get a backslash. Example: C:\my dir\ becomes "C:\my dir\\", and a"b becomes
        /// "a\"b". Non-empty text with no blank or quote is returned as is.
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes before an ordinary character stay as they are. Before a quote they
                // are doubled, plus one more to escape the quote itself.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped by them.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private static string RemoveAccent(string txt)
        {
            // Encoding.ASCII decodes every byte above 0x7F as '?', so anything the first encoding
            // leaves outside ASCII ends up as '?'.
            byte[] bytes = Encoding.GetEncoding("Cyrillic").GetBytes(txt);
            return Encoding.ASCII.GetString(bytes);
        }


        private static string Slugify(string phrase)
        {
            // Characters outside the allowed set, '?' included, become '-', and the result is
            // percent-escaped: "a b" keeps its space through the regex and becomes "a%20b".
            return Uri.EscapeDataString(Regex.Replace(RemoveAccent(phrase), "[^a-z0-9A-Z'-._-_\\s-]", "-"));
        }

        /// <summary>
        /// Replaces every %Parameter% occurrence at once. A null or empty value is written as "0",
        /// never as an empty string.
        /// </summary>
        private static void ParseParameter(string Parameter, object Value, bool UrlSafe, ref string Parameters)
        {
            if (UrlSafe==false)
            {
                Parameters = Parameters.Replace("%" + Parameter + "%", (Value == null || string.IsNullOrEmpty(Value.ToString()) ? "0" : Value.ToString()));                
            }
            else
            {
                Parameters = Parameters.Replace("%" + Parameter + "%", (Value == null || string.IsNullOrEmpty(Value.ToString()) ? "0" : Slugify(Value.ToString())));
            }
        }

        // Parameters from db: use "%" + Parameter + "%" as parameter to substitute with value
        public static string ParseParameters(string Parameters, ExtTriggerEvent Event, DataRow Items, bool UrlSafe)
        {
            if (Parameters == null)
            {
                return "";
            }

            int length = Parameters.Length;
            ArrayList ParameterNames = new ArrayList();

            // Create array of parameters to substitute
            for(int index = 0; (index<length) && ((index = Parameters.IndexOf("%", index)) >= 0);)
            {
                index++;
                if (index < length)
                {
                    int index2 = Parameters.IndexOf("%", index);

                    if (index2 >= 0)
                    {
                        ParameterNames.Add(Parameters.Substring(index, index2 - index));
                        index = index2 + 1;
                    }
                    else
                    {
                        // fail
                        break;
                    }

                }
            }


            // substitute parameters
            foreach (string p in ParameterNames)
            {
                int id;
                // Numeric names select a product-row column by index, e.g. %3% is the fourth
                // column. They stay unreplaced when there is no row or the index is past the end.
                if (int.TryParse(p, out id))
                {
                    // substitute by item ID
                    if (Items != null && id < Items.ItemArray.Length)
                    {
                        ParseParameter(id.ToString()??"", Items[id].ToString(), UrlSafe, ref Parameters);
                    }
                }
                else
                {
                    // substitute by named reserved word
                    var valueObj = (object)null;
                    var parameterSubstituted = true;

                    switch (p)
                    {
                        case "TRIGGER": valueObj = Event.Trigger; break;
                        case "EVENT": valueObj = Event.TriggerEvent; break;

                        // M is always the long MAC form and UMAC always the short one. MAC is long
                        // only for NFC+power variants. Without ESL info, all three use the event's
                        // MAC text.
                        case "M": valueObj = Event.EslInfo != null ? (Event.EslInfo.MAC.ToLongString()) : Event.MAC; break;
                        case "MAC": 
                            var variantInfo = Event.EslInfo?.Variant ?? EslVariant.UNKNOWN;
                            valueObj = Event.EslInfo != null ? ((variantInfo.HasNfc && variantInfo.HasPower) ? Event.EslInfo.MAC.ToLongString() : Event.EslInfo.MAC.ToString()) : Event.MAC; break;
                        case "UMAC": valueObj = Event.EslInfo != null ? Event.EslInfo.MAC.ToString() : Event.MAC; break;

                        case "VALUE": valueObj = Event.Value;  break;
                        case "MESSAGE": valueObj = Event.Message; break;
                        // SEQNR reads Message, which is where the button handler puts the sequence
                        // number hex.
                        case "SEQNR": valueObj = Event.Message; break;

                        case "TIME": valueObj = Event.Time.ToString("HH:mm:ss");  break;
                        case "DATE": valueObj = Event.Time.ToString("yyyy-MM-dd");  break;
                        case "USER": valueObj = Event.User; break;

                        // Four uppercase hex digits, e.g. 0x1A2 gives "01A2"; a null value becomes
                        // "0" in ParseParameter.
                        case "PANID": valueObj = Event.BaseStation?.PanId != null ? string.Format("{0:X04}", Event.BaseStation.PanId) : null; break;
                        case "IP": valueObj = Event.BaseStation?.IpAddress; break;
                        case "CHANNEL": valueObj = Event.BaseStation?.Channel?.ToString() ?? null; break;

                        case "UNLINKED": valueObj = Settings.Default.UnlinkedId; break;

                        default:
                            parameterSubstituted = false;
                            if (Event.EslInfo != null)
                            {
                                // match reserved words with ESLInfo
                                for (int i = 0; i < EslImgLayout.ReservedWords.Length; i += 2)
                                {
                                    if (EslImgLayout.ReservedWords[i].Equals(p.ToUpper()))
                                    {
                                        valueObj = ReflectionHelper.GetPropertyValue(Event.EslInfo, EslImgLayout.ReservedWords[i + 1]);
                                        parameterSubstituted = true;
                                        break;
                                    }
                                }
                            }
                            break;
                    }

                    // Only recognised names are replaced, so unresolved placeholders survive into
                    // URLs, bodies and arguments as literal %NAME%.
                    if (parameterSubstituted)
                    {
                        ParseParameter(p, valueObj, UrlSafe, ref Parameters);
                    }
                }
            }

            return Parameters;
        }

        // Parameters to dictionary: use "%" + SQL_COLUMN + "%" to include data or default if not present (data[0])
        public static Dictionary<string, string> ParseSqlParameters(string Parameters, ExtTriggerEvent Event)
        {
            if (string.IsNullOrEmpty(Parameters))
            {
                // Default column set used when a trigger defines no parameters.
                Parameters = "%TRIGGER% %EVENT% %MAC% %ID% %VALUE% %MESSAGE% %DATE% %TIME% %USER% %IP% %VARIANT%";
            }

            Dictionary<string, string> ParameterDictionary = new Dictionary<string, string>();
            foreach (string Parameter in Parameters.Split(' '))
            {
                if (Parameter.StartsWith("%") && Parameter.LastIndexOf("%") > 0)
                {
                    // The key runs between the first and the last '%' of the token, so "%A%B%"
                    // gives key "A%B".
                    string key = Parameter.Substring(1, Parameter.LastIndexOf("%") - 1);
                    string value = "";
                    if (Parameter.Contains("="))
                    {
                        value = Parameter.Substring(Parameter.IndexOf('=') + 1);
                    }

                    switch (key)
                    {
                        case "TRIGGER": value = Event.Trigger.ToString(); break;
                        case "EVENT": value = Event.TriggerEvent.ToString(); break;

                        case "MAC": value = Event.MAC ?? ""; break;
                        case "ID": value = Event.EslInfo?.Id ?? ""; break;

                        case "VALUE": value = Event.Value; break;
                        case "MESSAGE": value = Event.Message; break;
                        case "SEQNR": value = Event.Message; break;

                        // Unlike ParseParameters, DATE here carries date and time together and
                        // TIME is always empty.
                        case "DATE": value = Event.Time.ToString("yyyy-MM-dd HH:mm:ss"); break;
                        case "TIME": value = ""; break;
                        case "USER": value = Event.User; break;

                        case "IP": value = Event.BaseStation?.IpAddress?.ToString() ?? ""; break;
                        case "VARIANT": value = Event.EslInfo?.Variant.ToString() ?? ""; break;

                        case "PANID": value = Event.BaseStation?.PanId != null ? string.Format("{0:X04}", Event.BaseStation.PanId) : ""; break;
                        case "CHANNEL": value = Event.BaseStation?.Channel?.ToString() ?? ""; break;

                        case "UNLINKED": value = Settings.Default.UnlinkedId; break;

                        default:
                            if (Event.EslInfo != null)
                            {
                                // try to find reserved words in ESLInfo
                                for (int i = 0; i < EslImgLayout.ReservedWords.Length; i += 2)
                                {
                                    if (EslImgLayout.ReservedWords[i].Equals(key.ToUpper()))
                                    {
                                        value = ReflectionHelper.GetPropertyValue(Event.EslInfo, EslImgLayout.ReservedWords[i + 1]).ToString();
                                        break;
                                    }
                                }
                            }
                            break;
                    }
                    ParameterDictionary.Add(key, value);
                }
            }

            return ParameterDictionary;
        }

        /// <summary>
        /// Returns silently when the script file does not exist. Otherwise it runs the script on a
        /// BackgroundWorker so the caller, often a controller event thread, is not blocked.
        /// </summary>
        public static void CallScript(EslBaseStation ebs, EslImageInfo EslInfo, string Script, string parameters, string[] process_list)
        {

            if (!File.Exists(Script))
            {
                return;
            }

            BackgroundWorker bw = new BackgroundWorker { WorkerSupportsCancellation = true };
            bw.DoWork += (_, args) =>
            {
                // always use full paths
                Script = Path.GetFullPath(Script);

                // set script parameters
                ProcessStartInfo startInfo = new ProcessStartInfo(Script);
                if (startInfo.FileName.Length>0)
                {
                    EslLabel esl = EslInfo?.Esl;

                    startInfo.FileName = Script;
                    if (!String.IsNullOrEmpty(parameters))
                    {
                        startInfo.Arguments = parameters;
                    }
                    startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(Script);

                    // redirect the output
                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    startInfo.RedirectStandardInput = true;
                    startInfo.UseShellExecute = false;

                    // do not start a new window
                    startInfo.CreateNoWindow = true;

                    // start process and wait for exit                        
                    Process process = null; // incomplete script might not have executed Process.Start()

                    if (Config.LogMessages)
                    {
                        EslController.LogUserAction("System", ebs, esl, "Calling script: " + startInfo.FileName + " " + startInfo.Arguments);
                    }

                    try
                    {
                        process = Process.Start(startInfo);
                        // stderr is drained in the background so the child cannot stall on a full
                        // pipe while stdout is read and the exit is awaited.
                        _ = process.StandardError.ReadToEndAsync();
                        Task<string> stdOutTask = process.StandardOutput.ReadToEndAsync();
                        // The wait is limited to 60 seconds. A process that is still running is
                        // then killed, and that is logged as abnormal exit.
                        if (!process.WaitForExit(60000))
                        {
                            process.Kill();
                            throw new TimeoutException("Script did not finish within 60 seconds");
                        }

                        // The process has exited at this point, so the stdout read completes once
                        // the pipe is drained.
                        string std_out = stdOutTask.Result;
                        int retval = process.ExitCode;
                        EslController.LogMessage(ebs, esl, "Script has exited with return value: " + retval.ToString());
                        EslController.LogMessage(ebs, esl, std_out);
                    }
                    catch (Exception e)
                    {
                        EslController.LogException(ebs, esl, "Script has exited abnormally: " + e.Message);
                        bw.CancelAsync();
                    }
                    finally
                    {
                        process?.Dispose();
                    }
                }
            };

            // Exceptions thrown in DoWork outside the inner try, such as path resolution, arrive
            // here as args.Error and are only traced.
            bw.RunWorkerCompleted += (_, args) =>
            {
                if (args.Error != null)
                {
                    Trace.WriteLine(args.Error.Message);
                }
            };

            bw.RunWorkerAsync();
        }


        // Convert an array of bytes to a string of hex digits
        public static string ByteArrayToString(byte[] ba, int offset, int length)
        {
            StringBuilder hex = new StringBuilder(length * 2);
            for (int i = offset; i < offset + length; i++)
                hex.AppendFormat("{0:x2}", ba[i]);
            return hex.ToString();
        }
        #endregion
    }
}
