using IWshRuntimeLibrary;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Writes .lnk shortcut files through the Windows Script Host shell object.
    /// </summary>
    internal static class CreateLink
    {
        /// <summary>
        /// Creates windows shortcut
        /// </summary>
        /// <param name="lnkFile">path to shortcut file location</param>
        /// <param name="targetFile">shortcut target e.g. exe or scr</param>
        /// <param name="arguments">shortcut arguments</param>
        /// <param name="description">shortcut description</param>
        /// <param name="hotkey">hot keys to launch shortcut on windows</param>
        /// <param name="iconIndex">index in icon file (DLL)</param>
        /// <param name="iconLocation">icon file location (DLL)</param>
        /// <param name="windowStyle"><see cref="ProcessStartInfo.WindowStyle"/>Value indicating the window state that should be used when the process is started.</param>
        /// <param name="workingDirectory">directory process will run in</param>
        /// <param name="relativePath"> relative path to the link</param>
        /// <example>CreateShortcut(@"C:\Users\Me\Desktop\link.lnk", @"C:\windows\system32\cmd.exe",@"/k dir",@"stuff", "Shift+Ctrl+J")</example>
        public static void Create(string lnkFile,string targetFile,
            string arguments=null,
            string description = null,
            string hotkey=null,
            int iconIndex=0,
            string iconLocation = null,
            ProcessWindowStyle? windowStyle = ProcessWindowStyle.Normal,
            string workingDirectory=null,
            string relativePath = null
            )
        {
            // The existing file is deleted first. Otherwise CreateShortcut would load its
            // properties, and any not set below would carry over into the new link.
            if (File.Exists(lnkFile)) File.Delete(lnkFile);
            
            // A path with no directory part gives an empty string (a root gives null, replaced by
            // an empty string); then no directory is created.
            string linkDirectory =  Path.GetDirectoryName(lnkFile)??"";
            if (linkDirectory.Length > 0 && !Directory.Exists(linkDirectory))
              Directory.CreateDirectory(linkDirectory);

            
            // The shell's COM object; the same class as the one registered under its class id.
            WshShell shell = new WshShell();
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(lnkFile);
            shortcut.TargetPath = targetFile;
            if (!string.IsNullOrEmpty(arguments)) shortcut.Arguments = arguments;
            if (!string.IsNullOrEmpty(description)) shortcut.Description = description;
            if (!string.IsNullOrEmpty(hotkey)) shortcut.Hotkey = hotkey;
            
            if (!string.IsNullOrEmpty(relativePath)) shortcut.RelativePath = relativePath;
            
            if (!string.IsNullOrEmpty(workingDirectory)) shortcut.WorkingDirectory = workingDirectory;
            // iconIndex is ignored unless an icon file is given.
            if (!string.IsNullOrEmpty(iconLocation))
                shortcut.IconLocation = iconLocation + "," + iconIndex; //optional icon in (iconLocation, iconIndex) e.g. ("shell32.dll",23)
            // A null style becomes 0, which is ProcessWindowStyle.Normal.
            shortcut.WindowStyle = TranslateWindowStyle.ToInt(windowStyle??0);
            
            // Nothing is written to disk before this call.
            shortcut.Save();
        }
    }
}
