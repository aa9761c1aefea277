/*
 * Checks that the first argument names an existing template file, then builds a small launcher
 * window whose three buttons open the template editor, the condition builder dialog and an NFC
 * record form. The condition accepted in the builder is kept in a local variable that the click
 * handlers capture, so each new builder opens with the last accepted condition. When the launcher
 * is first shown it clicks the editor button once, and Application.Run keeps the process alive
 * until the launcher closes.
 */
using EslServer;
using Mivanix.EslControl;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EslControlsExample
{
    /// <summary>
    /// Opens the template editor on the template file given on the command line, beside a small
    /// window that opens the condition builder and the NFC record editor.
    /// Usage: EslControlsExample.exe template.xml [sample column values...]
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The || short-circuits, so args[0] is read only when at least one argument exists; a
            // missing or nonexistent file prints the usage and exits with 1.
            if (args.Length < 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: EslControlsExample.exe template.xml [sample column values...]");
                return 1;
            }

            // The relative path is resolved against the current directory now, so the editor
            // always receives an absolute path.
            string templateFile = Path.GetFullPath(args[0]);
            // The remaining arguments are the sample product row, column 0 first.
            object[] sampleData = args.Length > 1 ? args.Skip(1).Cast<object>().ToArray() : null;
            // Null means no condition yet; the builder handler both reads and replaces it.
            string condition = null;

            Application.EnableVisualStyles();

            Form launcher = new Form() { Text = "ESL controls example", ClientSize = new Size(320, 140) };
            FlowLayoutPanel panel = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            Button buttonEditor = new Button() { Text = "Template editor", AutoSize = true };
            Button buttonCondition = new Button() { Text = "Condition builder", AutoSize = true };
            Button buttonNfc = new Button() { Text = "NFC record", AutoSize = true };
            Label labelCondition = new Label() { Text = "Condition: (none)", AutoSize = true };
            panel.Controls.AddRange(new Control[] { buttonEditor, buttonCondition, buttonNfc, labelCondition });
            launcher.Controls.Add(panel);

            // Each click opens another non-modal editor owned by the launcher; SampleData stays
            // null when only the template was given.
            buttonEditor.Click += (sender, e) => new EslImageEditor(templateFile) { SampleData = sampleData }.Show(launcher);

            buttonCondition.Click += (sender, e) =>
            {
                using (ConditionBuildBox box = new ConditionBuildBox("Condition", condition))
                {
                    // Only OK takes the new condition; Cancel keeps the previous one, and the
                    // using block disposes the dialog either way.
                    if (box.ShowDialog(launcher) == DialogResult.OK)
                    {
                        condition = box.Condition;
                        labelCondition.Text = "Condition: " + (condition ?? "(none)");
                        Console.WriteLine("Condition: " + condition);
                    }
                }
            };

            buttonNfc.Click += (sender, e) =>
            {
                NfcUserControl nfc = new NfcUserControl() { Dock = DockStyle.Fill };
                // The form takes the control's initial size as its client size before the docked
                // control fills it.
                Form form = new Form() { Text = "NFC record", ClientSize = nfc.Size };
                form.Controls.Add(nfc);
                // Assigning a record loads it into the controls.
                nfc.eslNfcRecord = new EslImgLayout.EslNfcRecord();
                // The record is read when the window closes, so the printed values are the ones
                // the control holds at that moment.
                form.FormClosed += (s, a) => Console.WriteLine("NFC record: URL {0}, protection {1}, key {2}, salt {3}",
                                                               nfc.eslNfcRecord.Content, nfc.eslNfcRecord.ProtectionMode, nfc.eslNfcRecord.Key, nfc.eslNfcRecord.Salt);
                form.Show(launcher);
            };

            // The editor opens with the example.
            launcher.Shown += (sender, e) => buttonEditor.PerformClick();

            // Forms shown with the launcher as owner close together with it.
            Application.Run(launcher);
            return 0;
        }
    }
}
