/*
 * Turns a user's list of shortcut paths into Appstream application entries and submits them,
 * deferring submission while the user has no active session. HandleAppstream runs the entries
 * through LnkFilter, keeps shortcuts whose files exist and whose targets end in an allowed
 * extension, and attaches a 48x48 icon or a built-in default. It then either queues the entries in
 * the static DelayedApplications bag or sends them through the IAppstreamClient under
 * AppstreamPolicy. That policy retries only on AppStreamServerException, with no limit and with
 * doubling waits; AddApplication and RemoveApps reuse it for single additions and batch removals.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AppStream.ApplicationCatalogService.Model;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using System.IO;
using Newtonsoft.Json;
using Polly;
using VirtFsService.Properties;

namespace VirtFsService.Appstream
{
    public class AppstreamManager
    {
        /// <summary>
        /// Matched with a case-insensitive EndsWith on the shortcut target, so "C:\App\Tool.EXE"
        /// passes and "C:\Docs\readme.txt" is skipped.
        /// </summary>
        private static List<String> _allowedExtensions = new List<String> { ".exe" };

        /// <summary>
        /// Receives entries that could not be submitted because the user had no active session;
        /// this class only adds to it.
        /// </summary>
        public static ConcurrentBag<Application> DelayedApplications { get; set; } = new ConcurrentBag<Application>();

        /// <summary>
        /// Base64 text used whenever no icon can be extracted. HandleAppstream decodes it to bytes
        /// and re-encodes it, while AddApplication passes it through unchanged.
        /// </summary>
        private const string lwDefaultIcon = "iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAYAAAAfrhY5AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAP8SURBVFhHtVdbSFRRFL2NUlFSQf5EfUQfQZFEBQUR+RH0oK8+6qfI30CdR5o1WVgR2YOIIpDyQ8geP1Efko8ZHzmTjmaUNEha9k7C0pqQxnK03drn3jveO3PuHR+1YMHMvfvsdc7e++xzrjI97E5T+f/hUNw1axW33wNWKk5fQHH5OgX5Nz8T72DDtv8E2y/PgtMcsEVx18dmHH5ESlGQlMJmmlscpDneACmHmsUz8Q42qi3G8Ngpw1m9SfHUtwoxFjjYANardPkp60IbLT3dAkH/+HO20SYjxrKPScPld8JR1FGElcUdG+j00dZrT2lL2VPxW2ajjm2ICl8Thtt/UgwsaExyGCcEd5Z3UnF1Lyl5dXIbJnwIX/CpebeBq8apChtCLKPLRxsud1Dg9XdyyN4bCV/CJ3xrKhLk124UYbJbsU7kedGJIA3+HKGNVzosQx+n8AnfrJGE7IrZWE27mifJYAnTsKLu/p90P/wltTiort7XLrRMyKvdLypUMsiS+XVUHuqjsT9Em68+wf/UExAarBVHdkm64qoNqdtJMsCKEN9zI0yM0LsIzS5EnXgkdkayBmuxpkB+9RrkMCb2qGyAFZH3JaceUWQ4JiZQWPXKvvIFocFarCngrvOI7iQ1TkFMwP9yUIj/wCRWnQulzL/aCes8qrjTd3PS+daJlRZhxTp8PYOUzqG3Cz9rsaaA2xecdL51YpW81bjodOTc6bIPP2uxpjgSXf5O5dBDuWEqIuyZx5upf+i3Jk3UOxCl+V748xh7voGsxZrTFgfTUOWdfUOatIoDd19Yr35cHJhO2JlYYRBt1oiWtxFKl9kyx8MOTKfgNLa9/6HJqoiOjNGyM4nHrUZzwdlstVRNA+/nHX1IHyO/NNlxbLv+TNr1zFvNosk4Cuop40iTfPY64ZzPdGO169h3C1WPLmgek9hkrNorRPPv9VDmMTzHzcX0jolcO2BT2z2gyZmxq+J58spZw9ReGbKDBdXqfdBLVV1faQFHIBerwDkuJoJ33EzON73XpMz4PTpGK7nbJU6aNUwHC0N2pGLgirOtNIqYhj8PUS62z7qL7bQad7e9lWFqfPVNk0oGXzJEpzMIWx+pDNllAh2srPWT5pLoD3LLk7ED2+woTyg228uEjsRrFHK6ENXc8cG8lexQ2vDOfLhM6BqlI/ECiTwvLglYFpaO4dgYldS8FkUY36LwIXxN6AKpI/HqjPzPxApybndRE3LNd7cYwj+MZvJmMEoV7X20/tJjNdSasDp2sldnHUkfDXCqOefLY9b5Nlpe2koZXuwEfi5CjXSxLY+Z8keDDqvPpQI+iCDKxKcTP1M717/6XDJD8qGIk4k5pQ9FRfkLvdjtb3KS1JQAAAAASUVORK5CYII=";

        private static readonly ILog Logger = LogManager.GetLogger("AppstreamLogger");

        /// <summary>
        /// Filters list of entries and submits to Appstream.
        /// </summary>
        public static List<Application> HandleAppstream(IAppstreamClient appstreamClient, string userSid, string startDir, List<Tuple<string, int>> lnkList,
            int sessionId = -1)
        {
            Logger.Debug($"Got {lnkList.Count} application entries before filtering for user: {userSid}.");
            // FilterList can call RemoveAll on lnkList itself, so the caller's list may lose
            // entries; when desktop paths are present it returns only those.
            List<Tuple<string, int>> filteredLnkList = LnkFilter.FilterList(startDir, lnkList);
            Logger.Debug($"After filtering we will be sending: {filteredLnkList.Count} entries to Appstream.");

            //Generate app list based on applicable executable types
            List<Application> appList = new List<Application>();
            foreach (Tuple<string, int> lnkEntry in filteredLnkList)
            {
                // The separator swap leaves backslash paths unchanged on Windows; shortcuts whose
                // files are gone are dropped before any parsing.
                if (!File.Exists(lnkEntry.Item1.Replace('\\', Path.DirectorySeparatorChar)))
                {
                    Logger.Debug($"The path: {lnkEntry.Item1} does not appear to exist, skipping.");
                    continue;
                }
                Logger.Debug($"Getting LNK information for path: {lnkEntry}");
                var lnkObj = LnkFile.GetLnkData(lnkEntry.Item1);
                Logger.Debug($"LNK information gotten. Target: {lnkObj.Target}");
                
                // An empty target means the shortcut could not be resolved, and without a target
                // there is nothing to launch, so the entry is skipped.
                if (string.IsNullOrEmpty(lnkObj.Target))
                {
                    Logger.Debug($"Failed to get target of LNK file path: {lnkEntry}. Skipping Appstream client operation for it.");
                    continue;
                }
                // First determine if it is an app filetype we should add to Appstream.
                bool allowed = false;
                foreach (string ext in _allowedExtensions)
                {
                    if (lnkObj.Target.EndsWith(ext, StringComparison.InvariantCultureIgnoreCase))
                    {
                        allowed = true;
                        break;
                    }
                }

                if (!allowed)
                {
                    Logger.Debug($"Target: {lnkObj.Target} does not point to a supported extension. Skipping Appstream client operation for it.");
                    continue;
                }

                // Try to get icon data
                byte[] lnkIcon = null;
                try
                {
                    Logger.Debug($"Getting ICON data for path: {lnkEntry}. Icon location: {lnkObj.IconLocation}. Icon index: {lnkObj.IconIndex}");
                    // Uses the shortcut's own icon location when it has one and falls back to the
                    // target executable otherwise, with IconIndex choosing the icon inside that
                    // file.
                    string icoFilepath = string.IsNullOrEmpty(lnkObj.IconLocation) ?
                        lnkObj.Target : lnkObj.IconLocation;
                    Logger.Debug($"Extracting ICON from source: {icoFilepath}");
                    // Packs width and height of 48 into the single size number that
                    // ExtractSizeIcon expects.
                    BrisaTec.FlexApp.PackageEditor.Framework.IconExtractor.Shell32.IconUnion iconSize = BrisaTec.FlexApp.PackageEditor.Framework.IconExtractor.Shell32.FromLoHi(48, 48);
                    lnkIcon = BrisaTec.FlexApp.PackageEditor.Framework.IconExtractor.ExtractSizeIcon(icoFilepath, lnkObj.IconIndex, iconSize.Number);
                    Logger.Debug($"Icon data gotten. Size: {lnkIcon?.Length} bytes.");
                }
                catch (NullReferenceException e)
                {
                    // Both catch blocks only log, so an extraction failure never drops the
                    // application; it falls through to the default icon below.
                    Logger.Error($"Failed to get icon data for LNK: {lnkEntry}. Error: {e}.");
                }
                catch (Exception e)
                {
                    Logger.Error($"Error in extracting ICON data. Error: {e}");
                }

                // We want to use a default LW icon when no icon data is available for a file.
                if (lnkIcon == null || lnkIcon.Length == 0)
                {
                    Logger.Debug($"No icon data gotten for path: {lnkEntry}. Defaulting to LW Icon.");
                    // Covers a null result, an empty array and the exception paths alike.
                    lnkIcon = Convert.FromBase64String(lwDefaultIcon);
                }

                // Whatever the source, the icon reaches Appstream as base64 text.
                string iconDataBase64 = Convert.ToBase64String(lnkIcon);
                var displayName = Path.GetFileNameWithoutExtension(lnkEntry.Item1);
                // A fresh GUID is generated on every call, so the same shortcut processed twice
                // gets two different ids. The display name is the shortcut file name without its
                // extension, so "...\Programs\Word.lnk" becomes "Word".
                Application flexApp = new Application(Guid.NewGuid().ToString(), displayName, lnkObj.Target,
                    iconDataBase64) { WorkingDirectory = lnkObj.WorkingDirectory, LaunchParams = lnkObj.Arguments };
                Logger.Debug($"Adding application candidate to the list to be sent to Appstream.");
                appList.Add(flexApp);
            }
            Logger.Debug($"Final Appstream application count: {appList.Count}.");

            // Returns before listing sessions or contacting the service when nothing survived
            // filtering.
            if (appList.Count == 0)
            {
                Logger.Debug($"No applications left to send to Appstream. Not performing submittal.");
                return appList;
            }

            Logger.Debug($"Determining if there are any active sessions on the system because Appstream does not support machine-level assignments.");
            List<SessionUtil.SessionInfo> sessionList = SessionUtil.ListSessions();
            sessionList.RemoveAll(s => s.State != WTSConnectState.WTSActive); // only active sessions
            // Session 0 and sessions with ids above this bound are dropped along with every
            // non-active session.
            sessionList.RemoveAll(s => s.SessionId == 0 || s.SessionId > 6553); // trim system sessions
            string outputJson = JsonConvert.SerializeObject(sessionList);
            Logger.Debug($"Final session list after trimming: " + outputJson);

            // Check if the user is currently logged in, because trying to submit apps for non-logged in users to Appstream
            // results in an extreme delay in the file system driver, which can block other operations. This spreads out the process
            // of "authorizing" users not in real-time with a delay mechanism if the session isn't found to be active.
            if (!sessionList.Any(sess =>
                SessionUtil.GetUserSid((uint) sess.SessionId)
                    .Equals(userSid, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Reached when no remaining session's SID equals userSid under a case-insensitive
                // comparison, including when the session list is empty.
                Logger.Info($"Could not find an active session matching SID: {userSid}. Delaying Appstream " +
                            $"submittal until session is present since Appstream does not support machine-level assignments.");
                foreach (var a in appList)
                {
                    DelayedApplications.Add(a);
                }
                Logger.Info($"Added {appList.Count} applications to delayed application list to be activated once user(s) are logged in.");
                // The same list is returned whether the applications were queued or submitted, so
                // the return value does not tell the caller which happened.
                return appList;
            }
            
            Logger.Debug($"Starting Appstream submittal.");

            // Appstream is sometimes not ready to receive app submittals when VFS comes online during boot. This implements a retry mechanism to ensure submittal
            try
            {
                // AddApps returning false, after a client exception, is not retried and only skips
                // the success log; the list is still returned.
                if (AppstreamPolicy.Execute(() => appstreamClient.AddApps(userSid, appList)))
                {
                    Logger.Info("Appstream operations concluded successfully.");
                }
            }
            catch (AppStreamServerException sse)
            {
                Logger.Error($"Appstream operations failed. Error message: {sse.ErrorMessage}. " +
                             $"Code: {sse.ErrorCode}. Exception: {sse}");
                appList.Clear(); // Clear out the app list so we don't do things with paths that don't exist/don't aren't valid.
            }
            return appList;
        }

        /// <summary>
        /// Single-application path: substitutes the default icon for null or empty iconData and
        /// submits under the same retry policy as HandleAppstream.
        /// </summary>
        public static void AddApplication(IAppstreamClient client, string userSid, string id, string displayName, string launchPath,
            string launchParams, string workingDirectory, string iconData)
        {
            try
            {
                Application toAdd = new Application()
                {
                    Id = id,
                    DisplayName = displayName,
                    IconData = String.IsNullOrEmpty(iconData) ? lwDefaultIcon : iconData,
                    LaunchPath = launchPath,
                    LaunchParams = launchParams,
                    WorkingDirectory = workingDirectory,
                };
                // Wraps the one application in a list so it goes through the batch AddApps, which
                // also records it in the client's tracked set.
                if (AppstreamPolicy.Execute(() => client.AddApps(userSid, new List<Application> { toAdd })))
                {
                    Logger.Info("Appstream operations concluded successfully.");
                }
            }
            catch (AppStreamServerException sse)
            {
                Logger.Error($"Appstream operations failed. Error message: {sse.ErrorMessage}. " +
                             $"Code: {sse.ErrorCode}. Exception: {sse}");
                // Rethrows after logging, unlike HandleAppstream, which clears its list and
                // returns.
                throw;
            }
        }

        /// <summary>
        /// Only AppStreamServerException triggers a retry, and retries never stop; other exceptions
        /// pass straight through. The wait before attempt n is 2^(n-1) times
        /// AppstreamWaitIntervalBaseMs, so a base of 100 ms gives waits of 100, 200, 400 and 800
        /// ms.
        /// </summary>
        public static readonly Polly.Retry.RetryPolicy AppstreamPolicy =
            Policy.Handle<AppStreamServerException>()
            .WaitAndRetryForever(
                retryAttempt => 
                    // slow our role in attempt to resolve transient error
                    TimeSpan.FromMilliseconds(Math.Pow(2, retryAttempt - 1) * Settings.Default.AppstreamWaitIntervalBaseMs),
                (exception, span) =>
                {
                    // Called before each wait with the computed delay, so the log shows how long
                    // the next pause will be.
                    Logger.Warn("AppstreamServerException gotten on app submittal." +
                        $" Appstream probably isn't ready because they don't handle thread synchronization well. Retrying in: {span.TotalMilliseconds} ms.");
                });

        /// <summary>
        /// Server errors are retried without limit, while a client error makes the client return
        /// false immediately, which is passed back here.
        /// </summary>
        public static bool RemoveApps(IAppstreamClient client, string userSid, List<Application> appList)
        {
            return AppstreamPolicy.Execute(() => client.RemoveApps(userSid, appList));
        }
    }
}
