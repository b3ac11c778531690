/*
 * CacheRequestSpec names a remote file and the byte offsets to cache. CacheInfo reports a file's
 * block size, the percent of it that is cached, and the offsets of blocks that are not cached.
 */
namespace VirtFsService.Api
{
    public class CacheRequestSpec
    {
        #region Public Properties

        public string RemotePath { get; set; }

        public long[] Offsets { get; set; }

        #endregion Public Properties
    }

    public class CacheInfo
    {
        #region Public Properties

        public string RemotePath { get; set; }

        public long CacheBlockSizeBytes { get; set; }

        public decimal PercentCached { get; set; }

        public long[] UncachedOffsets { get; set; }

        #endregion Public Properties
    }
}
