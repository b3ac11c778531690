/*
 * Turns kernel ETW process start and stop events into ProcessChanged events for subscribers. Start
 * opens the kernel trace session on a background thread, subscribes to its process events and
 * blocks there in Source.Process, so handlers and subscribers run on that thread. The session
 * field and the disposed flag are shared with Dispose under a lock on the instance, and disposing
 * the session is what ends the processing loop.
 */
using System;
using System.Reflection;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using log4net;

namespace VirtFsService.EventSource
{
    /// <summary>
    /// Watches kernel process start and stop events and raises ProcessChanged for both; Created
    /// tells the two apart.
    /// </summary>
    public class ProcessTracker : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Replaced on each Start; read and written under lock(this) together with _disposed.
        /// </summary>
        TraceEventSession _traceSession;
        bool _disposed;

        public class ProcessTrackerEventArgs : EventArgs
        {
            public bool Created { get; set; }
            public string ImageFileName { get; set; }
            public string ProcessName { get; set; }
            public string CommandLine { get; set; }
            public int Pid { get; set; }
        }

        public delegate void ProcessTrackerEventHandler(object sender, ProcessTrackerEventArgs args);
        public event ProcessTrackerEventHandler ProcessChanged;


        /// <summary>
        /// Each call starts a new thread. A later call disposes the earlier session, which ends the
        /// earlier thread's Process loop before the new session takes the kernel session name.
        /// </summary>
        public void Start()
        {
            new Thread(() =>
            {
                // Disposes any session from an earlier Start before creating a new one; only one
                // kernel session with this name can exist. None is created once Dispose has run.
                lock (this)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    _traceSession?.Dispose();
                    _traceSession = new TraceEventSession(KernelTraceEventParser.KernelSessionName,
                                               TraceEventSessionOptions.Create);
                }
                // Enables only the Process keyword, so the session delivers process start and stop
                // events and no other kernel events.
                _traceSession.EnableKernelProvider(KernelTraceEventParser.Keywords.Process, KernelTraceEventParser.Keywords.None);
                // Handlers run synchronously on the trace thread, so a slow ProcessChanged
                // subscriber delays delivery of the next event.
                _traceSession.Source.Kernel.ProcessStart += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.ProcessTraceData data)
                {
                    Logger.Debug("New process started" + " Name: " + data.ProcessName + ". Image file: " + data.ImageFileName + ". Command line: " + data.CommandLine + ". Image file: " + data.ImageFileName + ".");
                    ProcessChanged?.Invoke(this, new ProcessTrackerEventArgs()
                    {
                        Created = true,
                        ImageFileName = data.ImageFileName,
                        ProcessName = data.ProcessName,
                        CommandLine = data.CommandLine,
                        Pid = data.ProcessID
                    });
                };

                _traceSession.Source.Kernel.ProcessStop += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.ProcessTraceData data)
                {
                    Logger.Debug($"Process terminated Name: {data.ProcessName}. PID: {data.ProcessID}.");
                    // Stops are raised through ProcessChanged as well, with Created false.
                    ProcessChanged?.Invoke(this, new ProcessTrackerEventArgs()
                    {
                        Created = false,
                        ImageFileName = data.ImageFileName,
                        ProcessName = data.ProcessName,
                        CommandLine = data.CommandLine,
                        Pid = data.ProcessID
                    });
                };

                // Blocks this thread and dispatches events until the session is disposed.
                _traceSession.Source.Process();
            })
            {
                // A background thread does not keep the host process alive after its foreground
                // threads end.
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Sets the flag first so a Start thread that has not yet taken the lock returns without
        /// creating a session; disposing an open session ends its Process loop.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                _disposed = true;
                _traceSession?.Dispose();
            }
        }
    }
}
