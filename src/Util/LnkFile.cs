using System;
using System.Globalization;
using IWshRuntimeLibrary;

namespace VirtFsService.Util
{
    /// <summary>
    /// Reads the launch details stored in a .lnk shortcut.
    /// </summary>
    public class LnkFile
    {
        public string Target { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// The file holding the shortcut's icon, without the index; empty when the shortcut
        /// names none, in which case the icon comes from the target.
        /// </summary>
        public string IconLocation { get; set; }

        public int IconIndex { get; set; }

        /// <summary>
        /// Loads an existing shortcut. The icon location, stored as "file,index", is split into
        /// IconLocation and IconIndex, so "C:\App\app.exe,2" gives "C:\App\app.exe" and 2;
        /// environment variables in the icon file are expanded.
        /// </summary>
        public static LnkFile GetLnkData(string lnkPath)
        {
            var shortcut = (IWshShortcut)new WshShell().CreateShortcut(lnkPath);

            var lnk = new LnkFile
            {
                Target = shortcut.TargetPath,
                Arguments = shortcut.Arguments,
                WorkingDirectory = shortcut.WorkingDirectory,
                IconLocation = shortcut.IconLocation ?? string.Empty,
                IconIndex = 0
            };

            var comma = lnk.IconLocation.LastIndexOf(',');
            int index;
            if (comma >= 0 && int.TryParse(lnk.IconLocation.Substring(comma + 1).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out index))
            {
                lnk.IconIndex = index;
                lnk.IconLocation = lnk.IconLocation.Substring(0, comma).Trim();
            }

            lnk.IconLocation = Environment.ExpandEnvironmentVariables(lnk.IconLocation);

            return lnk;
        }
    }
}
