using System.Collections.Generic;

namespace VirtFsService.Bundle
{
    public interface IBundleManager
    {
        /// <summary>
        /// This overload returns the bundles of every user; the other filters by SID.
        /// </summary>
        List<BundleMountInfo> GetBundles();
        List<BundleMountInfo> GetBundles(string userSid);
        void AddBundle(BundleMountInfo bundleInfo);
        void DeleteMount(BundleMountInfo bundleInfo);
        void LaunchBundleProcesses(int sessionId, string userSid);
        bool RemoveBundle(BundleMountInfo bundle);
    }
}
