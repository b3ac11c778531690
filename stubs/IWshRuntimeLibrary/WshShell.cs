// Stand-in for the Windows Script Host COM types IWshRuntimeLibrary.WshShell and IWshShortcut,
// which write .lnk shortcuts. COM is absent here, so a shortcut file is written as UTF-8 text:
// a "[Shortcut]" line, then one Name=Value line per property ('%', CR and LF in values are
// written as %25, %0D, %0A). CreateShortcut on an existing file loads its values, as the COM
// object does, so the same call reads a shortcut back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        /// <summary>
        /// The path of the shortcut file, as given to CreateShortcut.
        /// </summary>
        string FullName { get; }

        string TargetPath { get; set; }

        string Arguments { get; set; }

        string Description { get; set; }

        string Hotkey { get; set; }

        /// <summary>
        /// "file,index", as written; "" when no icon was set.
        /// </summary>
        string IconLocation { get; set; }

        string RelativePath { get; set; }

        string WorkingDirectory { get; set; }

        /// <summary>
        /// 1 normal, 3 maximized, 7 minimized.
        /// </summary>
        int WindowStyle { get; set; }

        void Save();
    }

    public class WshShell
    {
        /// <summary>
        /// A shortcut object for the path; when the file exists its saved values are loaded. The
        /// file is written only by Save. Returns an IWshShortcut.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            if (string.IsNullOrEmpty(pathLink))
            {
                throw new ArgumentException("A shortcut path is required.", nameof(pathLink));
            }

            // The shell takes Windows paths: their backslashes are this machine's separators.
            var shortcut = new WshShortcut(pathLink);
            if (File.Exists(pathLink.Replace('\\', Path.DirectorySeparatorChar)))
            {
                shortcut.Load();
            }

            return shortcut;
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private const string Header = "[Shortcut]";

        public WshShortcut(string fullName)
        {
            FullName = fullName;
            TargetPath = string.Empty;
            Arguments = string.Empty;
            Description = string.Empty;
            Hotkey = string.Empty;
            IconLocation = string.Empty;
            RelativePath = string.Empty;
            WorkingDirectory = string.Empty;
            WindowStyle = 1;
        }

        public string FullName { get; private set; }

        public string TargetPath { get; set; }

        public string Arguments { get; set; }

        public string Description { get; set; }

        public string Hotkey { get; set; }

        public string IconLocation { get; set; }

        public string RelativePath { get; set; }

        public string WorkingDirectory { get; set; }

        public int WindowStyle { get; set; }

        public void Save()
        {
            var text = new StringBuilder();
            text.Append(Header).Append('\n');
            Append(text, "TargetPath", TargetPath);
            Append(text, "Arguments", Arguments);
            Append(text, "WorkingDirectory", WorkingDirectory);
            Append(text, "IconLocation", IconLocation);
            Append(text, "Description", Description);
            Append(text, "Hotkey", Hotkey);
            Append(text, "RelativePath", RelativePath);
            Append(text, "WindowStyle", WindowStyle.ToString());
            File.WriteAllText(FullName, text.ToString(), new UTF8Encoding(false));
        }

        internal void Load()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(FullName, Encoding.UTF8))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    values[line.Substring(0, equals)] = Uri.UnescapeDataString(line.Substring(equals + 1));
                }
            }

            TargetPath = Get(values, "TargetPath");
            Arguments = Get(values, "Arguments");
            WorkingDirectory = Get(values, "WorkingDirectory");
            IconLocation = Get(values, "IconLocation");
            Description = Get(values, "Description");
            Hotkey = Get(values, "Hotkey");
            RelativePath = Get(values, "RelativePath");
            int style;
            WindowStyle = int.TryParse(Get(values, "WindowStyle"), out style) ? style : 1;
        }

        private static void Append(StringBuilder text, string name, string value)
        {
            var escaped = (value ?? string.Empty).Replace("%", "%25").Replace("\r", "%0D").Replace("\n", "%0A");
            text.Append(name).Append('=').Append(escaped).Append('\n');
        }

        private static string Get(Dictionary<string, string> values, string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : string.Empty;
        }
    }
}
