/*
 * Tracks mounted bundles in a concurrent map keyed by child VHD path, and acts on them. AddBundle
 * looks up the owning user's SID from the requesting process's token before inserting, and
 * GetBundles and LaunchBundleProcesses then select entries by that SID. DeleteMount tears down one
 * mount's mount point, disk, folder and disk files but leaves the map alone; RemoveBundle is the
 * separate step that drops the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VirtFsService.Api;
using VirtFsService.Util;
using VirtFsService.Util.Native;

namespace VirtFsService.Bundle
{
    /// <summary>
    /// One mounted bundle: the request that created it, the executable launched for its owner, the
    /// owner's SID (set by AddBundle) and the mount folder.
    /// </summary>
    public class BundleMountInfo
    {
        public BundleMountRequestModel RequestModel { get; set; }
        public string BinaryPath { get; set; }
        public string UserSid { get; set; }
        public string MountDirectory { get; set; }
    }

    public class BundleManager : IBundleManager
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keyed by RequestModel.ChildVhdPath with OrdinalIgnoreCase, so child paths that differ
        /// only in case count as the same bundle.
        /// </summary>
        private NonBlocking.ConcurrentDictionary<string,BundleMountInfo> _bundleList = 
            new NonBlocking.ConcurrentDictionary<string, BundleMountInfo>(StringComparer.OrdinalIgnoreCase);

        public List<BundleMountInfo> GetBundles()
        {
            return _bundleList.Values.ToList();
        }

        public List<BundleMountInfo> GetBundles(string userSid)
        {
            return _bundleList.Values.Where(v => v.UserSid.Equals(userSid)).ToList();
        }

        /// <summary>
        /// The mount point is removed before the disk is unmounted, and the folder is deleted only
        /// after that, because a non-recursive Directory.Delete fails while the folder still holds
        /// a mount. Each step has its own catch, logged at Debug, so one failure does not stop the
        /// later steps.
        /// </summary>
        public void DeleteMount(BundleMountInfo bundleInfo)
        {
            try
            {
                Logger.Info("Deleting existing mount point if present.");

                try
                {
                    VirtDisk.DeleteMountPoint(bundleInfo.MountDirectory);
                }
                catch (Exception e)
                {
                    Logger.Debug($"Error when attempting to delete mount point {e}.");
                }

                Logger.Info($"Attempting to unmount disk: { bundleInfo.RequestModel.ChildVhdPath }.");

                try
                {
                    VirtDisk.Unmount(bundleInfo.RequestModel.ChildVhdPath);
                    Logger.Info($"Disk: { bundleInfo.RequestModel.ChildVhdPath } operation finished.");
                }
                catch (Exception e)
                {
                    Logger.Debug($"Error when unmounting disk: {bundleInfo.RequestModel.ChildVhdPath}. Error: {e}");
                }

                Logger.Info($"Deleting directory: { bundleInfo.MountDirectory }.");

                try
                {
                    System.IO.Directory.Delete(bundleInfo.MountDirectory);
                }
                catch (Exception)
                {
                    Logger.Debug("Error when attempting to delete mount directory after deleting mount point.");
                }

                Logger.Info("Attempting to cleanup disk(s).");

                try
                {
                    // The child disk is deleted before its parent. Both deletes share one try, so
                    // if the child delete throws, the parent file stays.
                    System.IO.File.Delete(bundleInfo.RequestModel.ChildVhdPath);
                    Logger.Info($"Child path: { bundleInfo.RequestModel.ChildVhdPath } removed");
                    System.IO.File.Delete(bundleInfo.RequestModel.VhdPath);
                    Logger.Info($"Path: { bundleInfo.RequestModel.VhdPath } removed");
                }
                catch (Exception e)
                {
                    Logger.Debug($"Error when attempting to cleanup disks. Error: {e}");
                }
            }
            catch (Exception e)
            {
                Logger.Debug($"This error was tossed on pre-cleanup phase: {e}");
            }
        }

        public void LaunchBundleProcesses(int sessionId, string userSid)
        {
            foreach (var bundle in _bundleList.Values)
            {
                if (bundle.UserSid.Equals(userSid))
                {
                    Logger.Info("Launching bundle process for user: " + bundle.BinaryPath + ".");

                    // The binary path is quoted so spaces survive, and the fixed arguments --index
                    // 999 follow it. A failed launch returns at once, so later matching bundles
                    // are not launched.
                    if (!ProcessUtil.ProcessAsUser.Launch("\""+ bundle.BinaryPath + "\" --index 999", sessionId, false))
                    {
                        Logger.Error("Failed to launch bundle engine process in user's session.");
                        return;
                    }

                    Logger.Info("Launched bundle command: " + bundle.BinaryPath + " for the user.");
                }
            }
        }

        public void AddBundle(BundleMountInfo bundleInfo)
        {
            Logger.Info($"Adding bundle info for process: { bundleInfo.RequestModel.Pid }.");

            // The SID comes from the primary token of the requesting process. The handle is closed
            // straight after, whether or not a SID came back.
            var token = ProcessUtil.ProcessAsUser.GetPrimaryToken(bundleInfo.RequestModel.Pid);

            var userSid = SessionUtil.GetTokenUserSid(token);
            Logger.Debug("Token user SID: " + userSid + ".");

            if (token != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(token);
            }

            bundleInfo.UserSid = userSid;

            if (string.IsNullOrEmpty(userSid))
            {
                Logger.Error("Failed to get user sid for process. Unable to add it to management.");
                return;
            }

            // TryAdd keeps the first entry for a child path. A duplicate is logged and dropped,
            // although its UserSid was already set above.
            if (!_bundleList.TryAdd(bundleInfo.RequestModel.ChildVhdPath, bundleInfo))
            {
                Logger.Warn("Failed to add bundle information for user: " + userSid + " to the list. It may already exist.");
                return;
            }

            Logger.Info($"Added bundle info for process: { bundleInfo.RequestModel.Pid } to management.");
        }

        public bool RemoveBundle(BundleMountInfo bundle)
        {
            Logger.Info("Removing bundles matching path: " + bundle.RequestModel.ChildVhdPath + ".");
            // Returns false when no entry has this child path. It does not touch the disk;
            // DeleteMount does that.
            return _bundleList.TryRemove(bundle.RequestModel.ChildVhdPath, out _);
        }
    }
}
