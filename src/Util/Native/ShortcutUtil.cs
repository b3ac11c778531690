using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Writes .lnk shortcuts for a target given as folder and file name.
    /// </summary>
    public static class ShortcutUtil
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Writes a shortcut to targetFolder\targetFile that starts in targetFolder. With
        /// shortcutName null, shortcutLocation is the full .lnk path; otherwise it is the folder
        /// and shortcutName the link's name (".lnk" is added when missing). An existing link at
        /// that path is replaced.
        /// </summary>
        public static void CreateShortcut(string shortcutLocation, string shortcutName, string targetFolder,
            string targetFile, string arguments, string iconLocation, int iconIndex, string description)
        {
            var lnkFile = shortcutLocation;
            if (!string.IsNullOrEmpty(shortcutName))
            {
                var fileName = shortcutName.EndsWith(".lnk", System.StringComparison.OrdinalIgnoreCase)
                    ? shortcutName
                    : shortcutName + ".lnk";
                lnkFile = Path.Combine(shortcutLocation, fileName);
            }

            var target = string.IsNullOrEmpty(targetFolder) ? targetFile : Path.Combine(targetFolder, targetFile);
            Logger.Debug($"Creating shortcut: {lnkFile} => {target} {arguments}");

            CreateLink.Create(lnkFile, target,
                arguments: arguments,
                description: description,
                iconIndex: iconIndex,
                iconLocation: iconLocation,
                windowStyle: ProcessWindowStyle.Normal,
                workingDirectory: targetFolder);
        }
    }
}
