/*
 * Acts as an Appstream client without contacting a service for the bulk calls: AddApps writes each
 * app's icon as a PNG under a fixed folder and records (user SID, application) pairs in a
 * process-wide set, and RemoveApps deletes those PNGs and the matching set entries.
 * GetCurrentApplications returns a copy of that set. Every public instance method runs under one
 * static lock, so the shared set and icon files are changed by one call at a time across all
 * instances. AddApp only logs, while RemoveApp opens the transport and sends a RemoveApplications
 * request through the Thrift client.
 */
using AppStream.ApplicationCatalogService.Model;
using VirtFsService.EventSource;
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Thrift.Transport;

namespace VirtFsService.Appstream
{
    public class MockAppstreamClient : IAppstreamClient
    {
        /// <summary>
        /// Static, so every instance writes to the same logger named "AppstreamLogger".
        /// </summary>
        private readonly static ILog Logger = LogManager.GetLogger("AppstreamLogger");

        private ApplicationCatalogService.Client client;

        private TTransport transport;

        /// <summary>
        /// Icon files are named "&lt;userSid&gt;-&lt;DisplayName&gt;.png", so AddApps and
        /// RemoveApps build the same path for the same SID and display name.
        /// </summary>
        private const string saveDirectory = @"c:\appstreams";

        /// <summary>
        /// Static to match the static set: a per-instance lock would let two instances change
        /// _addedApplications at once.
        /// </summary>
        private static object _lockObject = new object();

        /// <summary>
        /// Tuple equality defers to Application's own Equals, so whether adding the same app twice
        /// gives one entry or two depends on that type.
        /// </summary>
        private static readonly HashSet<Tuple<string, Application>> _addedApplications = new HashSet<Tuple<string, Application>>();

        /// <summary>
        /// Logs the launch path and the elapsed time only. transportIsOpen stays false, so the
        /// finally block never closes the transport.
        /// </summary>
        public void AddApp(string appId, string userSid, string displayName, string launchPath, string launchParams, string workingDirectory, string iconData)
        {
            lock (_lockObject)
            {
                Logger.Info("Adding application with launch path: " + launchPath + " using Appstream interface.");
                DateTime startTime = DateTime.Now;
                bool transportIsOpen = false;
                try
                {
                    Logger.Info("Opening Appstream transport connection");
                    Logger.Info("Appstream transport opened.");

                    Logger.Info("Submitting Appstream add application request.");
                    DateTime endTime = DateTime.Now;

                    Logger.Info("Add application request completed for application: " + displayName + ". " + string.Format("Elapsed milliseconds: {0}", (endTime - startTime).TotalMilliseconds));
                }
                catch (AppStreamClientException e)
                {
                    Logger.Error(string.Format("Error in add application request for application. Error: {0}", e));
                }
                finally
                {
                    if (transportIsOpen)
                    {
                        transport.Close();
                    }
                }
            }
        }

        public bool AddApps(string userSid, List<Application> appList)
        {
            lock (_lockObject)
            {
                // Id 1 is paired with RequestStop(1) in the finally block, so every exit,
                // including the rethrow below, ends the request event.
                EventLogEventSource.LogInstance.RequestStart(1, "AddApplications");
                Logger.Info(string.Format("Adding {0} applications using Appstream interface for user: {1}. Applist:", appList.Count, userSid));
                foreach (Application application in appList)
                {
                    Logger.Info("  - " + application.DisplayName);
                }

                bool transportIsOpen = false;
                try
                {
                    DateTime startTime = DateTime.Now;
                    Logger.Info("Opening Appstream transport connection");
                    Logger.Info("Appstream transport opened.");

                    Logger.Info("Submitting Appstream add application request.");

                    // Does nothing if the folder already exists.
                    Directory.CreateDirectory(saveDirectory);
                    foreach (var app in appList)
                    {
                        // Convert.FromBase64String throws FormatException on bad base64, and
                        // BytesToIcon throws ArgumentException on non-image bytes. Neither is
                        // caught here, so the call fails after finally runs, and PNGs already
                        // saved for earlier apps in the list stay on disk.
                        using (var bitmap = BytesToIcon(Convert.FromBase64String(app.IconData)))
                        {
                            // The icon is always written as PNG whatever its source format. A
                            // later add with the same SID and display name overwrites the file.
                            bitmap.Save(Path.Combine(saveDirectory, userSid + "-" + app.DisplayName + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }

                    DateTime endTime = DateTime.Now;
                    
                    // Measured once here for the metric. The log line below computes the same
                    // difference again.
                    double latency = (endTime - startTime).TotalMilliseconds;

                    // For an empty list, FirstOrDefault gives null and ?. yields null, which
                    // string concatenation treats as empty.
                    Logger.Info("Add application request completed for multiple applications. First app: " + appList.FirstOrDefault()?.DisplayName + ". " + string.Format("Elapsed milliseconds: {0}", (endTime - startTime).TotalMilliseconds));
                    EventLogEventSource.LogInstance.Log(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.AddAppSuccess, string.Format("Added {0} applications to Appstream.", appList.Count)));
                    EventLogEventSource.LogInstance.Metric(string.Format(AppstreamConstants.MetricEntryFormat, AppstreamConstants.LogTypes.AddAppLatency, latency));

                    // Apps are recorded only after every icon has been saved, so an icon failure
                    // leaves the set unchanged.
                    foreach (var app in appList)
                    {
                        _addedApplications.Add(new Tuple<string, Application>(userSid, app));
                    }

                    return true;
                }
                catch (AppStreamClientException e)
                {
                    // Client errors are reported and turned into a false result. Server errors,
                    // below, are reported and then rethrown.
                    Logger.Error(string.Format("Client exception in add application request (multi). Error: {0}", e));
                    EventLogEventSource.LogInstance.Error(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.AddAppFailure, string.Format("Error adding applications to Appstream: {0}", e)));

                    return false;
                }
                catch (AppStreamServerException e)
                {
                    Logger.Error(string.Format("Server exception in add application request (multi). Error: {0}", e));
                    
                    EventLogEventSource.LogInstance.Error(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.AddAppFailure, string.Format("Error adding applications to Appstream: {0} code: {1}. Exception stack: {2}", e.ErrorMessage, e.ErrorCode, e)));
                    // A bare throw keeps the original stack trace for the caller.
                    throw;
                }
                finally
                {
                    if (transportIsOpen)
                    {
                        transport.Close();
                    }

                    // Runs after the transport check on every path, so the event started with id 1
                    // is always stopped.
                    EventLogEventSource.LogInstance.RequestStop(1);
                }
            }
        }

        public List<Tuple<string, Application>> GetCurrentApplications()
        {
            lock (_lockObject)
            {
                // ToList copies the set while the lock is held, so the caller can enumerate the
                // result without the lock while other calls change the set.
                return _addedApplications.ToList();
            }
        }

        /// <summary>
        /// Unlike the other methods, this one sends a real request and leaves both the icon folder
        /// and _addedApplications untouched.
        /// </summary>
        public void RemoveApp(string userSid, string appId)
        {
            lock (_lockObject)
            {
                Logger.Info("Removing application with ID: " + appId + " for user: " + userSid);
                bool transportIsOpen = false;
                try
                {
                    DateTime startTime = DateTime.Now;
                    transport.Open();
                    // Set only after Open succeeds, so finally closes only a transport that was
                    // actually opened.
                    transportIsOpen = true;
                    RemoveApplicationsRequest request = new RemoveApplicationsRequest(userSid, new List<string> { appId });
                    client.RemoveApplications(request);

                    DateTime endTime = DateTime.Now;

                    Logger.Info("Add application request completed for user: " + userSid + ". App Id: " + appId + string.Format("Elapsed milliseconds: {0}", (endTime - startTime).TotalMilliseconds));
                }
                catch (AppStreamClientException e)
                {
                    // Only AppStreamClientException is swallowed. Any other exception still
                    // propagates after finally closes the transport.
                    Logger.Error(string.Format("Error in remove application request for application. Error: {0}", e));
                    //Don't rethrow. If the application doesn't exist we don't really want to throw.
                }

                finally
                {
                    if (transportIsOpen)
                    {
                        transport.Close();
                    }
                }
            }
        }

        public bool RemoveApps(string userSid, List<Application> appList)
        {
            lock (_lockObject)
            {
                Logger.Info(string.Format("Removing {0} applications using Appstream interface for user: {1}. Applist:", appList.Count, userSid));
                foreach (Application application in appList)
                {
                    Logger.Info("  - " + application.DisplayName);
                }

                // Id 2 keeps remove requests distinct from add requests (id 1); RequestStop(2) in
                // finally closes it on every path.
                EventLogEventSource.LogInstance.RequestStart(2, "RemoveApplications");
                try
                {
                    Logger.Info("Opening Appstream transport connection");
                    DateTime startTime = DateTime.Now;
                    
                    Logger.Info("Appstream transport opened.");

                    Directory.CreateDirectory(saveDirectory);
                    foreach (var app in appList)
                    {
                        var path = Path.Combine(saveDirectory, userSid + "-" + app.DisplayName + ".png");
                        // Only existing files are deleted, so removing an app whose icon was never
                        // saved is not an error.
                        if (File.Exists(path))
                        {
                            Logger.Debug("Clearing icon for application: " + app.DisplayName);
                            File.Delete(path);
                        }
                    }

                    Logger.Info("Submitting Appstream remove application request.");
                    // Measured here for the metric. The log line below reads the clock again, so
                    // its figure can be slightly larger.
                    double latency = (DateTime.Now - startTime).TotalMilliseconds;

                    Logger.Info("Remove application request completed for multiple applications. First app: " + appList.FirstOrDefault()?.DisplayName + ". " + string.Format("Elapsed milliseconds: {0}", (DateTime.Now - startTime).TotalMilliseconds));
                    EventLogEventSource.LogInstance.Log(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.RemoveAppSuccess, string.Format("Added {0} applications to Appstream.", appList.Count)));
                    EventLogEventSource.LogInstance.Metric(string.Format(AppstreamConstants.MetricEntryFormat, AppstreamConstants.LogTypes.RemoveAppLatency, latency));
                    foreach (Application removed in appList)
                    {
                        // This matches on SID and DisplayName ignoring case, not on the set's own
                        // equality. For example, entries ("S-1", "Notepad") and ("s-1", "NOTEPAD")
                        // are both removed by one pass for "S-1" and "notepad", giving removeCt 2.
                        int removeCt = _addedApplications.RemoveWhere(a => a.Item1.Equals(userSid, StringComparison.OrdinalIgnoreCase) && a.Item2.DisplayName.Equals(removed.DisplayName, StringComparison.OrdinalIgnoreCase));
                        Logger.Info(string.Format("Removed: {0} items from global added application list matching ", removeCt) + "sid: " + userSid + " and display: " + removed.DisplayName + ".");
                    }
                    return true;
                }
                catch (AppStreamClientException e)
                {
                    Logger.Error(string.Format("Error in remove application request (multi). Error: {0}", e));
                    EventLogEventSource.LogInstance.Error(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.RemoveAppFailure, string.Format("Error removing applications from Appstream: {0}", e)));
                    //Don't rethrow. If the application doesn't exist we don't really want to throw.
                    return false;
                }
                finally
                {
                    EventLogEventSource.LogInstance.RequestStop(2);
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException when the bytes are not an image format that GDI+ recognizes.
        /// The image is copied, so the bitmap returned does not need the stream.
        /// </summary>
        public static Bitmap BytesToIcon(byte[] bytes)
        {
            // The caller owns the returned Bitmap and must dispose it, as AddApps does with its
            // using block.
            using (MemoryStream ms = new MemoryStream(bytes))
            using (Bitmap image = new Bitmap(ms))
            {
                // The copy is taken before the using blocks dispose the source image and stream,
                // which is why returning the copy rather than image is required.
                return new Bitmap(image);
            }
        }
    }
}
