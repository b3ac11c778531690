/*
 * Serves the service's HTTP API under /api as Nancy routes that drive the virtual file system
 * manager, the registry manager, the CAP package manager and the capture-mode settings. Every
 * route is a lambda registered in the constructor, and they all share the injected managers and
 * one static MemoryStream that holds the last CAP built from captured entries. POST /capfiles
 * activates packages: one that is already active only has its session visibility widened, and each
 * new one is played on its own task and awaited. The startup commands from all of them are
 * returned as a single JSON list. DELETE /capfiles reverses activation while holding a lock on the
 * FS manager. Turning capture mode off rebuilds the cached CAP stream, and GET /capfile serves it,
 * building it first if none exists yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Win32;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VirtFsService.Appstream;
using VirtFsService.CapSupport;
using VirtFsService.Configuration;
using VirtFsService.Crypto;
using VirtFsService.ErrorHandling;
using VirtFsService.EventSource;
using VirtFsService.Model;
using VirtFsService.Properties;
using VirtFsService.Tasks;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualReg;

namespace VirtFsService.Api
{
    /// <summary>
    /// Nancy module whose constructor wires every /api route, plus the two session-refresh helpers
    /// and the CAP stream builder that those routes call.
    /// </summary>
    public class VirtFsManagerModule : NancyModule
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ICertMgr _certMgr;

        /// <summary>
        /// Injected collaborators kept for the route lambdas, which run long after the constructor
        /// has returned.
        /// </summary>
        private readonly VirtFsService.ISelfHost _selfHost;
        private readonly IAppstreamClient _appstreamClient;
        private readonly IVirtualFsManager _fsManager;
        private readonly IVirtualRegManager _regManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly ICapManager _capManager;
        private readonly IScheduledTaskManager _taskManager;


        /// <summary>
        /// Static, so it is shared across module instances and outlives each request. It stays null
        /// until UpdateCurrentCapStream first runs, and each later call replaces it.
        /// </summary>
        private static MemoryStream _currentCapStream;

        /// <summary>
        /// The base path "/api" prefixes every route below, so Get["/version"] answers GET
        /// /api/version.
        /// </summary>
        public VirtFsManagerModule(
            VirtFsService.ISelfHost selfHost,
            IAppstreamClient appstreamClient,
            ICertMgr certMgr,
            IVirtualFsManager fsManager,
            IVirtualRegManager regManager,
            IConfigurationManager configManager,
            ICapManager capManager,
            IScheduledTaskManager taskManager) :
                base("/api") // Api modules have URL based grouping via constructor.

        {
            _appstreamClient = appstreamClient;
            _certMgr = certMgr;
            _selfHost = selfHost;
            _fsManager = fsManager;
            _regManager = regManager;
            _capManager = capManager;
            _taskManager = taskManager;

            _configurationManager = configManager;

            // Runs after each route of this module, so every response here carries headers telling
            // clients and proxies not to cache it.
            After += ctx =>
                ctx.Response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");


            #region Service Management Config Endpoints

            // Stops the registry filter and then the FS filter. Per the log text, filtering stays
            // off until the service restarts.
            Get["/filters/off"] = _ =>
            {
                Logger.Debug("Turning registry filter off.");
                _regManager.StopFilter();

                Logger.Debug("Stopping FS filter.");
                _fsManager.Stop(true);

                Logger.Debug("Filters stopped. Service will need restart for filtering to resume.");
                return HttpStatusCode.OK;
            };

            // Stops only the native registry side through Stop(true), which is a different call
            // from the StopFilter used by /filters/off, and leaves the FS filter running.
            Get["/filters/registry/off"] = _ =>
            {
                Logger.Debug("Turning native registry filter off.");
                _regManager.Stop(true);
                return HttpStatusCode.OK;
            };

            #endregion

            Get["/activecapfiles"] = _ =>
                {
                    // The manager's hash code goes into the log so that entries written by
                    // different manager instances can be told apart.
                    Logger.Debug($"GET => /api/activecapfiles. Manager hash: {_capManager.GetHashCode()}");
                    // Serializes the info of all active CAPs and sends it as text, not through
                    // Response.AsJson.
                    var json = JsonConvert.SerializeObject(_capManager.GetAllInfo());
                    return Response.AsText(json);
                };

            #region GET

            Get["/capmetadata"] = _ =>
            {
                // Request.Query is dynamic, so path is dynamic as well. A missing key fails
                // IsNullOrEmpty and leads to the exception below.
                var path = Request.Query.path;
                if (string.IsNullOrEmpty(path))
                {
                    throw new VirtFsException("No path specified. Please specify path= as part of the query string.");
                }

                Logger.Debug($"Getting CAP metadata for path: {path}");
                CapMetadata md;

                // Backslashes become the platform separator for opening the file, and
                // FileMode.Open makes a missing file throw. The reader on the next line still
                // receives the path exactly as sent.
                using (var mmf = MemoryMappedFile.CreateFromFile(((string)path).Replace('\\', Path.DirectorySeparatorChar), FileMode.Open))
                using (var stream = mmf.CreateViewStream())
                {
                    // Reads the footer and metadata through the mapped view, and both mappings are
                    // disposed before md is serialized.
                    AdvancedCapReader.GetFooterAndMetadata(path, stream, out md);
                }

                Logger.Debug($"CAP metadata gotten. Metadata {md}");
                var result = JsonConvert.SerializeObject(md);
                Logger.Debug("Sending metadata back to requestor.");
                return Response.AsText(result);
            };


            Get["/entries"] = _ =>
                    {
                        Logger.Debug("Got Get to /entries.");
                        // Registry entries come from the native interface while it is started and
                        // from the managed registry manager otherwise, so the same route can
                        // report from either source.
                        var model = new EntryContainerModel
                                    {
                                            FsEntries = _fsManager.GetEntries(),
                                            RegEntries = NativeRegInterface.IsStarted()
                                                    ? _regManager.GetNativeRegEntries()
                                                    : _regManager.GetRegEntries()
                                    };

                        Logger.Debug($"Returning: {model.FsEntries.Count} fs entries and {model.RegEntries.Count} reg entries in a CAP file.");
                        var result = JsonConvert.SerializeObject(model);

                        return Response.AsText(result);
                    };

            Get["/reparse"] = _ =>
            {
                Logger.Debug("Got Get to /reparse.");

                var model = _fsManager.GetReparseRuleEntries();

                Logger.Debug($"Returning: {model.Count} fs reparse entries.");
                var result = JsonConvert.SerializeObject(model);

                return Response.AsText(result);
            };


            // Async route: the printer query runs on a pool thread, and only the printer list is
            // serialized while the driver list is dropped.
            Get["/printers", true] = async (c, ctx) =>
                    {
                        var json = string.Empty;
                        await Task.Run(() =>
                                {
                                    List<PrinterEntry> pentries;
                                    List<PrinterDriverEntry> pdentries;
                                    _regManager.GetPrinterEntries(out pentries, out pdentries);
                                    json = JsonConvert.SerializeObject(pentries);
                                }
                        );
                        // json keeps its empty initial value unless the task assigned it, and that
                        // case becomes an error response.
                        if (string.IsNullOrEmpty(json))
                        {
                            throw new VirtFsException("Unable to retrieve printers list. See log for details.");
                        }
                        return Response.AsText(json);
                    };


            Get["/regkeys"] = _ =>
                    {
                        Logger.Debug("Got Get to /entries.");
                        // Returns the registry keys known to the registry manager as JSON text.
                        var model = _regManager.GetRegKeys();

                        Logger.Debug($"Returning: {model.Count} reg keys");
                        var result = JsonConvert.SerializeObject(model);

                        return Response.AsText(result);
                    };


            // Serves the cached CAP stream, building it from the current entries only when none
            // has been cached yet. An existing stream is served as it is, even if entries have
            // changed since.
            Get["/capfile", true] = async (x, ct) =>
                    {
                        StreamResponse response = null;
                        await Task.Run(() =>
                                {
                                    Logger.Debug("Got GET to /api/capfile. Processing.");
                                    if (_currentCapStream == null)
                                    {
                                        Logger.Debug("Current CAP stream is not set. Retrieving.");
                                        List<PrinterEntry> printers;
                                        // Fills the static _currentCapStream. The printer list it
                                        // returns is not needed here.
                                        UpdateCurrentCapStream(out printers);
                                        if (_currentCapStream == null)
                                        {
                                            throw new VirtFsException("Failed to generate CAP stream. Check log for details.");
                                        }
                                        Logger.Debug("CAP stream updated.");
                                    }



                                    Logger.Debug("Returning CAP stream as attachment.");
                                    // The factory copies the cached bytes into a fresh
                                    // MemoryStream each time the body is written, so the cached
                                    // stream's position and lifetime are never handed to Nancy.
                                    response = new StreamResponse(() => new MemoryStream(_currentCapStream.ToArray()), "application/octet-stream");

                                });

                        if (response == null)
                        {
                            throw new VirtFsException("Failed to generate CAP file. Please see log for details.");
                        }

                        // Sent as a download named appinstall.cap.
                        return response.AsAttachment("appinstall.cap");
                    };

            Get["/capturemode"] = _ =>
            {
                // Returns the whole current configuration as JSON, including the AppstreamMode
                // flag read by POST /capfiles, not only the capture-mode settings.
                var cfg = _configurationManager.CurrentConfig;

                return Response.AsJson(cfg);
            };

            Get["/microisolationentries"] = _ =>
            {
                Logger.Debug("GET => /api/microisolationentries");

                var model = new EntryContainerModel();
                model.FsEntries = _fsManager.GetMicroIsolationEntries();
                model.RegEntries = _regManager.GetMicroIsolationEntries();

                Logger.Debug("Returning micro-isolated entries for FS and registry.");
                var result = JsonConvert.SerializeObject(model);

                return Response.AsText(result);
            };
            Get["/version"] = _ =>
            {
                // The version reported is that of the executing assembly, i.e. the one holding
                // this module.
                var vm = new VersionInfoModel
                {
                    Version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                };

                return Response.AsJson(vm, HttpStatusCode.OK);
            };

            #endregion

            #region POST

            Post["/capfiles"] = args =>
                    {
                        Logger.Debug($"POST CAPFILES HASH: {_fsManager.GetHashCode()}");
                        // Start time for the AppVirtualization_Time metric logged further down.
                        var start = DateTime.Now;
                        var result = string.Empty;
                        // Gathers startup commands from every CAP. Pool-thread tasks append to it,
                        // so every append takes a lock on the list.
                        var resultList = new List<StartupCommandModel>();
                        var cd = this.Bind<CapDescriptor>();

                        Logger.Debug("Got CAP descriptor in HTTP POST: " + JsonConvert.SerializeObject(cd));

                        // A descriptor without paths gets 204 and changes nothing.
                        if (cd.Paths == null || cd.Paths.Count == 0)
                        {
                            Logger.Warn("No CAP paths specified in call. Exiting.");
                            return HttpStatusCode.NoContent;
                        }

                        Logger.Debug($"Ignore dependencies flag value: {cd.IgnoreDependencies}");
                        Logger.Debug($"Session value (-1 means it is unset and package is available for all sessions): {cd.Session}");

                        // Per-session visibility applies only on a terminal server. Elsewhere the
                        // session is forced to -1, meaning visible to all sessions.
                        if (!_configurationManager.IsTerminalServer)
                        {
                            Logger.Debug("This machine is not a terminal server. Ignoring descriptor session value and allowing all sessions to view entries.");
                            cd.Session = -1;
                        }

                        if (!string.IsNullOrEmpty(cd.UserSid))
                        {
                            // Expects "S-", one digit, a number, then 1 to 15 more numbers
                            // separated by dashes. For example S-1-5-21-11-22-33-1001 matches:
                            // "21-", "11-", "22-" and "33-" fill the repeated group and "1001"
                            // closes it. A string that does not match is only logged, and the
                            // request goes on without changing CurrentUserSid.
                            var sidRegex = "^S-\\d-\\d+-(\\d+-){1,14}\\d+$";
                            if (!(Regex.IsMatch(cd.UserSid, sidRegex)))
                            {
                                Logger.Error("String passed is not a SID: " + cd.UserSid);
                            }

                            else
                            {
                                // Sets shared state on the registry manager, which applies to
                                // every later call that relies on CurrentUserSid, not just to this
                                // request.
                                _regManager.CurrentUserSid = cd.UserSid;
                            }
                        }

                        #region CAP File Parsing

                        var activations = new List<Task>();
                        foreach (var capPath in cd.Paths)
                        {
                            Logger.Debug($"Loading CAP from path: {capPath}. Manager hash: {_capManager.GetHashCode()}.");
                            // The reader is created before the already-active check because both
                            // branches below use it.
                            var reader = new AdvancedCapReader(capPath);

                            ActiveCapInfo info;

                            // Registers the path for this session. A non-null info is handled as
                            // an already active CAP.
                            _capManager.AddOrUpdateCapInfo(capPath, cd.Session, out info);

                            #region Already exists - refcount and answer its startup commands
                            if (info != null)
                            {
                                // A CAP already visible to all sessions (-1) has nothing to widen,
                                // so only its stored startup commands are returned.
                                if (info.AllowedSessions.Contains(-1))
                                {
                                    Logger.Warn($"CAP path: {capPath} is already active. Cowardly refusing to activate it.");
                                }
                                else
                                {
                                    Logger.Debug($"The CAP at path {capPath} is already active," +
                                                 $"but allowed session was specified. Expanding visibility to contain session: {cd.Session}");

                                    List<RegistryEntry> regList;
                                    List<MapEntry> mapList;
                                    List<ServiceEntry> services;
                                    List<PrinterDriverEntry> pdEntries;
                                    List<PrinterEntry> pEntries;

                                    // Reads the CAP's entries grouped by type. Only the maps and
                                    // the registry entries are used in this branch.
                                    reader.GetEntriesByType(out regList, out mapList, out services, out pdEntries, out pEntries);

                                    foreach (var map in mapList)
                                    {
                                        // Adds the requesting session to each mapped path so the
                                        // FS filter shows those files to it.
                                        _fsManager.AddAllowedSession(map.orig_path, cd.Session);
                                    }

                                    foreach (var reg in regList)
                                    {
                                        var re = reg;

                                        #region USER INSTALLED HIVES

                                        // With PersistUserSettings on, HKCU entries are added
                                        // again for this session so that the current user's hive
                                        // receives them. The prefix test ignores case.
                                        if (Settings.Default.PersistUserSettings && (reg.key_name.StartsWith("hkcu", StringComparison.InvariantCultureIgnoreCase)))
                                        {
                                            StartupCommandModel optCommand;

                                            if (reg.data != null && reg.data.Length > 0)
                                            {
                                                // Only REG_SZ values are scanned for the profile
                                                // token. Other value kinds are added unchanged.
                                                if (reg.data_type == (uint)RegistryValueKind.String)
                                                {
                                                    var str = StringUtil.StringFromBytes(reg.data);
                                                    var newStr = str.Replace("++++%userprofile%++++", _regManager.CurrentUserProfilePath);

                                                    if (newStr != str)
                                                    {
                                                        Logger.Info($"Replaced user profile token with current user profile value: {_regManager.CurrentUserProfilePath}. Updating target value.");
                                                        // Registry strings are stored with a null terminator
                                                        // in UTF-16. For example, a 20-character path plus
                                                        // the terminator is 21 characters, which gives 42
                                                        // bytes, and that becomes data_size.
                                                        newStr = $"{newStr}\0";
                                                        re.data = Encoding.Unicode.GetBytes(newStr);
                                                        re.data_size = (ulong)Encoding.Unicode.GetByteCount(newStr);
                                                    }
                                                }
                                            }

                                            _regManager.AddRegEntry(capPath, re, -1, out optCommand, cd.Session);
                                        }

                                        #endregion

                                        // Every registry key from the CAP, not just the HKCU ones,
                                        // becomes visible to the requesting session.
                                        _regManager.AddAllowedSession(reg.key_name, cd.Session);
                                    }

                                    // Asks the desktops of the new session to refresh, after a
                                    // delay. Sessions -1 and 0 are skipped inside RefreshSessions.
                                    RefreshSessions(cd.Session);
                                }

                                // The lock is needed because tasks started for earlier paths may
                                // be appending to resultList at the same moment.
                                lock (resultList) resultList.AddRange(info.StartupCommands);
                                // An already active CAP is never played again.
                                continue;
                            }
                            #endregion

                            // A new processor for each CAP, because its startup commands and LNK
                            // entries are read back after that CAP alone has been played.
                            var processor = new CapProcessor(_regManager, _fsManager, _taskManager, cd.Session, cd.SkipLinks);

                            #region Normal CAP parsing

                            // A CAP waits for the CAPs it depends on (CapProcessor.StartProcessing), and they may
                            // come later in the list: each CAP plays on a thread of its own.
                            activations.Add(Task.Run(() =>
                            {
                                // Plays the CAP into the managers. When IgnoreDependencies is
                                // false, it may block until the CAPs it depends on are active.
                                reader.Process(processor, cd.IgnoreDependencies);

                                lock (resultList) resultList.AddRange(processor.StartupCommands);

                                // Records the commands and the LNK paths against the CAP, so that
                                // a later request for the same CAP can answer with them, and only
                                // then marks it Activated.
                                _capManager.AddStartupCommands(capPath, processor.StartupCommands);

                                _capManager.AddLnkFiles(capPath, processor.LnkEntries.Select(entry => entry.orig_path).ToList());

                                _capManager.SetState(capPath, "Activated");

                                if (_configurationManager.CurrentConfig.AppstreamMode)
                                {
                                    // Appstream handling needs shortcuts, so a CAP without LNK
                                    // entries skips it.
                                    if (!processor.LnkEntries.Any())
                                    {
                                        Logger.Debug($"There were no LNK files found in CAP: {capPath}. Skipping Appstream processing.");
                                    }
                                    else
                                    {
                                        var lnkFiles = processor.LnkEntries.Select(x => x.orig_path).ToList();


                                        // Every shortcut is passed with session -1, whatever
                                        // session the descriptor asked for.
                                        var lnkFilesWithSessions = lnkFiles.Select(l => new Tuple<string, int>(l, -1)).ToList();
                                    // The elapsed time is measured from the start of the request,
                                    // so it covers all CAPs processed so far, not only this one.
                                    // These events are logged once for each CAP that reaches this
                                    // branch.
                                    double msElapsed = (DateTime.Now - start).TotalMilliseconds;
                                    EventLogEventSource.LogInstance.RequestStart(3, AppstreamConstants.LogTypes.AppVirtTime);
                                    EventLogEventSource.LogInstance.Log($"[Log] [AppVirtualization_Success] [Processed {cd.Paths.Count} CAP files. First one: {cd.Paths?.First()}]");
                                    EventLogEventSource.LogInstance.Metric($"[Metric] [AppVirtualization_Time] [{msElapsed}]");
                                    EventLogEventSource.LogInstance.RequestStop(3);


                                        // Hands the shortcuts, the start menu directory, the user
                                        // SID and the session to the Appstream client handling.
                                        AppstreamManager.HandleAppstream(_appstreamClient, cd.UserSid, _fsManager.StartMenuDir, lnkFilesWithSessions, cd.Session);



                                        // Fetches the info again so the LNK list can be attached
                                        // to it, and replaces the LNK paths stored for the CAP.
                                        _capManager.AddOrUpdateCapInfo(capPath, cd.Session, out info);
                                        if (info != null)
                                        {
                                            Logger.Debug($"Adding {lnkFiles.Count} LNK files to associate with CAP: {capPath}. First one: {lnkFiles.First()}");
                                            info.LnkFiles = lnkFiles;
                                        }
                                    }
                                }
                            }));

                            #endregion
                        }

                        // A CAP that fails answers at once: the CAPs waiting for it would wait on.
                        while (activations.Count > 0)
                        {
                            // WaitAny returns the index of a finished task. Waiting on that task
                            // rethrows its failure, so the first CAP to fault fails the whole
                            // request while the other tasks keep running.
                            var done = activations[Task.WaitAny(activations.ToArray())];
                            activations.Remove(done);
                            done.Wait();
                        }

                        #endregion

                        // Every activation has finished by this point, so resultList holds the
                        // commands of all CAPs.
                        Logger.Debug($"Returning list of startup commands from CAP to be executed in user context. {resultList.Count} commands in result.");
                        if (resultList.Count > 0)
                        {
                            var first = resultList.First().CommandLine;
                            Logger.Debug($"First command line: {first}");
                        }

                        // A request for a specific session refreshes that session's desktops again
                        // after all CAPs have been played.
                        if (cd.Session != -1)
                        {
                            RefreshSessions(cd.Session);
                        }

                        return Response.AsJson(resultList);
                    };

            Post["/reparse"] = _ =>
            {
                Logger.Info("Got POST to reparse API.");

                // Binds Path, TargetPath, JunctionMode and UserSid from the request body.
                var rp = this.Bind<VirtualFsEntry>();

                if (string.IsNullOrEmpty(rp.Path) ||
                    string.IsNullOrEmpty(rp.TargetPath))
                {
                    throw new VirtFsException("Please provide both Path fand TargetPath");
                }

                Logger.Info($"Adding reparse from: {rp.Path} => {rp.TargetPath}. Junction mode: {rp.JunctionMode}. User SID: {rp.UserSid}.");
                // A false result from the FS manager is reported as 304 instead of an error.
                if (!_fsManager.AddReparseDirectory(rp.Path, rp.TargetPath, rp.JunctionMode, rp.UserSid))
                {
                    Logger.Error("Reparse operation failed.");
                    return HttpStatusCode.NotModified;
                }

                Logger.Info("Reparse operation completed.");
                return HttpStatusCode.OK;
            };

            #endregion

            #region PUT

            Put["/capmetadata"] = _ =>
            {
                // updateModel?. also handles a binding that yields null, and that case goes to the
                // exception below.
                var updateModel = this.Bind<CapMetadataUpdateModel>();

                if (string.IsNullOrEmpty(updateModel?.CapFilePath) ||
                    updateModel.Metadata == null)
                {
                    throw new VirtFsException("Please provide both CAP file path for metadata update and metadata to write.");
                }

                Logger.Debug($"Got request to update metadata for CAP file: {updateModel.CapFilePath}. " +
                             $"Replacement metadata ID: {updateModel.Metadata.Id}. Dependent CAPS: {updateModel.Metadata.DependentCaps?.Count}");

                var writer = new AdvancedCapWriter();
                // Rewrites the metadata inside the CAP file at the given path. No active-CAP state
                // is changed.
                writer.UpdateCapMetadata(updateModel.CapFilePath, updateModel.Metadata);

                return HttpStatusCode.OK;
            };

            Put["/capturemode"] = x =>
                    {
                        Logger.Debug("Got Put to /capturemode.");
                        var captureMode = this.Bind<CaptureModeModel>();

                        // Enabling needs a redirect directory that already exists. Otherwise the
                        // request returns 304 and nothing is changed.
                        if (captureMode.Enabled)
                        {
                            if (string.IsNullOrEmpty(captureMode.RedirectPath) || !Directory.Exists(captureMode.RedirectPath.Replace('\\', Path.DirectorySeparatorChar)))
                            {
                                return HttpStatusCode.NotModified;
                            }

                            // Saves the setting first, then points FS writes at the redirect path
                            // and turns on registry capture.
                            _configurationManager.SetCaptureMode(captureMode.Enabled, captureMode.RedirectPath);
                            _fsManager.RedirectPath = captureMode.RedirectPath;
                            _regManager.CaptureMode = true;
                            Logger.Debug("Capture mode enabled.");
                        }
                        else
                        {
                            // Redirection and registry capture are switched off before the
                            // snapshot, so the CAP holds what was captured up to this point.
                            _fsManager.RedirectPath = string.Empty;
                            _regManager.CaptureMode = false;

                            Logger.Debug("Updating current CAP stream.");
                            List<PrinterEntry> printers;
                            // Rebuilds the cached CAP from the captured entries. It also returns
                            // the printers, which are then removed from the machine.
                            UpdateCurrentCapStream(out printers);

                            if (printers.Count > 0)
                            {
                                Logger.Debug("New printers were installed during capture. Uninstalling them.");
                                
                                foreach (var printer in printers)
                                {
                                    // A printer that fails to uninstall is logged, and the loop
                                    // goes on with the rest.
                                    try
                                    {
                                        Logger.Debug($"Uninstalling printer: {printer.printer_name}.");
                                        PrinterUtil.UninstallPrinter(printer.printer_name);
                                        Logger.Debug("Printer uninstalled.");
                                    }

                                    catch (Exception ex)
                                    {
                                        Logger.Error($"Failed to uninstall printer: {printer.printer_name}. Error: {ex.Message} You will have to uninstall it manually.");
                                    }
                                }
                            }                           

                            _configurationManager.SetCaptureMode(false, string.Empty);
                            // Flush stops both managers with false, unlike /filters/off, which
                            // passes true.
                            if (captureMode.Flush)
                            {
                                _fsManager.Stop(false);
                                _regManager.Stop(false);
                            }

                            Logger.Debug("Capture mode disabled.");
                        }

                        return HttpStatusCode.OK;
                    };

            Put["/currentuser"] = x =>
                    {
                        Logger.Debug("Got Put to /currentuser.");

                        // Validates the SID with the same pattern as POST /capfiles. Here, though,
                        // an empty SID returns 204 and a malformed one returns 304.
                        var currentUser = this.Bind<UserSidModel>();

                        if (string.IsNullOrEmpty(currentUser.Sid))
                        {
                            Logger.Error("Empty SID received.");
                            return HttpStatusCode.NoContent;
                        }

                        const string sidRegex = "^S-\\d-\\d+-(\\d+-){1,14}\\d+$";
                        if (!(Regex.IsMatch(currentUser.Sid, sidRegex)))
                        {
                            Logger.Error("String passed is not a SID: " + currentUser.Sid);
                            return HttpStatusCode.NotModified;
                        }

                        _regManager.CurrentUserSid = currentUser.Sid;

                        return HttpStatusCode.OK;
                    };

            #endregion

            #region DELETE

            Delete["/capfiles"] = _ =>
                    {
                        Logger.Debug($"DELETE CAPFILES HASH: {_fsManager.GetHashCode()}");
                        // The lock on the FS manager keeps two DELETE requests from reversing at
                        // the same time. It also blocks any other code that locks on the same
                        // object.
                        lock (_fsManager)
                        { 
                        
                            Logger.Debug("Got DELETE on endpoint /api/capfiles. Removing active CAPS matching supplied path(s).");
                            var cd = this.Bind<CapDescriptor>();

                            if (cd.Paths == null || !cd.Paths.Any())
                            {
                                // Unlike POST /capfiles, an empty path list here is an error, not
                                // a 204.
                                throw new VirtFsException("No CAP paths supplied for reverse operation.");
                            }

                            Logger.Debug("Got DELETE CAP Descriptor: " + JsonConvert.SerializeObject(cd));

                            var successfullyRemoved = new List<string>();

                            // Each path is reversed on its own. An exception skips the remaining
                            // steps for that path, leaves its CAP info registered and keeps it out
                            // of the response.
                            foreach (var path in cd.Paths)
                            {
                                try
                                {
                                    // Paths that are not active are skipped and are also left out
                                    // of the response.
                                    if (!_capManager.Contains(path))
                                    {
                                        Logger.Debug($"CAP path: {path} is not currently active, not reversing.");
                                        continue;
                                    }

                                    var cr = new AdvancedCapReader(path);

                                    List<RegistryEntry> regList;
                                    List<MapEntry> mapList;
                                    List<ServiceEntry> servicesList;
                                    List<PrinterDriverEntry> pdEntries;
                                    List<PrinterEntry> pEntries;

                                    cr.GetEntriesByType(out regList, out mapList, out servicesList, out pdEntries, out pEntries);

                                    // Registry entries are undone in the reverse of the order they
                                    // were played in.
                                    regList.Reverse();

                                    Logger.Debug($"Reverse playing CAP path: {path}. Maps: {mapList.Count}, " +
                                                 $"Regs: {regList.Count}, Services: {servicesList.Count}, Printers: {pEntries.Count} w/ {pdEntries.Count} drivers.");

                                    Logger.Debug($"Terminating processes relating to CAP path: {path}");

                                    // fsManager and regManager are the constructor parameters
                                    // captured by the lambda, which are the same instances held in
                                    // _fsManager and _regManager.
                                    fsManager.TerminateProcessesForCapPath(path);

                                    Logger.Debug("Processes terminated. Cleaning up services");

                                    // Processes were terminated just before, so the services and
                                    // files below can be removed.
                                    regManager.UninstallServices(servicesList);

                                    Logger.Debug("Service cleanup complete. Uninstalling printers.");
                                    // A printer that fails to uninstall throws to the catch for
                                    // the whole path, so the FS entries and registry keys of that
                                    // CAP stay in place.
                                    foreach (var printer in pEntries)
                                    {
                                        Logger.Debug($"Uninstalling printer: {printer.printer_name}");
                                        PrinterUtil.UninstallPrinter(printer.printer_name);

                                        Logger.Debug($"Printer: {printer.printer_name} uninstalled.");
                                    }

                                    Logger.Debug("Printers uninstalled. Removing FS entries");
                                    fsManager.RemoveEntries(path);

                                    Logger.Debug("FS entries removed.");


                                    Logger.Debug("Cleaning up classes registry locations");
                                    // Only the Classes keys under HKCU and HKLM, plus any key
                                    // whose name contains "Uninstall", are cleaned up explicitly.
                                    // The Contains test is case-sensitive.
                                    foreach(var re in regList.Where(re => re.key_name.StartsWith("hkcu\\Software\\Classes", StringComparison.InvariantCultureIgnoreCase) ||
                                                                         re.key_name.StartsWith("hklm\\Software\\Classes", StringComparison.InvariantCultureIgnoreCase) ||
                                                                         re.key_name.Contains("Uninstall")))
                                    {
                                        Logger.Debug($"Cleaning up registry entry for key: {re.key_name}.");
                                        regManager.CleanupKey(re);
                                    }

                                    Logger.Debug($"Cleanup completed for CAP: {path}");

                                    // The CAP info is removed only after every step has succeeded,
                                    // so a failed path can be tried again.
                                    _capManager.RemoveInfo(path);
                                    successfullyRemoved.Add(path);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error($"Failed to process reverse play for CAP: {path}. Error: {ex}");
                                }
                            }

                            // The response lists only the paths that were fully reversed.
                            var result = JsonConvert.SerializeObject(successfullyRemoved);

                            return Response.AsText(result);


                        }
                    };


            Delete["/virtualfs/{guid}"] = x =>
                    {
                        Logger.Debug("Got Delete to /virtualfs");
                        // The guid comes from the route segment, and an unknown id returns 404.
                        var entry = _fsManager.GetById(x.guid);

                        if (entry != null)
                        {
                            _fsManager.RemoveEntry(entry);
                        }

                        else
                        {
                            return HttpStatusCode.NotFound;
                        }

                        return HttpStatusCode.OK;
                    };


            Delete["/reparse"] = _ =>
            {
                // Only Path is needed to delete the reparse directory, and any TargetPath in the
                // body is ignored.
                var entry = this.Bind<VirtualFsEntry>();

                if (string.IsNullOrEmpty(entry.Path))
                {
                    throw new VirtFsException("Please provide Path");
                }

                _fsManager.DeleteReparseDirectory(entry.Path);

               return HttpStatusCode.OK;
            };

            #endregion
        }

        /// <summary>
        /// Waits for the configured interval on a pool thread and then refreshes hidden items for
        /// all the listed sessions. The caller does not wait for it.
        /// </summary>
        private static void RefreshSessions(List<int> allowedSessions)
        {
            Task.Run(() =>
            {

                // The event is never set, so WaitOne serves as a delay of RefreshWaitIntervalMs.
                var mre = new ManualResetEvent(false);
                Logger.Debug("Issuing refresh call to update user's desktops");

                mre.WaitOne(Settings.Default.RefreshWaitIntervalMs);
                RefreshUtil.RefreshHiddenItems(allowedSessions);

                Logger.Debug("Refresh call operations completed.");
            });
            
        }

        /// <summary>
        /// Fire-and-forget refresh for one session. -1 (all sessions) and 0 are skipped, so a
        /// request for session 3 refreshes only session 3 after the delay.
        /// </summary>
        private static void RefreshSessions(int newSession)
        {
            if (newSession == -1)
            {
                Logger.Debug("Session refresh is not required for all session value.");
                return;
            }

            if (newSession == 0)
            {
                Logger.Debug("Not refreshing sessions for session 0.");
                return;
            }

            Task.Run(() =>
            {

                var mre = new ManualResetEvent(false);
                Logger.Debug("Issuing refresh call to update user's desktops");

                mre.WaitOne(Settings.Default.RefreshWaitIntervalMs);
                RefreshUtil.RefreshHiddenItems(newSession);

                Logger.Debug("Refresh call operations completed.");
            });

        }

        /// <summary>
        /// Builds a CAP from what the managers hold now: FS entries, managed registry entries (not
        /// native ones), services, printers and printer drivers. It stores the result in the static
        /// stream and hands the printers back through capPrinters.
        /// </summary>
        private void UpdateCurrentCapStream(out List<PrinterEntry> capPrinters)
        {
            var container = new EntryContainerModel();
            container.FsEntries = _fsManager.GetEntries();
            container.RegEntries = _regManager.GetRegEntries();

            List<RegistryEntry> capReg;
            List<MapEntry> capMaps;
            var capServices = _regManager.GetServiceEntries();
            List<PrinterDriverEntry> capPrinterDrivers;
            _regManager.GetPrinterEntries(out capPrinters, out capPrinterDrivers);

            Logger.Debug($"Got {capPrinters.Count} printer entries and {capPrinterDrivers.Count} printer driver entries.");

            // Converts the container's entries into the registry and map lists that the CAP writer
            // takes.
            container.ExportCapEntries(out capReg, out capMaps);

            var writer = new AdvancedCapWriter();
            // Replaces any stream cached earlier. GET /capfile serves it from now on.
            _currentCapStream = writer.CreateFromEntries(capReg, capMaps, capServices, capPrinters, capPrinterDrivers);
        }
    }
}
