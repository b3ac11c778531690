using System;
using System.Collections.Generic;
using System.Linq;
using Ninject.Extensions.Logging;
using VirtFsService.CapSupport;
using VirtFsService.Configuration;
using VirtFsService.Model;

namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// The virtual registry through the native registry module, with the services and printers
    /// that CAPs carry.
    /// </summary>
    public class VirtualRegManager : IVirtualRegManager
    {
        private readonly ILogger _logger;

        public VirtualRegManager(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// REG_MULTI_SZ form: each string ends with a NUL and the list with one more. Empty
        /// strings (such as the one ToMultiString gives for the closing NUL) are left out.
        /// </summary>
        public static string StringArrayToMultiString(IEnumerable<string> strings)
        {
            return string.Concat(strings.Where(s => !string.IsNullOrEmpty(s)).Select(s => s + "\0")) + "\0";
        }

        public IEnumerable<string> RegIsolationExcludes { get; set; }

        public IEnumerable<string> IncludedProcesses { get; set; }

        public IEnumerable<string> IgnoredProcesses { get; set; }

        public IEnumerable<string> IgnoredRegPaths { get; set; }

        public IEnumerable<string> StartedServices { get; set; }

        public string CurrentUserSid { get; set; }

        public string CurrentUserProfilePath { get; }

        public bool CaptureMode { get; set; }

        public Dictionary<string, string> MergedRegKeys { get; set; }

        public IConfigurationManager ConfigManager { get; set; }

        public void GetPrinterEntries(out List<PrinterEntry> printerEntries, out List<PrinterDriverEntry> driverEntries)
        {
            throw new NotImplementedException();
        }

        public void AddAllowedSession(string keyPath, int allowedSession)
        {
            throw new NotImplementedException();
        }

        public void AddPrinterEntries(List<PrinterDriverEntry> printerDriverEntries, List<PrinterEntry> printerEntries)
        {
            throw new NotImplementedException();
        }

        public List<StartupCommandModel> AddRegEntries(string capFilePath, List<RegistryEntry> regEntries)
        {
            throw new NotImplementedException();
        }

        public void AddRegEntry(string capFilePath, RegistryEntry regEntry, int capIndex,
            out StartupCommandModel startupCommand, int allowedSession)
        {
            throw new NotImplementedException();
        }

        public void AddServiceEntries(List<ServiceEntry> serviceEntries)
        {
            throw new NotImplementedException();
        }

        public void CleanupKey(RegistryEntry re)
        {
            throw new NotImplementedException();
        }

        public List<VirtualRegKey> GetMicroIsolationEntries()
        {
            throw new NotImplementedException();
        }

        public List<VirtualRegKey> GetNativeRegEntries()
        {
            throw new NotImplementedException();
        }

        public List<VirtualRegKey> GetRegEntries()
        {
            throw new NotImplementedException();
        }

        public List<string> GetRegKeys()
        {
            throw new NotImplementedException();
        }

        public List<ServiceEntry> GetServiceEntries()
        {
            throw new NotImplementedException();
        }

        public void HandleLogon(int sessionId)
        {
            throw new NotImplementedException();
        }

        public void RemoveAllowedSession(string keyPath, int session)
        {
            throw new NotImplementedException();
        }

        public void RemoveAllowedSession(int session)
        {
            throw new NotImplementedException();
        }

        public void StartNativeRegFilter()
        {
            throw new NotImplementedException();
        }

        public void Stop(bool shuttingDown)
        {
            _logger.Info("Stopping. Shutting down: " + shuttingDown);
        }

        public void StopFilter()
        {
            throw new NotImplementedException();
        }

        public void UninstallServices(List<ServiceEntry> services)
        {
            throw new NotImplementedException();
        }
    }
}
