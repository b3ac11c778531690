using System;
using System.Collections.Concurrent;
using System.Reflection;
using log4net;
using Microsoft.Win32.TaskScheduler;

namespace VirtFsService.Tasks
{
    /// <summary>
    /// Remembers the scheduled tasks registered from CAPs so that Cleanup can delete them again.
    /// </summary>
    public class ScheduledTaskManager : IScheduledTaskManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string TasksDirName = "Tasks";

        private readonly ConcurrentDictionary<string, Task> _tasks = new ConcurrentDictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The folder of task backup files inside a CAP's root directory, without a trailing
        /// backslash, so a file path less this prefix is the task's path.
        /// </summary>
        public static string GetTasksDirName(string capRootDir)
        {
            return capRootDir.TrimEnd('\\') + "\\" + TasksDirName;
        }

        public void Add(Task t)
        {
            _tasks[t.Path] = t;
        }

        public void Cleanup()
        {
            using (var ts = new TaskService())
            {
                foreach (var path in _tasks.Keys)
                {
                    _tasks.TryRemove(path, out _);
                    try
                    {
                        ts.RootFolder.DeleteTask(path, false);
                        Logger.Debug("Task: " + path + " deleted.");
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Failed to delete task: {path}. Error: {e.Message}");
                    }
                }
            }
        }
    }
}
