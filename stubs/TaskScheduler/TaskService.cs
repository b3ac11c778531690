// Stand-in for the Microsoft.Win32.TaskScheduler package (TaskService, TaskFolder, Task,
// TaskDefinition) as the service uses it. The Windows Task Scheduler COM host is absent here, so
// registered tasks are kept in one process-wide in-memory store: each under its full path
// ("\Folder\Name", compared ignoring case) with the task XML it was registered from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder
        {
            get { return new TaskFolder("\\"); }
        }

        /// <summary>
        /// A definition holding the task XML read from the file (the usual UTF-16 export or UTF-8).
        /// </summary>
        public TaskDefinition NewTaskFromFile(string xmlFile)
        {
            return new TaskDefinition { XmlText = File.ReadAllText(xmlFile) };
        }

        /// <summary>
        /// The registered task at the full path, or null.
        /// </summary>
        public Task GetTask(string taskPath)
        {
            return TaskStore.Get(TaskStore.Combine("\\", taskPath));
        }

        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        internal TaskFolder(string path)
        {
            Path = path;
        }

        /// <summary>
        /// The folder's full path; "\" for the root folder.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Registers (or replaces) the task at path, relative to this folder; sub-folders named in
        /// the path come with it. Throws InvalidOperationException for a definition that does not
        /// validate.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            string fullPath = TaskStore.Combine(Path, path);
            if (fullPath.Length <= 1)
            {
                throw new ArgumentException("A task name is required.", nameof(path));
            }

            definition.Validate(true);
            return TaskStore.Put(fullPath, definition.XmlText);
        }

        /// <summary>
        /// Removes the task at name, relative to this folder. A missing task throws
        /// FileNotFoundException unless exceptionOnNotExists is false.
        /// </summary>
        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            string fullPath = TaskStore.Combine(Path, name);
            if (!TaskStore.Remove(fullPath) && exceptionOnNotExists)
            {
                throw new FileNotFoundException("The task does not exist.", fullPath);
            }
        }
    }

    public class Task
    {
        internal Task(string path, string xml)
        {
            Path = path;
            Xml = xml;
        }

        /// <summary>
        /// The full path, e.g. "\Sub\Task1".
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// The last part of the path, e.g. "Task1".
        /// </summary>
        public string Name
        {
            get { return Path.Substring(Path.LastIndexOf('\\') + 1); }
        }

        public TaskFolder Folder
        {
            get
            {
                int slash = Path.LastIndexOf('\\');
                return new TaskFolder(slash <= 0 ? "\\" : Path.Substring(0, slash));
            }
        }

        /// <summary>
        /// The XML the task was registered from.
        /// </summary>
        public string Xml { get; private set; }

        public TaskDefinition Definition
        {
            get { return new TaskDefinition { XmlText = Xml }; }
        }
    }

    public class TaskDefinition
    {
        public string XmlText { get; set; }

        /// <summary>
        /// True when XmlText is a task document ("Task" root element) with at least one action, as
        /// the scheduler requires to register it. Otherwise false, or InvalidOperationException
        /// naming the fault when throwException is true.
        /// </summary>
        public bool Validate(bool throwException = false)
        {
            string fault = FindFault();
            if (fault != null && throwException)
            {
                throw new InvalidOperationException("The task definition is not valid: " + fault);
            }

            return fault == null;
        }

        private string FindFault()
        {
            if (string.IsNullOrWhiteSpace(XmlText))
            {
                return "no task XML.";
            }

            XDocument document;
            try
            {
                document = XDocument.Parse(XmlText);
            }
            catch (XmlException e)
            {
                return e.Message;
            }

            XElement root = document.Root;
            if (root == null || root.Name.LocalName != "Task")
            {
                return "the root element is not Task.";
            }

            XElement actions = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Actions");
            if (actions == null || !actions.Elements().Any())
            {
                return "the task has no actions.";
            }

            return null;
        }
    }

    internal static class TaskStore
    {
        /// <summary>
        /// Full path (compared ignoring case) to the task as registered, with its first spelling.
        /// </summary>
        private static readonly Dictionary<string, Task> Tasks =
            new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Joins a folder path and a relative path into "\A\B" form (no trailing backslash; "\" for
        /// the root). A path that starts with a backslash is still taken as relative to the folder.
        /// </summary>
        internal static string Combine(string folder, string path)
        {
            var parts = (folder + "\\" + (path ?? string.Empty))
                .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return "\\" + string.Join("\\", parts);
        }

        internal static Task Put(string fullPath, string xml)
        {
            lock (Tasks)
            {
                Task existing;
                var task = new Task(Tasks.TryGetValue(fullPath, out existing) ? existing.Path : fullPath, xml);
                Tasks[fullPath] = task;
                return task;
            }
        }

        internal static Task Get(string fullPath)
        {
            lock (Tasks)
            {
                Task task;
                return Tasks.TryGetValue(fullPath, out task) ? task : null;
            }
        }

        internal static bool Remove(string fullPath)
        {
            lock (Tasks)
            {
                return Tasks.Remove(fullPath);
            }
        }
    }
}
