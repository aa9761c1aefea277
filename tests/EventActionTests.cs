using System.Data;
using System.Diagnostics;
using System.IO;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// Tests of one xUnit collection run one at a time, so each test here can change shared
    /// settings, tables and folders and restore them afterwards.
    /// </summary>
    [Collection("Engine")]
    public class EventActionTests
    {
        public EventActionTests(EngineFixture engine)
        {
        }

        [Fact]
        public void A_stored_button_rule_runs_its_script_with_the_event_values()
        {
            string output = Path.Combine(DataFolder.Root, "rule-output.txt");
            string script = Path.Combine(DataFolder.Root, "rule.sh");
            // The script writes its arguments on one line, so the output holds the placeholders as
            // the shell split them: "0102 BUTTON PRESSED".
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > " + output + "\n");
            // The script must be executable to be started as the rule's action, so the test needs
            // a Unix shell and chmod.
            Process.Start("chmod", "+x " + script).WaitForExit();

            // A rule as the rule editor stores it: trigger and event by name (TriggerSource, ActionEvent).
            string table = DatabaseSettings.Default.Settings.Tables.EventAction;
            DataTable rules = EventActionHelper.ReadEventActionTable();
            rules.Rows.Add(null, 1, "BUTTON", "PRESSED", "", script, "%VALUE% %TRIGGER% \"%EVENT%\"", 0, "", "");
            DatabaseHelper.UpdateData(table, rules);
            // The result is not used: the table is read again after saving so the rules held in
            // memory include the new row.
            EventActionHelper.ReadEventActionTable();
            bool enabled = Settings.Default.TriggerActionsEnabled;
            try
            {
                Settings.Default.TriggerActionsEnabled = false;
                // With trigger actions off, even an exact match runs nothing.
                Assert.False(EslActionEventWatcher.CheckEventActions(TriggerSource.BUTTON, ActionEvent.PRESSED, "0102"));

                Settings.Default.TriggerActionsEnabled = true;
                // A rule fires only when both its trigger and its event match.
                Assert.False(EslActionEventWatcher.CheckEventActions(TriggerSource.BUTTON, ActionEvent.LONG_PRESSED, "0102"));
                Assert.False(EslActionEventWatcher.CheckEventActions(TriggerSource.NFC, ActionEvent.PRESSED, "0102"));
                Assert.False(File.Exists(output));

                Assert.True(EslActionEventWatcher.CheckEventActions(TriggerSource.BUTTON, ActionEvent.PRESSED, "0102"));
                // The action runs apart from the check, so this waits up to 100 x 100 ms = 10 s
                // for a non-empty output file.
                for (int i = 0; i < 100 && (!File.Exists(output) || new FileInfo(output).Length == 0); i++)
                    Thread.Sleep(100);
                Assert.Equal("0102 BUTTON PRESSED", File.ReadAllText(output).Trim());
            }
            finally
            {
                Settings.Default.TriggerActionsEnabled = enabled;
                rules = EventActionHelper.ReadEventActionTable();
                // Only rows whose action is this script are deleted, so other stored rules stay.
                foreach (DataRow rule in rules.Select("[ACTION] = '" + script + "'"))
                    rule.Delete();
                DatabaseHelper.UpdateData(table, rules);
                EventActionHelper.ReadEventActionTable();
            }
        }
    }
}
