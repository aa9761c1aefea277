/*
 * Turns database rows into trigger definitions and trigger events. ExtTrigger reads one event
 * action row: it parses TRIGGER and EVENT into enums and decrypts HEADERS and BODY through
 * EventActionHelper. ExtTriggerEvent reads an incoming event row and attaches the base station or
 * label it came from. Both constructors catch and log parse errors, so a bad row gives a partly
 * filled object instead of an exception, and for ExtTrigger that object is also disabled.
 */
using System.Data;

namespace Mivanix.EslControl
{
    public class ExtTrigger
    {
        public string ID;
        public bool Enabled = true;
        public TriggerSource Trigger;
        public ActionEvent TriggerEvent;
        public string Condition = "";
        public string Action = "";
        public string Parameters = "";
        public string Headers = "";
        public string Body = "";
        private DataRow Row;

        // Returns categories (i.e. Buttons, ESL, WSM Timer, Application, NFC) for a given ActionEvent
        public static string[] GetCategories(ActionEvent Event)
        {
            // Maps each trigger source to the enum type that lists its events.
            var EventTypes = new Dictionary<TriggerSource, Type>()
            {
                {TriggerSource.BUTTON, typeof(ButtonEvent)},
                {TriggerSource.NFC, typeof(NFCEvent)},
                {TriggerSource.ESL, typeof(EslEvent)},
                {TriggerSource.BASESTATION, typeof(BaseStationEvent)},
                {TriggerSource.SCHEDULED, typeof(ScheduledEvent)},
                {TriggerSource.APPLICATION, typeof(ApplicationEvent)}
            };

            var result = EventTypes.Where(p => ((ActionEvent[])Enum.GetValues(p.Value)).Contains(Event));

            return result.Select(p => p.Key.ToString()).ToArray();
        }

        public ExtTrigger(DataRow Row)
        {
            try
            {
                this.Row = Row;
                ID = Row["ID"].ToString();
                // ENABLED accepts "True" or "False" text. Any other value counts as enabled unless
                // it is exactly "0", so a decimal 1 gives true and a DBNull, which reads as empty
                // text, also gives true.
                if (!Boolean.TryParse(Row["ENABLED"].ToString(), out this.Enabled))
                    this.Enabled = !Row["ENABLED"].ToString().Equals("0");
                // Enum.Parse is case-sensitive here and throws on an unknown name, which disables
                // the trigger through the catch below.
                if (Row["TRIGGER"] != null && !String.IsNullOrEmpty(Row["TRIGGER"].ToString()))
                    Trigger = (TriggerSource)Enum.Parse(typeof(TriggerSource), Row["TRIGGER"].ToString());
                if (Row["EVENT"] != null && !String.IsNullOrEmpty(Row["EVENT"].ToString()))
                    TriggerEvent = (ActionEvent)Enum.Parse(typeof(ActionEvent), Row["EVENT"].ToString());
                Condition = Row["CONDITION"].ToString();
                Action = Row["ACTION"].ToString();
                if (Row["PARAMETERS"] != null && !Convert.IsDBNull(Row["PARAMETERS"]))
                    Parameters = Row["PARAMETERS"].ToString();
                // HEADERS and BODY are read only when the table has these columns, so rows from a
                // table not yet upgraded keep the empty defaults.
                if (Row.Table.Columns.Contains("HEADERS") && !Convert.IsDBNull(Row["HEADERS"]))
                    Headers = EventActionHelper.DecryptSensitiveValue(Row["HEADERS"]);
                if (Row.Table.Columns.Contains("BODY") && !Convert.IsDBNull(Row["BODY"]))
                    Body = EventActionHelper.DecryptSensitiveValue(Row["BODY"]);
            }
            catch (Exception ex)
            {
                EslController.LogException("Error Parsing external trigger: " + ex.Message);
                // Fields parsed before the failure keep their values; only Enabled is forced to
                // false.
                this.Enabled = false;
            }

        }
    }

    public class ExtTriggerEvent
    {
        public string ID = "";
        public TriggerSource Trigger;
        public ActionEvent TriggerEvent;
        private DataRow Row;
        public string Value = "";
        public string Message = "";
        public string User = "";
        public DateTime Time;
        public string MAC = "";
        public EslBaseStation BaseStation;
        public EslImageInfo EslInfo;

        public ExtTriggerEvent(DataRow Row, EslBaseStation Ebs, EslImageInfo EslInfo)
        {
            try
            {
                this.Row = Row;
                ID = Row["ID"].ToString();

                if (Row["TRIGGER"] != null && !String.IsNullOrEmpty(Row["TRIGGER"].ToString()))
                    Trigger = (TriggerSource)Enum.Parse(typeof(TriggerSource), Row["TRIGGER"].ToString());
                if (Row["EVENT"] != null && !String.IsNullOrEmpty(Row["EVENT"].ToString()))
                    TriggerEvent = (ActionEvent)Enum.Parse(typeof(ActionEvent), Row["EVENT"].ToString());
                if (Row["VALUE"] != null && !Convert.IsDBNull(Row["VALUE"]))
                    Value = Row["VALUE"].ToString();
                if (Row["MESSAGE"] != null && !Convert.IsDBNull(Row["MESSAGE"]))
                    Message = Row["MESSAGE"].ToString();
                if (Row["USER"] != null && !Convert.IsDBNull(Row["USER"]))
                    User = Row["USER"].ToString();
                // Time is the moment the object is built, not a value taken from the row.
                Time = DateTime.Now;

                this.EslInfo = EslInfo;
                BaseStation = Ebs;

                // MAC prefers the label's Label. Otherwise it uses the base station MAC as a hex
                // string with the dots removed, and it stays empty when neither is available.
                if (EslInfo != null)
                    MAC = EslInfo.Label;
                else if (Ebs?.MAC != null)
                    MAC = Ebs.MAC.ToHex48String().Replace(".", "");
            }
            catch (Exception ex)
            {
                // A failed parse sets no flag here; fields assigned before the error keep their
                // values.
                EslController.LogException("Error Parsing trigger event: " + ex.Message);
            }
        }
    }
}
