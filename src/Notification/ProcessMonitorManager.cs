/*
 * Watches process creation and termination through a kernel driver and reports each batch of
 * changes to subscribers as a ProcessChanged event. Start checks that a required service and
 * driver are running, turns monitoring on with one control request, then registers as a driver
 * client. Registering passes the kernel path of a named auto-reset event and gets back a client
 * index. A monitor thread waits on that event and a stop event, and each signal starts an activity
 * thread that fetches up to five change records with the stored index. A cache maps process ids to
 * session ids. Stop signals the stop event, waits for activity threads, then unregisters the
 * client index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Ninject.Extensions.Logging;

namespace VirtFsService.Notification
{
    /// <summary>
    /// All driver calls open a fresh device handle and close it in their own finally block, so no
    /// handle to the driver is kept between operations; only the two event handles and the client
    /// index persist across calls.
    /// </summary>
    internal class ProcessMonitorManager : IProcessMonitorManager
    {
        private readonly ILogger _logger;
        private readonly IServiceManager _serviceManager;

        /// <summary>
        /// Passed to CreateFile in GetDriverHandle as a device path.
        /// </summary>
        private const string DriverFile = "\\\\.\\ProcObsrv"; // driver name
        /// <summary>
        /// Length in characters of each name array in ProcessCallbackInfo, so each array is 260
        /// UTF-16 characters (520 bytes) when marshalled.
        /// </summary>
        private const int MAX_PROC = 260;
        /// <summary>
        /// Number of ProcessCallbackInfo slots in one ClientInfo, and so the largest number of
        /// changes one activity thread can report.
        /// </summary>
        private const int MAX_INFO_LENGTH = 5;
        /// <summary>
        /// Win32 error code that an overlapped DeviceIoControl leaves when the request has been
        /// queued rather than failed; ActivityThreadDoWork treats it as success.
        /// </summary>
        private const int ERROR_IO_PENDING = 997;

        /// <summary>
        /// Device type and access bits fed into CTL_CODE to build the four control codes below.
        /// </summary>
        private const uint FILE_DEVICE_UNKNOWN = 0x00000022;
        private const uint IOCTL_UNKNOWN_BASE = 0x00000022;
        private const uint METHOD_BUFFERED = 0;
        private const uint FILE_READ_ACCESS = 0x0001;
        private const uint FILE_WRITE_ACCESS = 0x0002;

        /// <summary>
        /// Sent by StartStop with an ActivateInfo input to switch driver monitoring on or off.
        /// </summary>
        private static readonly uint IOCTL_PROCOBSRV_ACTIVATE_MONITORING =
            CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);

        /// <summary>
        /// Sent by ActivityThreadDoWork with the client index as input; the driver answers with a
        /// ClientInfo holding the pending changes.
        /// </summary>
        private static readonly uint IOCTL_PROCOBSRV_GET_PROCINFO =
            CTL_CODE(FILE_DEVICE_UNKNOWN, 0x801, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);

        /// <summary>
        /// Sent by Listen with a ClientInfo carrying the activity event's kernel name; the driver
        /// answers with a 4-byte client index.
        /// </summary>
        private static readonly uint IOCTL_PROCOBSRV_ADD_CLIENT =
            CTL_CODE(FILE_DEVICE_UNKNOWN, 0x802, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);

        /// <summary>
        /// Sent by StopListening with the client index as input, with no output buffer.
        /// </summary>
        private static readonly uint IOCTL_PROCOBSRV_REM_CLIENT =
            CTL_CODE(FILE_DEVICE_UNKNOWN, 0x803, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);


        /// <summary>
        /// Manual-reset, unnamed event; once set it stays signalled, so the monitor thread's wait
        /// returns index 0 and the loop exits.
        /// </summary>
        private IntPtr _stopMonitoringEvent = IntPtr.Zero;
        /// <summary>
        /// Auto-reset event named in Listen and handed to the driver by its kernel path; the
        /// driver's signal wakes the monitor thread once per reset.
        /// </summary>
        private IntPtr _activityEvent = IntPtr.Zero;

        /// <summary>
        /// Index the driver returned from IOCTL_PROCOBSRV_ADD_CLIENT; activity threads send it to
        /// fetch changes and StopListening sends it to unregister, so it must stay unchanged
        /// between Listen and StopListening.
        /// </summary>
        private uint _clientIndex;
        /// <summary>
        /// Long-running thread created in Listen; it ends when the stop event is set or a wait
        /// fails.
        /// </summary>
        private Thread _monitorThread;

        /// <summary>
        /// Set only after Start finishes all of its steps, so Stop skips StopListening when Start
        /// threw part-way.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Shared by all activity threads, which may run at the same time; the cache does its own
        /// locking.
        /// </summary>
        private readonly ProcessSessionCache _processSessionCache = new ProcessSessionCache();
        /// <summary>
        /// Each activity thread calls Increment on entry and Set in its finally block, and
        /// StopListening calls WaitAll on it before closing the stop event.
        /// </summary>
        private readonly IncrementResetEvent _resetEvent = new IncrementResetEvent(false);

        /// <summary>
        /// Raised on an activity thread, not on the thread that called Start, so handlers can run
        /// concurrently with each other.
        /// </summary>
        public event EventHandler<ProcessChangedEventArgs> ProcessChanged;

        public ProcessMonitorManager(ILogger logger, IServiceManager serviceManager)
        {
            _logger = logger;
            _serviceManager = serviceManager;
        }

        /// <summary>
        /// Steps run in a fixed order: state check, activation, then registration and thread start.
        /// Any failure is logged and rethrown, leaving _started false.
        /// </summary>
        public void Start()
        {
            try
            {
                _logger.Debug("ProcessMonitorManager.Start");
                AssertRequiredServiceAndDriverState();
                // Opens and closes its own driver handle; true asks the driver to activate
                // monitoring.
                StartStop(true);
                Listen();
                // Reached only when Listen has registered the client and started the monitor
                // thread.
                _started = true;
            }
            catch (Exception ex)
            {
                _logger.Debug("ProcessMonitorManager.Start exception");
                _logger.Error("Error in starting process monitor manager.", ex);
                throw;
            }
        }

        /// <summary>
        /// _started is cleared on every path that does not throw, so a second Stop logs a skip
        /// instead of unregistering twice.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_started)
                {
                    _logger.Debug("ProcessMonitorManager.Stop");
                    StopListening();
                }
                else
                {
                    _logger.Debug("ProcessMonitorManager.Stop Skipping, not started");
                }

                _started = false;
            }
            catch (Exception ex)
            {
                _logger.Debug("ProcessMonitorManager.Stop exception");
                _logger.Error("Error in stopping process monitor manager.", ex);
                throw;
            }
        }

        /// <summary>
        /// Attaching as a debugger suspends the target process; used by PauseProcess.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DebugActiveProcess(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DebugActiveProcessStop(int dwProcessId);

        /// <summary>
        /// The filename is marshalled as an ANSI string, and a failure returns
        /// INVALID_HANDLE_VALUE, which GetDriverHandle maps to zero.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateFile(
            [MarshalAs(UnmanagedType.LPStr)] string filename,
            [MarshalAs(UnmanagedType.U4)] FileAccess access,
            [MarshalAs(UnmanagedType.U4)] FileShare share,
            IntPtr securityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
            [MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes,
            IntPtr templateFile
        );

        /// <summary>
        /// Win32 access-right bits for CreateFile; only GenericRead and GenericWrite are passed in
        /// this class.
        /// </summary>
        [Flags]
        private enum FileAccess : uint
        {
            AccessSystemSecurity = 0x1000000,
            MaximumAllowed = 0x2000000,
            Delete = 0x10000,
            ReadControl = 0x20000,
            WriteDAC = 0x40000,
            WriteOwner = 0x80000,
            Synchronize = 0x100000,
            StandardRightsRequired = 0xF0000,
            StandardRightsRead = ReadControl,
            StandardRightsWrite = ReadControl,
            StandardRightsExecute = ReadControl,
            StandardRightsAll = 0x1F0000,
            SpecificRightsAll = 0xFFFF,
            FILE_READ_DATA = 0x0001, // file & pipe
            FILE_LIST_DIRECTORY = 0x0001, // directory
            FILE_WRITE_DATA = 0x0002, // file & pipe
            FILE_ADD_FILE = 0x0002, // directory
            FILE_APPEND_DATA = 0x0004, // file
            FILE_ADD_SUBDIRECTORY = 0x0004, // directory
            FILE_CREATE_PIPE_INSTANCE = 0x0004, // named pipe
            FILE_READ_EA = 0x0008, // file & directory
            FILE_WRITE_EA = 0x0010, // file & directory
            FILE_EXECUTE = 0x0020, // file
            FILE_TRAVERSE = 0x0020, // directory
            FILE_DELETE_CHILD = 0x0040, // directory
            FILE_READ_ATTRIBUTES = 0x0080, // all
            FILE_WRITE_ATTRIBUTES = 0x0100, // all
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,
            SPECIFIC_RIGHTS_ALL = 0x0000FFFF,
            FILE_ALL_ACCESS = StandardRightsRequired | Synchronize | 0x1FF,
            FILE_GENERIC_READ = StandardRightsRead | FILE_READ_DATA | FILE_READ_ATTRIBUTES |
                                FILE_READ_EA | Synchronize,
            FILE_GENERIC_WRITE = StandardRightsWrite | FILE_WRITE_DATA | FILE_WRITE_ATTRIBUTES |
                                 FILE_WRITE_EA | FILE_APPEND_DATA | Synchronize,
            FILE_GENERIC_EXECUTE = StandardRightsExecute
                                   | FILE_READ_ATTRIBUTES | FILE_EXECUTE | Synchronize
        }

        /// <summary>
        /// Win32 share-mode bits; GetDriverHandle passes Read | Write so the separate handles
        /// opened by concurrent threads can coexist.
        /// </summary>
        [Flags]
        private enum FileShare : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004
        }

        /// <summary>
        /// Win32 creation dispositions; OpenExisting is used, so CreateFile fails instead of
        /// creating anything when the device is absent.
        /// </summary>
        private enum FileMode : uint
        {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5
        }

        /// <summary>
        /// Win32 flags and attributes; GetDriverHandle passes Overlapped so that
        /// ActivityThreadDoWork can issue an asynchronous DeviceIoControl on the handle.
        /// </summary>
        [Flags]
        private enum FileAttributes : uint
        {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }


        /// <summary>
        /// Returns zero on failure, which each caller checks before using the handle.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateEvent(
            IntPtr lpEventAttributes,
            bool bManualReset,
            bool bInitialState,
            string lpName
        );

        [DllImport("kernel32.dll")]
        private static extern bool SetEvent(IntPtr hEvent);

        /// <summary>
        /// With bWaitAll false it returns the array index of the lowest signalled handle,
        /// 0xFFFFFFFF (WAIT_FAILED) on failure, and a dwMilliseconds of uint.MaxValue (INFINITE)
        /// means no timeout.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint WaitForMultipleObjects(
            uint nCount,
            IntPtr[] lpHandles,
            bool bWaitAll,
            uint dwMilliseconds
        );

        /// <summary>
        /// Sequential layout matching the Win32 OVERLAPPED structure; it is copied into unmanaged
        /// memory so the driver has a fixed address that stays allocated until GetOverlappedResult
        /// returns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class Overlapped
        {
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public IntPtr hEvent;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The bool marshals as a 4-byte Win32 BOOL by default; it is the whole input buffer of the
        /// activate request.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ActivateInfo
        {
            public bool bActivate;
        }

        /// <summary>
        /// Used in both directions: Listen fills EventName to register, and the driver fills
        /// ProcInfo when answering a change request.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ClientInfo
        {
            public uint index;

            /// <summary>
            /// Holds up to 128 UTF-16 characters; Listen zero-fills it first, so a shorter name
            /// ends in '\0'.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] EventName;

            /// <summary>
            /// Fixed block of five records; unused slots arrive zeroed, and ActivityThreadDoWork
            /// stops at the first record whose parent or process id is zero.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_INFO_LENGTH)]
            public ProcessCallbackInfo[] ProcInfo;
        }

        /// <summary>
        /// One process creation or termination reported by the driver; ids are 64-bit and are
        /// narrowed to int when read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ProcessCallbackInfo
        {
            public ulong hParentId;

            public ulong hProcessId;

            public ulong ProcessNameLength;

            public ulong ParentNameLength;

            /// <summary>
            /// Zero-terminated full path when shorter than 260 characters; ActivityThreadDoWork
            /// cuts at the first '\0'.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PROC)]
            public char[] ProcessName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PROC)]
            public char[] ParentName;

            /// <summary>
            /// True for a created process, false for a terminated one; it decides the change type
            /// and whether the session cache is filled or emptied.
            /// </summary>
            public bool bCreate;
        }

        /// <summary>
        /// The Overlapped argument is zero for the synchronous calls and an unmanaged OVERLAPPED
        /// copy for the asynchronous change request.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DeviceIoControl(
            IntPtr hDevice,
            uint IoControlCode,
            IntPtr InBuffer,
            int nInBufferSize,
            IntPtr OutBuffer,
            int nOutBufferSize,
            ref uint pBytesReturned,
            [In] IntPtr Overlapped
        );

        /// <summary>
        /// With bWait true it blocks until the queued request completes and reports the transferred
        /// byte count.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(
            IntPtr hFile,
            [In] IntPtr Overlapped,
            ref uint lpNumberOfBytesTransferred,
            bool bWait
        );

        /// <summary>
        /// Packs device type, access, function and method into a Windows I/O control code. For
        /// 0x22, 0x800, 0 and access 3: 0x220000 | 0xC000 | 0x2000 | 0 = 0x22E000.
        /// </summary>
        private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            // Device type occupies bits 16 and up, access bits 14-15, function bits 2-13 and
            // method bits 0-1.
            return ((DeviceType) << 16) | ((Access) << 14) | ((Function) << 2) | (Method);
        }

        /// <summary>
        /// Return value is ignored by callers, so on failure sessionId keeps whatever the out
        /// parameter received.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        /// <summary>
        /// Remembers the session of each process seen at creation, so the session can still be
        /// reported at termination.
        /// </summary>
        private class ProcessSessionCache
        {
            private readonly Dictionary<int, int> _data = new Dictionary<int, int>();

            /// <summary>
            /// An existing entry for the same id is replaced, so a reused process id always maps to
            /// its latest session.
            /// </summary>
            public void Add(int processId, int sessionId)
            {
                lock (this)
                {
                    if (_data.ContainsKey(processId))
                    {
                        _data.Remove(processId);
                    }
                    _data.Add(processId, sessionId);
                }
            }

            public void Remove(int processId)
            {
                lock (this)
                {
                    if (_data.ContainsKey(processId))
                    {
                        _data.Remove(processId);
                    }
                }
            }

            /// <summary>
            /// Returns null for an id that was never added or has already been removed.
            /// </summary>
            public int? Get(int processId)
            {
                lock (this)
                {
                    if (_data.ContainsKey(processId))
                    {
                        return _data[processId];
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Checks the service first, then the driver; each must be both installed and Running,
        /// otherwise a debug line is logged and an exception names the one that failed.
        /// </summary>
        private void AssertRequiredServiceAndDriverState()
        {
            const string requiredServiceName = "lwluserapp";
            const string requiredDriverName = "brisatec_proc_info";

            bool isServiceInstalled = _serviceManager.ServiceIsInstalled(requiredServiceName);
            if (isServiceInstalled)
            {
                if (
                    _serviceManager.GetServiceStatus(requiredServiceName) !=
                        Common.ServiceState.Running)
                    {
                        _logger.Debug("ProcessMonitorManager service not running!:" + requiredServiceName);
                        throw new Exception("lwluserapp service is not running");
                    }
            }
            else
            {
                _logger.Debug("ProcessMonitorManager service not installed!:" + requiredServiceName);
                throw new Exception("lwluserapp service is not installed");
            }

            bool isDriverInstalled = _serviceManager.ServiceIsInstalled(requiredDriverName);
            if (isDriverInstalled)
            {
                if (
                    _serviceManager.GetServiceStatus(requiredDriverName) !=
                        Common.ServiceState.Running)
                    {
                        _logger.Debug("ProcessMonitorManager driver not running!:" + requiredDriverName);
                        throw new Exception("brisatec_proc_info driver is not running");
                    }
            }
            else
            {
                _logger.Debug("ProcessMonitorManager driver not installed!:" + requiredDriverName);
                throw new Exception("brisatec_proc_info driver is not installed");
            }
        }

        /// <summary>
        /// The handler list is copied into a local so a subscriber removed between the null check
        /// and the call cannot cause a null reference.
        /// </summary>
        private void RaiseProcessChangedEvent(ProcessChangedEventArgs e)
        {
            // Handlers run on the calling activity thread; an exception from a handler reaches
            // ActivityThreadDoWork's catch and is logged there.
            var notification = ProcessChanged;
            if (notification != null)
            {
                    notification(this, e);
            }
        }

        /// <summary>
        /// Sends one synchronous activate request; the handle and input buffer are released in
        /// finally whether the request succeeds or throws.
        /// </summary>
        private void StartStop(bool start)
        {
            IntPtr driverHandle = IntPtr.Zero;
            IntPtr pInBuffer = IntPtr.Zero;
            try
            {
                _logger.Debug("ProcessMonitorManager.StartStop start: " + start);
                _logger.Debug("ProcessMonitorManager.StartStop GetDriveHandle");
                driverHandle = GetDriverHandle();
                if (driverHandle == IntPtr.Zero)
                {
                    throw new Exception("Failed to get driver handle. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                _logger.Debug("ProcessMonitorManager.StartStop DeviceIoControl");
                // start is copied into the only field of the input structure; true activates,
                // false deactivates.
                var activateInfo = new ActivateInfo {bActivate = start};
                // The input buffer is sized with Marshal.SizeOf, which counts the 4-byte
                // marshalled BOOL rather than the 1-byte managed bool.
                pInBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ActivateInfo)));
                Marshal.StructureToPtr(activateInfo, pInBuffer, true);
                uint returned = 0;
                if (!DeviceIoControl(driverHandle,
                    IOCTL_PROCOBSRV_ACTIVATE_MONITORING,
                    pInBuffer,
                    Marshal.SizeOf(typeof(ActivateInfo)),
                    IntPtr.Zero, 0,
                    ref returned,
                    IntPtr.Zero
                    ))
                {
                    throw new Exception("Failed to activate/deactivate monitoring. Error: " +
                                                new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                _logger.Debug("ProcessMonitorManager.StartStop end");
            }
            catch (Exception ex)
            {
                _logger.Debug("ProcessMonitorManager.StartStop exception");
                _logger.Error("Error starting or stopping process monitoring.", ex);
                throw;            
            }
            finally
            {
                if (driverHandle != IntPtr.Zero)
                {
                    CloseHandle(driverHandle);
                }
                if (pInBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInBuffer);
                }
            }
        }


        /// <summary>
        /// Must run after StartStop(true). It creates both events, registers them with the driver
        /// and starts the monitor thread, which reads both event fields once at its start.
        /// </summary>
        private void Listen()
        {
            IntPtr driverHandle = IntPtr.Zero;
            IntPtr pInBuffer = IntPtr.Zero;
            IntPtr pOutBuffer = IntPtr.Zero;
            try
            {
                _logger.Debug("ProcessMonitorManager.Listen CreateEvent stopMonitoringEvent");
                // Leftover stop and activity events from an earlier run are closed first, so their
                // handles are not lost when the fields are replaced.
                if (_stopMonitoringEvent != IntPtr.Zero)
                {
                    CloseHandle(_stopMonitoringEvent);
                    _stopMonitoringEvent = IntPtr.Zero;
                }
                if (_activityEvent != IntPtr.Zero)
                {
                    CloseHandle(_activityEvent);
                    _activityEvent = IntPtr.Zero;
                }
                // Manual reset and initially unsignalled, so the monitor thread blocks until
                // StopListening sets it.
                _stopMonitoringEvent = CreateEvent(IntPtr.Zero, true, false, null);
                if (_stopMonitoringEvent == IntPtr.Zero)
                {
                    throw new Exception("Unable to create stop monitoring event. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                _logger.Debug("ProcessMonitorManager.Listen CreateEvent activityEvent");
                // The millisecond timestamp makes the event name differ between runs; the Global
                // prefix puts it in the global namespace that the driver can reach.
                var eventName = "Global\\" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff");
                // Auto-reset (bManualReset false), so each signal wakes the waiting monitor thread
                // once; signals that arrive before the next wait merge into one wake.
                _activityEvent = CreateEvent(IntPtr.Zero, false, false, eventName);
                if (_activityEvent == IntPtr.Zero)
                {
                    throw new Exception("Failed to create activity event. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                _logger.Debug("ProcessMonitorManager.Listen GetDriveHandle");
                driverHandle = GetDriverHandle();
                if (driverHandle == IntPtr.Zero)
                {
                    throw new Exception("Failed to get driver handle. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                _logger.Debug("ProcessMonitorManager.Listen DeviceIoControl");
                // Kernel-side path of the same event. The prefix is 18 characters, Global and its
                // backslash 7, and the timestamp 23, for 48 characters in all, under the
                // 128-character limit.
                var kernEventName = @"\BaseNamedObjects\" + eventName;
                _logger.Debug("ProcessMonitorManager.Listen kernEventName: " + kernEventName);
                // The array must be exactly 128 elements for the ByValArray marshalling; unused
                // slots stay '\0'.
                var clientInfo = new ClientInfo {EventName = new char[128]};
                var eventNameChars = kernEventName.ToCharArray();
                // Copies at most 128 characters, so a longer name would be cut without a
                // terminator.
                Array.Copy(eventNameChars, clientInfo.EventName, Math.Min(eventNameChars.Length, 128));
                pInBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ClientInfo)));
                Marshal.StructureToPtr(clientInfo, pInBuffer, true);
                pOutBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
                uint returned = 0;
                // Reset before the request so a failed registration leaves the index at zero, not
                // the previous run's value.
                _clientIndex = 0;
                if (!DeviceIoControl(driverHandle,
                    IOCTL_PROCOBSRV_ADD_CLIENT,
                    pInBuffer,
                    Marshal.SizeOf(typeof(ClientInfo)),
                    pOutBuffer,
                    Marshal.SizeOf(typeof(uint)),
                    ref returned,
                    IntPtr.Zero
                ))
                {
                    throw new Exception("Failed to add client. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                // The driver writes the new client index as a 4-byte value into the output buffer.
                _clientIndex = (uint) Marshal.ReadInt32(pOutBuffer);
                _logger.Debug("ProcessMonitorManager.Listen _clientIndex: " + _clientIndex);
                // Started only after _clientIndex is set, because activity threads launched from
                // it send that index to the driver.
                _monitorThread = new Thread(MonitorThreadDoWork) {Priority = ThreadPriority.Highest};
                _monitorThread.Start();
            }
            catch (Exception ex)
            {
                _logger.Debug("ProcessMonitorManager.Listen exception");
                _logger.Error("Error listening for processes.", ex);
                throw;
            }
            finally
            {
                if (driverHandle != IntPtr.Zero)
                {
                    CloseHandle(driverHandle);
                }
                if (pInBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInBuffer);
                }
                if (pOutBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutBuffer);
                }
            }
        }

        /// <summary>
        /// Runs until the stop event is signalled or the wait fails; an exception inside one pass
        /// is logged and the loop waits again.
        /// </summary>
        private void MonitorThreadDoWork()
        {
            _logger.Debug("ProcessMonitorManager.MonitorThreadOnDoWork Started");

            // Order matters: index 0 is the stop event, so when both are signalled the wait
            // returns 0 and stopping wins over new activity.
            var waitObjects = new[] { _stopMonitoringEvent, _activityEvent };

            while (true)
            {
                try
                {
                    // uint.MaxValue as timeout means wait without limit, so the thread sleeps
                    // until one handle is signalled.
                    uint waitResult = WaitForMultipleObjects(2, waitObjects, false, uint.MaxValue);
                    // 0xFFFFFFFF is WAIT_FAILED, for example when a handle has been closed; the
                    // loop ends instead of spinning on repeated failures.
                    if (waitResult == uint.MaxValue)
                    {
                        _logger.Debug("ProcessMonitorManager.MonitorThreadOnDoWork WAIT_FAILED.  Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                        break; // stop monitoring
                    }

                    if (waitResult == 0)
                    {
                        _logger.Debug("ProcessMonitorManager.MonitorThreadOnDoWork Stop monitoring message received.");
                        break; // stop monitoring
                    }

                    // Each activity signal gets its own thread, so a slow fetch does not delay the
                    // next wait; several fetches can therefore run at once.
                    if (waitResult == 1)
                    {
                        var activityThread = new Thread(ActivityThreadDoWork) {Priority = ThreadPriority.Highest};
                        activityThread.Start();
                    }
                    else
                    {
                        // Any other result, such as an abandoned-wait code, is only logged and the
                        // loop waits again.
                        _logger.Debug("ProcessMonitorManager.MonitorThreadOnDoWork unknown waitResult: " + waitResult);   
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("ProcessMonitorManager.MonitorThreadOnDoWork exception");
                    _logger.Error("Error on thread do work.", ex);
                }
            }
            _logger.Debug("ProcessMonitorManager.MonitorThreadOnDoWork Stopped");
        }


        /// <summary>
        /// Fetches one batch of changes with an overlapped request, fills or empties the session
        /// cache, and raises one ProcessChanged event. Errors are logged rather than rethrown,
        /// since nothing above this thread would catch them.
        /// </summary>
        private void ActivityThreadDoWork()
        {
            IntPtr driverHandle = IntPtr.Zero;
            IntPtr pInfoBuffer = IntPtr.Zero;
            IntPtr pIndexBuffer = IntPtr.Zero;
            IntPtr pOverlapped = IntPtr.Zero;
            Overlapped overlapped = null;
            // Called before the try, so the Set in finally is paired with it on every path,
            // failures included.
            _resetEvent.Increment();
            try
            {
                driverHandle = GetDriverHandle();
                if (driverHandle == IntPtr.Zero)
                {
                    throw new Exception("Failed to get driver handle. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                // Manual-reset event for the overlapped request, as the OVERLAPPED completion
                // event requires; it is closed in finally.
                overlapped = new Overlapped {hEvent = CreateEvent(IntPtr.Zero, true, false, null)};
                if (overlapped.hEvent == IntPtr.Zero)
                {
                    throw new Exception("Unable to create stop overlapped event. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                // The client index goes in as input from pIndexBuffer. The driver fills
                // pInfoBuffer with the ClientInfo holding the changes.
                pIndexBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
                Marshal.WriteInt32(pIndexBuffer, (int) _clientIndex);
                var processInfos = new ClientInfo();
                pInfoBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (ClientInfo)));
                Marshal.StructureToPtr(processInfos, pInfoBuffer, true);
                pOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Overlapped)));
                Marshal.StructureToPtr(overlapped, pOverlapped, true);
                uint returned = 0;
                // Success or ERROR_IO_PENDING both continue; the last error is read only when the
                // call returned false, because && stops early on success.
                if (!DeviceIoControl(driverHandle,
                    IOCTL_PROCOBSRV_GET_PROCINFO, 
                    pIndexBuffer,
                    Marshal.SizeOf(typeof(uint)),  
                    pInfoBuffer, 
                    Marshal.SizeOf(typeof(ClientInfo)),  
                    ref returned, 
                    pOverlapped
                ) && Marshal.GetLastWin32Error() != ERROR_IO_PENDING)
                {
                    throw new Exception("Failed to submit information request. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                uint numberOfBytesTransferred = 0;
                // bWait true blocks this thread until the driver finishes, so the info buffer is
                // complete before it is read.
                if (!GetOverlappedResult(driverHandle, pOverlapped, ref numberOfBytesTransferred, true))
                {
                    throw new Exception("Failed to get overlapped result output. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                var index = 0;
                // Reads back the driver's answer from unmanaged memory, allocating fresh arrays
                // for the five records and their names.
                processInfos = (ClientInfo)Marshal.PtrToStructure(pInfoBuffer, typeof(ClientInfo));
                var procInfo = processInfos.ProcInfo[index];
                var processChanges = new List<ProcessChange>();
                // Stops at the first record with a zero parent or process id, or after all five.
                // For example, two filled records followed by a zeroed one give two changes; a
                // zeroed first record gives an empty list, which is still raised.
                while (procInfo.hParentId != 0 && procInfo.hProcessId != 0 && index < MAX_INFO_LENGTH)
                {
                    var processId = (int)procInfo.hProcessId;
                    uint sessionId;
                    // On creation the live session is looked up and cached, so it is known later
                    // when the process has already exited.
                    if (procInfo.bCreate)
                    {
                        ProcessIdToSessionId(((uint) processId), out sessionId);
                        _processSessionCache.Add(processId, (int) sessionId);
                    }
                    else
                    {
                        // On termination the cached session is preferred; only on a cache miss is
                        // the exited process queried directly.
                        int? cacheSessionId = _processSessionCache.Get(processId);
                        if (cacheSessionId.HasValue)
                        {
                            sessionId = (uint)cacheSessionId;
                        }
                        else
                        {
                            ProcessIdToSessionId(((uint) processId), out sessionId);
                            _logger.Debug("unable to find session id, was not in cache, attempting to retrieve from closed process.  session id = " + sessionId);
                        }
                        // The entry is dropped at termination so a later process that reuses the
                        // id starts without a stale session.
                        _processSessionCache.Remove(processId);
                    }

                    // Position of the first '\0', or -1 when the path fills all 260 characters.
                    var processFullNameLength = Array.IndexOf(procInfo.ProcessName, '\0');
                    // A terminator between 1 and 259 gives the prefix. Otherwise the whole
                    // 260-character array is used: a full path at -1, or all '\0' at 0, which
                    // ToProcessShortName trims to an empty name.
                    var processFullName = (processFullNameLength > 0 && processFullNameLength < procInfo.ProcessName.Length) ? new string(procInfo.ProcessName, 0, processFullNameLength) : new string(procInfo.ProcessName);
                    var processShortName = ToProcessShortName(processFullName);
                    var processChangeType = procInfo.bCreate ? ProcessChangeType.Created : ProcessChangeType.Terminated;
                    processChanges.Add(new ProcessChange
                    {
                        Id = processId,
                        SessionId = (int)sessionId,
                        Name = processShortName,
                        FullPath = processFullName,
                        Type = processChangeType
                    });
                    index++;
                    procInfo = index < MAX_INFO_LENGTH ? processInfos.ProcInfo[index] : default(ProcessCallbackInfo);
                }
                // One event per batch, carrying the list built above.
                RaiseProcessChangedEvent(new ProcessChangedEventArgs(processChanges));
            }
            catch (Exception ex)
            {
                _logger.Debug("ProcessMonitorManager.Listen exception");
                _logger.Error("Error listening for process change events.", ex);
            }
            finally
            {
                // Signalled before the handles and buffers are released, so StopListening's wait
                // can return while this thread is still freeing resources.
                _resetEvent.Set();
                if (driverHandle != IntPtr.Zero)
                {
                    CloseHandle(driverHandle);
                }
                if (pInfoBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInfoBuffer);
                }
                if (pIndexBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pIndexBuffer);
                }
                if (pOverlapped != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOverlapped);
                }
                if (overlapped != null && overlapped.hEvent != IntPtr.Zero)
                {
                    CloseHandle(overlapped.hEvent);
                }
            }
        }

        /// <summary>
        /// Takes the last non-empty backslash-separated part and trims '\0'; for example
        /// "C:\Apps\tool.exe" gives "tool.exe".
        /// </summary>
        private static string ToProcessShortName(string processName)
        {
            // RemoveEmptyEntries lets a trailing or doubled backslash still leave a name as the
            // last part.
            var splitName = processName.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
            return splitName[splitName.Length - 1].Trim('\0');
        }

        /// <summary>
        /// Sets the stop event and waits on the reset event before unregistering the client. The
        /// activity event stays open until the next Listen closes it.
        /// </summary>
        private void StopListening()
        {
            IntPtr driverHandle = IntPtr.Zero;
            IntPtr pInBuffer = IntPtr.Zero;
            try
            {
                // Skipped when the stop event was never created or was already closed, so the
                // thread-stop step runs at most once per Listen.
                if (_stopMonitoringEvent != IntPtr.Zero)
                {
                        _logger.Debug("ProcessMonitorManager.StopListening Stopping the process notification thread.");
                        SetEvent(_stopMonitoringEvent);
                        // Waits at most 10,000 ms (10 seconds); after that the stop continues
                        // whether or not every activity thread has called Set.
                        _resetEvent.WaitAll(Convert.ToInt32(TimeSpan.FromSeconds(10).TotalMilliseconds));
                        CloseHandle(_stopMonitoringEvent);
                        _stopMonitoringEvent = IntPtr.Zero;
                }

                _logger.Debug("ProcessMonitorManager.StopListening GetDriveHandle");
                // The driver is asked to remove the client even after the thread has stopped,
                // using the index saved by Listen.
                driverHandle = GetDriverHandle();
                if (driverHandle == IntPtr.Zero)
                {
                    throw new Exception("Failed to get driver handle. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                _logger.Debug("ProcessMonitorManager.StopListening DeviceIoControl");
                pInBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (uint)));
                // The same index Listen got from the driver, written as a 4-byte input.
                Marshal.WriteInt32(pInBuffer, (int) _clientIndex);
                _logger.Debug("ProcessMonitorManager.StopListening _clientIndex: " + _clientIndex);
                uint returned = 0;
                if (!DeviceIoControl(driverHandle,
                    IOCTL_PROCOBSRV_REM_CLIENT,
                    pInBuffer,
                    Marshal.SizeOf(typeof(uint)),
                    IntPtr.Zero,
                    0,
                    ref returned,
                    IntPtr.Zero))
                {
                    throw new Exception("Failed to remote client. Error: " +
                                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("ProcessMonitorManager.StopListening exception");
                _logger.Error("Error in stopping listening.", ex);
                throw;
            }
            finally
            {
                if (driverHandle != IntPtr.Zero)
                {
                    CloseHandle(driverHandle);
                }
                if (pInBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInBuffer);
                }
            }
        }

        /// <summary>
        /// Opens the device for read and write with overlapped I/O; callers treat IntPtr.Zero as
        /// failure and read the Win32 error right after.
        /// </summary>
        private IntPtr GetDriverHandle()
        {
            var handle = CreateFile(
                DriverFile,
                FileAccess.GenericRead | FileAccess.GenericWrite,
                FileShare.Read | FileShare.Write,
                IntPtr.Zero,
                FileMode.OpenExisting,
                FileAttributes.Overlapped,
                IntPtr.Zero
            );
            // CreateFile fails with INVALID_HANDLE_VALUE (-1), not zero.
            return handle == new IntPtr(-1) ? IntPtr.Zero : handle;
        }


        /// <summary>
        /// Attaches as a debugger, which suspends the target process. It returns the call's bool
        /// result, so a failed attach is not later resumed.
        /// </summary>
        public bool PauseProcess(int processId)
        {
            try
            {
                return DebugActiveProcess(processId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Detaches only when pausedProcess is true, which callers get from PauseProcess, so a
        /// process that was never attached is left alone; any exception from the call is swallowed.
        /// </summary>
        public void ResumeProcess(int processId, bool pausedProcess)
        {
            if (pausedProcess)
            {
                try
                {
                    DebugActiveProcessStop(processId);
                }
                catch
                {
                }
            }
        }
    }
}
