using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VirtFsService.CapSupport;
using VirtFsService.Model;
using VirtFsService.Configuration;

namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// Marshalled to native code; the U1 bools are one byte each, matching a C bool.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct VirtualRegKeyInfo
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool HasAltValues;
        [MarshalAs(UnmanagedType.U1)]
        public bool CloakChildren;
        public int AllowedSessionCount;
        /// <summary>
        /// Native pointer to AllowedSessionCount session ids; whoever allocates that memory must
        /// also free it.
        /// </summary>
        public IntPtr AllowedSessions;
    }

    public interface IVirtualRegManager
    {
        IEnumerable<string> RegIsolationExcludes { get; set; }
        IEnumerable<string> IncludedProcesses { get; set; }
        IEnumerable<string> IgnoredProcesses { get; set; }
        IEnumerable<string> IgnoredRegPaths { get; set; }
        IEnumerable<string> StartedServices { get; set; }
        string CurrentUserSid { get; set; }
        string CurrentUserProfilePath { get; }
        bool CaptureMode { get; set; }
        Dictionary<string, string> MergedRegKeys { get; set; }
        IConfigurationManager ConfigManager { get; set; }
        /// <summary>
        /// Both lists come out through out parameters so printers and their drivers are read in one
        /// pass.
        /// </summary>
        void GetPrinterEntries(out List<PrinterEntry> printerEntries, out List<PrinterDriverEntry> driverEntries);
        void AddAllowedSession(string keyPath, int allowedSession);
        void AddPrinterEntries(List<PrinterDriverEntry> printerDriverEntries, List<PrinterEntry> printerEntries);
        /// <summary>
        /// Returns startup commands taken from the entries, for the caller to run.
        /// </summary>
        List<StartupCommandModel> AddRegEntries(string capFilePath, List<RegistryEntry> regEntries);
        /// <summary>
        /// capIndex places the entry within its capture file; allowedSession limits the key to one
        /// session.
        /// </summary>
        void AddRegEntry(string capFilePath, RegistryEntry regEntry, int capIndex,
            out StartupCommandModel startupCommand, int allowedSession);
        void AddServiceEntries(List<ServiceEntry> serviceEntries);
        void CleanupKey(RegistryEntry re);
        List<VirtualRegKey> GetMicroIsolationEntries();
        List<VirtualRegKey> GetNativeRegEntries();
        List<VirtualRegKey> GetRegEntries();
        List<string> GetRegKeys();
        List<ServiceEntry> GetServiceEntries();
        /// <summary>
        /// Call on each logon so per-session registry state is set up for that session.
        /// </summary>
        void HandleLogon(int sessionId);
        void RemoveAllowedSession(string keyPath, int session);
        void RemoveAllowedSession(int session);
        void StartNativeRegFilter();
        /// <summary>
        /// shuttingDown tells a service stop apart from a plain filter stop, as in the file system
        /// manager.
        /// </summary>
        void Stop(bool shuttingDown);
        void StopFilter();
        void UninstallServices(List<ServiceEntry> services);
    }
}
