/*
 * Sends add and remove requests for per-user application lists to the Appstream catalog service,
 * using a Thrift binary-protocol client over a named-pipe transport. Every public method takes one
 * static lock, opens the transport, sends a single request and closes the transport in finally
 * only if opening succeeded. As a result, calls from all instances run one at a time, and the
 * connection is open only while a request is in flight. AddApps and RemoveApps also write
 * event-log entries and latency metrics, and they keep a static set of (user SID, application)
 * pairs that GetCurrentApplications copies out; AddApp and RemoveApp leave that set alone.
 * AppStreamClientException is logged and swallowed, while AppStreamServerException escapes every
 * method so a caller's retry policy can act on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppStream.ApplicationCatalogService.Model;
using log4net;
using Thrift.Protocol;
using Thrift.Transport;
using VirtFsService.EventSource;

namespace VirtFsService.Appstream
{
    public class AppstreamClient : IAppstreamClient
    {
        /// <summary>
        /// Generated Thrift client bound to the transport below; its calls only work between a
        /// transport Open and Close.
        /// </summary>
        private ApplicationCatalogService.Client client;
        private static readonly ILog Logger = LogManager.GetLogger("AppstreamLogger");
        /// <summary>
        /// Created once per instance but opened and closed inside each call, never held open
        /// between calls.
        /// </summary>
        private TTransport transport;
        /// <summary>
        /// Static, so every instance shares one record of which applications were added for which
        /// SID; it is read and changed only while holding _lockObject.
        /// </summary>
        private static readonly HashSet<Tuple<string, Application>> _addedApplications = new HashSet<Tuple<string, Application>>();

        /// <summary>
        /// Static rather than per instance, so calls on different AppstreamClient objects are also
        /// serialized, and the shared _addedApplications set is never touched concurrently.
        /// </summary>
        private static Object _lockObject = new object();

        /// <summary>
        /// Only builds the transport, protocol and client objects; nothing connects until one of
        /// the methods opens the transport.
        /// </summary>
        public AppstreamClient()
        {
            // The pipe name must match the one the catalog service listens on; the value is used
            // as given.
            transport = new TNamedPipeClientTransport(@"D56C0258-2173-48D5-B0E6-1EC85AC67893");
            TBinaryProtocol protocol = new TBinaryProtocol(transport);

            client = new ApplicationCatalogService.Client(protocol);
        }

        /// <summary>
        /// Top-level wrapper around Appstream client.
        /// </summary>
        public void AddApp(string appId, string userSid, string displayName, string launchPath, string launchParams, string workingDirectory, string iconData)
        {
            // Holds the shared lock for the whole open-send-close sequence, so a second caller
            // waits rather than opening the same transport twice.
            lock (_lockObject)
            {
                Logger.Info($"Adding application with launch path: {launchPath} using Appstream interface.");
                // First open the necessary Appstream transports
                bool transportOpened = false;
                try
                {
                    Logger.Info("Opening Appstream transport connection");
                    DateTime start = DateTime.Now;
                    // If Open throws, transportOpened stays false and finally skips Close; an
                    // exception other than AppStreamClientException propagates to the caller.
                    this.transport.Open();
                    transportOpened = true;
                    Logger.Info("Appstream transport opened.");
                    AddApplicationsRequest request = new AddApplicationsRequest()
                    {
                        UserSid = userSid,
                        Applications = new List<Application>
                {
                    new Application()
                    {
                        // The single application goes into a one-element list because the service
                        // takes the same batch request type that AddApps uses.
                        Id = appId,
                        DisplayName = displayName,
                        LaunchPath = launchPath,
                        LaunchParams = launchParams,
                        WorkingDirectory = workingDirectory,
                        IconData = iconData
                    }
                }
                    };

                    Logger.Info($"Submitting Appstream add application request.");
                    // Unlike AddApps, success here does not record the application in
                    // _addedApplications.
                    this.client.AddApplications(request);
                    
                    Logger.Info($"Add application request completed for application: {displayName}. " +
                                        $"Elapsed milliseconds: {(DateTime.Now - start).TotalMilliseconds}");
                }
                catch (AppStreamClientException sce)
                {
                    // The failure is only logged; the caller gets no signal that the add did not
                    // happen.
                    Logger.Error($"Error in add application request for application. Error: {sce}");
                }
                finally
                {
                    // Close the necessary Appstream transports
                    if (transportOpened) this.transport.Close();
                }
            }
        }

        /// <summary>
        /// Returns true when the service accepts the batch, false on AppStreamClientException, and
        /// rethrows AppStreamServerException after logging it.
        /// </summary>
        public bool AddApps(string userSid, List<Application> appList)
        {
            lock (_lockObject)
            {
                // Request id 1 marks add requests; the matching RequestStop(1) in finally is
                // reached even when the method returns false or rethrows.
                EventLogEventSource.LogInstance.RequestStart(1, "AddApplications");
                Logger.Info($"Adding {appList.Count} applications using Appstream interface for user: {userSid}. Applist:");
                foreach (Application app in appList)
                {
                    Logger.Info($"  - {app.DisplayName}");
                }

                // First open the necessary Appstream transports
                bool transportOpened = false;
                try
                {
                    Logger.Info("Opening Appstream transport connection");
                    DateTime start = DateTime.Now;
                    this.transport.Open();
                    transportOpened = true;
                    Logger.Info("Appstream transport opened.");
                    AddApplicationsRequest request = new AddApplicationsRequest()
                    {
                        UserSid = userSid,
                        Applications = appList
                    };

                    Logger.Info($"Submitting Appstream add application request.");
                    this.client.AddApplications(request);
                    // start is taken before Open, so this latency includes connecting to the pipe
                    // as well as the request itself.
                    double elapsed = (DateTime.Now - start).TotalMilliseconds;
                    Logger.Info($"Add application request completed for multiple applications. First app: {appList.First()?.DisplayName}. " +
                                        $"Elapsed milliseconds: {elapsed}");
                    EventLogEventSource.LogInstance.Log(String.Format(AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.AddAppSuccess,
                        $"Added {appList.Count} applications to Appstream."));
                    EventLogEventSource.LogInstance.Metric(String.Format(AppstreamConstants.MetricEntryFormat,
                        AppstreamConstants.LogTypes.AddAppLatency, elapsed));
                    // Applications are recorded only after AddApplications returned without an
                    // exception, so a failed batch leaves the tracked set unchanged.
                    foreach (var item in appList)
                    {
                        _addedApplications.Add(new Tuple<String, Application>(userSid, item));
                    }
                    return true;
                }
                catch (AppStreamClientException sce)
                {
                    Logger.Error($"Client exception in add application request (multi). Error: {sce}");
                    EventLogEventSource.LogInstance.Error(String.Format(AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.AddAppFailure,
                        $"Error adding applications to Appstream: {sce}"));
                    return false;
                }
                catch (AppStreamServerException sse)
                {
                    Logger.Error($"Server exception in add application request (multi). Error: {sse}");
                    EventLogEventSource.LogInstance.Error(String.Format(AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.AddAppFailure,
                        $"Error adding applications to Appstream: {sse.ErrorMessage}. Code: {sse.ErrorCode}"));
                    // Rethrowing keeps the server exception visible to
                    // AppstreamManager.AppstreamPolicy, which retries on exactly this type.
                    throw;
                }
                finally
                {
                    // Close the necessary Appstream transports
                    if (transportOpened) this.transport.Close();
                    // Runs after Close, closing the event-source request opened at the top
                    // whichever way the method exits.
                    EventLogEventSource.LogInstance.RequestStop(1);
                }
            }
        }

        /// <summary>
        /// Copies the set into a new list under the lock, so callers can enumerate the result while
        /// other threads keep adding or removing.
        /// </summary>
        public List<Tuple<string, Application>> GetCurrentApplications()
        {
            lock (_lockObject)
            {
                return _addedApplications.ToList();
            }
        }

        /// <summary>
        /// Single-item counterpart of RemoveApps; it does not remove anything from
        /// _addedApplications and swallows client exceptions without reporting them.
        /// </summary>
        public void RemoveApp(string userSid, string appId)
        {
            lock (_lockObject) {
                Logger.Info($"Removing application with ID: {appId} for user: {userSid}");
            // First open the necessary Appstream transports
                bool transportOpened = false;
                try
                {
                    DateTime start = DateTime.Now;
                    this.transport.Open();

                    transportOpened = true;
                    // Uses the request constructor with the SID and a one-element id list, which
                    // is equivalent to the initializer form in RemoveApps.
                    RemoveApplicationsRequest request = new RemoveApplicationsRequest(userSid, new List<string> { appId });
                    this.client.RemoveApplications(request);

                    Logger.Info($"Add application request completed for user: {userSid}. App Id: {appId}" +
                                        $"Elapsed milliseconds: {(DateTime.Now - start).TotalMilliseconds}");
                }
                catch (AppStreamClientException sce)
                {
                    Logger.Error($"Error in remove application request for application. Error: {sce}");
                }
                finally
                {
                    // Close the necessary Appstream transports
                    if (transportOpened) this.transport.Close();
                }
            }
        }

        /// <summary>
        /// Same contract as AddApps: true on success, false on AppStreamClientException, rethrow on
        /// AppStreamServerException.
        /// </summary>
        public bool RemoveApps(string userSid, List<Application> appList)
        {
            lock (_lockObject)
            {
                Logger.Info($"Removing {appList.Count} applications using Appstream interface for user: {userSid}. Applist:");
                foreach (Application l in appList) { Logger.Info("  - " + l.DisplayName); }

                // Request id 2 distinguishes removals from additions for the event source and
                // pairs with RequestStop(2) in finally.
                EventLogEventSource.LogInstance.RequestStart(2, "RemoveApplications");
                // First open the necessary Appstream transports
                bool transportOpened = false;
                try
                {
                    Logger.Info("Opening Appstream transport connection");
                    DateTime start = DateTime.Now;
                    this.transport.Open();
                    transportOpened = true;
                    Logger.Info("Appstream transport opened.");

                    RemoveApplicationsRequest request = new RemoveApplicationsRequest()
                    {
                        UserSid = userSid,
                        ApplicationIds = appList.Select(l => l.Id).ToList()
                    };

                    Logger.Info($"Submitting Appstream remove application request.");
                    this.client.RemoveApplications(request);
                    double elapsed = (DateTime.Now - start).TotalMilliseconds;
                    Logger.Info($"Remove application request completed for multiple applications. First app: {appList.First()?.DisplayName}. " +
                                        $"Elapsed milliseconds: {(DateTime.Now - start).TotalMilliseconds}");
                    EventLogEventSource.LogInstance.Log(String.Format(AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.RemoveAppSuccess,
                        $"Added {appList.Count} applications to Appstream."));
                    EventLogEventSource.LogInstance.Metric(String.Format(AppstreamConstants.MetricEntryFormat,
                        AppstreamConstants.LogTypes.RemoveAppLatency, elapsed));
                    foreach (var removed in appList)
                    {
                        // Local tracking is matched on SID and display name, both compared
                        // case-insensitively, not on Id. For example, if a user has two tracked
                        // entries named "Notepad" with different ids, removing either one removes
                        // both, and numRemoved is 2.
                        int numRemoved = _addedApplications.RemoveWhere(a => a.Item1.Equals(userSid, StringComparison.InvariantCultureIgnoreCase)
                            && a.Item2.DisplayName.Equals(removed.DisplayName, StringComparison.InvariantCultureIgnoreCase));
                        Logger.Info(string.Format("Removed: {0} items from global added application list matching ", numRemoved) 
                            + "sid: " + userSid + " and display: " + removed.DisplayName + ".");
                    }
                    return true;
                }
                catch (AppStreamClientException sce)
                {
                    Logger.Error($"Error in remove application request (multi). Error: {sce}");
                    EventLogEventSource.LogInstance.Error(String.Format(AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.RemoveAppFailure,
                        $"Error removing applications from Appstream: {sce}"));
                    return false;
                }
                catch (AppStreamServerException sse)
                {
                    Logger.Error($"Server exception in remove application request (multi). Error: {sse}");
                    EventLogEventSource.LogInstance.Error(String.Format(AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.RemoveAppFailure,
                        $"Error removing applications from Appstream: {sse.ErrorMessage}. Code: {sse.ErrorCode}"));
                    // Rethrown after logging so a retry policy wrapped around this call can retry
                    // the removal.
                    throw;
                }
                finally
                {
                    // Close the necessary Appstream transports
                    if (transportOpened) this.transport.Close();
                    EventLogEventSource.LogInstance.RequestStop(2);
                }
            }
        }
    }
}
