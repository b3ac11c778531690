/*
 * Defines the contract the disk shadow kinds implement: identity and location properties, the
 * remote size, block reads and writes by byte position, and clearing cached data. DiskShadowKinds
 * lists the five kinds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VirtFsService.Api;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public enum DiskShadowKinds
    {
        S3, AzureBlob, GoogleCloud, Cifs, Composite
    }

    public interface IDiskShadow
    {
        List<DiskShadowSpec> AssociatedShadowSpecs { get; set; }
        string BucketName { get; }
        string HashKey { get; }
        string Id { get; }
        DiskShadowKinds Kind { get; }
        long LastModifiedTicks { get; }
        string LocalPath { get; }
        string RemotePath { get; }
        string Region { get; }
        long RemoteSize { get; }
        int SentinelPid { get; }
        Task<ShadowIoResults> ReadAsync(long position, int bytesToRead);
        Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite);
        void ClearCache();
    }
}
