/*
 * Runs the same web host and managers from a console window instead of under the service
 * controller. The constructor turns on quick edit for the console input. Start runs the host on
 * its own thread, then reads lines until exit, quit or end of input, and finally calls Stop. Stop
 * shuts down the FS and registry managers, then tells the host loop to end.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using Ninject.Extensions.Logging;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualReg;

namespace VirtFsService {
    class VirtFsServiceConsole {
        private readonly ILogger _logger;
        private readonly VirtFsService.ISelfHost _selfHost;
        private readonly IVirtualFsManager _fsManager;
        private readonly IVirtualRegManager _regManager;

        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleMode(IntPtr hConsoleHandle, 
                                          int mode);
        [DllImport("kernel32.dll")]
        private static extern bool GetConsoleMode(IntPtr hConsoleHandle, 
                                          out int mode);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetStdHandle(int handle);

        private const int StdInputHandle = -10;
        /// <summary>
        /// Two console input-mode bits, quick edit and extended flags. SetConsoleMode applies the
        /// quick edit setting only when extended flags is also set.
        /// </summary>
        private const int EnableQuickEdit = 0x00C0;

        public VirtFsServiceConsole(ILogger logger, 
         VirtFsService.ISelfHost host,
         IVirtualFsManager fsManager,
         IVirtualRegManager regManager) {
            EnableQuickEditMode();
            _logger = logger;
            _selfHost = host;
            _fsManager = fsManager;
            _regManager = regManager;
        }

        public void Start() {
            _logger.Info("Virtual FileSystem management service starting in debug mode.");
            _logger.Info("Starting API host");
            _logger.Info("Product version: " + Assembly.GetExecutingAssembly().GetName().Version);
            var hostThread = new Thread(_selfHost.Start);
            hostThread.Start();

            string entry;
            do
            {
                // Only an exact, case-sensitive "exit" or "quit", or the end of the input, ends
                // the loop.
                entry = Console.ReadLine();
            } while (entry != null && entry != "exit" && entry != "quit");

            Stop();
        }

        /// <summary>
        /// Unlike the service's OnStop, this does not dispose the disk shadow manager, clear
        /// Appstream applications or wait before returning.
        /// </summary>
        public void Stop() {
            _logger.Info("Stop request received");
            _fsManager.Stop(true);
            _regManager.Stop(true);
            _selfHost.Stop = true;
        }

        public static void EnableQuickEditMode() {
            IntPtr consoleHandle = GetStdHandle(StdInputHandle);

            // get current console mode
            int consoleMode;
            // The current mode is read first so the OR below keeps every bit already set.
            GetConsoleMode(consoleHandle, out consoleMode);

            // Set the quick edit bits in the mode flags
            consoleMode |= EnableQuickEdit;

            // set the new mode
            SetConsoleMode(consoleHandle, consoleMode);
        }
    }
}
