using System;
using System.Collections.Generic;
using VirtFsService.Model;

namespace VirtFsService.VirtualFs
{
    public interface IVirtualFsManager
    {
        IEnumerable<string> DifferentialDirectories { get; set;}
        IEnumerable<string> IgnoredFsPaths { get; set; }
        IEnumerable<string> FsIsolationExcludes { get; set; }
        string RedirectPath { get; set; }
        string StartMenuDir { get; }
        /// <summary>
        /// Session ids are given per path; RemoveAllowedSession(int) removes one session from every
        /// path.
        /// </summary>
        void AddAllowedSession(string path, int allowedSession);
        void AddCloakedPath(string path, int allowedSession);
        void AddEntry(VirtualFsEntry entry);
        void AddUser(string userSid);
        /// <summary>
        /// junctionMode picks a junction over a symbolic link; an empty userSid is the default and
        /// applies the rule to no one user.
        /// </summary>
        bool AddReparseDirectory(string path, string targetPath, bool junctionMode = false, string userSid = "");
        void RemoveEntry(VirtualFsEntry entry);
        void RemoveAllowedSession(string path, int removedSession);
        void RemoveAllowedSession(int removedSession);
        void DeleteReparseDirectory(string path);
        /// <summary>
        /// Removes every entry that came from the given capture file.
        /// </summary>
        void RemoveEntries(string capFilePath);
        IList<VirtualFsEntry> GetEntries();
        IList<Tuple<string, string>> GetReparseRuleEntries();
        IList<VirtualFsEntry> GetMicroIsolationEntries();
        VirtualFsEntry GetByPath(string path);
        VirtualFsEntry GetById(string guid);
        /// <summary>
        /// shuttingDown tells a service stop apart from a plain filter stop.
        /// </summary>
        void Stop(bool shuttingDown);
        void TerminateProcessesForCapPath(string capPath);
        void RemoveUser(string userSid);
    }
}
