// Stand-in for the TaskScheduler package's Microsoft.Win32.TaskScheduler (Windows Task Scheduler).
// The scheduler service does not exist under Mono, so the task store is read from the machine
// description: $WINDOWS_MACHINE/tasks/ holds one folder per task folder and one task XML file per
// task (the format Windows keeps under System32\Tasks). Only the members the plugins call exist.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; }

        public TaskService()
        {
            var machine = Environment.GetEnvironmentVariable("WINDOWS_MACHINE");
            if (string.IsNullOrEmpty(machine))
                throw new InvalidOperationException("WINDOWS_MACHINE is not set: no task store");
            RootFolder = new TaskFolder(Path.Combine(machine, "tasks"));
        }

        public void Dispose() { }
    }

    public class TaskFolder
    {
        private readonly string dir;

        internal TaskFolder(string directory) { dir = directory; }

        public TaskFolderCollection SubFolders => new TaskFolderCollection(Directory.Exists(dir)
            ? Directory.GetDirectories(dir).OrderBy(d => d).Select(d => new TaskFolder(d)).ToList()
            : new List<TaskFolder>());

        public TaskCollection Tasks => new TaskCollection(Directory.Exists(dir)
            ? Directory.GetFiles(dir).OrderBy(f => f).Select(f => new Task(f)).ToList()
            : new List<Task>());

        internal string Name => Path.GetFileName(dir);
    }

    public class TaskFolderCollection
    {
        private readonly List<TaskFolder> folders;

        internal TaskFolderCollection(List<TaskFolder> folders) { this.folders = folders; }

        /// <summary>Looks a folder up by name, ignoring case as Windows does; throws when absent.</summary>
        public TaskFolder this[string name] =>
            folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("The task folder '" + name + "' was not found.", nameof(name));
    }

    public class TaskCollection
    {
        private readonly List<Task> tasks;

        internal TaskCollection(List<Task> tasks) { this.tasks = tasks; }

        public int Count => tasks.Count;

        public Task this[int index] => tasks[index];
    }

    public class Task
    {
        private readonly string file;

        internal Task(string file) { this.file = file; }

        public string Name => Path.GetFileName(file);

        /// <summary>Task/Settings/Enabled of the task XML; a task without it is enabled.</summary>
        public bool Enabled
        {
            get
            {
                var doc = new XmlDocument();
                doc.Load(file);
                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                var node = doc.SelectSingleNode("/t:Task/t:Settings/t:Enabled", ns) ?? doc.SelectSingleNode("/Task/Settings/Enabled");
                return node == null || !string.Equals(node.InnerText.Trim(), "false", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
