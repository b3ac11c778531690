using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VirtFsService.CapSupport;
using VirtFsService.Model;
using VirtFsService.VirtualFs;

namespace VirtFsService.Api
{
    /// <summary>
    /// Tracks active CAP files by path. One lock guards every entry's mutable fields, not one lock
    /// per entry.
    /// </summary>
    public class CapManager : ICapManager
    {
        #region Public Properties

        /// <summary>
        /// Keys compare OrdinalIgnoreCase, so paths that differ only in letter case share one
        /// entry.
        /// </summary>
        public ConcurrentDictionary<string, ActiveCapInfo> CapList { get; set; }
            = new ConcurrentDictionary<string, ActiveCapInfo>(StringComparer.OrdinalIgnoreCase);

        #endregion Public Properties

        #region Private Fields

        /// <summary>
        /// The singleton logger.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lock object.
        /// </summary>
        private object _lockObject = new object();

        /// <summary>
        /// The recycle manager.
        /// </summary>
        private RecycleManager _recycleManager = new RecycleManager();

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Add or update CAP file info.
        /// </summary>
        /// <param name="capFile">The CAP file path.</param>
        /// <param name="allowedSession">The allowed session.</param>
        /// <param name="existingInfo">(out) the info object associated in this path.</param>
        public void AddOrUpdateCapInfo(string capFile, int allowedSession, out ActiveCapInfo existingInfo)
        {
            Logger.Debug($"Adding or updating CAP info for path: {capFile} and allowed session: {allowedSession}.");
            // The lookup runs outside the lock; only the changes to the session list are guarded.
            if (CapList.TryGetValue(capFile, out existingInfo))
            {
                lock (_lockObject)
                {
                    Logger.Debug(
                        $"Found CAP path: {capFile} under management. Updating to allow session: {allowedSession}. Current allowed sessions: {string.Join(",", existingInfo.AllowedSessions.Select(x => x.ToString()).ToArray())}.");
                    // Any session other than -1 displaces -1, and a session already present is not
                    // added again. Example: [-1, 0] plus 3 gives [0, 3].
                    if (allowedSession != -1 &&
                        existingInfo.AllowedSessions.Contains(-1))
                    {
                        existingInfo.AllowedSessions.Remove(-1);
                    }

                    if (!existingInfo.AllowedSessions.Contains(allowedSession))
                    {
                        existingInfo.AllowedSessions.Add(allowedSession);
                    }
                }
            }
            else
            {
                // A null out value tells the caller that a new entry was created rather than
                // updated.
                existingInfo = null;

                var newInfo = new ActiveCapInfo
                {
                    CapFilePath = capFile,
                    AllowedSessions = new List<int> { allowedSession, 0 }
                };
                if (!CapList.TryAdd(capFile, newInfo))
                {
                    Logger.Warn($"Failed to add information for CAP path: {capFile}.");
                    // Another call added it first: this session is added to that one.
                    AddOrUpdateCapInfo(capFile, allowedSession, out existingInfo);
                    // existingInfo now refers to the entry the other call stored.
                    return;
                }

                // Now that we've added the CAP file, verify that we can actually find the CAP
                // directory in the path possible
                if (!AdvancedCapReader.CapRegex.Match(capFile).Success)
                {
                    // The entry stays in CapList even when the path does not match; the mismatch
                    // is only logged.
                    Logger.Error($"Couldn't find matching CAP directory in path: {capFile}.");
                }
            }
        }

        /// <summary>
        /// Associate LNK files with a CAP file.
        /// </summary>
        /// <param name="capFile">The CAP file.</param>
        /// <param name="lnkFilePaths">The LNK files to associate.</param>
        public void AddLnkFiles(string capFile, List<string> lnkFilePaths)
        {
            ActiveCapInfo info;
            // An unmanaged path is ignored without any error.
            if (!CapList.TryGetValue(capFile, out info))
            {
                return;
            }

            lock (_lockObject)
            {
                // This replaces the whole list rather than appending to it, and it keeps the
                // caller's list object itself.
                info.LnkFiles = lnkFilePaths;
            }
        }

        /// <summary>
        /// Add startup commands to a CAP file path.
        /// </summary>
        /// <param name="capFile">The CAP file.</param>
        /// <param name="startupCommands">The startup commands to persist to the CAP file.</param>
        public void AddStartupCommands(string capFile, List<StartupCommandModel> startupCommands)
        {
            ActiveCapInfo info;
            if (!CapList.TryGetValue(capFile, out info))
            {
                return;
            }

            lock (_lockObject)
            {
                // Unlike LNK files, commands accumulate, so calling this again with the same
                // commands duplicates them.
                info.StartupCommands.AddRange(startupCommands);
            }
        }

        /// <summary>
        /// Check if a cap file is managed.
        /// </summary>
        /// <param name="capFile">The CAP file path.</param>
        /// <returns>True if managed, false if not.</returns>
        public bool Contains(string capFile)
        {
            ActiveCapInfo info;
            return CapList.TryGetValue(capFile, out info);
        }

        /// <summary>
        /// Get all CAP information.
        /// </summary>
        /// <returns>The CAP info.</returns>
        public List<ActiveCapInfo> GetAllInfo()
        {
            var ret = new List<ActiveCapInfo>();
            lock (_lockObject)
            {
                // The list is new, but it holds the same ActiveCapInfo objects that CapList keeps.
                ret.AddRange(CapList.Select(i => i.Value));
            }

            return ret;
        }

        /// <summary>
        /// Get the info associated with a single CAP file.
        /// </summary>
        /// <param name="capFile">The CAP file path.</param>
        /// <param name="info">(out) the info associated with this CAP file.</param>
        public void GetInfo(string capFile, out ActiveCapInfo info)
        {
            if (CapList.TryGetValue(capFile, out info))
            {
                return;
            }

            info = null;
        }

        /// <summary>
        /// Check whether a session is allowed to interact with a CAP.
        /// </summary>
        /// <param name="capFile">The CAP file path.</param>
        /// <param name="session">The session id.</param>
        /// <returns>True if allowed, false if not.</returns>
        public bool IsAllowedSession(string capFile, int session)
        {
            ActiveCapInfo info;
            if (!CapList.TryGetValue(capFile, out info))
            {
                // A path that is not managed allows no session.
                return false;
            }

            lock (_lockObject)
            {
                return info.AllowedSessions.Contains(session);
            }
        }

        /// <summary>
        /// Remove a session from being allowed to interact with hte CAP file.
        /// </summary>
        /// <param name="capFile">The CAP file path.</param>
        /// <param name="session">The session id.</param>
        public void RemoveAllowedSession(string capFile, int session)
        {
            ActiveCapInfo info;
            if (!CapList.TryGetValue(capFile, out info))
            {
                return;
            }

            lock (_lockObject)
            {
                // Only one occurrence is removed. An empty list leaves the entry in CapList;
                // RemoveInfo drops the entry.
                info.AllowedSessions.Remove(session);
            }
        }

        /// <summary>
        /// Remove meta information associated with a CAP file.
        /// </summary>
        /// <param name="capFile">The CAP file path.</param>
        /// <returns>True if the meta information was removed, false otherwise.</returns>
        public bool RemoveInfo(string capFile)
        {
            ActiveCapInfo info;
            // This does not take _lockObject, because the concurrent dictionary handles removal
            // itself.
            return CapList.TryRemove(capFile, out info);
        }

        /// <summary>
        /// Set the state of a CAP file we're actively managing.
        /// </summary>
        /// <param name="capFile">The CAP file.</param>
        /// <param name="state">The state.</param>
        public void SetState(string capFile, string state)
        {
            ActiveCapInfo info;
            if (!CapList.TryGetValue(capFile, out info))
            {
                return;
            }

            lock (_lockObject)
            {
                info.State = state;
            }
        }

        #endregion Public Methods
    }
}
