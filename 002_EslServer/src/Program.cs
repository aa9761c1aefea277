using System;
using System.Threading;
using Mivanix.EslControl;
using Mono.Unix;
using Mono.Unix.Native;

namespace EslServer
{
    /// <summary>
    /// The program's start: starts the ESL engine and runs until told to stop (end of input or
    /// Enter on the console, Ctrl+C, SIGTERM). The program has no main window.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// No window is open to answer a message box, so boxes are only logged.
        /// </summary>
        public static bool SilentMode = true;

        private static readonly ManualResetEvent StopRequested = new ManualResetEvent(false);

        [STAThread]
        static int Main(string[] args)
        {
            EslController.Init(true);
            if (!EslController.Start(true, typeof(Program).Assembly.GetName().Version.ToString()))
            {
                Console.Error.WriteLine("ESL Controller did not start");
                return 1;
            }

            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; StopRequested.Set(); };
            new Thread(() => { UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM) }); StopRequested.Set(); }) { IsBackground = true }.Start();
            new Thread(() => { Console.In.ReadLine(); StopRequested.Set(); }) { IsBackground = true }.Start();

            Console.WriteLine("ESL Controller running; press Enter or Ctrl+C to stop.");
            StopRequested.WaitOne();
            EslController.Stop();
            return 0;
        }
    }
}
