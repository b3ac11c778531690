/*
 * Declares the operations for tracking an ActiveCapInfo entry per cap file string: registering it
 * with an allowed session, attaching lnk file paths and startup commands, checking or removing
 * sessions, reading or removing entries, and setting a state.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using VirtFsService.Model;

namespace VirtFsService.Api
{
    public interface ICapManager
    {
        /// <summary>
        /// ConcurrentDictionary allows concurrent reads and writes, and the setter lets a caller
        /// replace the whole collection.
        /// </summary>
        ConcurrentDictionary<string, ActiveCapInfo> CapList { get; set; }

        void AddOrUpdateCapInfo(string capFile, int allowedSession, out ActiveCapInfo existingInfo);

        void AddLnkFiles(string capFile, List<string> lnkFilePaths);

        void AddStartupCommands(string capFile, List<StartupCommandModel> startupCommands);

        bool Contains(string capFile);

        List<ActiveCapInfo> GetAllInfo();

        /// <summary>
        /// The entry comes back through the out parameter rather than as a return value.
        /// </summary>
        void GetInfo(string capFile, out ActiveCapInfo info);

        bool IsAllowedSession(string capFile, int session);

        void RemoveAllowedSession(string capFile, int session);

        bool RemoveInfo(string capFile);

        void SetState(string capFile, string state);
    }
}
