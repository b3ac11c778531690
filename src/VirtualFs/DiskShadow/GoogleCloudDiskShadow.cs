/*
 * Reads a Google Cloud Storage object block by block through the shared file cache. The
 * constructor builds a StorageClient from credential JSON, derives the hash key from the bucket
 * and object name, and reads the object size through GetLength. GetLength uses the cache before
 * asking the service. ReadAsync gives ShadowBlockFetcher a callback that downloads one byte range
 * into a block-sized buffer. ClearCache removes every cache entry whose key starts with the hash,
 * including the cached size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Google.Api.Gax;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using log4net;
using VirtFsService.Api;
using VirtFsService.Extensions;
using VirtFsService.Properties;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class GoogleCloudDiskShadow : IDiskShadow
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public string HashKey => _hashKey;
        public string Id { get; }
        public DiskShadowKinds Kind => DiskShadowKinds.GoogleCloud;
        public long LastModifiedTicks { get; }
        public string LocalPath => _localPath;
        public string RemotePath => _key;
        public string Region { get; }
        public long RemoteSize { get; }
        public int SentinelPid { get; }
        public List<DiskShadowSpec> AssociatedShadowSpecs { get; set; }
        public string BucketName { get; }

        private readonly StorageClient _client;
        private readonly IFileCacheManager _fileCacheManager;

        private readonly string _hashKey;
        private readonly string _key;
        private readonly string _localPath;

        private string GetCacheKey(long position, int bytesToRead)
        {
            return $"{_hashKey}{position}{bytesToRead}";
        }

        public GoogleCloudDiskShadow(IFileCacheManager cacheManager, string credentialJson, string localPath, string bucketName, string remoteKey)
        {
            var credential = GoogleCredential.FromJson(credentialJson);
            // The builder takes the emulator (STORAGE_EMULATOR_HOST) when one is set.
            _client = new StorageClientBuilder { GoogleCredential = credential, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();
            BucketName = bucketName;
            _localPath = localPath;
            _key = remoteKey;

            _fileCacheManager = cacheManager;

            // Bucket and object name are hashed together, so the same name in two buckets gets
            // separate cache keys. The hash is set before GetLength because the length key is
            // built from it.
            _hashKey = DiskShadowHelper.CalculateHash($"{BucketName}{_key}");

            RemoteSize = GetLength();
        }

        public void ClearCache()
        {
            foreach (var key in _fileCacheManager.Cache.GetKeys())
            {
                if (key.StartsWith(_hashKey))
                    _fileCacheManager.Cache.Remove(key);
            }
        }

        public async Task<ShadowIoResults> ReadAsync(long position, int bytesToRead)
        {
            return await Task.Run(() => ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager, (rangeStart, rangeEnd) =>
            {
                var buffer = new byte[Settings.Default.DiskShadowBlockSizeBytes];
                // The MemoryStream wraps buffer at a fixed size, so the downloaded range must fit
                // within DiskShadowBlockSizeBytes; a larger range would throw when the stream is
                // written past its end.
                var stream = new MemoryStream(buffer);
                // RangeHeaderValue sends an inclusive HTTP range: rangeStart 0 and rangeEnd 4095
                // ask for 4096 bytes.
                _client.DownloadObject(BucketName, RemotePath,
                    stream,
                    new DownloadObjectOptions()
                    {
                        Range = new RangeHeaderValue(rangeStart, rangeEnd)
                    });
                return buffer;
            }, _hashKey, RemoteSize, position, bytesToRead));
        }

        public Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite)
        {
            throw new NotImplementedException();
        }

        private long GetLength()
        {
            var cacheKey = $"{_hashKey}_Length";
            var cachedValue = _fileCacheManager.Cache[cacheKey] as byte[];
            if (cachedValue != null)
            {
                var cachedLength = BitConverter.ToInt64(cachedValue, 0);
                Logger.Debug($"Returning remote azure blob length: {cachedLength} from cache.");
                return cachedLength;
            }
            var remoteObject = _client.GetObject(BucketName, RemotePath);
            // Size is nullable and unsigned; when it is null this returns 0 and stores nothing, so
            // the next construction asks the service again.
            if (remoteObject.Size != null)
            {
                var size = remoteObject.Size.Value;
                Logger.Debug($"Remote object: {_key}. Content-Length: {size}");
                // Stores the unsigned size as 8 bytes; reading them back with ToInt64 gives the
                // same value for any size below 2^63.
                _fileCacheManager.Cache[cacheKey] = BitConverter.GetBytes(size);
                return (long)size;
            }

            return 0;
        }
    }
}
