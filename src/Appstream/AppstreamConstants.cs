/*
 * Holds the format strings and log-type tags that AppstreamClient fills in with String.Format for
 * its event-log and metric entries.
 */
namespace VirtFsService.Appstream
{
    class AppstreamConstants
    {
        /// <summary>
        /// {0} takes a LogTypes tag and {1} the message. For example, formatting with AddAppSuccess
        /// and "Added 2 applications to Appstream." gives "[Log] [AddApplications_Success] [Added 2
        /// applications to Appstream.]".
        /// </summary>
        public const string LogEntryFormat = "[Log] [{0}] [{1}]";
        /// <summary>
        /// Same two-slot layout as LogEntryFormat, with {1} holding a latency in milliseconds.
        /// </summary>
        public const string MetricEntryFormat = "[Metric] [{0}] [{1}]";

        /// <summary>
        /// Tags placed in the {0} slot of the two formats above.
        /// </summary>
        internal class LogTypes
        {
            public const string AddAppSuccess = "AddApplications_Success";
            public const string AddAppFailure = "AddApplications_Failure";
            public const string AddAppLatency = "AddApplications_Latency";
            public const string RemoveAppSuccess = "RemoveApplications_Success";
            public const string RemoveAppFailure = "RemoveApplications_Failure";
            public const string RemoveAppLatency = "RemoveApplications_Latency";
            public const string AppVirtSuccess = "AppVirtualization_Success";
            public const string AppVirtFailure = "AppVirtualization_Failure";
            public const string AppVirtTime = "AppVirtualization_Time";
        }
    }
}
