using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Ninject.Extensions.Logging;
using VirtFsService.CapSupport;
using VirtFsService.Configuration;
using VirtFsService.Model;
using VirtFsService.Util;
using VirtFsService.Util.Native;

namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// The virtual registry through the native registry module, with the services and printers
    /// that CAPs carry. Besides the module's own state it keeps a record of the keys, services and
    /// printers added through it; turning capture mode on starts that record afresh, so what it
    /// holds afterwards is what the capture added, the content of the capture export.
    /// </summary>
    public class VirtualRegManager : IVirtualRegManager
    {
        private const string UserRoot = @"\REGISTRY\USER\";
        private const int PathBufferChars = 512;
        private static readonly string[] StartupKeys =
        {
            @"\Microsoft\Windows\CurrentVersion\Run", @"\Microsoft\Windows\CurrentVersion\RunOnce"
        };

        private readonly ILogger _logger;
        private readonly ServiceHelper _serviceHelper;
        private readonly string _controlSetName = RegistryPath.GetCurrentControlSetName();
        private readonly object _lock = new object();
        private readonly ConcurrentDictionary<string, VirtualRegKey> _keys =
            new ConcurrentDictionary<string, VirtualRegKey>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ServiceEntry> _services = new List<ServiceEntry>();
        private readonly List<PrinterEntry> _printers = new List<PrinterEntry>();
        private readonly List<PrinterDriverEntry> _drivers = new List<PrinterDriverEntry>();
        private List<string> _startedServices = new List<string>();
        private string _currentUserSid;
        private bool _captureMode;
        private bool _started;
        private bool _monitorStarted;

        public VirtualRegManager(ILogger logger, ServiceHelper serviceHelper)
        {
            _logger = logger;
            _serviceHelper = serviceHelper;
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

        /// <summary>
        /// The CAP services this manager started; a service shutdown stops them.
        /// </summary>
        public IEnumerable<string> StartedServices
        {
            get { lock (_lock) return _startedServices.ToList(); }
            set { lock (_lock) _startedServices = value.ToList(); }
        }

        /// <summary>
        /// The user whose hive HKCU entries go to; unset, they go to every user ("*").
        /// </summary>
        public string CurrentUserSid
        {
            get { return _currentUserSid; }
            set
            {
                _currentUserSid = value;
                CurrentUserProfilePath = ProfileUtil.GetUserProfilePath(value);
            }
        }

        public string CurrentUserProfilePath { get; private set; }

        public bool CaptureMode
        {
            get { return _captureMode; }
            set
            {
                lock (_lock)
                {
                    if (value && !_captureMode)
                    {
                        _logger.Debug("Capture mode on: starting the record of added keys, services and printers afresh.");
                        ClearRecords();
                    }
                    _captureMode = value;
                }
            }
        }

        /// <summary>
        /// Pairs of user registry paths: the module serves the first from the second for every
        /// user.
        /// </summary>
        public Dictionary<string, string> MergedRegKeys { get; set; }

        public IConfigurationManager ConfigManager { get; set; }

        /// <summary>
        /// The recorded printers that are still installed, and the recorded drivers.
        /// </summary>
        public void GetPrinterEntries(out List<PrinterEntry> printerEntries, out List<PrinterDriverEntry> driverEntries)
        {
            IntPtr buffer;
            var installed = PrinterUtil.EnumPrinters(PrinterUtil.PrinterEnumFlags.PRINTER_ENUM_LOCAL, out buffer)
                ?.Select(p => p.pPrinterName).ToList() ?? new List<string>();
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }

            lock (_lock)
            {
                printerEntries = _printers.Where(p => installed.Contains(p.printer_name, StringComparer.OrdinalIgnoreCase)).ToList();
                driverEntries = _drivers.ToList();
            }
        }

        public void AddAllowedSession(string keyPath, int allowedSession)
        {
            var path = GetKernelPath(keyPath);
            NativeRegInterface.AddAllowedSession(path, allowedSession);
            lock (_lock)
            {
                if (_keys.TryGetValue(path, out var key) && !key.AllowedSessions.Contains(allowedSession))
                {
                    key.AllowedSessions.Add(allowedSession);
                }
            }
        }

        /// <summary>
        /// Installs the drivers, then each printer with the monitor and port it names when they are
        /// missing. A printer that fails is logged and the rest go on.
        /// </summary>
        public void AddPrinterEntries(List<PrinterDriverEntry> printerDriverEntries, List<PrinterEntry> printerEntries)
        {
            foreach (var driver in printerDriverEntries)
            {
                var dependentFiles = driver.dependent_files == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(driver.dependent_files);
                try
                {
                    _logger.Debug($"Installing printer driver: {driver.name} ({driver.environment}).");
                    PrinterUtil.AddDriver(new PrinterUtil.DRIVER_INFO_6
                    {
                        cVersion = driver.version, pName = driver.name, pEnvironment = driver.environment,
                        pDriverPath = driver.driver_path, pDataFile = driver.data_file, pConfigFile = driver.config_file,
                        pHelpFile = driver.help_file, pDependentFiles = dependentFiles, pMonitorName = driver.monitor_name,
                        pDefaultDataType = driver.default_data, pPreviousNames = driver.previous_names,
                        driverDate = driver.driver_date, driverVersion = driver.driver_version, pMfgName = driver.mfg_name,
                        pOemUrl = driver.oem_url, pHardwareId = driver.hardware_id, pProvider = driver.provider
                    });
                    lock (_lock) _drivers.Add(driver);
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to install printer driver: {driver.name}. Error: {e.Message}");
                }
                finally
                {
                    Marshal.FreeHGlobal(dependentFiles);
                }
            }

            foreach (var printer in printerEntries)
            {
                var devMode = IntPtr.Zero;
                try
                {
                    AddPrinterPort(printer.port);
                    // The CAP reader gives the print processor as its DLL under the CAP's root: it is
                    // added under its name, which the printer then names.
                    var processor = System.IO.Path.GetFileNameWithoutExtension(printer.print_processor);
                    _logger.Debug($"Adding print processor: {processor}. Result: " +
                                  PrinterUtil.AddPrintProcessor(printer.port.monitor_environemnt, processor, printer.print_processor));
                    if (printer.devmode_present == 1)
                    {
                        devMode = Marshal.AllocHGlobal(Marshal.SizeOf(printer.dev_mode));
                        Marshal.StructureToPtr(printer.dev_mode, devMode, false);
                    }

                    var result = PrinterUtil.AddPrinter(new PrinterUtil.PRINTER_INFO_2
                    {
                        pPrinterName = printer.printer_name, pShareName = printer.share_name, pPortName = printer.port_name,
                        pDriverName = printer.driver_name, pComment = printer.comment, pLocation = printer.location,
                        pDevMode = devMode, pSepFile = printer.sep_file, pPrintProcessor = processor,
                        pDatatype = printer.data_type, pParameters = printer.parameters, Attributes = (uint)printer.attributes,
                        Priority = (uint)printer.priority, DefaultPriority = (uint)printer.default_priority,
                        StartTime = (uint)printer.start_time, UntilTime = (uint)printer.until_time
                    });
                    if (result != 0)
                    {
                        _logger.Error($"Failed to install printer: {printer.printer_name}. Error: {result}");
                        continue;
                    }

                    _logger.Debug($"Printer installed: {printer.printer_name}.");
                    lock (_lock) _printers.Add(printer);
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to install printer: {printer.printer_name}. Error: {e.Message}");
                }
                finally
                {
                    Marshal.FreeHGlobal(devMode);
                }
            }
        }

        public List<StartupCommandModel> AddRegEntries(string capFilePath, List<RegistryEntry> regEntries)
        {
            var match = AdvancedCapReader.CapRegex.Match(capFilePath);
            var capIndex = match.Success ? NativeRegInterface.AddCapDirectory(match.Value) : 0;
            var commands = new List<StartupCommandModel>();
            foreach (var regEntry in regEntries)
            {
                AddRegEntry(capFilePath, regEntry, capIndex, out var command, -1);
                if (command != null)
                {
                    commands.Add(command);
                }
            }

            return commands;
        }

        /// <summary>
        /// Plays one entry into the module by its operation: Create adds the key, SetValue the value,
        /// DeleteKey removes the key and its subkeys. The module takes no single-value deletion and
        /// no key security, so DeleteKeyValue only leaves the record and SetKeySecurity is logged.
        /// A string value under Run or RunOnce comes back as a startup command; a RunOnce value is
        /// run that once and not added.
        /// </summary>
        public void AddRegEntry(string capFilePath, RegistryEntry regEntry, int capIndex,
            out StartupCommandModel startupCommand, int allowedSession)
        {
            startupCommand = null;
            var path = GetKernelPath(regEntry.key_name);
            var kind = (CapFileStream.RegOperationKind)regEntry.operation;
            var createOnly = kind == CapFileStream.RegOperationKind.Create;

            switch (kind)
            {
                case CapFileStream.RegOperationKind.Create:
                case CapFileStream.RegOperationKind.SetValue:
                    var startupKey = createOnly ? null : StartupKeys.FirstOrDefault(k => path.EndsWith(k, StringComparison.OrdinalIgnoreCase));
                    if (startupKey != null && (regEntry.data_type == (uint)CapFileStream.RegKind.String ||
                                               regEntry.data_type == (uint)CapFileStream.RegKind.ExpandSz))
                    {
                        startupCommand = new StartupCommandModel { CommandLine = regEntry.data.StringFromBytes(), CapFile = capFilePath };
                        if (startupKey.EndsWith("RunOnce"))
                        {
                            return;
                        }
                    }

                    var data = regEntry.data ?? new byte[0];
                    var persistent = ConfigManager.HandleUserData && path.StartsWith(UserRoot, StringComparison.OrdinalIgnoreCase);
                    if (!NativeRegInterface.AddVirtualRegKey(path, createOnly, regEntry.data_type, regEntry.value_name, data,
                            (ulong)data.Length, capIndex, persistent, allowedSession, false, allowedSession == -1, CaptureMode))
                    {
                        _logger.Error($"The registry module refused key: {path}.");
                        return;
                    }

                    Record(path, capIndex, allowedSession, createOnly ? null : new VirtualRegValue
                    {
                        Name = regEntry.value_name,
                        Kind = (int)regEntry.data_type,
                        Data = data.Length > 0 ? VirtualRegValue.GetValueFromByteArray((int)regEntry.data_type, data) : null,
                        Updated = true
                    });
                    break;
                case CapFileStream.RegOperationKind.DeleteKey:
                    NativeRegInterface.CleanupVirtualRegKey(path);
                    RemoveRecords(path);
                    break;
                case CapFileStream.RegOperationKind.DeleteKeyValue:
                    lock (_lock)
                    {
                        if (_keys.TryGetValue(path, out var key))
                        {
                            key.Values.Remove(regEntry.value_name ?? string.Empty);
                        }
                    }
                    _logger.Debug($"Value: {regEntry.value_name} of key: {path} is deleted from the record only.");
                    break;
                default:
                    _logger.Debug($"Operation: {kind} on key: {path} is not taken by the registry module.");
                    break;
            }
        }

        /// <summary>
        /// Installs each service that is not installed yet and starts those that start on their own.
        /// A service that fails is logged and the rest go on.
        /// </summary>
        public void AddServiceEntries(List<ServiceEntry> serviceEntries)
        {
            foreach (var service in serviceEntries)
            {
                try
                {
                    if (_serviceHelper.ServiceIsInstalled(service.service_name))
                    {
                        _logger.Info($"Service: {service.service_name} is already installed. Leaving it as it is.");
                        continue;
                    }

                    _logger.Debug($"Installing service: {service.service_name} from: {service.binary_path}.");
                    _serviceHelper.Install(service.service_name, service.display_name, (ServiceBootFlag)service.start_type,
                        service.binary_path, service.service_type, (ServiceError)service.error_control, service.dependencies,
                        string.IsNullOrEmpty(service.service_start_name) ? null : service.service_start_name,
                        string.IsNullOrEmpty(service.password) ? null : service.password);
                    lock (_lock) _services.Add(service);

                    if (service.start_type <= (uint)ServiceBootFlag.AutoStart)
                    {
                        _serviceHelper.StartService(service.service_name);
                        lock (_lock) _startedServices.Add(service.service_name);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to install service: {service.service_name}. Error: {e.Message}");
                }
            }
        }

        public void CleanupKey(RegistryEntry re)
        {
            var path = GetKernelPath(re.key_name);
            NativeRegInterface.CleanupVirtualRegKey(path);
            RemoveRecords(path);
        }

        /// <summary>
        /// The module's keys that are limited to given sessions.
        /// </summary>
        public List<VirtualRegKey> GetMicroIsolationEntries()
        {
            return GetNativeRegEntries().Where(k => !k.AllowedSessions.Contains(-1)).ToList();
        }

        /// <summary>
        /// The module's keys with their allowed sessions; CAP index and values come from the record
        /// of keys added here.
        /// </summary>
        public List<VirtualRegKey> GetNativeRegEntries()
        {
            var keys = new List<VirtualRegKey>();
            var count = NativeRegInterface.GetRegEntryCount();
            for (ulong i = 0; i < count; i++)
            {
                var info = new VirtualRegKeyInfo();
                var index = i;
                var path = ReadPath((StringBuilder buffer, uint length, out uint required) =>
                    NativeRegInterface.GetRegKeyInfo(index, buffer, length, out required, ref info));
                if (path == null)
                {
                    continue;
                }

                var sessions = new int[info.AllowedSessionCount];
                if (info.AllowedSessions != IntPtr.Zero)
                {
                    Marshal.Copy(info.AllowedSessions, sessions, 0, sessions.Length);
                    Marshal.FreeHGlobal(info.AllowedSessions);
                }

                _keys.TryGetValue(path, out var recorded);
                var key = new VirtualRegKey { PathKey = path, AllowedSessions = sessions.ToList() };
                if (recorded != null)
                {
                    key.CapIndex = recorded.CapIndex;
                    key.PureVirtual = recorded.PureVirtual;
                    key.Values = recorded.Values;
                }
                keys.Add(key);
            }

            return keys;
        }

        /// <summary>
        /// The keys added through this manager since the last Stop or since capture mode was last
        /// turned on.
        /// </summary>
        public List<VirtualRegKey> GetRegEntries()
        {
            return _keys.Values.ToList();
        }

        /// <summary>
        /// The kernel paths of the module's keys.
        /// </summary>
        public List<string> GetRegKeys()
        {
            var paths = new List<string>();
            var count = NativeRegInterface.GetRegEntryCount();
            for (ulong i = 0; i < count; i++)
            {
                var index = i;
                var path = ReadPath((StringBuilder buffer, uint length, out uint required) =>
                    NativeRegInterface.GetRegEntry(index, buffer, length, out required, out _));
                if (path != null)
                {
                    paths.Add(path);
                }
            }

            return paths;
        }

        public List<ServiceEntry> GetServiceEntries()
        {
            lock (_lock) return _services.ToList();
        }

        /// <summary>
        /// Lets the new session see the keys in its user's own hive that are limited to sessions,
        /// as a user whose earlier session ended gets them back on the next logon.
        /// </summary>
        public void HandleLogon(int sessionId)
        {
            var userRoot = UserRoot + SessionUtil.GetUserSid((uint)sessionId) + "\\";
            foreach (var key in GetMicroIsolationEntries().Where(k => k.PathKey.StartsWith(userRoot, StringComparison.OrdinalIgnoreCase)))
            {
                _logger.Debug($"Allowing logged on session: {sessionId} on key: {key.PathKey}.");
                AddAllowedSession(key.PathKey, sessionId);
            }
        }

        public void RemoveAllowedSession(string keyPath, int session)
        {
            var path = GetKernelPath(keyPath);
            NativeRegInterface.RemoveAllowedSession(path, session);
            lock (_lock)
            {
                if (_keys.TryGetValue(path, out var key))
                {
                    key.AllowedSessions.Remove(session);
                }
            }
        }

        public void RemoveAllowedSession(int session)
        {
            NativeRegInterface.RemoveAllowedSessionFromAll(session);
            lock (_lock)
            {
                foreach (var key in _keys.Values)
                {
                    key.AllowedSessions.Remove(session);
                }
            }
        }

        /// <summary>
        /// Starts the module once: the ignored processes and this service itself, pass-through rules
        /// for IgnoredRegPaths and RegIsolationExcludes, the merged keys for every user, and the
        /// process monitor for IncludedProcesses.
        /// </summary>
        public void StartNativeRegFilter()
        {
            lock (_lock)
            {
                if (_started)
                {
                    return;
                }

                var ignored = IgnoredProcesses.ToArray();
                _logger.Info($"Starting the registry module. Ignored processes: {string.Join(", ", ignored)}.");
                NativeRegInterface.Start(ignored.Length, ignored);
                NativeRegInterface.AddIgnoredProcessById(Process.GetCurrentProcess().Id);

                var rules = IgnoredRegPaths.Concat(RegIsolationExcludes).Select(GetKernelPath).ToArray();
                NativeRegInterface.AddRegPassThroughRule(rules.Length, rules);

                foreach (var merged in MergedRegKeys)
                {
                    NativeRegInterface.AddRedirect(RegistryPath.GetKernelRegPath(merged.Key, "*", _controlSetName),
                        RegistryPath.GetKernelRegPath(merged.Value, "*", _controlSetName));
                }

                var included = IncludedProcesses.ToArray();
                if (included.Length > 0)
                {
                    NativeRegInterface.StartProcessMonitor(included.Length, included);
                    _monitorStarted = true;
                }

                _started = true;
            }
        }

        /// <summary>
        /// Stops the module and drops its keys and this manager's record, so a later CAP starts it
        /// afresh. shuttingDown also stops the services this manager started.
        /// </summary>
        public void Stop(bool shuttingDown)
        {
            _logger.Info("Stopping. Shutting down: " + shuttingDown);
            StopModule(true);

            lock (_lock)
            {
                if (shuttingDown)
                {
                    foreach (var service in _startedServices)
                    {
                        try
                        {
                            _serviceHelper.StopService(service);
                        }
                        catch (Exception e)
                        {
                            _logger.Error($"Failed to stop service: {service}. Error: {e.Message}");
                        }
                    }
                    _startedServices.Clear();
                }

                ClearRecords();
                _started = false;
            }
        }

        /// <summary>
        /// Stops the module's filtering and keeps its keys; it does not start again until the service
        /// restarts.
        /// </summary>
        public void StopFilter()
        {
            _logger.Info("Stopping the registry filter.");
            StopModule(false);
        }

        public void UninstallServices(List<ServiceEntry> services)
        {
            foreach (var service in services)
            {
                try
                {
                    _serviceHelper.Uninstall(service.service_name);
                    _logger.Debug($"Service: {service.service_name} uninstalled.");
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to uninstall service: {service.service_name}. Error: {e.Message}");
                }

                lock (_lock)
                {
                    _startedServices.RemoveAll(s => s.Equals(service.service_name, StringComparison.OrdinalIgnoreCase));
                    _services.RemoveAll(s => s.service_name.Equals(service.service_name, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        private delegate bool PathReader(StringBuilder buffer, uint length, out uint required);

        /// <summary>
        /// Reads a path the module writes into a caller's buffer, with a larger buffer when it asks
        /// for one; null when the entry is gone.
        /// </summary>
        private static string ReadPath(PathReader read)
        {
            var buffer = new StringBuilder(PathBufferChars);
            if (read(buffer, (uint)buffer.Capacity, out var required))
            {
                return buffer.ToString();
            }

            if (required <= buffer.Capacity)
            {
                return null;
            }

            buffer = new StringBuilder((int)required);
            return read(buffer, required, out required) ? buffer.ToString() : null;
        }

        /// <summary>
        /// HKCU goes to the current user's hive, or to every user's when none is set.
        /// </summary>
        private string GetKernelPath(string userPath)
        {
            return RegistryPath.GetKernelRegPath(userPath, CurrentUserSid ?? "*", _controlSetName);
        }

        private void Record(string path, int capIndex, int allowedSession, VirtualRegValue value)
        {
            lock (_lock)
            {
                var key = _keys.GetOrAdd(path, p =>
                {
                    using (var realKey = new VirtualRegKey { PathKey = p }.GetRegistryKey())
                    {
                        return new VirtualRegKey { PathKey = p, CapIndex = capIndex, PureVirtual = realKey == null };
                    }
                });
                if (!key.AllowedSessions.Contains(allowedSession))
                {
                    key.AllowedSessions.Add(allowedSession);
                }
                if (value != null)
                {
                    key.Values[value.Name ?? string.Empty] = value;
                }
            }
        }

        private void RemoveRecords(string path)
        {
            foreach (var key in _keys.Keys.Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                                                      k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                _keys.TryRemove(key, out _);
            }
        }

        private void ClearRecords()
        {
            _keys.Clear();
            _services.Clear();
            _printers.Clear();
            _drivers.Clear();
        }

        private void StopModule(bool cleanup)
        {
            lock (_lock)
            {
                if (_monitorStarted)
                {
                    NativeRegInterface.StopProcessMonitor();
                    _monitorStarted = false;
                }

                NativeRegInterface.RemoveIgnoredProcessById(Process.GetCurrentProcess().Id);
                NativeRegInterface.Stop(cleanup);
            }
        }

        /// <summary>
        /// Adds the port's monitor and the port itself when the spooler lacks them.
        /// </summary>
        private void AddPrinterPort(CapFileStream.PrinterPortEntry port)
        {
            if (string.IsNullOrEmpty(port.port_name) ||
                PrinterUtil.GetPorts().Any(p => p.pPortName.Equals(port.port_name, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            if (!PrinterUtil.GetMonitors().Any(m => m.pName.Equals(port.monitor_name, StringComparison.OrdinalIgnoreCase)))
            {
                _logger.Debug($"Adding printer monitor: {port.monitor_name}. Result: " +
                              PrinterUtil.AddMonitor(port.monitor_name, port.monitor_dll, port.monitor_environemnt));
            }

            var monitor = "tcpmon.dll".Equals(port.monitor_dll, StringComparison.OrdinalIgnoreCase) ? port.monitor_dll : port.monitor_name;
            _logger.Debug($"Adding printer port: {port.port_name}. Result: {PrinterUtil.AddLocalPort(port.port_name, monitor)}");
        }
    }
}
