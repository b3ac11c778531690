/*
 * Supplies the FileCache shared by disk shadows, rooted at DiskShadowCachePath, with a TimeSpan
 * built from DiskShadowCacheExpirationDays.
 */
using System;
using System.Runtime.Caching;
using VirtFsService.Properties;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class FileCacheManager : IFileCacheManager
    {
        public FileCache Cache { get; set; } =
            new FileCache(Settings.Default.DiskShadowCachePath, false,
                TimeSpan.FromDays(Settings.Default.DiskShadowCacheExpirationDays));
    }
}
