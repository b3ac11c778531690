using System;


namespace VirtFsService.Notification
{
    public enum ProcessChangeType
    {
        Created, Destroyed
    }

    public interface IProcessMonitorManager
    {
        event EventHandler<ProcessChangedEventArgs> ProcessChanged;
        void Start();
        void Stop();
        /// <summary>
        /// The bool returned here is what ResumeProcess takes as pausedProcess.
        /// </summary>
        bool PauseProcess(int processId);
        void ResumeProcess(int processId, bool pausedProcess);
    }
}
