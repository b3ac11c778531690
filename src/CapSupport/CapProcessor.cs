/*
 * Applies one CAP's contents. Callers feed it file-map, registry, service and printer entries, and
 * StartProcessing prepares per-CAP state. The constructor starts background pump threads that
 * drain the map and registry buffers as entries arrive, so producers do not wait on the virtual
 * filesystem or registry managers. CompleteProcessing closes both buffers, waits for the pumps to
 * finish, then applies services, printers, deferred shortcut entries and scheduled tasks, and
 * finally records the CAP's metadata in a static table. StartProcessing blocks until every
 * dependent CAP's ID appears in that table, which ties together the processors for different CAPs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.TaskScheduler;
using VirtFsService.Model;
using VirtFsService.Tasks;
using VirtFsService.Util;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualReg;
using File = System.IO.File;

namespace VirtFsService.CapSupport
{
    public class CapProcessor : ICapProcessor
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared by every processor: set each time a CAP finishes, so processors waiting on
        /// dependencies re-check the processed list. Being auto-reset, one Set wakes only one
        /// waiter, so waiters also re-check every second.
        /// </summary>
        public static AutoResetEvent ProcessedEvent { get; set; } = new AutoResetEvent(false);
        /// <summary>
        /// Limits how many processors run the setup part of StartProcessing at once to the
        /// processor count. The dependency wait happens before a slot is taken, so a waiting CAP
        /// holds no slot.
        /// </summary>
        private static SemaphoreSlim _pool = new SemaphoreSlim(Environment.ProcessorCount, Environment.ProcessorCount);
        /// <summary>
        /// Static table keyed by CAP ID, ignoring case. StartProcessing polls it for dependencies,
        /// and CompleteProcessing adds to it.
        /// </summary>
        public static ConcurrentDictionary<string,CapMetadata> ProcessedCapInformation = new ConcurrentDictionary<string, CapMetadata>(StringComparer.OrdinalIgnoreCase);

        private bool _skipLinks;
        private bool _altFileHandling;
        /// <summary>
        /// The native registry filter returns this index for the CAP's folder, and it is passed
        /// with every registry entry. It stays 0 when the CAP path does not match CapRegex.
        /// </summary>
        private int _capIndex;

        private int _allowedSession;
        private IVirtualFsManager _fsManager;
        private long _fsProcessed;
        private IScheduledTaskManager _taskManager;
        private IVirtualRegManager _regManager;
        private long _regProcessed;

        private CapMetadata _metadata;
        /// <summary>
        /// Static, so registry entries from all processors reach the registry manager one at a
        /// time, not just the entries of this instance.
        /// </summary>
        private static object _regLock = new object();

        public List<MapEntry> LnkEntries { get; set; } = new List<MapEntry>();
        public int Session { get; set; } = -1;

        private int _numRegConsumers = 1;
        private string _currentCapFile = string.Empty;
        /// <summary>
        /// FsPump sets this once its buffer is completed and empty, and CompleteProcessing waits on
        /// it. _regCompletedEvent does the same job for RegistryPump.
        /// </summary>
        private ManualResetEvent _fsCompletedEvent = new ManualResetEvent(false);
        private BlockingCollection<MapEntry> _mapBuffer = new BlockingCollection<MapEntry>(new ConcurrentQueue<MapEntry>());
        /// <summary>
        /// Maps each special folder path to its redirect path inside the CAP. The values start
        /// empty and StartProcessing fills them.
        /// </summary>
        private Dictionary<string, string> _specialFolders;
        private BlockingCollection<RegistryEntry> _regBuffer = new BlockingCollection<RegistryEntry>(new ConcurrentQueue<RegistryEntry>());
        private ManualResetEvent _regCompletedEvent = new ManualResetEvent(false);

        private Stopwatch _clock = new Stopwatch();
        public List<PrinterDriverEntry> PrinterDriverEntries { get; set; } = new List<PrinterDriverEntry>();
        public List<PrinterEntry> PrinterEntries { get; set; } = new List<PrinterEntry>();

        public List<ServiceEntry> ServiceEntries { get; set; } = new List<ServiceEntry>();
        public List<StartupCommandModel> StartupCommands { get; set; } = new List<StartupCommandModel>();

        /// <summary>
        /// The pumps start here, before any CAP is known. As background threads they do not keep
        /// the process alive, and they block in GetConsumingEnumerable until entries arrive or
        /// adding is completed.
        /// </summary>
        public CapProcessor(IVirtualRegManager regManager, IVirtualFsManager fsManager, IScheduledTaskManager taskManager,
            int allowedSession = -1, bool skipLinks = false)
        {
            _regManager = regManager;
            _fsManager = fsManager;
            _allowedSession = allowedSession;
            _taskManager = taskManager;
            _skipLinks = skipLinks;

            FillSpecialFolders();

            Logger.Debug("Starting registry and FS pumps");

            for (var i = 0; i < _numRegConsumers; i++)
            {
                var regPump = new Thread(RegistryPump)
                {
                    IsBackground = true
                };
                regPump.Start();
            }

            var fsPump = new Thread(FsPump)
            {
                IsBackground = true
            };
            fsPump.Start();
        }

        public List<MapEntry> MapEntries { get; set; }
        public List<RegistryEntry> RegEntries { get; set; }

        public void CompleteProcessing()
        {
            Logger.Debug("CAP process completion called.");

            try
            {
                Logger.Debug($"Completing Adding. Fs Depth: { _mapBuffer.Count } Registry Depth: { _regBuffer.Count } remaining.");
                // After CompleteAdding, each pump's consuming loop ends once its queue is empty,
                // and the pump then sets its completion event. Waiting on both events means every
                // queued entry has reached the managers before the steps below.
                _regBuffer.CompleteAdding();
                _mapBuffer.CompleteAdding();

                _regCompletedEvent.WaitOne();
                _fsCompletedEvent.WaitOne();
                Logger.Debug($"Add wait completed. Fs Depth: { _mapBuffer.Count } Registry Depth: { _regBuffer.Count } remaining.");

                if (ServiceEntries.Count > 0)
                {
                    Logger.Debug($"Processing { ServiceEntries.Count } service entries.");
                    _regManager.AddServiceEntries(ServiceEntries);
                }

                if (PrinterEntries.Count > 0)
                {
                    Logger.Debug($"Processing { PrinterEntries.Count } printer entries.");
                    _regManager.AddPrinterEntries(PrinterDriverEntries, PrinterEntries);
                }

                // FsPump collects the LNK entries, so they can be applied only after the
                // filesystem pump has finished.
                ProcessLnkEntries();
                ProcessTasks();
            }
            catch (Exception e)
            {
                Logger.Error($"Error when processing service or printer entries. Error: {e}");
            }

            _clock.Stop();
            
            // Shows hours, minutes, seconds and hundredths. For example, 1 h 2 min 3.456 s gives
            // 01:02:03.45, because 456 ms / 10 is 45.
            var runTime = $"{_clock.Elapsed.Hours:00}:{_clock.Elapsed.Minutes:00}:{_clock.Elapsed.Seconds:00}.{_clock.Elapsed.Milliseconds / 10:00}";
            Logger.Info($"Registry and FS pumps completed for CAP: { _currentCapFile }. Runtime: { runTime }. "+
                        $"Processed { _regProcessed } registry entries, { _fsProcessed } fs entries, { ServiceEntries.Count } services" +
                        $" and { PrinterEntries.Count } printers w/ { PrinterDriverEntries.Count } drivers.");

            // A CAP with no ID is never recorded, so a CAP that lists it as a dependency is never
            // released. Set wakes one waiter at once; the others find the ID on their one-second
            // re-check.
            if (!string.IsNullOrEmpty(_metadata?.Id))
            {
                Logger.Debug($"Adding ID: { _metadata.Id } to the list of processed CAP information.");
                ProcessedCapInformation.TryAdd(_metadata.Id, _metadata);
                ProcessedEvent.Set();
            }
        }

        private void ProcessLnkEntries()
        {
            foreach (var me in LnkEntries)
            {
                try
                {
                    Logger.Debug($"Processing LNK entry for path: { me.orig_path }.");
                    // Shortcut paths and start-menu folders are added as plain redirects, without
                    // AltRedirectMode. A bad entry is logged and the rest still go through.
                    var entry = new VirtualFsEntry(_allowedSession)
                    {
                        Path = me.orig_path,
                        TargetPath = me.target_path,
                        Directory = me.kind == (uint)CapFileStream.MapKind.Directory
                    };

                    _fsManager.AddEntry(entry);
                }
                catch (Exception e)
                {
                    Logger.Error($"Failed to create LNK entry for path: { me.orig_path }. Error: { e }.");
                }
            }
        }

        /// <summary>
        /// Producers only queue the entry; FsPump converts it on its own thread. Add throws once
        /// CompleteProcessing has called CompleteAdding.
        /// </summary>
        public void ProcessMap(MapEntry me)
        {
            _mapBuffer.Add(me);
        }

        public void ProcessPrinter(PrinterEntry pe)
        {
            // Printer, driver and service entries are only collected here. CompleteProcessing
            // applies them together after the pumps finish.
            PrinterEntries.Add(pe);
        }

        public void ProcessPrinterDriver(PrinterDriverEntry pde)
        {
            PrinterDriverEntries.Add(pde);
        }

        public void ProcessRegistry(RegistryEntry re)
        {
            _regBuffer.Add(re);
        }

        public void ProcessService(ServiceEntry se)
        {
            ServiceEntries.Add(se);
        }

        public void ProcessTasks()
        {
            Logger.Debug("Processing task backup files.");

            // The tasks folder is worked out from the part of the CAP path that CapRegex matches.
            var tasksDir = ScheduledTaskManager.GetTasksDirName(AdvancedCapReader.CapRegex.Match(_currentCapFile).Value);
            Logger.Debug("Tasks directory calculated to be: " + tasksDir + ".");

            // Mono's Directory calls take a backslash as part of a name (no change on Windows).
            var taskFiles = DirectoryUtil.GetFiles(tasksDir.Replace('\\', Path.DirectorySeparatorChar), SearchOption.AllDirectories, false);

            Logger.Debug($"Located: { taskFiles.Count } task backup files.");

            using (var ts = new TaskService())
            {
                foreach (var task in taskFiles)
                {
                    try
                    {
                        Logger.Debug("Located task backup file: " + task + ".");
                        var taskDef = ts.NewTaskFromFile(task);

                        if (!taskDef.Validate(false))
                        {
                            Logger.Warn("Task file: " + task + " is an invalid backup. Cannot process.");
                        }

                        // Swapping separators does not change the length, so removing
                        // tasksDir.Length characters leaves the path below the tasks folder. For
                        // example, a file at tasksDir plus \Vendor\Update gives \Vendor\Update,
                        // and the task is registered under that path.
                        var taskPath = task.Substring(tasksDir.Length);
                        Logger.Debug("Task path calculated to be: " + taskPath + ".");

                        var newTask = ts.RootFolder.RegisterTaskDefinition(taskPath, taskDef);
                        Logger.Debug("Task: " + newTask.Name + " registered successfully.");

                        // Each registered task is passed to the task manager. A file that fails is
                        // logged and the loop moves on.
                        _taskManager.Add(newTask);
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Failed to create task based on backup file: {task}. Error: {e}");
                    }
                }
            }
        }

        public void StartProcessing(string capFile, CapMetadata metadata)
        {
            // The clock runs from here until CompleteProcessing, so the logged runtime includes
            // any wait for dependencies or for an execution slot.
            _clock.Start();

            Logger.Debug("Processing CAP path: " + capFile);
            _currentCapFile = capFile;
            _regManager.StartNativeRegFilter();
            _metadata = metadata;

            Logger.Debug($"Request to start processing CAP file with ID: { metadata?.Id ?? "Not present" }. It has " +
                              $"{(metadata?.DependentCaps?.Count.ToString() ?? "0")} dependent CAP files.");

            // Metadata may be absent, and present metadata may hold no DependentCaps list.
            if (_metadata?.DependentCaps?.Count > 0)
            {
                foreach (var dependentCap in _metadata.DependentCaps)
                {
                    // Polls with a one-second timeout because the shared auto-reset event wakes
                    // only one waiter per Set. A dependency ID that never appears keeps this loop
                    // waiting.
                    while (!ProcessedCapInformation.ContainsKey(dependentCap.Id))
                    {
                        Logger.Debug("Waiting for CAP with ID " + dependentCap.Id + " to be activated prior to " +
                        "activating this CAP. Path: " + capFile + ", ID: " + _metadata.Id + ".");
                        ProcessedEvent.WaitOne(1000);
                    }
                }
            }

            try
            {
                Logger.Debug("Waiting for execution slot.");
                _pool.Wait(); // max simultaneous procs
                Logger.Debug("Execution slot acquired.");

                var match = AdvancedCapReader.CapRegex.Match(capFile);

                // When the path does not match CapRegex, none of the per-CAP setup runs. The index
                // stays 0, special folders keep empty redirects and alternate file handling keeps
                // its value.
                if (match.Success)
                {
                    Logger.Debug("Getting CAP index for path: " + match + ".");
                    _capIndex = NativeRegInterface.AddCapDirectory(match.Value);
                    Logger.Debug("CAP index: " + _capIndex);

                    // Loops over a snapshot of the keys so values can be assigned inside the loop.
                    // A key whose redirect fails keeps its previous value.
                    foreach (var key in _specialFolders.Keys.ToList())
                    {
                        string redirectPath;

                        try
                        {
                            redirectPath = VirtualFsEntry.GetRedirectPath(match.Value, key);
                            Logger.Debug("Special folder: " + key + " to => " + redirectPath + ".");
                            _specialFolders[key] = redirectPath;
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Failed to redirect special folder -> " + key + ". Error: " + e);
                        }
                    }

                    // A suppress.acl file next to the CAP turns off the ACL copy for every special
                    // folder.
                    var suppressAclFile = Path.Combine(Path.GetDirectoryName(capFile), "suppress.acl");
                    Logger.Info("Checking for suppress.acl file at path: " + suppressAclFile + ".");

                    if (!File.Exists(suppressAclFile))
                    {
                        Logger.Info("Setting ACL entries for special folder paths.");

                        foreach (var keyPair in _specialFolders)
                        {
                            try
                            {
                                // Passes each special folder's own path and its redirect path. A
                                // failure is logged as a warning and the other folders are still
                                // handled.
                                AccessControl.DisableInheritanceAndClone(keyPair.Key, keyPair.Value);
                            }
                            catch (Exception e)
                            {
                                Logger.Warn("Error when setting ACL on path: " + keyPair.Value + ". Error: " + e + ".");
                            }
                        }
                    }
                    else
                    {
                        Logger.Info("Located suppress.acl file. Skipping ACL processing.");
                    }

                    Logger.Info("Determining if alternate file redirect method should be used.");
                    // A redirect.fil file next to the CAP turns this on. FsPump reads the field
                    // for each entry it converts, so it affects entries handled after this point.
                    _altFileHandling = FsPath.SiblingPathExists(capFile, "redirect.fil");
                    Logger.Info($"Alternate file handling value: { _altFileHandling }");
                }
            }
            finally
            {
                // Released in finally, so an exception during setup still frees the slot.
                _pool.Release();
            }
        }

        private void FillSpecialFolders()
        {
            // On 64-bit, the x86 Program Files and system folders are added as separate keys. A
            // 32-bit process gets the x86 paths for both, so a path is taken once (case-insensitive).
            // A folder the platform does not have (an empty path) is left out.
            var folders = Environment.Is64BitOperatingSystem
                ? new[]
                {
                    Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.System,
                    Environment.SpecialFolder.SystemX86
                }
                : new[]
                {
                    Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.System
                };
            // Distinct uses the same comparer as the dictionary, which stops ToDictionary from
            // throwing on a duplicate key.
            _specialFolders = folders.Select(Environment.GetFolderPath).Where(path => path.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(path => path, path => string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        private void AddLnkEntry(MapEntry me)
        {
            if (_skipLinks)
            {
                Logger.Debug("Skip LNK entries set. Not adding to collection.");
                return;
            }

            // Only FsPump calls this. The case-insensitive scan on orig_path keeps one entry per
            // shortcut path.
            if (LnkEntries.Any(m=> m.orig_path.Equals(me.orig_path, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.Debug("LnkEntries already has a shortcut to LNK: " + me.orig_path + ". Skipping.");
                return;
            }

            LnkEntries.Add(me);
        }

        private void FsPump()
        {
            foreach (var me in _mapBuffer.GetConsumingEnumerable())
            {
                try
                {
                    var skipAdd = false;

                    // .lnk files are not added as filesystem entries here. They wait for
                    // ProcessLnkEntries after the pump finishes.
                    if (me.orig_path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Debug("Located LNK file-level entry in CAP: " + me.orig_path);
                        AddLnkEntry(me);
                        skipAdd = true;
                    }
                    else if (me.kind == (uint)CapFileStream.MapKind.Directory &&
                             me.orig_path.StartsWith(_fsManager.StartMenuDir, StringComparison.OrdinalIgnoreCase))
                    {
                        // A folder under the start menu is kept as a shortcut entry itself, and
                        // each .lnk file found in its target folder on disk is added under its
                        // original path. The folder is not added as a regular entry.
                        Logger.Debug("Located directory entry in start menu: " + me.orig_path);
                        AddLnkEntry(me);

                        // Mono's Directory calls take a backslash as part of a name: the folder is given,
                        // and its files come back, with the platform's separator (no change on Windows).
                        foreach (var file in Directory.GetFiles(me.target_path.Replace('\\', Path.DirectorySeparatorChar)))
                        {
                            if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Debug("Found LNK file: " + file + " in start menu");
                                // Only orig_path is set on these; target_path and kind keep their
                                // defaults.
                                AddLnkEntry(new MapEntry
                                {
                                    orig_path = VirtualFsEntry.GetOriginalPath(file.Replace(Path.DirectorySeparatorChar, '\\'))
                                });
                            }
                        }

                        skipAdd = true;
                    }

                    if (skipAdd)
                    {
                        continue;
                    }

                    var entry = new VirtualFsEntry(_allowedSession)
                    {
                        Path = me.orig_path,
                        TargetPath = me.target_path,
                        Directory = me.kind == (uint)CapFileStream.MapKind.Directory,
                        AltRedirectMode = _altFileHandling
                    };

                    _fsManager.AddEntry(entry);
                }
                catch (Exception e)
                {
                    Logger.Error($"Failed to process entry for path: { me.orig_path }. Error: { e }");
                }

                // Counts every entry taken from the queue, including failures and deferred
                // shortcuts. FsPump is the only thread that updates it.
                _fsProcessed++;
            }

            _fsCompletedEvent.Set();
        }

        private void RegistryPump()
        {
            foreach (var re in _regBuffer.GetConsumingEnumerable())
            {
                try
                {
                    // Entries with an empty key name are skipped. The continue leaves the try
                    // before the counter below runs, so these entries are not counted in
                    // _regProcessed.
                    if (string.IsNullOrEmpty(re.key_name))
                    {
                        Logger.Debug("Empty registry key name encountered");
                        continue;
                    }

                    lock (_regLock)
                    {
                        // A copy of re (RegistryEntry is a struct, and the foreach variable cannot be
                        // assigned). The rewrites below change this copy, which is what gets added.
                        var replacementRegEntry = re;

                        // A type-1 (string) DisplayName under an Uninstall key gets " (FlexApp)"
                        // appended. A null value_name (the key's default value) is not DisplayName.
                        if (re.data_type == (uint)CapFileStream.RegKind.String &&
                            string.Equals(re.value_name, "DisplayName", StringComparison.OrdinalIgnoreCase) &&
                            re.key_name.ToLower().Contains("windows\\currentversion\\uninstall"))
                        {
                            // Example: a DisplayName of Foo becomes Foo (FlexApp) plus a
                            // terminator, 14 UTF-16 characters, so data_size is 28 bytes.
                            var currentValue = re.data.StringFromBytes();

                            Logger.Debug($"Found uninstall display name entry: {currentValue}. Adding Flexapp identifier.");

                            currentValue += " (FlexApp)";
                            currentValue += "\0";

                            replacementRegEntry.data = Encoding.Unicode.GetBytes(currentValue);
                            replacementRegEntry.data_size = (ulong) Encoding.Unicode.GetByteCount(currentValue);
                        }

                        // Fix up user profile paths dynamically
                        if(re.data != null && re.data.Length > 0 &&
                            re.data_type == (uint)CapFileStream.RegKind.String && re.key_name.StartsWith("hkcu",StringComparison.OrdinalIgnoreCase))
                        {
                            var currentData = re.data.StringFromBytes();

                            var modData = currentData.Replace("++++%userprofile%++++", _regManager.CurrentUserProfilePath);

                            if (modData != currentData)
                            {
                                Logger.Info($"Replaced user profile token with current user profile value: "
                                            + $"{_regManager.CurrentUserProfilePath}. Updating target value.");

                                modData += "\0";
                                replacementRegEntry.data = Encoding.Unicode.GetBytes(modData);
                                replacementRegEntry.data_size = (ulong)Encoding.Unicode.GetByteCount(modData); 
                            }
                        }

                        // The manager may return a startup command for this entry. Commands are
                        // collected while the static lock is held, so pumps never add to
                        // StartupCommands at the same time.
                        _regManager.AddRegEntry(_currentCapFile, replacementRegEntry,
                            _capIndex, out var startupCommand, _allowedSession);

                        if (startupCommand != null)
                        {
                            Logger.Debug("Adding startup command: " + startupCommand.CommandLine);
                            StartupCommands.Add(startupCommand);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the message is logged, and a failed entry still advances the counter.
                    Logger.Error("Error handling registry path: " + re.key_name + ". Error: " + e.Message);
                }

                _regProcessed++;
            }

            _regCompletedEvent.Set();
        }
    }

    /// <summary>
    /// Exception for CAP handling, with an optional inner exception.
    /// </summary>
    internal class CapException : Exception
    {
        public CapException(string message) : base(message) { }
        public CapException(string message, Exception inner) : base(message, inner) { }
    }
}
