using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using callback.CBFSFilter;
using Ninject.Extensions.Logging;
using VirtFsService.CapSupport;
using VirtFsService.Configuration;
using VirtFsService.Extensions;
using VirtFsService.Model;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using VirtFsService.Util.ProfileList;

namespace VirtFsService.VirtualFs
{
    /// <summary>
    /// The virtual file system: entries from CAPs, reparse directories and user data redirection
    /// through the file filter.
    /// </summary>
    public class VirtualFsManager : IVirtualFsManager
    {
        private readonly ILogger _logger;
        private readonly IConfigurationManager _configManager;
        private readonly Cbfilter _filter = new Cbfilter();
        private readonly FilterRuleManager _ruleManager;
        private UserDataManager _userDataManager;
        private string _redirectPath = string.Empty;

        /// <summary>
        /// Entries by Path, ignoring case: CAP entries, held-back LNK entries and cloaked paths.
        /// </summary>
        private readonly ConcurrentDictionary<string, VirtualFsEntry> _entries =
            new ConcurrentDictionary<string, VirtualFsEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reparse directories by their cleaned Path, ignoring case.
        /// </summary>
        private readonly ConcurrentDictionary<string, VirtualFsEntry> _reparseDirs =
            new ConcurrentDictionary<string, VirtualFsEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The attributes of entries' targets by entry Path, read when a listing or a size query
        /// first needs them.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedAttributes> _attributes =
            new ConcurrentDictionary<string, CachedAttributes>(StringComparer.OrdinalIgnoreCase);

        public VirtualFsManager(ILogger logger, IConfigurationManager configManager)
        {
            _logger = logger;
            _configManager = configManager;
            _ruleManager = new FilterRuleManager(_filter, typeof(VirtualFsManager).Assembly.GetName().Name);

            var startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
            StartMenuDir = string.IsNullOrEmpty(startMenuDir) ? @"C:\ProgramData\Microsoft\Windows\Start Menu" : startMenuDir;

            _filter.RuntimeLicense = "YOUR_CBFS_FILTER_RUNTIME_LICENSE";
            _filter.OnReparseFileName += ReparseFileName;
            _filter.OnAfterEnumerateDirectory += EnumerateDirectory;
            _filter.OnAfterGetFileSizes += GetFileSizes;
            _filter.OnBeforeWriteFile += CaptureWrite;
            _filter.StartFilter(60 * 1000);
        }

        public IEnumerable<string> DifferentialDirectories { get; set;}

        public IEnumerable<string> IgnoredFsPaths { get; set; }

        public IEnumerable<string> FsIsolationExcludes { get; set; }

        /// <summary>
        /// While set, writes are captured under it (see CaptureWrite).
        /// </summary>
        public string RedirectPath
        {
            get { return _redirectPath; }
            set
            {
                _redirectPath = value ?? string.Empty;
                if (_redirectPath.Length == 0)
                {
                    _filter.DeleteFilterRule("*", 0, (long) Operations.Write, 0);
                }
                else
                {
                    _filter.AddFilterRule("*", 0, (long) Operations.Write, 0);
                }
            }
        }

        public string StartMenuDir { get; }

        public void AddAllowedSession(string path, int allowedSession)
        {
            VirtualFsEntry entry;
            if (!_entries.TryGetValue(path, out entry))
            {
                _logger.Debug($"No entry for path: {path}. Session: {allowedSession} not added.");
                return;
            }

            entry.AllowedSessions.AddSession(allowedSession);
        }

        /// <summary>
        /// The path stays in listings of the given session (and session 0) only.
        /// </summary>
        public void AddCloakedPath(string path, int allowedSession)
        {
            _entries.GetOrAdd(path, p => new VirtualFsEntry(allowedSession) { Path = p, Id = Guid.NewGuid() })
                .AllowedSessions.AddSession(allowedSession);
            _ruleManager.HandleEnumDirectory(ParentOf(path));
        }

        public void AddEntry(VirtualFsEntry entry)
        {
            if (entry.Id == Guid.Empty)
            {
                entry.Id = Guid.NewGuid();
            }

            _entries[entry.Path] = entry;
            _attributes.TryRemove(entry.Path, out _);
            _ruleManager.HandleEnumDirectory(ParentOf(entry.Path));

            if (!string.IsNullOrEmpty(entry.TargetPath) &&
                !(entry.Directory ? _ruleManager.HandleReparseDirectory(entry.Path) : _ruleManager.HandleReparseFile(entry.Path)))
            {
                _logger.Error($"Failed to add reparse handling for path: {entry.Path}.");
            }

            if (entry.IsFont() && !entry.AddFont())
            {
                _logger.Warn($"Failed to register font: {entry.Path}.");
            }
        }

        /// <summary>
        /// With HandleUserData on, the user's AppV and browser data go to the user's own folder.
        /// </summary>
        public void AddUser(string userSid)
        {
            if (!_configManager.HandleUserData)
            {
                _logger.Debug($"User data handling is off. Not handling data of user: {userSid}.");
                return;
            }

            var profilePath = ProfileUtil.GetUserProfilePath(userSid);
            if (profilePath == null)
            {
                _logger.Warn($"No profile found for user: {userSid}. User data is not redirected.");
                return;
            }

            _userDataManager = _userDataManager ?? new UserDataManager();
            try
            {
                _userDataManager.AddMask(new ProfileInformation { UserSid = userSid, ProfilePath = profilePath, TargetPath = profilePath });
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to redirect data of user: {userSid}. Error: {e}");
            }
        }

        /// <summary>
        /// Without a user SID the filter reparses the directory for everyone; with one, each open
        /// is answered in ReparseFileName for that user's processes only.
        /// </summary>
        public bool AddReparseDirectory(string path, string targetPath, bool junctionMode = false, string userSid = "")
        {
            var entry = new VirtualFsEntry
            {
                Path = StringUtil.CleanTrailingSpecAndSlash(path),
                TargetPath = StringUtil.CleanTrailingSpecAndSlash(targetPath),
                Directory = true,
                JunctionMode = junctionMode,
                UserSid = userSid,
                Id = Guid.NewGuid()
            };

            var added = string.IsNullOrEmpty(userSid)
                ? _ruleManager.Reparse(entry.Path, entry.TargetPath, true)
                : _ruleManager.HandleReparseDirectory(entry.Path);
            if (added)
            {
                _reparseDirs[entry.Path] = entry;
            }

            return added;
        }

        /// <summary>
        /// Matched by Path. An entry without a target is the file itself (a cloaked shortcut), so
        /// the file goes with it; so does the file of a path that has no entry (a JIT shortcut
        /// that no session cloaks).
        /// </summary>
        public void RemoveEntry(VirtualFsEntry entry)
        {
            VirtualFsEntry removed;
            if (_entries.TryRemove(entry.Path, out removed))
            {
                _attributes.TryRemove(removed.Path, out _);
                _ruleManager.DeleteAllFilterRules(removed.Path);
            }
            else
            {
                _logger.Debug($"No entry registered for path: {entry.Path}.");
                removed = entry;
            }

            var file = removed.Path.Replace('\\', Path.DirectorySeparatorChar);
            if (string.IsNullOrEmpty(removed.TargetPath) && File.Exists(file))
            {
                File.Delete(file);
            }
        }

        public void RemoveAllowedSession(string path, int removedSession)
        {
            VirtualFsEntry entry;
            if (_entries.TryGetValue(path, out entry))
            {
                entry.AllowedSessions.RemoveSession(removedSession);
            }
        }

        public void RemoveAllowedSession(int removedSession)
        {
            foreach (var entry in _entries.Values)
            {
                entry.AllowedSessions.RemoveSession(removedSession);
            }
        }

        public void DeleteReparseDirectory(string path)
        {
            VirtualFsEntry entry;
            if (!_reparseDirs.TryRemove(StringUtil.CleanTrailingSpecAndSlash(path), out entry))
            {
                _logger.Debug($"No reparse directory for path: {path}.");
                return;
            }

            if (string.IsNullOrEmpty(entry.UserSid))
            {
                _ruleManager.DeleteReparse(entry.Path);
            }
            else
            {
                _ruleManager.DeleteAllFilterRules(entry.Path);
            }
        }

        /// <summary>
        /// A CAP's entries target its root folder (AdvancedCapReader rewrites every map target
        /// onto it). The entries without a target under its directories (held-back LNK files) go
        /// after them.
        /// </summary>
        public void RemoveEntries(string capFilePath)
        {
            var root = AdvancedCapReader.GetCapRootDir(capFilePath);
            if (string.IsNullOrEmpty(root))
            {
                _logger.Warn($"Not a CAP path: {capFilePath}. No entries removed.");
                return;
            }

            var capEntries = _entries.Values.Where(e => e.TargetPath != null &&
                                                        e.TargetPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList();
            var dirs = capEntries.Where(e => e.Directory).Select(e => e.Path + "\\").ToList();
            capEntries.AddRange(_entries.Values.Where(e => e.TargetPath == null &&
                                                           dirs.Any(d => e.Path.StartsWith(d, StringComparison.OrdinalIgnoreCase))));

            _logger.Debug($"Removing {capEntries.Count} entries of CAP: {capFilePath}.");
            foreach (var entry in capEntries)
            {
                RemoveEntry(entry);
            }
        }

        /// <summary>
        /// Entries with a target (what a CAP export holds), in Path order.
        /// </summary>
        public IList<VirtualFsEntry> GetEntries()
        {
            var entries = _entries.Values.Where(e => !string.IsNullOrEmpty(e.TargetPath)).ToList();
            entries.Sort();
            return entries;
        }

        public IList<Tuple<string, string>> GetReparseRuleEntries()
        {
            return _reparseDirs.Values.Select(e => Tuple.Create(e.Path, e.TargetPath)).ToList();
        }

        /// <summary>
        /// Entries that only some sessions see, in Path order.
        /// </summary>
        public IList<VirtualFsEntry> GetMicroIsolationEntries()
        {
            var entries = _entries.Values.Where(e => !e.AllowedSessions.ContainsKey(-1)).ToList();
            entries.Sort();
            return entries;
        }

        public VirtualFsEntry GetByPath(string path)
        {
            VirtualFsEntry entry;
            _entries.TryGetValue(path, out entry);
            return entry;
        }

        public VirtualFsEntry GetById(string guid)
        {
            Guid id;
            return Guid.TryParse(guid, out id) ? _entries.Values.FirstOrDefault(e => e.Id == id) : null;
        }

        /// <summary>
        /// The filter stops answering. A service stop also takes every rule given to the filter
        /// back, so none is left behind; the entries stay listed.
        /// </summary>
        public void Stop(bool shuttingDown)
        {
            _logger.Info("Stopping. Shutting down: " + shuttingDown);
            _filter.StopFilter();

            if (!shuttingDown)
            {
                return;
            }

            foreach (var entry in _entries.Values)
            {
                _ruleManager.DeleteAllFilterRules(entry.Path);
            }

            foreach (var path in _reparseDirs.Keys.ToList())
            {
                DeleteReparseDirectory(path);
            }
        }

        /// <summary>
        /// Ends every process whose image lies under the CAP's root folder.
        /// </summary>
        public void TerminateProcessesForCapPath(string capPath)
        {
            var root = AdvancedCapReader.GetCapRootDir(capPath);
            if (string.IsNullOrEmpty(root))
            {
                _logger.Warn($"Not a CAP path: {capPath}. No processes ended.");
                return;
            }

            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var image = process.GetMainModuleFileName();
                    if (image != null && image.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Info($"Ending process: {process.Id} ({image}) of CAP: {capPath}.");
                        process.Kill();
                    }
                }
                catch (Exception e)
                {
                    // Processes that can't be opened (system, other users, already ended) are
                    // not the CAP's.
                    _logger.Debug($"Skipped process: {process.Id}. {e.Message}");
                }
            }
        }

        /// <summary>
        /// Takes back the reparse directories of the user, which apply to that user's processes only.
        /// </summary>
        public void RemoveUser(string userSid)
        {
            foreach (var entry in _reparseDirs.Values.Where(e => userSid.Equals(e.UserSid, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                DeleteReparseDirectory(entry.Path);
            }
        }

        /// <summary>
        /// Sends an open to the target of the deepest entry whose masks cover the name when the
        /// caller's session sees it, else to a user's reparse directory for that user's processes.
        /// </summary>
        private void ReparseFileName(object sender, CbfilterReparseFileNameEventArgs args)
        {
            var token = _filter.GetOriginatorToken();
            string rest;
            var entry = Match(_entries.Values.Where(e => !string.IsNullOrEmpty(e.TargetPath)), args.FileName, out rest);

            if (entry == null || !IsVisible(entry, token))
            {
                entry = Match(_reparseDirs.Values.Where(e => !string.IsNullOrEmpty(e.UserSid)), args.FileName, out rest);
                if (entry == null || token == -1 ||
                    !entry.UserSid.Equals(SessionUtil.GetTokenUserSid(new IntPtr(token)), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            args.NewFileName = StringUtil.CleanTrailingSpecAndSlash(entry.TargetPath) + rest;
        }

        /// <summary>
        /// A listed entry is left out for sessions that don't see it; a visible file is listed
        /// with its target's size.
        /// </summary>
        private void EnumerateDirectory(object sender, CbfilterAfterEnumerateDirectoryEventArgs args)
        {
            VirtualFsEntry entry;
            if (!_entries.TryGetValue(args.DirectoryName.TrimEnd('\\') + "\\" + args.FileName, out entry))
            {
                return;
            }

            if (!IsVisible(entry, _filter.GetOriginatorToken()))
            {
                args.ProcessRequest = false;
                return;
            }

            args.Size = GetAttributes(entry)?.EndOfFile ?? args.Size;
        }

        private void GetFileSizes(object sender, CbfilterAfterGetFileSizesEventArgs args)
        {
            VirtualFsEntry entry;
            if (_entries.TryGetValue(args.FileName, out entry) && IsVisible(entry, _filter.GetOriginatorToken()))
            {
                args.Size = GetAttributes(entry)?.EndOfFile ?? args.Size;
            }
        }

        /// <summary>
        /// In capture mode a write goes to the file's copy under RedirectPath (started from the
        /// original when it has content), and the file becomes an entry that targets the copy.
        /// </summary>
        private void CaptureWrite(object sender, CbfilterBeforeWriteFileEventArgs args)
        {
            if (string.IsNullOrEmpty(RedirectPath))
            {
                return;
            }

            var target = VirtualFsEntry.GetRedirectPath(RedirectPath, args.FileName);
            if (!_entries.ContainsKey(args.FileName))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                var original = new FileInfo(args.FileName);
                if (!original.IsEmpty(out var error) && error == null)
                {
                    original.CopyTo(target, true);
                }

                AddEntry(new VirtualFsEntry { Path = args.FileName, TargetPath = target });
            }

            var data = new byte[args.BytesToWrite];
            Marshal.Copy(args.Buffer, data, 0, data.Length);
            using (var stream = new FileStream(target.Replace('\\', Path.DirectorySeparatorChar), FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.Position = args.Position;
                stream.Write(data, 0, data.Length);
            }

            _attributes.TryRemove(args.FileName, out _);
            args.ProcessRequest = false;
        }

        private CachedAttributes GetAttributes(VirtualFsEntry entry)
        {
            if (entry.Directory || string.IsNullOrEmpty(entry.TargetPath))
            {
                return null;
            }

            return _attributes.GetOrAdd(entry.Path, p =>
            {
                var target = new FileInfo(entry.TargetPath);
                return new CachedAttributes
                {
                    CreationTime = target.CreationTime,
                    LastAccessTime = target.LastAccessTime,
                    LastWriteTime = target.LastWriteTime,
                    EndOfFile = target.Exists ? target.Length : 0,
                    FileAttributes = (uint) target.Attributes
                };
            });
        }

        /// <summary>
        /// The folder part of a Windows path, the same on every platform.
        /// </summary>
        private static string ParentOf(string path)
        {
            return path.Substring(0, Math.Max(path.LastIndexOf('\\'), 0));
        }

        /// <summary>
        /// The session of the caller's token; a caller without a token sees entries open to all
        /// sessions only.
        /// </summary>
        private static bool IsVisible(VirtualFsEntry entry, long token)
        {
            var session = token == -1 ? null : SessionUtil.GetTokenSessionId(new IntPtr(token));
            return entry.AllowedSessions.ContainsKey(-1) || (session != null && entry.AllowedSessions.ContainsKey(session.Value));
        }

        /// <summary>
        /// The entry with the longest mask that covers the name: a file mask is the name itself, a
        /// directory mask ("dir\*") covers the directory and everything under it. rest is what
        /// follows the masked part.
        /// </summary>
        private static VirtualFsEntry Match(IEnumerable<VirtualFsEntry> entries, string fileName, out string rest)
        {
            VirtualFsEntry match = null;
            var matchLength = -1;
            foreach (var entry in entries)
            {
                foreach (var mask in entry.RuleSourceMasks)
                {
                    var root = entry.Directory ? StringUtil.CleanTrailingSpecAndSlash(mask) : mask;
                    if (root.Length > matchLength && fileName.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                        (fileName.Length == root.Length || (entry.Directory && fileName[root.Length] == '\\')))
                    {
                        match = entry;
                        matchLength = root.Length;
                    }
                }
            }

            rest = match == null ? null : fileName.Substring(matchLength);
            return match;
        }
    }
}
