/*
 * Exposes HTTP endpoints under /api that create, list, clean up and remove shortcut records, each
 * tied to a package path, and track which sessions may see those shortcuts. POST binds a JitCut
 * from the request body, creates the .lnk files and their parent directories, and stores the
 * record in a static dictionary keyed by package path. In Appstream mode it also registers the
 * shortcuts as applications for an active user and remembers them under the record's Id. It then
 * adds the caller's session to the record and to the file system manager's cloaked paths, and
 * schedules a delayed desktop refresh. DELETE and the clean-request endpoint find the record by
 * package path, remove the shortcut entries and recorded directories, and unregister the Appstream
 * applications; only DELETE drops the record itself.
 */
using AppStream.ApplicationCatalogService.Model;
using log4net;
using Microsoft.Win32;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using VirtFsService.Appstream;
using VirtFsService.Configuration;
using VirtFsService.ErrorHandling;
using VirtFsService.EventSource;
using VirtFsService.Model;
using VirtFsService.Properties;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using VirtFsService.VirtualFs;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using VirtFsService.VirtualReg;
using System.ServiceProcess;

namespace VirtFsService.Api
{
    /// <summary>
    /// Nancy module whose routes are all registered in the constructor; any state that must outlive
    /// a single request is kept in the two static dictionaries below.
    /// </summary>
    public class JitCutModule : NancyModule
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IConfigurationManager _configManager;
        private readonly IVirtualFsManager _fsManager;
        private readonly IAppstreamClient _appstreamClient;

        /// <summary>
        /// Records keyed by PackagePath with case-insensitive comparison, so C:\Pkg and c:\pkg name
        /// the same record; being static, it is shared by every instance of the module.
        /// </summary>
        private static readonly ConcurrentDictionary<string, JitCut> JitCuts =
            new ConcurrentDictionary<string, JitCut>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Applications registered with Appstream for a record, keyed by the record's Id rather
        /// than its path; written only by POST in Appstream mode and read by DELETE and clean
        /// requests to unregister them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<Application>> AddedApplications =
            new ConcurrentDictionary<string, List<Application>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each route lambda captures the injected services, so a handler uses the instances that
        /// were passed to the module that registered it.
        /// </summary>
        public JitCutModule(IVirtualFsManager fsManager, IConfigurationManager configManager, IAppstreamClient appstreamClient)
            : base("/api")
        {
            _appstreamClient = appstreamClient;

            _configManager = configManager;
            _fsManager = fsManager;

            Get["/sessioninfo"] = _ =>
            {
                var sessionId = Request.Query.sessionid;
                // The sessionid query value is cast straight to uint, and the SID for that session
                // is returned JSON-encoded, so the body is a quoted string.
                var sidString = SessionUtil.GetUserSid((uint)sessionId);
                return JsonConvert.SerializeObject(sidString);
            };

            Get["/jitcuts"] = _ =>
                                  {
                                      // Copies the current values into a list, so serialization
                                      // works on a snapshot; unlike the mutating handlers, this
                                      // one takes no lock.
                                      var jitCutHashes = JitCuts.Values.ToList();
                                      var response = JsonConvert.SerializeObject(jitCutHashes);
                                      return Response.AsText(response);
                                  };

            Delete["/jitcuts"] = _ =>                                     
                                     {
                                         // The hash code identifies which file system manager
                                         // instance this request locks on; the lock serializes
                                         // only the requests that share that instance.
                                         Logger.Debug($"DELETE JITCUTS HASH: {_fsManager.GetHashCode()}");
                                         lock (_fsManager)
                                         {
                                             var jitCutModel = this.Bind<JitCut>();
                                             var jitCutJson = JsonConvert.SerializeObject(jitCutModel);

                                             Logger.Debug("DELETE => /api/jitcuts with model: " + jitCutJson);

                                             // PackagePath is the lookup value; without it the
                                             // request is rejected by throwing before any state is
                                             // touched.
                                             if (string.IsNullOrEmpty(jitCutModel.PackagePath))
                                             {
                                                 throw new VirtFsException("Please provide the 'PackagePath' in the JitCut model.");
                                             }

                                             // Scans every record for a case-insensitive
                                             // PackagePath match; with no match, FirstOrDefault
                                             // yields a default pair with a null key and value,
                                             // which the next check detects.
                                             var match = JitCuts.ToList().FirstOrDefault(j => j.Value.PackagePath.Equals(jitCutModel.PackagePath, StringComparison.OrdinalIgnoreCase));
                                             if (match.Equals(default(KeyValuePair<string, JitCut>)))
                                             {
                                                 Logger.Debug("Couldn't locate a JitCut matching package path: " + jitCutModel.PackagePath + ".");
                                                 return HttpStatusCode.NotFound;
                                             }

                                             Logger.Debug("Removing FS entries for shortcut file(s).");
                                             // Shortcuts are handled in ascending order of their
                                             // CleanupDirs count, so counts 2, 0 and 1 are
                                             // processed as 0, 1 and 2.
                                             foreach (var shortcutInfo in match.Value.Shortcuts.OrderBy(info => info.CleanupDirs.Count))
                                             {
                                                 // Shortcuts already marked Cleaned by a clean
                                                 // request are skipped, so their entries and
                                                 // directories are not removed a second time.
                                                 if (shortcutInfo.Cleaned)
                                                 {
                                                     Logger.Debug($@"Shorcut: {shortcutInfo.ShortcutLocation} has already been cleaned up. Skipping.");
                                                     continue;
                                                 }
                                                 // The shortcut's entry is removed from the virtual
                                                 // file system before its recorded directories are
                                                 // deleted from disk.
                                                 _fsManager.RemoveEntry(new VirtualFsEntry() { Path = shortcutInfo.ShortcutLocation });

                                                 foreach (var dir in shortcutInfo.CleanupDirs)
                                                 {
                                                     try
                                                     {
                                                         Logger.Debug("Cleaning up directory: " + dir);
                                                         // Recursive delete. An IOException, which includes a
                                                         // directory that no longer exists, is logged and the
                                                         // loop moves on to the next directory; other
                                                         // exception types leave the handler.
                                                         Directory.Delete(dir, true);
                                                         Logger.Debug("Deleted directory: " + dir);
                                                     }
                                                     catch (IOException ioEx)
                                                     {
                                                         Logger.Error($"Failed to delete created directory: {dir}. Error: {ioEx}");
                                                     }
                                                 }
                                             }

                                             Logger.Debug("JITcut Fs entries removed. Cleaning up");

                                             // AppStream handling.
                                             if (_configManager.CurrentConfig.AppstreamMode)
                                             {
                                                 Logger.Debug("Cleaning up JITCut shortcuts from Appstream.");
                                                 List<Application> addedApps;
                                                 // If no entry exists for the record's Id,
                                                 // TryGetValue leaves addedApps null and nothing is
                                                 // unregistered.
                                                 AddedApplications.TryGetValue(match.Value.Id, out addedApps);

                                                 if (null == addedApps)
                                                 {
                                                     Logger.Debug("No applications found to remove from Appstream.");
                                                 }
                                                 else
                                                 {
                                                     Logger.Debug($@"Removing: {addedApps.Count} applications from Appstream.");
                                                     // Unregisters the applications for the SID stored on
                                                     // the record when it was created, not for the
                                                     // caller; the AddedApplications entry itself is
                                                     // kept.
                                                     AppstreamManager.RemoveApps(_appstreamClient, match.Value.UserSid, addedApps);
                                                 }
                                             }

                                             JitCut jc;
                                             // Removes the record under its own PackagePath, which
                                             // is its key; the removed record, with the Cleaned
                                             // flags it had, becomes the JSON response.
                                             JitCuts.TryRemove(match.Value.PackagePath, out jc);
                                             var removedJitCutJson = JsonConvert.SerializeObject(jc);
                                             return Response.AsText(removedJitCutJson);
                                         }
                                     };

            Post["/jitcuts"] = _ =>
                                   {
                                       Logger.Debug($"POST JITCUTS HASH: {_fsManager.GetHashCode()}");
                                       lock (_fsManager)
                                       {
                                           var jitCutModel = this.Bind<JitCut>();
                                           // S-1-5-18 is the well-known LocalSystem SID; it stays
                                           // the SID, and -1 stays the session id, unless
                                           // Appstream mode finds an active user session.
                                           var sid = "S-1-5-18";
                                           var sessionIdJit = -1;
                                           // Start time for the Appstream timing metric, which is
                                           // logged after the shortcuts are created.
                                           var handleAppstreamTime = DateTime.Now;

                                           if (!string.IsNullOrEmpty(jitCutModel.TargetBinary))
                                           {
                                               // Command line App Virtualization; bundle mode. User Assignment Mode target binary. Update JitCut with new pass through.
                                               Logger.Debug($"Target binary: {jitCutModel.TargetBinary} passed. Bundle mode activated.");
                                               // In bundle mode the target binary replaces the
                                               // package path, so the record is stored under the
                                               // binary's path and later requests must use that
                                               // path to find it.
                                               jitCutModel.PackagePath = jitCutModel.TargetBinary;
                                           }

                                           // The raw query value stays dynamic here; it is
                                           // overwritten on non-terminal servers and parsed as an
                                           // int further down.
                                           var sessionId = Request.Query.sessionid;
                                           Logger.Debug($"Session id received on query string: {sessionId}.");

                                           Logger.Debug("JITCut information received: " + JsonConvert.SerializeObject(jitCutModel));
                                           if (_configManager.CurrentConfig.AppstreamMode)
                                           {
                                               // Get SID of user in session.
                                               Logger.Debug("Getting session list");
                                               var sessions = SessionUtil.ListSessions();
                                               Logger.Debug($@"Session list gotten. Found: {sessions.Count} active sessions");

                                               // Session ID, SID
                                               var userSidList = new List<Tuple<string, int>>();
                                               foreach (var sessionInfo in sessions)
                                               {
                                                   // Only sessions with an id from 1 to 6553 are
                                                   // considered; session 0 is skipped, and so is any
                                                   // session not in the WTSActive state.
                                                   if (0 != sessionInfo.SessionId && sessionInfo.SessionId <= 6553)
                                                   {
                                                       if (WTSConnectState.WTSActive != sessionInfo.State)
                                                       {
                                                           Logger.Debug($"Session id: {sessionInfo.SessionId} is not currently active. Skipping.");
                                                           continue;
                                                       }

                                                       var userSid = SessionUtil.GetUserSid((uint)sessionInfo.SessionId);
                                                       Logger.Debug($@"Found user SID: {userSid} in session: {sessionInfo.SessionId}");
                                                       // A session whose user resolves to the LocalSystem
                                                       // SID is dropped, so only real user sessions are
                                                       // candidates.
                                                       if (userSid.Equals("S-1-5-18", StringComparison.OrdinalIgnoreCase))
                                                       {
                                                           continue;
                                                       }

                                                       userSidList.Add(new Tuple<string, int>(userSid, sessionInfo.SessionId));
                                                   }
                                               }

                                               // The longest SID string wins, and because
                                               // OrderByDescending is stable, ties go to the
                                               // session listed first. For example, SIDs of 40 and
                                               // 46 characters pick the 46-character one and its
                                               // session id.
                                               userSidList = userSidList.OrderByDescending(s => s.Item1.Length).ToList();
                                               if (userSidList.Any())
                                               {
                                                   sid = userSidList.First().Item1;
                                                   sessionIdJit = userSidList.First().Item2;
                                                   Logger.Debug($@"User SID for Appstream: {sid}. Session ID: {sessionIdJit}");
                                               }
                                           }

                                           // Services run on session 0.
                                           if (!_configManager.IsTerminalServer)
                                           {
                                               Logger.Debug("Machine is not a terminal server. Allowing all sessions for JitCuts.");
                                               // Replacing the query value with "-1" makes the
                                               // session handling below work with -1 instead of the
                                               // caller's session.
                                               sessionId = "-1";
                                           }

                                           var jitCutJson = JsonConvert.SerializeObject(jitCutModel);
                                           Logger.Debug("Received JITcut data via HTTP POST => " + jitCutJson);

                                           if (string.IsNullOrEmpty(jitCutModel.PackagePath))
                                           {
                                               throw new VirtFsException("Please provide 'PackagePath' as part of JitCut data.");
                                           }

                                           JitCut existingJitCut;
                                           // A stored record is reused only when no target binary
                                           // was sent. A bundle-mode request always builds a fresh
                                           // record, and that record replaces any stored one under
                                           // the same path.
                                           JitCuts.TryGetValue(jitCutModel.PackagePath, out existingJitCut);
                                           if (null != existingJitCut && string.IsNullOrEmpty(jitCutModel.TargetBinary))
                                           {
                                               Logger.Debug("Located an existing JITCut entry matching package path: " + jitCutModel.PackagePath + ".");
                                               // When a record is reused, no shortcuts are
                                               // recreated, no new Id is made and Appstream is not
                                               // called again. From here on jitCutModel is the
                                               // stored instance, so the session changes below
                                               // modify the record in JitCuts directly.
                                               jitCutModel = existingJitCut;
                                           }
                                           else
                                           {
                                               // A new Id is made for each created record and
                                               // becomes its key in AddedApplications.
                                               jitCutModel.Id = Guid.NewGuid().ToString();
                                               jitCutModel.UserSid = sid;

                                               // Holds (location, icon index) pairs in the same
                                               // order as the record's Shortcuts list; they are
                                               // passed to Appstream registration below.
                                               var shortcutInfoList = new List<Tuple<string, int>>();

                                               // The loop index is passed to bundle-mode shortcuts
                                               // as --index, so the order of shortcuts in the
                                               // request matters.
                                               for (var iter = 0; iter < jitCutModel.Shortcuts.Count; iter++)
                                               {
                                                   var shortcutInfo = jitCutModel.Shortcuts[iter];
                                                   Logger.Debug("Creating shortcut at path: " + shortcutInfo.ShortcutLocation);

                                                   var parent = Path.GetDirectoryName(shortcutInfo.ShortcutLocation);
                                                   // A location with no directory part, such as a bare
                                                   // file name or a drive root, aborts the whole
                                                   // request. Shortcuts created earlier in this loop
                                                   // stay on disk, and the record is not stored.
                                                   if (string.IsNullOrEmpty(parent))
                                                   {
                                                       throw new VirtFsException("Unable to get parent directory for path: " +
                                                                                 shortcutInfo.ShortcutLocation + ".");
                                                   }

                                                   Logger.Debug("Creating parent directory: " + parent + ".");
                                                   // The directories returned here are stored on the
                                                   // shortcut and deleted recursively at cleanup, in
                                                   // the order listed.
                                                   shortcutInfo.CleanupDirs = DirectoryUtil.CreatePath(parent);

                                                   if (string.IsNullOrEmpty(jitCutModel.TargetBinary))
                                                   {
                                                       // BaseDirectory ends in a separator, so the first
                                                       // GetDirectoryName only trims it and the next two
                                                       // climb two levels. For example, C:\A\B\C\ becomes
                                                       // C:\A\B\C, then C:\A\B, then C:\A, which is the
                                                       // folder the shortcut expects JitCut.exe in.
                                                       var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                                                       baseDir = Path.GetDirectoryName(baseDir);
                                                       baseDir = Path.GetDirectoryName(baseDir);
                                                       baseDir = Path.GetDirectoryName(baseDir);

                                                       // The shortcut runs JitCut.exe with the quoted
                                                       // package path and the icon index. With package
                                                       // C:\Pkg\app.vhdx and icon index 2, the arguments
                                                       // are "C:\Pkg\app.vhdx" 2.
                                                       ShortcutUtil.CreateShortcut(shortcutInfo.ShortcutLocation, null,
                                                                                   baseDir,
                                                                                   "JitCut.exe",
                                                                                   string.Format("\"{0}\" {1}",
                                                                                                 jitCutModel.PackagePath,
                                                                                                 shortcutInfo.IconIndex),
                                                                                   shortcutInfo.IconLocation,
                                                                                   shortcutInfo.IconIndex,
                                                                                   "Created by ProfileUnity™");
                                                       shortcutInfoList.Add(new Tuple<string, int>(
                                                                                shortcutInfo.ShortcutLocation,
                                                                                shortcutInfo.IconIndex));

                                                   }
                                                   else
                                                   {
                                                       // Bundle-mode shortcuts point straight at the target
                                                       // binary, split into folder and file name. For the
                                                       // second shortcut with TargetArgs -x, the parameters
                                                       // become --index 1 -x.
                                                       var targetFolder = Path.GetDirectoryName(jitCutModel.TargetBinary);
                                                       var targetFile = Path.GetFileName(jitCutModel.TargetBinary);
                                                       var targetParameters = string.Format("--index {0}", iter);
                                                       if (!string.IsNullOrEmpty(jitCutModel.TargetArgs))
                                                       {
                                                           Logger.Debug("Got target arguments: " + jitCutModel.TargetArgs + ".");
                                                           targetParameters += " " + jitCutModel.TargetArgs;
                                                       }
                                                       else
                                                       {
                                                           Logger.Debug("Didn't get additional target arguments in the request.");
                                                       }
                                                       ShortcutUtil.CreateShortcut(shortcutInfo.ShortcutLocation, null, targetFolder,
                                                                                   targetFile,
                                                                                   targetParameters,
                                                                                   shortcutInfo.IconLocation,
                                                                                   shortcutInfo.IconIndex,
                                                                                   "Created by FlexApp One™");
                                                       shortcutInfoList.Add(new Tuple<string, int>(
                                                                                shortcutInfo.ShortcutLocation,
                                                                                shortcutInfo.IconIndex));
                                                   }
                                               }

                                               Logger.Debug($"Shortcut(s) created. Adding JitCut metadata to collection.");

                                               // The record is stored only after every shortcut was
                                               // created, and the indexer overwrites any record
                                               // already stored under this path.
                                               JitCuts[jitCutModel.PackagePath] = jitCutModel;

                                               // AppStream
                                               if (_configManager.CurrentConfig.AppstreamMode)
                                               {
                                                   // Time elapsed since the request began processing,
                                                   // reported as the virtualization time metric.
                                                   var ms = (DateTime.Now - handleAppstreamTime).TotalMilliseconds;
                                                   // RequestStart and RequestStop with the same id, 5,
                                                   // bracket the log and metric events.
                                                   EventLogEventSource.LogInstance.RequestStart(5, AppstreamConstants.LogTypes.AppVirtTime);
                                                   // The message shows the first shortcut's Target, or
                                                   // empty text when the list is empty, because the
                                                   // null-conditional result is interpolated as
                                                   // nothing.
                                                   EventLogEventSource.LogInstance.Log($@"[Log] [AppVirtualization_Success] [Processed JITCut w/ {jitCutModel.Shortcuts.Count} shortcuts. First one: {jitCutModel.Shortcuts?.FirstOrDefault()?.Target}.]");
                                                   EventLogEventSource.LogInstance.Metric($@"[Metric] [AppVirtualization_Time] [{ms}]");
                                                   EventLogEventSource.LogInstance.RequestStop(5);
                                                   // Registration uses the SID and session picked from
                                                   // the active sessions, or LocalSystem and -1 when
                                                   // none qualified.
                                                   var addedApps = AppstreamManager.HandleAppstream(_appstreamClient, sid,
                                                                                                    _fsManager.StartMenuDir,
                                                                                                    shortcutInfoList, sessionIdJit);
                                                   // The Id was just generated, so TryAdd has no
                                                   // earlier entry to keep, and the list is stored for
                                                   // later unregistration.
                                                   AddedApplications.TryAdd(jitCutModel.Id, addedApps);
                                               }
                                           }

                                           // This is meant to actively track the user session in which the JITcut was executed and then cloak the shortcut (granting view access to the user in session).
                                           var sessionIdString = (string)sessionId;
                                           // With no session value, the record's allowed sessions
                                           // and the cloaked paths are left as they are.
                                           if (!string.IsNullOrEmpty(sessionIdString))
                                           {
                                               var intSessionId = 0;
                                               var parseSuccess = int.TryParse(sessionIdString, out intSessionId);
                                               // A value that is not numeric is logged and skipped;
                                               // the request still succeeds and returns the record.
                                               if (!parseSuccess)
                                               {
                                                   Logger.Error($"Failed to parse INT value: {sessionIdString}. Could not update session list.");
                                               }
                                               else
                                               {
                                                   // Cloaking and the first refresh happen only the
                                                   // first time a session is added to this record;
                                                   // repeat requests for the same session skip them.
                                                   if (!jitCutModel.AllowedSessions.Contains(intSessionId))
                                                   {
                                                       Logger.Debug($"Adding allowed session: {intSessionId} to JIT with package path: {jitCutModel.PackagePath}");
                                                       jitCutModel.AddSession(intSessionId);

                                                       foreach (var info in jitCutModel.Shortcuts)
                                                       {
                                                           Logger.Debug($"Adding allowed session: {intSessionId} to cloaked file: {info.ShortcutLocation}.");
                                                           // Each shortcut path is registered with the file
                                                           // system manager as cloaked with access for this
                                                           // session.
                                                           _fsManager.AddCloakedPath(info.ShortcutLocation, intSessionId);
                                                           Logger.Debug($"Allowed session operation complete for: {info.ShortcutLocation}.");
                                                       }

                                                       // Issue the refresh call after the above. 
                                                       Task.Run(() =>
                                                                                 {
                                                                                     Logger.Debug(
                                                                                         "Issuing refresh call to update user's desktops");

                                                                                     // The refresh runs on a pool thread after
                                                                                     // RefreshWaitIntervalMs, so the response is sent and
                                                                                     // the lock released before the desktop is refreshed.
                                                                                     Thread.Sleep(Settings.Default.RefreshWaitIntervalMs);

                                                                                     RefreshUtil.RefreshHiddenItems(intSessionId);

                                                                                     Logger.Debug(
                                                                                         "Refresh call operations completed.");
                                                                                 });
                                                   }

                                                   // -1 doesn't instruct JIT to allow all sessions.
                                                   if (intSessionId != -1)
                                                   {
                                                       // This refresh is scheduled on every request with a
                                                       // session id other than -1, even when the session
                                                       // was already allowed; for a newly added session it
                                                       // runs in addition to the one above.
                                                       Task.Run(() =>
                                                       {
                                                           Logger.Debug(
                                                               "Issuing refresh call to update user's desktops");

                                                           Thread.Sleep(Settings.Default.RefreshWaitIntervalMs);

                                                           RefreshUtil.RefreshHiddenItems(
                                                               intSessionId);

                                                           Logger.Debug(
                                                               "Refresh call operations completed.");
                                                       });
                                                   }
                                               }

                                           }

                                           // The response reflects the stored record, including
                                           // its Id, UserSid and sessions, whether it was reused
                                           // or just created.
                                           jitCutJson = JsonConvert.SerializeObject(jitCutModel);
                                           return Response.AsText(jitCutJson);
                                       }
                                   };

            // End point that triggers cleanup of shortcuts. First deletes the files, then cleans up parent directories.
            Post["/jitcutcleanrequests"] = _ =>
                                               {
                                                   lock (_fsManager)
                                                   {
                                                       // An empty or missing PackagePath matches no record,
                                                       // so it yields NotFound rather than an exception.
                                                       var jitCutModel = this.Bind<JitCut>();
                                                       var jitCutJson = JsonConvert.SerializeObject(jitCutModel);

                                                       Logger.Debug("POST => /api/jitcutcleanrequests with model: " + jitCutJson);

                                                       // This is the same case-insensitive linear scan that
                                                       // DELETE uses; the default pair signals no match.
                                                       var match = JitCuts.ToList().FirstOrDefault(j => j.Value.PackagePath.Equals(jitCutModel.PackagePath, StringComparison.OrdinalIgnoreCase));
                                                       if (match.Equals(default(KeyValuePair<string, JitCut>)))
                                                       {
                                                           Logger.Debug("Couldn't locate a JitCut matching package path: " + jitCutModel.PackagePath + ".");
                                                           return HttpStatusCode.NotFound;
                                                       }

                                                       Logger.Debug("Cleaning up shortcuts for package: " + match.Value.PackagePath);
                                                       // The files and directories are deleted, but the
                                                       // record stays in JitCuts, so a later DELETE still
                                                       // finds it and skips the shortcuts now marked
                                                       // Cleaned.
                                                       CleanShortcuts(_fsManager, match.Value);
                                                       Logger.Debug("Cleanup completed.");

                                                       // AppStream handling.
                                                       if (_configManager.CurrentConfig.AppstreamMode)
                                                       {
                                                           Logger.Debug("Cleaning up JITCut shortcuts from Appstream.");
                                                           List<Application> addedApps;
                                                           AddedApplications.TryGetValue(match.Value.Id, out addedApps);

                                                           if (null == addedApps)
                                                           {
                                                               Logger.Debug("No applications found to remove from Appstream.");
                                                           }
                                                           else
                                                           {
                                                               Logger.Debug($@"Removing: {addedApps.Count} applications from Appstream.");
                                                               // Uses the constructor parameter, which holds the
                                                               // same client as the field. The AddedApplications
                                                               // entry is kept, so a later DELETE passes the same
                                                               // list to RemoveApps.
                                                               AppstreamManager.RemoveApps(appstreamClient, match.Value.UserSid, addedApps);
                                                           }
                                                       }

                                                       return HttpStatusCode.OK;
                                                   }
                                               };
        }

        // Utility method to clean shortcut entries and parent directories.
        private static void CleanShortcuts(IVirtualFsManager fsManager, JitCut cut)
        {
            // Order by parent directory count. Files directly in Users Start Menu Programs folder would have the fewest, subfolders would have 1+.
            foreach (var shortcutInfo in cut.Shortcuts.OrderBy(info => info.CleanupDirs.Count))
            {
                // NoCleanup shortcuts keep their file and directories and stay un-Cleaned, so a
                // later DELETE, which does not check NoCleanup, still removes them.
                if (shortcutInfo.NoCleanup)
                {
                    Logger.Debug("Shortcut: " + shortcutInfo.ShortcutLocation + " is marked as NoCleanup. Not deleting shorcut file.");
                    continue;
                }

                // Any failure, in removing the entry or in deleting any directory, abandons that
                // shortcut's remaining directories, leaves Cleaned false and moves on to the next
                // shortcut.
                try
                {
                    Logger.Debug("Deleting JITCut LNK file: " + shortcutInfo.ShortcutLocation);
                    fsManager.RemoveEntry(new VirtualFsEntry { Path = shortcutInfo.ShortcutLocation });
                    foreach (var dir in shortcutInfo.CleanupDirs)
                    {
                        Logger.Debug("Cleaning up shortcut parent directory: " + dir);
                        Directory.Delete(dir, true);
                    }

                    // Set only after the entry and all of its directories were removed; DELETE
                    // relies on it to skip this shortcut.
                    shortcutInfo.Cleaned = true;
                }
                catch (Exception e)
                {
                    Logger.Debug($@"Failed to delete shortcut file. Error: {e}");
                }
            }
        }
    }
}
