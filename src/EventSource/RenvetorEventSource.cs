/*
 * Prepares a folder under the common application data directory and registers or unregisters the
 * event provider against it. Also writes single messages as a Start, message, Stop triple of
 * events. Logging uses fixed request ids, 1 for info and 2 for metrics, so events from separate
 * calls are told apart only by their order, not by id.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;

namespace VirtFsService.EventSource
{
    public class RenvetorEventSource
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()
                                                                            .DeclaringType);

        private static string DeploymentFolder { get; set; }

        public static void Install(bool install)
        {
            // The folder is created for both install and uninstall, and CreateDirectory does
            // nothing if it already exists. DeploymentFolder is assigned only here, so it is null
            // until Install runs.
            DeploymentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Renvetor");
            Logger.Debug( "Creating directory: " + DeploymentFolder);
            Directory.CreateDirectory(DeploymentFolder);
            Logger.Debug( "Deployment folder created for EventSource files");

            if (install)
            {
                RegisterEventSourceWithOperatingSystem.SimulateInstall(DeploymentFolder, EventLogEventSource.LogInstance.Name, false);
            }
            else
            {
                RegisterEventSourceWithOperatingSystem.SimulateUninstall(DeploymentFolder, false);
            }
        }
        public static void LogInfo(string request, string message)
        {
            DoLog(request, 1, message);
        }

        public static void LogMetric(string request, string message)
        {
            DoMetric(request, 2, message);
        }

        static void DoLog(string request, int requestId, string message)
        {
            // The request text fills the Url slot of the start event.
            EventLogEventSource.LogInstance.RequestStart(requestId, request);
            EventLogEventSource.LogInstance.Log(message);
            EventLogEventSource.LogInstance.RequestStop(requestId);
        }

        static void DoMetric(string request, int requestId, string message)
        {
            EventLogEventSource.LogInstance.RequestStart(requestId, request);
            EventLogEventSource.LogInstance.Metric(message);
            EventLogEventSource.LogInstance.RequestStop(requestId);
        }
    }
}
