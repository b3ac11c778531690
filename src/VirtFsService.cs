/*
 * Runs as a Windows service that reacts to session logon, remote or console connect, and logoff.
 * On these events it updates the filesystem, registry and CAP managers and starts per-user bundle
 * launches. The constructor sets the working directory and turns on session-change and shutdown
 * notifications. OnStart runs the self-hosted web app on its own thread. OnStop stops the
 * managers, tells the host loop to end, disposes the disk shadow manager and, in Appstream mode,
 * removes each application the Appstream client reports. Three dictionaries keyed by session id
 * link a logon to its logoff: the user SID, the profile path and a cancellation source for pending
 * bundle launches.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using AppStream.ApplicationCatalogService.Model;
using Microsoft.Owin.Hosting;
using log4net;
using Ninject.Extensions.Logging;
using VirtFsService.Api;
using VirtFsService.Appstream;
using VirtFsService.Bundle;
using VirtFsService.Crypto;
using VirtFsService.Util;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualFs.DiskShadow;
using VirtFsService.VirtualReg;
using VirtFsService.Util.Native;

namespace VirtFsService
{
    public class VirtFsService : ServiceBase
    {
        /// <summary>
        /// A SID equal to this is treated as a lookup that found no real user: logon skips the
        /// profile step for it, console connect logs it, and the bundle thread looks the SID up
        /// again.
        /// </summary>
        private const string LOCAL_SYSTEM_SID = "S-1-5-18";
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Profile path per session id. It is filled at logon only for non-LocalSystem SIDs with a
        /// non-null path, and at logoff it is passed to DeleteReparseDirectory and then removed.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> _profileCache = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// User SID per session id. It is added at logon, read on console connect and removed at
        /// logoff so the FS manager can drop the user. TryAdd keeps the first SID if an id logs on
        /// twice without a logoff in between.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> _sidCache = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Cancelled at the session's logoff, so bundle launches still waiting for its explorer
        /// give up instead of launching into a later session that reuses the id.
        /// </summary>
        private readonly ConcurrentDictionary<int, CancellationTokenSource> _launchCancels = new ConcurrentDictionary<int, CancellationTokenSource>();
        private readonly ILogger _logger;
        private readonly IVirtualFsManager _fsManager;
        private readonly IBundleManager _bundleManager;
        private readonly ISelfHost _selfHost;
        private readonly IVirtualRegManager _regManager;
        private readonly ICapManager _capManager;
        private readonly IDiskShadowManager _diskShadowManager;

        /// <summary>
        /// SetWorkingDirectory runs before anything else so relative paths resolve beside the
        /// executable. The two Can flags must be set before the service runs, or OnSessionChange
        /// and OnShutdown are never called.
        /// </summary>
        public VirtFsService(ILogger logger,
            ISelfHost selfHost,
            IVirtualFsManager fsManager,
            IVirtualRegManager regManager,
            ICapManager capManager,
            IDiskShadowManager diskShadowManager,
            IBundleManager bundleManager)
        {
            // Set the working directory to same as our executable location.
            SelfHost.SetWorkingDirectory();
            _logger = logger;
            _selfHost = selfHost;
            _fsManager = fsManager;
            _regManager = regManager;
            _capManager = capManager;
            _diskShadowManager = diskShadowManager;
            _bundleManager = bundleManager;
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
            InitializeComponent();
        }

        /// <summary>
        /// A system shutdown goes through the same teardown as a stop request, including its fixed
        /// three-second wait.
        /// </summary>
        protected override void OnShutdown()
        {
            _logger.Info("Handling shutdown event.");
            OnStop();
            _logger.Info("Shutdown event completed.");
        }

        /// <summary>
        /// Each reason is handled synchronously on the service control thread. Only the explorer
        /// wait and the Appstream submittal move to background work.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    _logger.Debug($"Got user logon notification for newly created session: {changeDescription.SessionId}");
                    _regManager.HandleLogon(changeDescription.SessionId);
                    if (Properties.Settings.Default.AppstreamMode)
                    {
                        HandleAppstreamLogon(changeDescription);
                    }
                    _logger.Debug($"Looking up SID for session: {changeDescription.SessionId}");
                    // The SID is looked up here even in Appstream mode, where HandleAppstreamLogon
                    // has already done its own lookup for the same session.
                    var userSid = SessionUtil.GetUserSid((uint) changeDescription.SessionId);
                    _sidCache.TryAdd(changeDescription.SessionId, userSid);
                    // AddUser runs even when the lookup gave the LocalSystem SID. Only the profile
                    // step below is skipped for that case.
                    _fsManager.AddUser(userSid);

                    // A LocalSystem SID means no user was resolved, so no profile path is cached,
                    // and logoff later finds nothing to delete for this session.
                    if (!userSid.Equals(LOCAL_SYSTEM_SID))
                    {
                        _logger.Debug("Resolving profile image path value for user: " + userSid);
                        var profilePath = ProfileUtil.GetUserProfilePath(userSid);
                        _logger.Debug("Profile image path resolved to value: " + profilePath);
                        // A null path leaves the session out of the profile cache, which logoff
                        // then reports as nothing to do.
                        if (profilePath != null)
                        {
                            _profileCache.TryAdd(changeDescription.SessionId, profilePath);
                        }
                        else
                        {
                            _logger.Warn("Unable to locate user profile image path value for SID: " + userSid);
                        }
                    }
                    else
                    {
                        _logger.Warn($"Unable to get user SID for session: {changeDescription.SessionId}. " +
                                     "Automatic reparse management will be disabled for this session.");
                    }
                    // Called on every logon, even with the LocalSystem SID. The background thread
                    // retries the lookup once explorer appears in the session.
                    LaunchUserBundles(userSid, changeDescription.SessionId);
                    break;
                // A reconnect neither updates the caches nor adds the user. It only re-runs the
                // bundle launch, which first deletes the user's existing mounts again.
                case SessionChangeReason.RemoteConnect:
                    _logger.Debug($"Looking up SID for session: {changeDescription.SessionId}");
                    var sid = SessionUtil.GetUserSid((uint)changeDescription.SessionId);
                    _logger.Debug("Connected user SID: " + sid + ".");
                    LaunchUserBundles(sid, changeDescription.SessionId);
                    break;
                // Order here: remove the session from the FS and registry allow lists, cancel
                // pending launches, update each CAP, drop the cached user, then delete the profile
                // redirect.
                case SessionChangeReason.SessionLogoff:
                    _logger.Debug($"Got user logon notification for logged off session: {changeDescription.SessionId}");
                    _logger.Debug($"Removing session: {changeDescription.SessionId} from FS allowed session list.");
                    _fsManager.RemoveAllowedSession(changeDescription.SessionId);
                    _logger.Debug($"Removing session: {changeDescription.SessionId} from registry allowed session list.");
                    _regManager.RemoveAllowedSession(changeDescription.SessionId);
                    CancellationTokenSource launchCancel;
                    // Removing the source, not just cancelling it, means a later session that
                    // reuses this id gets a fresh one from GetOrAdd instead of a token that is
                    // already cancelled.
                    if (_launchCancels.TryRemove(changeDescription.SessionId, out launchCancel))
                    {
                        launchCancel.Cancel();
                    }
                    
					_logger.Debug("Updating active CAP list to reflect session logoff");
                    // The session is removed from every known CAP, whether or not it was ever
                    // allowed there.
                    foreach (var capInfo in _capManager.GetAllInfo())
                    {
                        _capManager.RemoveAllowedSession(capInfo.CapFilePath, changeDescription.SessionId);
                    }

                    string mappedSid;
                    // A session that logged on before the service started has no cached SID, so
                    // RemoveUser is skipped for it.
                    _sidCache.TryRemove(changeDescription.SessionId, out mappedSid);
                    _logger.Debug("Got SID: " + mappedSid + " from cache.");
                    if (!string.IsNullOrEmpty(mappedSid))
                    { 
                        _fsManager.RemoveUser(mappedSid);
                    }
                    string path;
                    // The entry is only read here and is removed after DeleteReparseDirectory
                    // returns, so it stays cached if that call throws.
                    _profileCache.TryGetValue(changeDescription.SessionId, out path);
                    if (path != null)
                    {
                        _logger.Debug("Removing any redirect for the path: " + path);
                        _fsManager.DeleteReparseDirectory(path);
                        _logger.Debug("Redirect for: " + path + " has been removed.");

                        _profileCache.TryRemove(changeDescription.SessionId, out _);
                    }
                    else
                    {
                        _logger.Debug($"Couldn't find profile information for session: {changeDescription.SessionId} in cache. " + 
                                      "Nothing to do.");
                    } 
                    break;
                // The cached SID is preferred; if there is none, a fresh lookup is used. If that
                // lookup gives LocalSystem, the launch still happens because the string is not
                // empty.
                case SessionChangeReason.ConsoleConnect:
                    string sidstr;
                    _sidCache.TryGetValue(changeDescription.SessionId, out sidstr);
                    if (string.IsNullOrEmpty(sidstr))
                    {
                        sidstr = SessionUtil.GetUserSid((uint)changeDescription.SessionId);
                        if (sidstr == LOCAL_SYSTEM_SID)
                        {
                            _logger.Debug($"Could not lookup user's SID for session: {changeDescription.SessionId}.");
                        }
                        
                    }
                    
					// The launch is skipped only when both the cache and the lookup give a null or
					// empty SID.
					if (!string.IsNullOrEmpty(sidstr))
                    {
                        _logger.Debug("Got console connect for user: " + sidstr + ".");
                        LaunchUserBundles(sidstr, changeDescription.SessionId);
                    }
                    break;
                default:
                    _logger.Debug($"Session change event happened: {changeDescription.Reason}");
                    break;
            }
        }

        /// <summary>
        /// Deletes the user's existing mounts synchronously, then launches bundles from a
        /// background thread once an explorer process exists in the session. The wait polls once a
        /// second until then, or ends without a launch when the session logs off.
        /// </summary>
        private void LaunchUserBundles(string userSid, int sessionId)
        {
            // GetOrAdd reuses the session's existing source, so repeated connects in one session
            // share one token, and all their waiting threads end at that session's logoff.
            var logoff = _launchCancels.GetOrAdd(sessionId, id => new CancellationTokenSource()).Token;
            // Mounts are deleted on the calling thread before any wait, so they are gone even if
            // the session logs off before explorer starts.
            var profileMounts = _bundleManager.GetBundles(userSid);
            foreach (var mountInfo in profileMounts)
            {
                _bundleManager.DeleteMount(mountInfo);
            }

            // Each call starts its own thread. A logon followed by a connect in the same session
            // therefore runs two waits, and each of them launches once explorer is found.
            var thread = new Thread(() =>
            {
                // Need to wait until we have an explorer process running in the user
                // session so no hope of processes like Calc.exe launching in the session without it.
                Process[] procs;
                do
                {
                    // WaitOne(1000) is both the delay and the logoff check. It returns true only
                    // once the token is cancelled, which ends the thread with no launch. The first
                    // explorer check comes after one second.
                    if (logoff.WaitHandle.WaitOne(1000))
                    {
                        return;
                    }
                    procs = Process.GetProcessesByName("explorer");
                } while (!procs.Any(proc => proc.SessionId == sessionId));

                // A SID that was LocalSystem gets one more lookup now that the user's shell is
                // running, and its result is used whatever it turns out to be.
                if (userSid.Equals(LOCAL_SYSTEM_SID, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Info("Attempting to resolve after waiting for explorer.");
                    // This reassigns the captured parameter, so the new SID is seen only inside
                    // this thread.
                    userSid = SessionUtil.GetUserSid((uint) sessionId);
                    _logger.Info("User SID after resolution: " + userSid + ".");
                }
                
                _logger.Info(
                    $"Launching bundle processes for user: {userSid} in user's session: {sessionId}.");
                _bundleManager.LaunchBundleProcesses(sessionId, userSid);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// One removal request is sent per application and user. A failed removal is logged as an
        /// error and the loop moves on to the next application.
        /// </summary>
        private void ClearAllAppstreamApps()
        {
            IAppstreamClient appstreamClient = new AppstreamClient();
            var userApps = appstreamClient.GetCurrentApplications();

            _logger.Debug($"Currently there are: {userApps.Count} Appstream applications deployed.");

            foreach (var userApp in userApps)
            {
                _logger.Debug("Issuing request to clear application: " + userApp.Item2.DisplayName +
                              " for user SID: " + userApp.Item1 + ".");

                // RemoveApps takes a list, so each application is wrapped on its own to get a
                // separate result for it.
                var appList = new System.Collections.Generic.List<Application>() {userApp.Item2};

                if (!appstreamClient.RemoveApps(userApp.Item1, appList))
                {
                    _logger.Error("Failed to remove application: " + userApp.Item2.DisplayName +
                                  " for user SID: " + userApp.Item1 + ".");
                }
                else
                {
                    _logger.Debug("Application: " + userApp.Item2.DisplayName + " removed for SID: " +
                                  userApp.Item1 + ".");
                }
            }
        }

        /// <summary>
        /// Submits the applications held in AppstreamManager.DelayedApplications for the user
        /// logging on. It does this on a Task, so the session-change handler returns without
        /// waiting.
        /// </summary>
        private void HandleAppstreamLogon(SessionChangeDescription changeDescription)
        {
            // If we get a logon notification in Appstream mode we want to make sure we activate anything
            // that we have delayed because of Appstream's limitations.
            _logger.Debug("Appstream mode detected. Activating any delayed applications because Appstream does not support system level assignemnts.");
            // With nothing delayed, the method returns before any SID lookup or background work.
            if (!AppstreamManager.DelayedApplications.Any())
            {
                _logger.Debug("No delayed applications present from system level assignments. Nothing to do.");
                return;
            }

            _logger.Debug("Delayed applications (machine assignments) located. Starting submittal to Appstream");

            var userSid = SessionUtil.GetUserSid((uint) changeDescription.SessionId);
            _logger.Debug($"Got user SID: {userSid} for session: {changeDescription.SessionId}");

            // ToList copies the collection at this point, so the task submits what existed at
            // logon. The delayed collection itself is left unchanged.
            var appList = AppstreamManager.DelayedApplications.ToList();

            // Set by the task and read by the continuation, which runs after the task ends. It
            // stays false unless AddApps returns true.
            var operationSucceeded = false;
            Task.Run(() =>
            {
                AppstreamManager.AppstreamPolicy.Execute(() =>
                {
                    //We call out to appstream on a background thread because of the IOWaits. Want it to 
                    //continuously process updates. 
                    if (new AppstreamClient().AddApps(userSid, appList))
                    {
                        _logger.Debug($"{appList.Count} applications submitted to Appstream successfully.");
                        operationSucceeded = true;
                    }
                    else
                    {
                        _logger.Error($"Appstream submittal of {appList.Count} applications failed.");
                    }
                });
            }).ContinueWith(task =>
            {
                // An exception that escapes the policy faults the task and is logged here.
                // Otherwise the flag reports whether AddApps succeeded.
                if (task.Exception != null)
                {
                    _logger.Error(string.Format("Error occurred in on boot Appstream submittal. Error: {0}",
                        task.Exception));
                }
                else
                {
                    _logger.Debug("Appstream submittal concluded. Success: " + operationSucceeded);
                }
            });
            _logger.Debug("Appstream submittal task started");
        }

        /// <summary>
        /// The host blocks in its poll loop, so it gets its own foreground thread and OnStart
        /// returns at once.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _logger.Info("Virtual FileSystem management service starting in service mode.");
            _logger.Info("Product version: " + Assembly.GetExecutingAssembly().GetName().Version);

            _logger.Info("Starting API host");
            var hostThread = new Thread(_selfHost.Start);
            hostThread.Start();
        }

        protected override void OnStop()
        {
            _logger.Info("Stop service request received");

            _logger.Info("Stopping FS manager.");
            // The FS and registry managers are stopped before the host is told to end.
            _fsManager.Stop(true);
            _logger.Info("FS manager stopped. Stopping registry manager.");
            _regManager.Stop(true);
            _logger.Info("Registry manager stopped. Stopping API host.");

            // This only asks the host loop to exit at its next one-second check; OnStop does not
            // wait for the web app to close.
            _selfHost.Stop = true;

            _logger.Info("Shutting down disk shadow manager.");
            (_diskShadowManager as IDisposable)?.Dispose();
            _logger.Info("Disk shadow manager shut down successfully");

            // Appstream applications are cleared only after the managers and the disk shadow
            // manager are shut down.
            if (Properties.Settings.Default.AppstreamMode)
            {
                _logger.Debug("Clearing Appstream Applications");
                ClearAllAppstreamApps();
                _logger.Debug("Appstream clear operations complete.");
            }

            _logger.Info("Waiting to let handler events flush through.");
            // A fixed three-second pause before returning to the service controller; nothing
            // specific is awaited.
            Thread.Sleep(3000);

            _logger.Info("Wait executed. Shutting down.");
        }

        /// <summary>
        /// Releases the components container created in InitializeComponent, then the base service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        /// <summary>
        /// Serves the Owin web app at the configured SiteUrl. Start blocks its calling thread until
        /// Stop becomes true.
        /// </summary>
        public class SelfHost : ISelfHost
        {
            private readonly ILogger _logger;
            private readonly ICertMgr _certMgr;

            public SelfHost(ILogger logger, ICertMgr certMgr)
            {
                _logger = logger;
                _certMgr = certMgr;
            }

            /// <summary>
            /// Set the working directory. 
            /// Owin tries to grab a ton of DLLs off of a relative file path.
            /// </summary>
            public static void SetWorkingDirectory()
            {
                // BaseDirectory ends with a separator, so GetDirectoryName only strips that
                // separator and returns the exe folder itself, for example C:\svc\ becomes C:\svc.
                var exeDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                if (exeDir != null)
                {
                    Directory.SetCurrentDirectory(exeDir);
                }
            }

            /// <summary>
            /// Set from another thread by OnStop or the console Stop, and polled by Start once a
            /// second.
            /// </summary>
            public bool Stop { get; set; }

            public void Start()
            {
                // The flag is cleared at the start, so a value set before Start begins does not
                // end the loop.
                Stop = false;
                _logger.Info("Starting service host.");
                _logger.Info("Service configuration complete.");

                // The WebApp handle is disposed when the loop ends, which stops listening at
                // SiteUrl. A startup failure throws on the host thread.
                using (WebApp.Start(Properties.Settings.Default.SiteUrl))
                {
                    while (!Stop)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }

            /// <summary>
            /// Because this is async void, callers cannot await it. Only a WebException is caught,
            /// and it is logged as a warning; the downloaded text is discarded.
            /// </summary>
            public async void Test()
            {
                try
                {
                    await new System.Net.WebClient().DownloadStringTaskAsync(new Uri(Properties.Settings.Default.SiteUrl));
                }
                catch (System.Net.WebException e)
                {
                    _logger.Warn("HTTP connection test failed for URL: " + Properties.Settings.Default.SiteUrl +
                                 ". If you are using SSL please check certificate configuration. Error: " + e.Message);
                }
            }

            /// <summary>
            /// Hands SSL setup to the certificate manager passed to the constructor.
            /// </summary>
            protected void SetupCerts()
            {
                _certMgr.SetupSsl();
            }

            protected void SetupDb()
            {
            }
            
        }

        /// <summary>
        /// Shared by the service and the console runner: Start blocks until Stop is set to true.
        /// </summary>
        public interface ISelfHost
        {
            bool Stop { get; set; }
            void Start();
            void Test();
        }
    }
}
