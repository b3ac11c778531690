/*
 * Carries the outcome of a shadow read or write; BlockBufferItem pairs a block's cache key with
 * its bytes.
 */
using VirtFsService.Api;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class BlockBufferItem
    {
        public string BlockKey { get; set; }
        public byte[] Data { get; set; }
    }

    public class ShadowIoResults
    {
        public byte[] Data { get; set; }

        public long ReadCount { get; set; }
        public long WriteCount { get; set; }

    }
}
