using Microsoft.Win32.TaskScheduler;

namespace VirtFsService.Tasks
{
    public interface IScheduledTaskManager
    {
        /// <summary>
        /// Task is the Task Scheduler wrapper type, not System.Threading.Tasks.Task.
        /// </summary>
        void Add(Task t);
        void Cleanup();
    }
}
