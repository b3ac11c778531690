/*
 * Declares the entry points of the native VirtRegModule.dll that the registry code calls. They
 * start and stop the module, add and remove virtual keys, redirects, pass-through rules, CAP
 * directories, ignored process ids and per-session access, and read entries back. Strings are
 * passed as UTF-16. The readers write into a caller-supplied StringBuilder and return a required
 * length.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.VirtualReg {
    public class RegKeyInfo {
        public string Name { get; set; }
    }

    public class NativeRegInterface {
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern void AddAllowedSession([In] string keyName, [In] Int32 allowedSession);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern int AddCapDirectory([MarshalAs(UnmanagedType.LPWStr)] string capDirectory);
        /// <summary>
        /// MarshalAs U4 sends the process id as an unsigned 32-bit value, although the managed type
        /// is Int32.
        /// </summary>
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern int AddIgnoredProcessById([MarshalAs(UnmanagedType.U4)] Int32 processId);
        /// <summary>
        /// The array reaches native code as a bare pointer to string pointers, so num_rules must
        /// equal its length.
        /// </summary>
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern int AddRegPassThroughRule(Int32 num_rules, [In] string[] passThroughRules);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern int AddRedirect([In] string sourceKey, [In] string targetKey);
        /// <summary>
        /// Each bool here marshals as a 4-byte Win32 BOOL by default. dataSize is 64-bit and should
        /// match the length of data.
        /// </summary>
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern bool AddVirtualRegKey([In] String keyName, [In] bool createOnly,
            UInt32 dataKind, [In] String valueName, [In] byte[] data,
            UInt64 dataSize, Int32 capIndex, bool persistent,
            Int32 allowedSession,
            bool cloakChildren, bool systemWide,
            bool handleCreates);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern void CleanupVirtualRegKey([In] string keyName);
        /// <summary>
        /// bufferLength must not exceed the StringBuilder's capacity, because the native side
        /// writes into that memory.
        /// </summary>
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetRegEntry(
            UInt64 index,
            [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder buffer,
            UInt32 bufferLength,
            out UInt32 reqBufferLength,
            out bool hasAlternateData);

        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern UInt64 GetRegEntryCount();

        /// <summary>
        /// info is passed by ref, so the struct is copied in and the native side's changes are
        /// copied back.
        /// </summary>
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetRegKeyInfo(
            UInt64 index,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer,
            UInt32 bufferLength,
            out UInt32 reqBufferLength,
            ref VirtualRegKeyInfo info);

        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern int GetVirtualizedKeys([MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer,
            uint bufferLength, out uint reqBufferLength);
        /// <summary>
        /// The only import here with SetLastError, so only after this call can
        /// Marshal.GetLastWin32Error report its error.
        /// </summary>
        [DllImport("VirtRegModule.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern void GetUserSidForSession(Int32 sessionId,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, uint bufferLengthChars);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern UInt64 InstallPrinterDriver([In] String infPath, [In] String driverName, [In] String environment);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern uint InstallSxsManifest([In][MarshalAs(UnmanagedType.LPWStr)]string manifestPath);

        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern bool IsStarted();

        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern void RemoveAllowedSession([In] string keyName, [In] Int32 session);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern void RemoveAllowedSessionFromAll([In] Int32 session);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern int RemoveIgnoredProcessById([MarshalAs(UnmanagedType.U4)] Int32 processId);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern int RemoveRedirect(
            [In] String sourceKey);

        /// <summary>
        /// numIgnored must equal the array length, for the same bare-pointer reason as the rule
        /// arrays.
        /// </summary>
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern void Start(Int32 numIgnored, [In] String[] ignoredProcessNames);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern int StartProcessMonitor(Int32 numHooked, [In] string[] hookedProcessNames);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern void Stop(bool cleanup);
        [DllImport("VirtRegModule.dll", CharSet = CharSet.Unicode)]
        public static extern int StopProcessMonitor();
    }
}
