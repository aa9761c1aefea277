/*
 * Wraps the Windows Forms message box under the same name, so unqualified MessageBox calls inside
 * this namespace land here, which is why the real one is fully qualified. The two void overloads
 * show nothing in Program.SilentMode and log each shown text through EslController.LogException.
 * The other overloads return the box's result. Any exception while showing is logged, and the
 * overloads that return a result give Cancel.
 */
using System;
using System.Windows.Forms;
using Mivanix.EslControl;

namespace EslServer
{
    public static class MessageBox
    {
        static public void Show(string message, string title)
        {
            if (Program.SilentMode) return;
            try
            {
                System.Windows.Forms.MessageBox.Show(message, title);
                // Runs after the modal box is dismissed.
                EslController.LogException(title + ": " + message);
            }
            catch (Exception)
            {
                EslController.LogException("MessageHandler.Show(" + message + ")");
            }
        }
        static public void Show(string message)
        {
            if (Program.SilentMode) return;
            try
            {
                System.Windows.Forms.MessageBox.Show(message);
                EslController.LogException(message);
            }
            catch (Exception)
            {
                EslController.LogException("MessageHandler.Show(" + message + ")");
            }
        }

        static public DialogResult Show(string message, string title,bool ignoreSilent)
        {
            // Suppressed boxes report OK, so callers go on as if confirmed.
            if (!ignoreSilent && Program.SilentMode) return DialogResult.OK;
            try
            {
                return System.Windows.Forms.MessageBox.Show(message, title);
            }
            catch (Exception)
            {
                EslController.LogException("MessageHandler.Show(" + message + ")");
                return DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Shows even in silent mode.
        /// </summary>
        static public DialogResult Show(string message, string title, MessageBoxButtons buttons)
        {
            try
            {
                return System.Windows.Forms.MessageBox.Show(message, title, buttons);
            }
            catch (Exception)
            {
                EslController.LogException("MessageHandler.Show(" + message + ")");

                return DialogResult.Cancel;
            }
        }

    }
}
