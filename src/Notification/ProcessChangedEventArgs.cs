using System;
using System.Collections.Generic;

namespace VirtFsService.Notification
{
    /// <summary>
    /// One batch of process starts and exits reported by the process monitor.
    /// </summary>
    public class ProcessChangedEventArgs : EventArgs
    {
        public ProcessChangedEventArgs(List<ProcessChange> changes)
        {
            Changes = changes ?? new List<ProcessChange>();
        }

        /// <summary>
        /// The changes in the order the driver reported them; may be empty.
        /// </summary>
        public List<ProcessChange> Changes { get; }
    }
}
