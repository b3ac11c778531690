using System.Runtime.Caching;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public interface IFileCacheManager
    {
        /// <summary>
        /// FileCache comes from System.Runtime.Caching and is swappable through this setter.
        /// </summary>
        FileCache Cache { get; set; }
    }
}
