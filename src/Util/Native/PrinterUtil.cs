/*
 * Wraps the Windows print spooler API in winspool.drv so the service can list and install
 * printers, print processors, monitors, ports and drivers on the local machine. Each enumeration
 * method calls the spooler twice. The first call passes no buffer and is expected to fail with
 * ERROR_INSUFFICIENT_BUFFER, which reports the byte count. The second call fills unmanaged memory
 * of that size, and the fixed-size records are then read one after another with PtrToStructure.
 * Install helpers marshal an info struct into the matching Add call and either return the Win32
 * error code or throw Win32Exception. Ports are created by opening an ",XcvMonitor" handle on a
 * monitor and sending an "AddPort" payload through XcvData.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.InteropServices.ComTypes;
using System.ComponentModel;
using Microsoft.Win32;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Has utilities for dealing with printers on Windows.
    /// This can manipulate printer ports, drivers, monitors, and processors.
    /// </summary>
    public class PrinterUtil
    {
        /// <summary>
        /// One logger for the class, named after the declaring type found through reflection. Only
        /// the monitor and port install paths write to it.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Every enumeration method compares the error from its zero-size sizing call against this
        /// value. That tells the expected "tell me the size" failure apart from a real error.
        /// </summary>
        private const Int32 ERROR_INSUFFICIENT_BUFFER = 122;        // The buffer passed to EnumPrinters() is too small. The pcbNeeded argument contains the required size, in bytes.
        private const UInt32 APD_STRICT_UPGRADE = 0x00000001;      // Provided for 3.51 print provider compatibility only
        private const UInt32 APD_STRICT_DOWNGRADE = 0x00000002;    // Both APD_COPY_NEW_FILES and APD_COPY_ALL_FILES are same depends on the architecture
        private const UInt32 APD_COPY_ALL_FILES = 0x00000004;
        /// <summary>
        /// AddDriver combines this flag with APD_COPY_FROM_DIRECTORY, giving 0x8 | 0x10 = 0x18 as
        /// the copy flags for AddPrinterDriverEx.
        /// </summary>
        private const UInt32 APD_COPY_NEW_FILES = 0x00000008;
        private const UInt32 APD_COPY_FROM_DIRECTORY = 0x00000010;

        // From winmon.h
        public const Int32 MAX_PORTNAME_LEN = 64;
        /// <summary>
        /// These lengths are the SizeConst values of PortData's inline string fields. They fix both
        /// the struct's marshalled size and the offset of every later field, so changing one moves
        /// everything after it in the AddPort payload.
        /// </summary>
        public const Int32 MAX_NETWORKNAME_LEN = 49;
        public const Int32 MAX_SNMP_COMMUNITY_STR_LEN = 33;
        public const Int32 MAX_QUEUENAME_LEN = 33;
        public const Int32 MAX_IPADDR_STR_LEN = 16;
        /// <summary>
        /// Byte length of PortData.Reserved. Unlike the string lengths above, this counts bytes,
        /// not characters.
        /// </summary>
        public const Int32 RESERVED_BYTE_ARRAY_SIZE = 540;

        /// <summary>
        /// Environment names in the form that the spooler calls and the Print\Environments registry
        /// key accept. Callers pass them as the environment argument to methods such as
        /// GetProcessorDirectory or GetProcessorDriver. Both fields are static and not readonly, so
        /// any code can reassign them.
        /// </summary>
        public static string Environment32 = "Windows NT x86";
        public static string Environment64 = "Windows x64";

        /// <summary>
        /// Enumerates printers on the system.
        /// </summary>
        /// <param name="Flags"></param>
        /// <param name="Name"></param>
        /// <param name="Level"></param>
        /// <param name="pPrinterEnum"></param>
        /// <param name="cbBuf"></param>
        /// <param name="pcbNeeded"></param>
        /// <param name="pcReturned"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Boolean EnumPrinters(PrinterEnumFlags Flags, String Name, UInt32 Level,
                                                   IntPtr pPrinterEnum, UInt32 cbBuf,
                                                   ref UInt32 pcbNeeded, ref UInt32 pcReturned);

        /// <summary>
        /// CharSet.Auto picks the wide-character entry point on Windows. That matches the LPTStr
        /// fields of MONITOR_INFO_2 that GetMonitors reads out of the returned buffer.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool EnumMonitors(string pName, UInt32 level,
                                                   IntPtr pMonitors, UInt32 cbBuf,
                                                   ref UInt32 pcbNeeded, ref UInt32 pcReturned);

        /// <summary>
        /// Called by EnumPrintProcessors at level 1, whose records are PRINTPROCESSOR_INFO_1.
        /// cbNeeded receives the required byte count when the buffer is too small.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool EnumPrintProcessors(string pName, string pEnvironment, uint Level,
                                                   IntPtr pPrintProcessorInfo, uint cbBuf,
                                                   ref uint cbNeeded, ref uint cReturned);

        /// <summary>
        /// Enumerates printing ports on the local system.
        /// </summary>
        /// <param name="pName"></param>
        /// <param name="level"></param>
        /// <param name="lpbPorts"></param>
        /// <param name="cbBuf"></param>
        /// <param name="pcbNeeded"></param>
        /// <param name="pcReturned"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool EnumPorts(string pName, UInt32 level,
                                                   IntPtr lpbPorts, UInt32 cbBuf,
                                                   ref UInt32 pcbNeeded, ref UInt32 pcReturned);

        /// <summary>
        /// Called by GetDrivers at level 8 with null server and environment. The records written to
        /// pDriverInfo must be read as DRIVER_INFO_8.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool EnumPrinterDrivers(string pName, string pEnvironment, UInt32 level,
                                                   IntPtr pDriverInfo, UInt32 cbBuf,
                                                   ref UInt32 pcbNeeded, ref UInt32 pcReturned);

        /// <summary>
        /// The name is an IntPtr so callers can pass IntPtr.Zero instead of a string.
        /// AddMonitor(string, ...) does this and supplies the monitor details at level 2 through
        /// MONITOR_INFO_2.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool AddMonitor(IntPtr pName, UInt32 Level, ref MONITOR_INFO_2 pMonitors);

        /// <summary>
        /// Adds the print processor to the specified machine and environment.
        /// </summary>
        /// <param name="pName"></param>
        /// <param name="pEnvironment"></param>
        /// <param name="pPathName"></param>
        /// <param name="pPrintProcessorName"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool AddPrintProcessor(IntPtr pName, string pEnvironment, string pPathName, string pPrintProcessorName);

        /// <summary>
        /// Adds a local printer on the machine.
        /// </summary>
        /// <param name="pName"></param>
        /// <param name="Level"></param>
        /// <param name="pPrinter"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr AddPrinter(string pName, UInt32 Level, [In] ref PRINTER_INFO_2 pPrinter);

        /// <summary>
        /// Deletes the specified printer from the local system.
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Boolean DeletePrinter(IntPtr hPrinter);

        /// <summary>
        /// Opens a printer to access its configuration settings.
        /// </summary>
        /// <param name="pPrinterName"></param>
        /// <param name="phPrinter"></param>
        /// <param name="pDefault"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        /// <summary>
        /// Closes printer handle by freeing the control over the printer itself.
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern Boolean ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Length is passed by reference and receives the byte count the spooler reports.
        /// GetProcessorDirectory passes the StringBuilder's capacity as bufferSize.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern Boolean GetPrintProcessorDirectory(IntPtr pName, string pEnv, Int32 Level, [Out] StringBuilder outPath, Int32 bufferSize, ref int Length);


        /// <summary>
        /// Unicode binding, so the path written into outPath is UTF-16. Bytes receives the size the
        /// spooler needed.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetPrinterDriverDirectory(IntPtr pName, string environment, int Level, [Out] StringBuilder outPath, int bufferSize, ref int Bytes);

        /// <summary>
        /// Takes the driver info as a raw pointer, so the caller marshals the struct itself.
        /// AddDriver does this with AllocHGlobal and StructureToPtr, and frees the memory
        /// afterwards.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool AddPrinterDriverEx(IntPtr name, int level, IntPtr driverInfo, uint copyFlags);

        public struct DRIVER_INFO_2
        {
            public uint cVersion;
            [MarshalAs(UnmanagedType.LPTStr)] public string pName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pEnvironment;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDriverPath;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDataFile;
            [MarshalAs(UnmanagedType.LPTStr)] public string pConfigFile;
        }

        /// <summary>
        /// Level-6 driver description that AddDriver marshals for AddPrinterDriverEx. Field order
        /// and types must match the native layout exactly, because StructureToPtr writes them in
        /// declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DRIVER_INFO_6
        {
            public uint cVersion;
            [MarshalAs(UnmanagedType.LPTStr)] public string pName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pEnvironment;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDriverPath;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDataFile;
            [MarshalAs(UnmanagedType.LPTStr)] public string pConfigFile;
            [MarshalAs(UnmanagedType.LPTStr)] public string pHelpFile;
            /// <summary>
            /// Kept as a raw pointer rather than a string. The spooler treats this field as a list
            /// of null-terminated names ended by an extra null, which a single LPTStr string cannot
            /// express.
            /// </summary>
            public IntPtr pDependentFiles;
            [MarshalAs(UnmanagedType.LPTStr)] public string pMonitorName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDefaultDataType;
            [MarshalAs(UnmanagedType.LPTStr)] public string pPreviousNames;
            public FILETIME driverDate;
            public UInt64 driverVersion;
            [MarshalAs(UnmanagedType.LPTStr)] public string pMfgName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pOemUrl;
            [MarshalAs(UnmanagedType.LPTStr)] public string pHardwareId;
            [MarshalAs(UnmanagedType.LPTStr)] public string pProvider;
        }

        /// <summary>
        /// Level-2 monitor record. GetMonitors reads it from the enumeration buffer, and AddMonitor
        /// fills it with a name, environment and DLL name. Its marshalled size is three pointers,
        /// which is 24 bytes on a 64-bit process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITOR_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pEnvironment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDLLName;
        }

        /// <summary>
        /// Level-2 port record read by GetPorts. It holds three string pointers plus two 32-bit
        /// fields, so its stride is 32 bytes on a 64-bit process and 20 bytes on a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PORT_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPortName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pMonitorName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDescription;
            /// <summary>
            /// A combination of PortType bits, so one port can be for example both Write and Read
            /// (0x1 | 0x2 = 0x3).
            /// </summary>
            public PortType fPortType;
            internal UInt32 Reserved;
        }

        /// <summary>
        /// Fixed-layout AddPort payload for the standard TCP/IP monitor, built in AddLocalPort.
        /// Each ByValTStr field is an inline UTF-16 array of SizeConst characters, so sztPortName
        /// takes 64 × 2 = 128 bytes. One slot always goes to the terminating null, and longer
        /// strings are truncated during marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PortData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN)]
            public string sztPortName;
            public UInt32 dwVersion;
            public UInt32 dwProtocol;
            /// <summary>
            /// Set in AddLocalPort to Marshal.SizeOf of the struct, after the size is computed and
            /// before the struct is copied to unmanaged memory.
            /// </summary>
            public UInt32 cbSize;
            public UInt32 dwReserved;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_NETWORKNAME_LEN)]
            public string sztHostAddress;       // Host Name or IP address

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SNMP_COMMUNITY_STR_LEN)]
            public string sztSNMPCommunity;

            public UInt32 dwDoubleSpool;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_QUEUENAME_LEN)]
            public string sztQueue;

            /// <summary>
            /// Only MAX_IPADDR_STR_LEN (16) characters including the null, so at most 15 visible
            /// characters survive, just enough for a dotted IPv4 address such as 192.168.100.200.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IPADDR_STR_LEN)]
            public string sztIPAddress;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = RESERVED_BYTE_ARRAY_SIZE)]
            public Byte[] Reserved;

            public UInt32 dwPortNumber;
            public UInt32 dwSNMPEnabled;
            public UInt32 dwSNMPDevIndex;
        }

        /// <summary>
        /// Bit flags for PORT_INFO_2.fPortType. Values combine with bitwise OR and should be tested
        /// with HasFlag or a mask, not with equality.
        /// </summary>
        [Flags]
        public enum PortType
        {
            Write = 0x1,
            Read = 0x2,
            Redirected = 0x4,
            NetAttached = 0x8
        }

        /// <summary>
        /// Passed to OpenPrinter. Both pointers stay IntPtr.Zero in this class, and DesiredAccess
        /// is chosen per call: UninstallPrinter and AddLocalPort each set their own mask.
        /// </summary>
        public struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public Int32 DesiredAccess;
        }

        /// <summary>
        /// Level-2 printer record, used both as AddPrinter input and as the record EnumPrinters
        /// reads. It has 13 pointer-sized fields followed by eight UInt32 values, so its marshalled
        /// size is 13 × 8 + 32 = 136 bytes on 64-bit and 13 × 4 + 32 = 84 bytes on 32-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pServerName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pShareName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPortName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pComment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pLocation;
            /// <summary>
            /// Raw pointer, not a string. For records read by EnumPrinters it points into the
            /// unmanaged enumeration buffer, so it is only valid while that buffer stays allocated.
            /// </summary>
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pSepFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public UInt32 Attributes;
            public UInt32 Priority;
            public UInt32 DefaultPriority;
            public UInt32 StartTime;
            public UInt32 UntilTime;
            public UInt32 Status;
            public UInt32 cJobs;
            public UInt32 AveragePPM;
        }

        /// <summary>
        /// Level-1 print processor record holding only a name pointer. Its stride is one pointer, 8
        /// bytes on 64-bit, so record i sits at base + 8 × i.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PRINTPROCESSOR_INFO_1
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pName;
        }

        /// <summary>
        /// Level-8 driver record read by GetDrivers. The stride between records is Marshal.SizeOf
        /// of this struct, so adding, removing or retyping any field changes where every later
        /// record is read from.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DRIVER_INFO_8
        {
            public UInt32 cVersion;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pEnvironment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverPath;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDataFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pConfigFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pHelpFile;
            /// <summary>
            /// Points into the enumeration buffer returned by GetDrivers. It must not be
            /// dereferenced after the caller frees that buffer.
            /// </summary>
            public IntPtr pDependentFiles;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pMonitorName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDefaultDataType;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPreviousNames;
            public FILETIME driverDate;
            public UInt64 driverVersion;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pMfgName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pOemUrl;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pHardwareId;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pProvider;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pVendorSetup;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pColorProfiles;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pInfPath;
            public UInt32 pDriverAndAttributes;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pCoreDriverDependencies;
            public FILETIME ftMinInboxDriverVerDate;
            public UInt64 MinInboxDriverVersion;
        }
        /// <summary>
        /// Spooler enumeration flags passed straight through to EnumPrinters.
        /// PRINTER_ENUM_CONNECTIONS and PRINTER_ENUM_FAVORITE share the value 0x4.
        /// PRINTER_ENUM_ICONMASK (0x00ff0000) covers exactly the eight ICON bits from 0x00010000 to
        /// 0x00800000.
        /// </summary>
        [Flags]
        public enum PrinterEnumFlags
        {
            PRINTER_ENUM_DEFAULT =       0x00000001,
            PRINTER_ENUM_LOCAL =         0x00000002,
            PRINTER_ENUM_CONNECTIONS =   0x00000004,
            PRINTER_ENUM_FAVORITE =      0x00000004,
            PRINTER_ENUM_NAME =          0x00000008,
            PRINTER_ENUM_REMOTE =        0x00000010,
            PRINTER_ENUM_SHARED =        0x00000020,
            PRINTER_ENUM_NETWORK =       0x00000040,
            PRINTER_ENUM_EXPAND =        0x00004000,
            PRINTER_ENUM_CONTAINER =     0x00008000,
            PRINTER_ENUM_ICONMASK =      0x00ff0000,
            PRINTER_ENUM_ICON1 =         0x00010000,
            PRINTER_ENUM_ICON2 =         0x00020000,
            PRINTER_ENUM_ICON3 =         0x00040000,
            PRINTER_ENUM_ICON4 =         0x00080000,
            PRINTER_ENUM_ICON5 =         0x00100000,
            PRINTER_ENUM_ICON6 =         0x00200000,
            PRINTER_ENUM_ICON7 =         0x00400000,
            PRINTER_ENUM_ICON8 =         0x00800000,
            PRINTER_ENUM_HIDE =              0x01000000,
            PRINTER_ENUM_CATEGORY_ALL =      0x02000000,
            PRINTER_ENUM_CATEGORY_3D =       0x04000000
        }

        /// <summary>
        /// Queries system for all printers. Level 2 only +
        /// </summary>
        /// <param name="Flags"></param>
        /// <returns></returns>
        public static List<PRINTER_INFO_2> EnumPrinters(PrinterEnumFlags Flags, out IntPtr bufferAddress)
        {
            // The list stays empty unless the second EnumPrinters call succeeds. Every other path
            // either returns null or throws.
            List<PRINTER_INFO_2> printers = new List<PRINTER_INFO_2>();
            // Assigned first so the out parameter has a value on the early null return.
            bufferAddress = IntPtr.Zero;
            UInt32 cbNeeded = 0;
            UInt32 cReturned = 0;
            // The sizing call passes a null buffer with zero size. If it succeeds anyway, the
            // method returns null rather than an empty list, so callers must handle null.
            if (EnumPrinters(Flags, null, 2, IntPtr.Zero, 0, ref cbNeeded, ref cReturned))
            {
                return null;
            }

            // The error is read immediately after the sizing call, before any other interop can
            // replace the stored last-error value.
            int lastError = Marshal.GetLastWin32Error();
            if (lastError == ERROR_INSUFFICIENT_BUFFER)
            {
                // Allocates exactly the byte count the spooler reported. The uint is cast to int
                // for AllocHGlobal.
                IntPtr pAddr = Marshal.AllocHGlobal((int)cbNeeded);
                // The caller receives the buffer through bufferAddress and owns it. The returned
                // structs' IntPtr fields, such as pDevMode and pSecurityDescriptor, point into it,
                // so it must stay allocated while they are used and be released with FreeHGlobal
                // afterwards.
                bufferAddress = pAddr;
                if (EnumPrinters(Flags, null, 2, pAddr, cbNeeded, ref cbNeeded, ref cReturned))
                {
                    // Records lie back to back from the buffer start. With 136-byte records on
                    // 64-bit, the third printer (i = 2) is read at base + 272.
                    Int64 printerDetailOffset = pAddr.ToInt64();
                    Type typePRINTER_INFO_2 = typeof(PRINTER_INFO_2);
                    int structSize = Marshal.SizeOf(typePRINTER_INFO_2);
                    for (int i = 0; i < cReturned; i++)
                    {
                        // PtrToStructure copies each LPTStr field into a new managed string. Only
                        // the IntPtr fields keep referring to the unmanaged buffer.
                        PRINTER_INFO_2 result = (PRINTER_INFO_2)Marshal.PtrToStructure(new System.IntPtr(printerDetailOffset), typePRINTER_INFO_2);
                        printers.Add(result);
                        printerDetailOffset += structSize;
                    }

                    return printers;
                }

                // The second call failed, so its own error replaces the sizing error before the
                // throw below.
                lastError = Marshal.GetLastWin32Error();
            }

            // Reached when the sizing call fails with anything other than
            // ERROR_INSUFFICIENT_BUFFER, or when the filled call fails.
            throw new Win32Exception(lastError);
        }

        /// <summary>
        /// Gets all print processors. (from level 1)
        /// </summary>
        /// <returns></returns>
        public static List<PRINTPROCESSOR_INFO_1> EnumPrintProcessors()
        {
            List<PRINTPROCESSOR_INFO_1> processors = new List<PRINTPROCESSOR_INFO_1>();
            UInt32 cbNeeded = 0;
            UInt32 cReturned = 0;
            // Empty strings are passed for the server and the environment. Success on the sizing
            // call returns null; a non-buffer error is thrown.
            if (EnumPrintProcessors("", "", 1, IntPtr.Zero, 0, ref cbNeeded, ref cReturned))
            {
                return null;
            }
            // Read right after the sizing call so the value belongs to EnumPrintProcessors.
            int lastError = Marshal.GetLastWin32Error();
            if (lastError == ERROR_INSUFFICIENT_BUFFER)
            {
                // Unlike EnumPrinters, this buffer is freed inside the method. That works because
                // the records hold only a name, which PtrToStructure has already copied into a
                // managed string.
                IntPtr pAddr = Marshal.AllocHGlobal((int)cbNeeded);
                if (EnumPrintProcessors("", "", 1, pAddr, cbNeeded, ref cbNeeded, ref cReturned))
                {
                    Int64 printerDetailOffset = pAddr.ToInt64();
                    Type typePRINTPROCESSOR_INFO_1 = typeof(PRINTPROCESSOR_INFO_1);
                    // The stride is the size of one pointer, so the records are read at offsets 0,
                    // 8, 16 and so on on a 64-bit process.
                    int structSize = Marshal.SizeOf(typePRINTPROCESSOR_INFO_1);
                    for (int i = 0; i < cReturned; i++)
                    {
                        PRINTPROCESSOR_INFO_1 result = (PRINTPROCESSOR_INFO_1)Marshal.PtrToStructure(new System.IntPtr(printerDetailOffset), typePRINTPROCESSOR_INFO_1);
                        processors.Add(result);
                        printerDetailOffset += structSize;
                    }
                }

                // Runs whether or not the second call succeeded. If the filled call fails, the
                // method frees the buffer and returns an empty list instead of throwing.
                Marshal.FreeHGlobal(pAddr);
            }
            else
            {
                throw new Win32Exception(lastError);
            }
            return processors;
        }

        /// <summary>
        /// Gets print monitors on the local machine. Uses level 2.
        /// </summary>
        /// <returns></returns>
        public static List<MONITOR_INFO_2> GetMonitors()
        {
            List<MONITOR_INFO_2> monitors = new List<MONITOR_INFO_2>();
            uint needed = 0, returned = 0;

            // A zero-size call with no buffer is expected to fail. Success is treated as an error,
            // unlike EnumPrinters, which returns null in that case.
            if (EnumMonitors(null, 2, IntPtr.Zero, 0, ref needed, ref returned))
            {
                throw new Exception("EnumMonitors should fail!");
            }

            // Only the insufficient-buffer error leads to allocation. Any other error falls
            // through to the throw at the end.
            if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr buffer = Marshal.AllocHGlobal((int)needed);
                if (EnumMonitors(null, 2, buffer, needed, ref needed, ref returned))
                {
                    IntPtr offset = buffer;
                    for (int i = 0; i < (int)returned; i++)
                    {
                        monitors.Add((MONITOR_INFO_2)Marshal.PtrToStructure(offset, typeof(MONITOR_INFO_2)));
                        // Advances by the 24-byte (64-bit) MONITOR_INFO_2 size, so monitor i is
                        // read at buffer + 24 × i.
                        offset = (IntPtr)((Int64)offset + Marshal.SizeOf(typeof(MONITOR_INFO_2)));
                    }

                    // Safe to free before returning, because each record's three strings were
                    // copied into managed strings.
                    Marshal.FreeHGlobal(buffer);

                    return monitors;
                }

                // The error is captured before FreeHGlobal, so the exception carries the code from
                // the failed EnumMonitors call.
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(buffer);
                throw new Win32Exception(error);
            }

            // The sizing call failed for a reason other than a small buffer.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Gets all ports on the local machine. Level 2.
        /// </summary>
        /// <returns></returns>
        public static List<PORT_INFO_2> GetPorts()
        {
            List<PORT_INFO_2> ports = new List<PORT_INFO_2>();
            uint needed = 0, returned = 0;
            // As in GetMonitors, success on the zero-size call is treated as an error.
            if (EnumPorts(null, 2, IntPtr.Zero, 0, ref needed, ref returned))
            {
                throw new Exception("EnumPorts should fail!");
            }

            int error = Marshal.GetLastWin32Error();
            // Any error other than ERROR_INSUFFICIENT_BUFFER is thrown straight away, before
            // anything is allocated.
            if (error != ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception(error);
            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            if (EnumPorts(null, 2, buffer, needed, ref needed, ref returned))
            {
                IntPtr offset = buffer;
                for (int i = 0; i < (int)returned; i++)
                {
                    PORT_INFO_2 portInfo = (PORT_INFO_2)Marshal.PtrToStructure(offset, typeof(PORT_INFO_2));
                    ports.Add(portInfo);
                    // Advances by 32 bytes per port on 64-bit (three pointers plus two UInt32
                    // values), or by 20 bytes on 32-bit.
                    offset = (IntPtr)((Int64)offset + Marshal.SizeOf(typeof(PORT_INFO_2)));
                }

                // All port fields are managed strings or plain values after PtrToStructure, so the
                // buffer can be released before returning.
                Marshal.FreeHGlobal(buffer);

                return ports;
            }

            // The error is read before FreeHGlobal so it reflects the failed EnumPorts call.
            error = Marshal.GetLastWin32Error();
            Marshal.FreeHGlobal(buffer);
            throw new Win32Exception(error);
        }

        /// <summary>
        /// Lists installed drivers at level 8. The unmanaged buffer goes back to the caller through
        /// bufferAddress, because each record's pDependentFiles pointer refers into it.
        /// </summary>
        public static List<DRIVER_INFO_8> GetDrivers(out IntPtr bufferAddress)
        {
            // Stays IntPtr.Zero on every throwing path. Only the success path hands out the
            // buffer.
            bufferAddress = IntPtr.Zero;
            List<DRIVER_INFO_8> printerDrivers = new List<DRIVER_INFO_8>();
            uint needed = 0, returned = 0;
            // Null server and null environment are passed to the spooler as they are, at level 8.
            if (EnumPrinterDrivers(null, null, 8, IntPtr.Zero, 0, ref needed, ref returned))
            {
                throw new Exception("EnumPrinterDrivers should fail!");
            }

            int error = Marshal.GetLastWin32Error();
            if (error != ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception(error);
            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            if (EnumPrinterDrivers(null, null, 8, buffer, needed, ref needed, ref returned))
            {
                Int64 printerDriverOffset = buffer.ToInt64();
                Type typeDRIVER_INFO_8 = typeof(DRIVER_INFO_8);
                // The stride is Marshal.SizeOf(DRIVER_INFO_8), so it changes with process bitness
                // and with any edit to the struct.
                long structSize = Marshal.SizeOf(typeDRIVER_INFO_8);
                for (int i = 0; i < returned; i++)
                {
                    DRIVER_INFO_8 printerDriverInfo = (DRIVER_INFO_8)Marshal.PtrToStructure(new System.IntPtr(printerDriverOffset), typeDRIVER_INFO_8);
                    printerDrivers.Add(printerDriverInfo);
                    printerDriverOffset += structSize;
                }

                // Set only after every record has been read. From here the caller owns the buffer
                // and must free it with FreeHGlobal once pDependentFiles is no longer needed.
                bufferAddress = buffer;

                return printerDrivers;
            }

            // The failed filled call's error is read before the buffer is freed and thrown.
            error = Marshal.GetLastWin32Error();
            Marshal.FreeHGlobal(buffer);
            throw new Win32Exception(error);
        }

        /// <summary>
        /// Uninstalls a printer from the local machine.
        /// </summary>
        /// <param name="printerName"></param>
        public static void UninstallPrinter(string printerName)
        {
            IntPtr printerHandle = IntPtr.Zero;
            // The access mask is passed to OpenPrinter exactly as written. The two pointers stay
            // zero so the spooler's defaults apply.
            PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS
            {
                DesiredAccess = 983052,
                pDatatype = IntPtr.Zero,
                pDevMode = IntPtr.Zero
            };
            try
            {
                // Opening by name must succeed before deletion. On failure, printerHandle is still
                // IntPtr.Zero and the finally block skips ClosePrinter.
                if (!OpenPrinter(printerName, out printerHandle, ref defaults))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // DeletePrinter acts on the opened handle. The handle still has to be closed
                // afterwards, which the finally block does.
                if (!DeletePrinter(printerHandle))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Closes the handle whenever OpenPrinter produced one, including when
                // DeletePrinter failed and an exception is propagating.
                if (IntPtr.Zero != printerHandle)
                {
                    ClosePrinter(printerHandle);
                }
            }
        }

        /// <summary>
        /// Returns 0 on success or the Win32 error code on failure, instead of throwing. Callers
        /// must check the value.
        /// </summary>
        public static int AddPrinter(PRINTER_INFO_2 printerInfo)
        {
            // An empty string is passed as the server name, with level 2 matching PRINTER_INFO_2.
            IntPtr handle = AddPrinter("", 2, ref printerInfo);
            if (handle == IntPtr.Zero)
            {
                return Marshal.GetLastWin32Error();
            }
            else
            {
                // The new printer's handle is not needed after creation, so it is closed at once.
                ClosePrinter(handle);
                return 0;
            }
        }

        /// <summary>
        /// Asks the spooler for the print processor directory of the given environment. Failure
        /// throws, unlike GetDriverDirectory, which returns an empty string.
        /// </summary>
        public static string GetProcessorDirectory(string environment)
        {
            int length = 0;
            int sbCapacity = 1048;
            StringBuilder sb = new StringBuilder(sbCapacity);
            // IntPtr.Zero is passed for the server name. The StringBuilder's capacity is passed as
            // the buffer size, and length receives the size the spooler reports.
            if (!GetPrintProcessorDirectory(IntPtr.Zero, environment, 1, sb, sbCapacity, ref length))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the "Driver" value of a print processor from HKLM. It returns an empty string when
        /// the key or the value is absent. RegistryView.Default follows the process's own registry
        /// view.
        /// </summary>
        public static string GetProcessorDriver(string environment, string processorName)
        {
            string result = "";
            using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                // The path is built from the two arguments. For environment "Windows x64" and
                // processor "P", it is SYSTEM\CurrentControlSet\Control\Print\Environments\Windows
                // x64\Print Processors\P.
                using (RegistryKey key = localMachineKey.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Environments\\" + environment + "\\Print Processors\\" + processorName))
                {
                    // The null-conditional operator covers a missing key, and the null check below
                    // covers a missing value. Both cases give String.Empty.
                    object driver = key?.GetValue("Driver");
                    result = driver == null ? String.Empty : driver.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Asks the spooler for the driver directory of an environment. Any failure returns
        /// string.Empty instead of throwing, so an empty result means failure.
        /// </summary>
        public static string GetDriverDirectory(string environment)
        {
            StringBuilder driverPath = new StringBuilder(4096);
            int neededSize = 0;
            if (!GetPrinterDriverDirectory(IntPtr.Zero, environment, 1, driverPath, 4096, ref neededSize))
            {
                return string.Empty;
            }

            return driverPath.ToString();
        }

        /// <summary>
        /// Installs a level-6 driver. Failure throws Win32Exception, and the unmanaged copy of the
        /// struct is always released.
        /// </summary>
        public static void AddDriver(DRIVER_INFO_6 driverInfo)
        {
            IntPtr driverInfoPointer = IntPtr.Zero;

            try
            {
                // Allocates exactly the struct's marshalled size. If this throws,
                // driverInfoPointer stays zero and the finally block does nothing.
                driverInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(driverInfo));
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // strings to free. The call allocates an unmanaged copy of each LPTStr field.
                Marshal.StructureToPtr(driverInfo, driverInfoPointer, false);
                // Copy flags 0x8 | 0x10 = 0x18, with IntPtr.Zero as the server name and level 6
                // matching DRIVER_INFO_6.
                if (!AddPrinterDriverEx(IntPtr.Zero, 6, driverInfoPointer, APD_COPY_NEW_FILES | APD_COPY_FROM_DIRECTORY))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (IntPtr.Zero != driverInfoPointer)
                {
                    // DestroyStructure must run before FreeHGlobal. It reads the string pointers
                    // stored in the block to free the copies StructureToPtr made, and those
                    // pointers would be gone once the block itself is freed.
                    Marshal.DestroyStructure(driverInfoPointer, typeof(DRIVER_INFO_6));
                    Marshal.FreeHGlobal(driverInfoPointer);
                }
            }
        }

        /// <summary>
        /// Registers a print monitor at level 2. Returns 0 on success or the Win32 error code on
        /// failure.
        /// </summary>
        public static int AddMonitor(string monitorName, string monitorDll, string monitorEnvironment)
        {
            MONITOR_INFO_2 monitorInfo = new MONITOR_INFO_2
            {
                pDLLName = monitorDll,
                pEnvironment = monitorEnvironment,
                pName = monitorName
            };

            // Logs all three inputs at debug level before the call, so a failed install can be
            // matched to the values used.
            Logger.Debug("Monitor: " + monitorName + ". DLL: " + monitorDll + ". Env: " + monitorEnvironment);

            // IntPtr.Zero is passed as the server name. The monitor details travel by reference in
            // monitorInfo.
            if (!AddMonitor(IntPtr.Zero, 2, ref monitorInfo))
            {
                return Marshal.GetLastWin32Error();
            }

            return 0;
        }

        /// <summary>
        /// Add a port to the system. https://social.msdn.microsoft.com/Forums/vstudio/en-US/a31c0ca0-fc0c-4fb8-bc24-31b72be2dd23/adding-a-port-using-c?forum=csharpgeneral
        /// </summary>
        /// <param name="portName"></param>
        public static int AddLocalPort(string portName, string monitorName)
        {
            // Access 1 is what the handle opened on the monitor below is requested with. Both
            // pointers stay zero.
            PRINTER_DEFAULTS printerDefaults = new PRINTER_DEFAULTS
            {
                pDatatype = IntPtr.Zero,
                pDevMode = IntPtr.Zero,
                DesiredAccess = 1/*SERVER_ACCESS_ADMINISTER*/
            };
            bool netPort = false;
            // Any monitor name containing "local", in any case, is replaced with "Local Port". For
            // example, "MyLocalMon" becomes "Local Port".
            if (monitorName.ToLower().Contains("local"))
            {
                monitorName = "Local Port";
            }
            else if (monitorName.Equals("tcpmon.dll", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug("Detected standard TCP monitor. Setting monitor name to be: Standard TCP/IP Port");
                monitorName = "Standard TCP/IP Port";
                netPort = true;
            }

            // The leading comma and "XcvMonitor" prefix make OpenPrinter return a transceive
            // handle on the monitor rather than on a printer. For example, "Local Port" becomes
            // ",XcvMonitor Local Port".
            string xcvMonitorName = ",XcvMonitor " + monitorName;
            Logger.Debug("Getting monitor handle for: " + xcvMonitorName);
            // If the handle cannot be opened, the Win32 error is returned at once. Nothing has
            // been allocated yet, so there is nothing to release.
            if (!OpenPrinter(xcvMonitorName, out IntPtr handle, ref printerDefaults))
            {
                return Marshal.GetLastWin32Error();
            }

            Logger.Debug("Monitor handle gotten. Attempting to add port.");
            // returnVal receives the status the monitor reports through XcvData. The method
            // returns that status, not XcvData's Boolean result.
            uint outputNeeded, returnVal = 13;
            if (!netPort)
            {
                // The local-port payload is the port name in UTF-16 with its terminating null. The
                // null is appended only if it is not already present.
                if (!portName.EndsWith("\0")) portName += "\0";
                // The byte length is twice the character count including the null. For example,
                // "ABC" becomes "ABC\0", giving 4 characters and bufLen 8.
                uint bufLen = (uint)portName.Length * 2;
                IntPtr buf = Marshal.AllocHGlobal((int)bufLen);
                // Marshal.Copy of a char array writes 2 bytes per character, which fills exactly
                // the bufLen bytes allocated above.
                Marshal.Copy(portName.ToCharArray(), 0, buf, portName.Length);
                Logger.Debug("Issuing add port call.");
                XcvData(handle, "AddPort", buf, bufLen, IntPtr.Zero, 0, out outputNeeded, out returnVal);
                Logger.Debug("Port addition call result: " + returnVal + ".");
                // The handle is closed and the payload freed on this branch after the call,
                // whatever status came back.
                ClosePrinter(handle);
                Marshal.FreeHGlobal(buf);
            }
            else
            {
                Logger.Debug("Adding network port to the system.");
                // Builds the payload for the standard TCP/IP monitor. portName fills both
                // sztPortName and sztIPAddress, so it has to be an address that fits in 15
                // characters, or it is truncated in the IP field.
                PortData portData = new PortData
                {
                    dwVersion = 1,
                    dwProtocol = 1,
                    dwPortNumber = 9100,
                    dwReserved = 0,
                    sztPortName = portName,
                    sztIPAddress = portName,
                    sztSNMPCommunity = "public",
                    dwSNMPEnabled = 1,
                    dwSNMPDevIndex = 1
                };
                // The size is measured first and stored in cbSize before marshalling, so the copy
                // in buf carries its own length.
                uint bufLen = (uint)Marshal.SizeOf(portData);
                portData.cbSize = bufLen;
                IntPtr buf = Marshal.AllocHGlobal((int)bufLen);
                Marshal.StructureToPtr(portData, buf, true);
                XcvData(handle, "AddPort", buf, bufLen, IntPtr.Zero, 0, out outputNeeded, out returnVal);
                Logger.Debug("Network port add result: " + returnVal + ".");
                // As on the local branch, the monitor handle is closed and the payload freed once
                // XcvData returns.
                ClosePrinter(handle);
                Marshal.FreeHGlobal(buf);
            }

            // For either port type, the monitor's status is returned as an int.
            return (int)returnVal;
        }

        /// <summary>
        /// Returns 0 on success or the Win32 error code. Note the argument order of the native
        /// call: driverName goes in as the path argument and processorName as the processor name.
        /// </summary>
        public static int AddPrintProcessor(string environment, string processorName, string driverName)
        {
            // IntPtr.Zero is passed as the server name, and the environment string is passed
            // through unchanged.
            if (!AddPrintProcessor(IntPtr.Zero, environment, driverName, processorName))
            {
                return Marshal.GetLastWin32Error();
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds print port data: https://learn.microsoft.com/en-us/windows/win32/printdocs/xcvdata
        /// </summary>
        /// <param name="hXcv"></param>
        /// <param name="dataName"></param>
        /// <param name="inputData"></param>
        /// <param name="cbInputData"></param>
        /// <param name="outputData"></param>
        /// <param name="cbOutputData"></param>
        /// <param name="cbOutputNeeded"></param>
        /// <param name="pwdStatus"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool XcvData(
        IntPtr hXcv,
        [MarshalAs(UnmanagedType.LPWStr)] string pszDataName,
        IntPtr InputData,
        uint cbInputData,
        IntPtr OutputData,
        uint cbOutputData,
        out uint cbOutputNeeded,
        out uint dwStatus);
    }
}
