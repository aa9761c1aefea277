using System.Data;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    [Collection("Engine")]
    public class LoggingTests
    {
        public LoggingTests(EngineFixture engine)
        {
        }

        /// <summary> The row of a log that holds the word, as the log viewer searches it; waits for the periodic write. </summary>
        internal static DataRow Search(LogTableHelper.LoggingTables log, string word)
        {
            for (int i = 0; ; i++)
            {
                int page = 0, size = 50;
                DataTable found = LogTableHelper.GetLog(log.ToString(), 0, false, ref page, ref size, out int total, out _, word);
                // found in the database (total counts its rows), not in the rows still in memory
                if (found?.Rows.Count > 0 && total > 0 || i == 50)
                    return found.Rows.Cast<DataRow>().Single();
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void User_actions_and_messages_are_written_to_their_logs_and_found_again()
        {
            int interval = Properties.Settings.Default.SqlUpdateIntervalStatusTables;
            Properties.Settings.Default.SqlUpdateIntervalStatusTables = 1;
            string word = "logtest" + Guid.NewGuid().ToString("N");
            EslController.LogUserAction("Tester", "price changed " + word, "1.99", "2.49");
            EslController.LogException(word + new string('x', 3000));

            DataRow change = Search(LogTableHelper.LoggingTables.ChangeLog, word);
            Properties.Settings.Default.SqlUpdateIntervalStatusTables = interval;
            Assert.Equal(new[] { "Tester", "price changed " + word, "1.99", "2.49" }, new[] { change["USER"], change["MESSAGE"], change["FROM"], change["TO"] }.Select(v => v.ToString()));

            // The user action is an event too; its trigger is stored by name (TriggerSource).
            DataRow evt = Search(LogTableHelper.LoggingTables.EventLog, "price changed " + word);
            Assert.Equal("APPLICATION", evt["TRIGGER"]);
            Assert.Equal("USER_ACTION", evt["EVENT"]);
            Assert.Equal("Tester", evt["USER"]);

            // Exceptions go to the message log; overlong ones are cut to the column width with a mark.
            string message = Search(LogTableHelper.LoggingTables.LogMessages, word)["MESSAGE"].ToString();
            Assert.Equal(2048, message.Length);
            Assert.EndsWith("... [truncated]", message);
        }
    }
}
