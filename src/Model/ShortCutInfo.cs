/*
 * Describes one shortcut: target, arguments, working directory, icon and location, plus cleanup
 * flags and folders. Each instance gets a new GUID Id, an empty icon location and an empty cleanup
 * folder list.
 */
using System.Collections.Generic;

namespace VirtFsService.Model
{
    public class ShortCutInfo
    {
        public string Id { get; set; } = System.Guid.NewGuid().ToString();
        public string Arguments { get; set; }
        public int IconIndex { get; set; }
        public string IconLocation { get; set; } = "";
        public string ShortcutLocation { get; set; }
        public string Target { get; set; }
        public string WorkingDirectory { get; set; }
        public bool NoCleanup { get; set; }
        public bool Cleaned { get; set; }
        public List<string> CleanupDirs { get; set; } = new List<string>();
    }
}
