/*
 * Declares an ETW provider whose shared LogInstance receives every event written by
 * RenvetorEventSource. Each method passes the same id to WriteEvent that its Event attribute
 * declares, which is how EventSource ties a call to its manifest entry. Events are split across
 * the Admin, Operational, Analytic and Debug channels and grouped under two keywords.
 */
using System.Diagnostics.Tracing;

namespace VirtFsService.EventSource
{
    [EventSource(Name = "AppStreamDynamicCatalog-Vendor-Renvetor")]
    public sealed class EventLogEventSource : System.Diagnostics.Tracing.EventSource
    {
        /// <summary>
        /// Shared instance used by every caller shown. Its Name comes from the EventSource
        /// attribute, and Install passes it on for registration.
        /// </summary>
        public static EventLogEventSource LogInstance = new EventLogEventSource();

        public class Keywords
        {
            /// <summary>
            /// Keywords are bit flags, so a listener can enable Requests (1) or Debug (2) alone, or
            /// both with 3.
            /// </summary>
            public const EventKeywords Debug = (EventKeywords)2;
            public const EventKeywords Requests = (EventKeywords)1;
        }
        public class Tasks
        {
            public const EventTask Request = (EventTask)1;
        }

        [Event(4, Message = "DebugMessage: {0}", Keywords = Keywords.Debug, Channel = EventChannel.Debug)]
        public void DebugTrace(string Message) { WriteEvent(4, Message); }

        [Event(5, Message = "{0}", Keywords = Keywords.Requests, Channel = EventChannel.Operational)]
        public void Log(string message) { WriteEvent(5, message); }

        [Event(6, Message = "{0}", Keywords = Keywords.Requests, Channel = EventChannel.Operational)]
        public void Metric(string message) { WriteEvent(6, message); }

        [Event(7, Message = "{0}", Keywords = Keywords.Requests, Channel = EventChannel.Operational, Level = EventLevel.Error)]
        public void Error(string message) { WriteEvent(7, message); }

        [Event(2, Message = "Entering Phase {1} for request {0}", Keywords = Keywords.Requests, Channel=EventChannel.Analytic, Task = Tasks.Request, Opcode = EventOpcode.Info, Level=EventLevel.Verbose)] 
        public void RequestPhase(int RequestID, string PhaseName) { WriteEvent(2, RequestID, PhaseName); }
   
        /// <summary>
        /// Start and Stop share Task Request, so the pair brackets one request. In the message, {0}
        /// is the request id and {1} is the Url argument.
        /// </summary>
        [Event(1, Message = "Start processing request\n\t*** {0} ***\nfor Operation\n\t=== {1} ===", Keywords = Keywords.Requests, Channel = EventChannel.Admin, Task = Tasks.Request, Opcode = EventOpcode.Start)]
        public void RequestStart(int RequestID, string Url) { WriteEvent(1, RequestID, Url); }
   
        [Event(3, Message = "Stop processing request\n\t*** {0} ***", Keywords = Keywords.Requests, Channel = EventChannel.Admin, Task = Tasks.Request, Opcode = EventOpcode.Stop)]
        public void RequestStop(int RequestID) { WriteEvent(3, RequestID); }
    }
}
