using System;
using System.IO;
using VirtFsService.Util.Native;

namespace VirtFsService.Util
{
    /// <summary>
    /// Converts between the long and 8.3 short forms of file system paths.
    /// </summary>
    public static class FsPath
    {
        /// <summary>
        /// The 8.3 short form of an existing path, for example "C:\PROGRA~1\App" for
        /// "C:\Program Files\App". Gives an empty string when there is no separate short form:
        /// the path does not exist, the volume keeps no short names, or the short form is the
        /// path itself.
        /// </summary>
        public static string GetShortPath(string path)
        {
            var shortPath = NativeMethods.GetShortPathName(path);
            if (string.IsNullOrEmpty(shortPath) || shortPath.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return shortPath;
        }

        /// <summary>
        /// The long form of a path that may hold 8.3 names. The path is returned unchanged when it
        /// does not exist or has no long form.
        /// </summary>
        public static string GetLongPath(string path)
        {
            var longPath = NativeMethods.GetLongPathName(path);
            return string.IsNullOrEmpty(longPath) ? path : longPath;
        }

        /// <summary>
        /// True when a file or folder called name sits in the same folder as path, for example
        /// "redirect.fil" beside a CAP file.
        /// </summary>
        public static bool SiblingPathExists(string path, string name)
        {
            var directory = Path.GetDirectoryName(path);
            if (directory == null)
            {
                return false;
            }

            var sibling = Path.Combine(directory, name);
            return File.Exists(sibling) || Directory.Exists(sibling);
        }
    }
}
