/*
 * Represents one virtualized file or directory: its original path, redirect target, times,
 * attributes, owner and the sessions allowed to see it. Setting Path clears the cached long and
 * short forms and resets PathKey; LongPath and ShortPath refill the caches lazily through FsPath.
 * The rule mask properties append a wildcard for directories. The static helpers map original
 * paths to and from a redirect root by flattening drive letters under a Volumes folder. Entries
 * sort by ordinal path comparison.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using VirtFsService.Util;

namespace VirtFsService.Model
{
    public class VirtualFsEntry : IComparable<VirtualFsEntry>
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string _path;
        private string _pathKey;
        private string _targetPath;
        private string _shortPath;
        private string _longPath;

        public bool JunctionMode { get; set; }
        public string Path { get
            {
                return _path;
            }
            set
            {
              // Null is ignored, so a null assignment keeps the previous path and caches.
              if (value != null)
                {
                    _path = value;
                    _longPath = string.Empty;
                    _shortPath = string.Empty;
                    // Resetting PathKey means any custom key set earlier is lost whenever Path
                    // changes.
                    _pathKey = _path;
                }
            }
        }

        [JsonIgnore]
        public string LongPath
        {
            get
            {
                if (string.IsNullOrEmpty(Path))
                {
                    return string.Empty;
                }

                // An empty result isn't treated as cached, so it is fetched again on the next
                // read.
                if (!string.IsNullOrEmpty(_longPath))
                {
                    return _longPath;
                }

                _longPath = FsPath.GetLongPath(Path);
                return _longPath;
            }
        }

        [JsonIgnore]
        public string ShortPath
        {
            get
            {
                if (string.IsNullOrEmpty(Path))
                {
                    return string.Empty;
                }

                if (!string.IsNullOrEmpty(_shortPath))
                {
                    return _shortPath;
                }

                _shortPath = FsPath.GetShortPath(Path);
                return _shortPath;
            }
        }

        /// <summary>
        /// Gets the path for the virtual interception rule
        /// </summary>
        public string RuleSourceMask
        {
            get
            {
                if (!Directory)
                {
                    return Path;
                }

                // Directories match their contents, so "C:\Data" becomes "C:\Data\*".
                return Path + @"\*";
            }
        }

        public string RuleSourceMaskShort
        {
            get
            {
                if (!Directory)
                {
                    return ShortPath;
                }

                return ShortPath + @"\*";
            }
        }

        public string RuleSourceMaskLong
        {
            get
            {
                if (!Directory)
                {
                    return LongPath;
                }

                return LongPath + @"\*";
            }
        }

        [JsonIgnore]
        public List<string> RuleSourceMasks
        {
            get
            {
                var masks = new List<string>();

                var normalMask = RuleSourceMask;
                var shortMask = RuleSourceMaskShort;

                masks.Add(normalMask);
                // The short mask is added only when a short form exists and differs from the
                // normal mask, ignoring case. A path whose short form equals it therefore yields
                // one mask.
                if (!string.IsNullOrEmpty(ShortPath) && !shortMask.Equals(RuleSourceMask, StringComparison.OrdinalIgnoreCase))
                {
                    masks.Add(shortMask);
                }

                return masks;
            }
        }


        public bool Protected { get; set; }

        [JsonIgnore]
        public string PathKey
        {
            get
            {
                return _pathKey;
            }
            set
            {
                if (value != null)
                {
                    _pathKey = value;
                }
            }
        }

        public string TargetPath
        {
            get
            {
                return _targetPath;
            }
            set
            {
                if (value != null)
                {
                    _targetPath = value;
                }
            }
        }
        [JsonIgnore]
        public SafeFileHandle FileHandle { get; set; }
        public bool AltRedirectMode { get; set; }
        public bool Directory { get; set; }
        public bool SubDirectoriesFlushed { get; set; }
        public bool Initializing { get; set; }
        public bool Unreparsed { get; set; }
        public string UserSid { get; set; }

        [JsonIgnore]
        public int OpResult { get; set; }
        public long FileSizeBytes { get; set; }
        public long AllocationSizeBytes { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime ModifiedTime { get; set; }
        public DateTime LastAccessTime { get; set; }

        /// <summary>
        /// This is the internal FILE_ATTRIBUTE bitmask.
        /// See: https://msdn.microsoft.com/en-us/library/windows/desktop/gg258117%28v=vs.85%29.aspx
        /// </summary>
        public uint FileAttributes { get; set; }
        
        public Guid Id { get; set; }
        /// <summary>
        /// Starts as {-1: -1}, the all-sessions marker; keys always equal their values.
        /// </summary>
        public ConcurrentDictionary<int, int> AllowedSessions { get; set; } = new ConcurrentDictionary<int, int>(new Dictionary<int, int>() {{-1, -1}});
        public ConcurrentBag<VirtualFsEntry> AlternateViews { get; set; }

        public static string GetRedirectPath(string redirectRoot, string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                return string.Empty;
            }

            var path = sourcePath;

            // Converts 8.3 paths to long static for capture
            try
            {
                // If resolving fails, the warning is logged and the unchanged source path is used.
                path = System.IO.Path.GetFullPath(sourcePath);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Exception determining long path for path: {sourcePath}. Error: {ex}");
            }

            // Every colon is removed, so "C:\Data\a.txt" under root "D:\r" becomes
            // "D:\r\Volumes\C\Data\a.txt".
            var redirectPath = path.Replace(":", "");

            // This check runs after colon removal, so a remaining "\??\C:\x" form has already
            // become "\??\C\x" and ends as "C\x".
            if (redirectPath.StartsWith("\\??\\"))
            {
                redirectPath = redirectPath.Replace("\\??\\", "");
            }

            redirectPath = @"Volumes\" + redirectPath;
            redirectPath = System.IO.Path.Combine(redirectRoot, redirectPath);
            return redirectPath; 
        }

        /// <summary>
        /// Unlike GetRedirectPath, this doesn't resolve the full path or strip "\??\". A directory
        /// gets "\*.*", so "C:\Data" under "D:\r" gives "D:\r\Volumes\C\Data\*.*".
        /// </summary>
        public static string GetRuleTargetPath(string redirectRoot, string sourcePath, bool directory)
        {
            var target = sourcePath.Replace(":", "");
            target = @"Volumes\" + target;
            target = System.IO.Path.Combine(redirectRoot, target);

            if (directory)
            {
                if (!target.EndsWith(@"\"))
                {
                    target += @"\";
                }
                target += @"*.*";
            }

            return target;
        }

        public static string GetOriginalPath(string redirectPath)
        {
            // The search is case-insensitive under the current culture, and without the marker the
            // input comes back unchanged.
            var index = redirectPath.IndexOf(@"\Volumes\", StringComparison.CurrentCultureIgnoreCase);
            if (index == -1)
            {
                return redirectPath;
            }

            // Skips the 9 characters of "\Volumes\" and puts the colon back after the drive
            // letter, so "D:\r\Volumes\C\Data" gives "C:\Data".
            return redirectPath.Substring(index + 9).Insert(1, @":");
        }

        /// <summary>
        /// Leaves AllowedSessions at its all-sessions initial value. A call with no arguments binds
        /// here rather than to the optional-parameter constructor.
        /// </summary>
        public VirtualFsEntry()
        {
            CreationTime = System.DateTime.Now;
            LastAccessTime = System.DateTime.Now;
            ModifiedTime = System.DateTime.Now;
            FileAttributes = (uint)System.IO.FileAttributes.Normal;
            AlternateViews = new ConcurrentBag<VirtualFsEntry>();
        }

        /// <summary>
        /// Sets the same defaults as the parameterless constructor, then applies allowedSession
        /// through AddAllowedSession; -1 keeps the all-sessions marker.
        /// </summary>
        public VirtualFsEntry(int allowedSession = -1)
        {
            CreationTime = System.DateTime.Now;
            LastAccessTime = System.DateTime.Now;
            ModifiedTime = System.DateTime.Now;
            FileAttributes = (uint)System.IO.FileAttributes.Normal;
            AlternateViews = new ConcurrentBag<VirtualFsEntry>();
            AddAllowedSession(allowedSession);
        }

        public void AddAllowedSession(int session)
        {
            // -1 means all
            if (session == -1)
            {
                // Example: from {-1}, adding 4 gives {0, 4}, and adding -1 later clears it back to
                // {-1}. Session 0 is always added along with any specific session.
                AllowedSessions.Clear();
                AllowedSessions.TryAdd(-1, -1);
                return;
            }

            // remove all
            AllowedSessions.TryRemove(-1, out _);

            // allow system
            AllowedSessions.TryAdd(0, 0);

            AllowedSessions.TryAdd(session, session);
        }

        public void RemoveAllowedSession(int session)
        {
            // Removing the last id leaves the set empty, and the empty set no longer holds the
            // all-sessions marker.
            AllowedSessions.TryRemove(session, out _);
        }

        public int CompareTo(VirtualFsEntry other)
        {
            // Ordinal comparison is case-sensitive, so "C:\a" sorts before "c:\a" and the two are
            // not equal.
            return string.Compare(_path, other._path, StringComparison.Ordinal);
        }
    }
}
