using System;
using System.Threading;
using Mivanix.EslControl;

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
        private static int Stopped = 0;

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
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Shutdown();
            new Thread(() => { Console.In.ReadLine(); StopRequested.Set(); }) { IsBackground = true }.Start();

            Console.WriteLine("ESL Controller running; press Enter or Ctrl+C to stop.");
            StopRequested.WaitOne();
            Shutdown();
            return 0;
        }

        private static void Shutdown()
        {
            if (Interlocked.Exchange(ref Stopped, 1) == 0)
                EslController.Stop();
        }
    }
}
