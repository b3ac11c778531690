using System;
using System.Collections.Generic;
using Ninject.Extensions.Logging;
using VirtFsService.Model;

namespace VirtFsService.VirtualFs
{
    /// <summary>
    /// The virtual file system: entries from CAPs, reparse directories and user data redirection
    /// through the file filter.
    /// </summary>
    public class VirtualFsManager : IVirtualFsManager
    {
        private readonly ILogger _logger;

        public VirtualFsManager(ILogger logger)
        {
            _logger = logger;
        }

        public IEnumerable<string> DifferentialDirectories { get; set;}

        public IEnumerable<string> IgnoredFsPaths { get; set; }

        public IEnumerable<string> FsIsolationExcludes { get; set; }

        public string RedirectPath { get; set; }

        public string StartMenuDir { get; }

        public void AddAllowedSession(string path, int allowedSession)
        {
            throw new NotImplementedException();
        }

        public void AddCloakedPath(string path, int allowedSession)
        {
            throw new NotImplementedException();
        }

        public void AddEntry(VirtualFsEntry entry)
        {
            throw new NotImplementedException();
        }

        public void AddUser(string userSid)
        {
            throw new NotImplementedException();
        }

        public bool AddReparseDirectory(string path, string targetPath, bool junctionMode = false, string userSid = "")
        {
            throw new NotImplementedException();
        }

        public void RemoveEntry(VirtualFsEntry entry)
        {
            throw new NotImplementedException();
        }

        public void RemoveAllowedSession(string path, int removedSession)
        {
            throw new NotImplementedException();
        }

        public void RemoveAllowedSession(int removedSession)
        {
            throw new NotImplementedException();
        }

        public void DeleteReparseDirectory(string path)
        {
            throw new NotImplementedException();
        }

        public void RemoveEntries(string capFilePath)
        {
            throw new NotImplementedException();
        }

        public IList<VirtualFsEntry> GetEntries()
        {
            throw new NotImplementedException();
        }

        public IList<Tuple<string, string>> GetReparseRuleEntries()
        {
            throw new NotImplementedException();
        }

        public IList<VirtualFsEntry> GetMicroIsolationEntries()
        {
            throw new NotImplementedException();
        }

        public VirtualFsEntry GetByPath(string path)
        {
            throw new NotImplementedException();
        }

        public VirtualFsEntry GetById(string guid)
        {
            throw new NotImplementedException();
        }

        public void Stop(bool shuttingDown)
        {
            _logger.Info("Stopping. Shutting down: " + shuttingDown);
        }

        public void TerminateProcessesForCapPath(string capPath)
        {
            throw new NotImplementedException();
        }

        public void RemoveUser(string userSid)
        {
            throw new NotImplementedException();
        }
    }
}
