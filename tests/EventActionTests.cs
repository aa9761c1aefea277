/*
 * Checks that a stored button rule runs its shell script with the event's value, trigger and event
 * in its arguments, and that a web request carries the rule's extra headers. WithButtonRule adds
 * one rule row, writes it to the database and reads the table back before the test body runs. Its
 * finally restores TriggerActionsEnabled and deletes every row whose ACTION is the script, so the
 * rule table ends as it began. Written polls for the script's output, which can appear after
 * CheckEventActions has returned. The web tests open a loopback listener and read the request head
 * it receives.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// Tests in the Engine collection share one EngineFixture and run one at a time, which these
    /// tests need because they change a global setting and the shared rule table.
    /// </summary>
    [Collection("Engine")]
    public class EventActionTests
    {
        /// <summary>
        /// The fixture is requested but not kept; the tests reach the engine only through static
        /// helpers.
        /// </summary>
        public EventActionTests(EngineFixture engine)
        {
        }

        /// <summary>
        /// Stores a button rule that runs the script with the event values, as the rule editor
        /// stores it (trigger and event by name: TriggerSource, ActionEvent), runs the test and
        /// removes the rule.
        /// </summary>
        private static void WithButtonRule(string script, Action test)
        {
            // The rule names the script itself as its action, so the script needs the execute bit;
            // WaitForExit makes sure the bit is set before the rule can fire.
            Process.Start("chmod", "+x " + script).WaitForExit();
            string table = DatabaseSettings.Default.Settings.Tables.EventAction;
            DataTable rules = EventActionHelper.ReadEventActionTable();
            // With value 0102 the argument template becomes 0102 BUTTON "PRESSED", which the
            // script echoes as 0102 BUTTON PRESSED, the text the tests expect.
            rules.Rows.Add(null, 1, "BUTTON", "PRESSED", "", script, "%VALUE% %TRIGGER% \"%EVENT%\"", 0, "", "");
            DatabaseHelper.UpdateData(table, rules);
            // The table is read again after each write, here and in the cleanup, so later reads
            // start from what the database holds.
            EventActionHelper.ReadEventActionTable();
            // Saved because the test bodies switch the setting on and off.
            bool enabled = Settings.Default.TriggerActionsEnabled;
            try
            {
                test();
            }
            finally
            {
                Settings.Default.TriggerActionsEnabled = enabled;
                rules = EventActionHelper.ReadEventActionTable();
                // Every row naming this script is removed, including any left by an earlier run
                // that stopped before its cleanup.
                foreach (DataRow rule in rules.Select("[ACTION] = '" + script + "'"))
                    rule.Delete();
                DatabaseHelper.UpdateData(table, rules);
                EventActionHelper.ReadEventActionTable();
            }
        }

        /// <summary> What the script wrote, once it has written it (up to 10 s). </summary>
        private static string Written(string output)
        {
            // Up to 100 polls of 100 ms while the file is missing or still empty; if it never
            // appears, ReadAllText throws FileNotFoundException.
            for (int i = 0; i < 100 && (!File.Exists(output) || new FileInfo(output).Length == 0); i++)
                Thread.Sleep(100);
            return File.ReadAllText(output).Trim();
        }

        [Fact]
        public void A_stored_button_rule_runs_its_script_with_the_event_values()
        {
            string output = Path.Combine(DataFolder.Root, "rule-output.txt");
            string script = Path.Combine(DataFolder.Root, "rule.sh");
            // The script writes all of its arguments, space-joined, to the output file.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > " + output + "\n");
            WithButtonRule(script, () =>
            {
                Settings.Default.TriggerActionsEnabled = false;
                // With trigger actions off, even the matching rule reports false.
                Assert.False(EslActionEventWatcher.CheckEventActions(TriggerSource.BUTTON, ActionEvent.PRESSED, "0102"));

                Settings.Default.TriggerActionsEnabled = true;
                // A wrong event or a wrong trigger finds no rule, and the file stays unwritten.
                Assert.False(EslActionEventWatcher.CheckEventActions(TriggerSource.BUTTON, ActionEvent.LONG_PRESSED, "0102"));
                Assert.False(EslActionEventWatcher.CheckEventActions(TriggerSource.NFC, ActionEvent.PRESSED, "0102"));
                Assert.False(File.Exists(output));

                // Only the exact trigger and event pair fires the rule.
                Assert.True(EslActionEventWatcher.CheckEventActions(TriggerSource.BUTTON, ActionEvent.PRESSED, "0102"));
                Assert.Equal("0102 BUTTON PRESSED", Written(output));
            });
        }

        [Fact]
        public void A_rule_script_that_writes_much_to_its_error_output_still_runs_to_its_end()
        {
            string output = Path.Combine(DataFolder.Root, "rule-stderr-output.txt");
            string script = Path.Combine(DataFolder.Root, "rule-stderr.sh");
            // more than a pipe holds
            File.WriteAllText(script, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\necho \"$@\" > " + output + "\n");
            // The script first sends 200000 bytes to its error output; the output file appears
            // only if the script goes on past that write.
            WithButtonRule(script, () =>
            {
                Settings.Default.TriggerActionsEnabled = true;
                Assert.True(EslActionEventWatcher.CheckEventActions(TriggerSource.BUTTON, ActionEvent.PRESSED, "0102"));
                Assert.Equal("0102 BUTTON PRESSED", Written(output));
            });
        }

        [Fact]
        public void A_web_request_sends_the_rule_headers()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                // Accepting starts before the request is sent, so the connection is not missed.
                Task<TcpClient> request = server.AcceptTcpClientAsync();
                // The last argument holds the rule's headers, one per line; the call is not
                // awaited because the listener side is what gets checked.
                EslWebClient.EslWebRequestAsync($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}", "POST", null, "", "", "{}", "Authorization: Bearer 1234\nAccept: application/json");
                Assert.True(request.Wait(5000));
                using (var reader = new StreamReader(request.Result.GetStream()))
                {
                    var head = new List<string>();
                    // Reads the request line and headers up to the blank line that ends the head.
                    for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                        head.Add(line);
                    Assert.Contains("Authorization: Bearer 1234", head);
                    Assert.Contains("Accept: application/json", head);
                }
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// Both calls must go out, so the second may not be answered with an "already started"
        /// message.
        /// </summary>
        [Fact]
        public void Requests_to_the_servers_own_port_are_sent_after_the_first()
        {
            // Nothing need listen on the server's own port (80 here): each call is sent and refused.
            for (int i = 0; i < 2; i++)
                Assert.DoesNotContain("already started", EslWebClient.EslWebRequestAsync("http://localhost", "POST", null, "", "", "{}").Result.Result);
        }
    }
}
