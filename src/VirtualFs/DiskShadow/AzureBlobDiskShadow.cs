/*
 * Serves block reads of one Azure blob through the shared file cache. The constructor parses the
 * storage connection string, takes a reference to the container, derives HashKey from the
 * container name and remote path, and then asks GetLength for the blob size. GetLength takes the
 * size from the cache when an earlier instance stored it. ReadAsync runs ShadowBlockFetcher on a
 * worker thread and gives it a callback that downloads one block of the blob at a given offset.
 * ClearCache removes every cache entry whose key starts with HashKey, including the stored length.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using VirtFsService.Api;
using VirtFsService.Properties;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class AzureBlobDiskShadow : IDiskShadow
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public DiskShadowKinds Kind { get; } = DiskShadowKinds.AzureBlob;
        public List<DiskShadowSpec> AssociatedShadowSpecs { get; set; }
        public string BucketName { get; }

        public string HashKey { get; }
        private readonly CloudBlobContainer _container;
        private readonly IFileCacheManager _fileCacheManager;

        public AzureBlobDiskShadow(IFileCacheManager cacheManager, string azureCredential, string containerName, string localPath, string remotePath)
        {
            BucketName = containerName;
            ContainerName = containerName;
            LocalPath = localPath;
            RemotePath = remotePath;
            var client = CloudStorageAccount.Parse(azureCredential).CreateCloudBlobClient();
            _container = client.GetContainerReference(ContainerName);

            _fileCacheManager = cacheManager;

            // Cache keys for this blob all start with this hash, which ClearCache relies on to
            // find them; the hash covers container and path, so the same path in two containers
            // gets separate keys.
            HashKey = DiskShadowHelper.CalculateHash($"{ContainerName}{RemotePath}");

            // GetLength builds its cache key from HashKey, so this call has to stay after the hash
            // is set; with HashKey still null the key would be just "_Length", shared by every
            // blob.
            RemoteSize = GetLength();
        }

        public string ContainerName { get; }
        private string _lastCacheKey = string.Empty;

        public string Id { get; }
        public long LastModifiedTicks { get; }
        public string LocalPath { get; }
        public string RemotePath { get; }
        public string Region { get; }
        public long RemoteSize { get; }
        public int SentinelPid { get; }

        public void ClearCache()
        {
            foreach (var key in _fileCacheManager.Cache.GetKeys())
            {
                if(key.StartsWith(HashKey))
                    _fileCacheManager.Cache.Remove(key);
            }
        }

        public async Task<ShadowIoResults> ReadAsync(long position, int bytesToRead)
        {
            // The callback uses only rangeStart: it allocates a buffer of DiskShadowBlockSizeBytes
            // and asks the blob for that many bytes from rangeStart, so each call fetches one
            // whole block whatever rangeEnd is.
            return await Task.Run(() => ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager, (rangeStart, rangeEnd) =>
            {
                var blob = _container.GetBlockBlobReference(RemotePath);
                var outBlobByteBuffer = new byte[Settings.Default.DiskShadowBlockSizeBytes];
                blob.DownloadRangeToByteArray(outBlobByteBuffer, 0, rangeStart, Settings.Default.DiskShadowBlockSizeBytes);
                return outBlobByteBuffer;
            }, HashKey, RemoteSize, position, bytesToRead));
        }

        public Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite)
        {
            throw new NotImplementedException();
        }

        private string GetCacheKey(long position, int bytesToRead)
        {
            return $"{HashKey}{position}{bytesToRead}";
        }

        private long GetLength()
        {
            var cacheKey = $"{HashKey}_Length";
            // The length is stored as the 8 bytes from BitConverter.GetBytes(long); once present
            // it is returned without contacting Azure, so a changed blob keeps its old size until
            // ClearCache removes this key.
            var cachedValue = _fileCacheManager.Cache[cacheKey] as byte[];
            if (cachedValue != null)
            {
                var cachedLength = BitConverter.ToInt64(cachedValue, 0);
                Logger.Debug($"Returning remote azure blob length: {cachedLength} from cache.");
                return cachedLength;
            }

            var blob = _container.GetBlockBlobReference(RemotePath);
            // FetchAttributes fills blob.Properties from the service; without it Length would not
            // reflect the remote blob.
            blob.FetchAttributes();
            var length = blob.Properties.Length;
            Logger.Debug($"Remote Azure blob: {RemotePath} is {length} bytes in size.");

            _fileCacheManager.Cache[cacheKey] = BitConverter.GetBytes(length);
            return length;
        }
    }
}
