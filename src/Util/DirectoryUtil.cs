using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;

namespace VirtFsService.Util
{
    /// <summary>
    /// Folder helpers that report what they created or found.
    /// </summary>
    public static class DirectoryUtil
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Creates path and any missing parents. Returns the folders that did not exist before,
        /// deepest first, so deleting them in list order removes each one while it still exists.
        /// For example, with only C:\A present, "C:\A\B\C" gives ["C:\A\B\C", "C:\A\B"]. An
        /// existing path gives an empty list.
        /// </summary>
        public static List<string> CreatePath(string path)
        {
            var created = new List<string>();
            var current = path;
            while (!string.IsNullOrEmpty(current) && !Directory.Exists(current))
            {
                created.Add(current);
                current = Path.GetDirectoryName(current);
            }

            if (created.Count > 0)
            {
                Directory.CreateDirectory(path);
                Logger.Debug($"Created {created.Count} folder(s) for path: {path}.");
            }

            return created;
        }

        /// <summary>
        /// The files in directory, in its sub folders too with SearchOption.AllDirectories. Each
        /// path starts with directory as given. With throwOnError false a missing directory gives
        /// an empty list and a sub folder that cannot be read is skipped; with true those errors
        /// are thrown.
        /// </summary>
        public static List<string> GetFiles(string directory, SearchOption searchOption, bool throwOnError)
        {
            var files = new List<string>();
            if (!throwOnError && !Directory.Exists(directory))
            {
                Logger.Debug("Directory: " + directory + " does not exist. No files.");
                return files;
            }

            AddFiles(directory, searchOption, throwOnError, files);
            return files;
        }

        private static void AddFiles(string directory, SearchOption searchOption, bool throwOnError, List<string> files)
        {
            try
            {
                files.AddRange(Directory.GetFiles(directory));
                if (searchOption != SearchOption.AllDirectories)
                {
                    return;
                }

                foreach (var subDirectory in Directory.GetDirectories(directory))
                {
                    AddFiles(subDirectory, searchOption, throwOnError, files);
                }
            }
            catch (Exception e) when (!throwOnError && (e is IOException || e is UnauthorizedAccessException))
            {
                Logger.Warn("Skipping directory: " + directory + ". Error: " + e.Message);
            }
        }
    }
}
