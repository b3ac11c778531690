/*
 * Reads and writes one S3 object, with reads served through the shared file cache. The constructor
 * creates a client for the given region, derives the hash key from the bucket and key, and gets
 * the object size from the cache or a metadata request. ReadAsync gives ShadowBlockFetcher a
 * callback that issues a ranged GetObject. WriteAsync uploads the buffer as a one-part multipart
 * upload. ClearCache removes every cache entry whose key starts with the hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using log4net;
using VirtFsService.Api;
using VirtFsService.Extensions;
using VirtFsService.Properties;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class S3DiskShadow : IDiskShadow
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public string HashKey => _hashKey;
        public string Id { get; }
        public DiskShadowKinds Kind => DiskShadowKinds.S3;
        public long LastModifiedTicks { get; }
        public string LocalPath => _localPath;
        public string RemotePath => _key;
        public string Region { get; }
        public long RemoteSize { get; }
        public int SentinelPid { get; }
        public List<DiskShadowSpec> AssociatedShadowSpecs { get; set; }
        public string BucketName { get; }

        private readonly AmazonS3Client _client;
        private readonly IFileCacheManager _fileCacheManager;

        private readonly string _hashKey;
        private readonly string _key;
        private readonly string _localPath;

        private string GetCacheKey(long position, int bytesToRead)
        {
            return $"{_hashKey}{position}{bytesToRead}";
        }

        /// <summary>
        /// The us-east-1 default applies only when region is omitted; DiskShadowFactory always
        /// passes the spec's Region.
        /// </summary>
        public S3DiskShadow(IFileCacheManager cacheManager, AWSCredentials credentials, string localPath, string bucketName, string remoteKey, string region="us-east-1")
        {
            // GetBySystemName maps a region name such as "eu-west-1" to the endpoint the client
            // uses.
            var regionEndpoint = RegionEndpoint.GetBySystemName(region);
            var config = new AmazonS3Config
            {
                RegionEndpoint = regionEndpoint
            };
            _client = new AmazonS3Client(credentials, config);
            BucketName = bucketName;
            _localPath = localPath;
            _key = remoteKey;

            _fileCacheManager = cacheManager;

            // Computed before GetLength, whose cache key is this hash plus "_Length".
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
                // ByteRange is inclusive on both ends, so rangeStart 0 and rangeEnd 4095 request
                // 4096 bytes.
                var getObjectRequest = new GetObjectRequest
                {
                    BucketName = BucketName,
                    Key = _key,
                    ByteRange = new ByteRange(rangeStart, rangeEnd)
                };

                using (var getObjectResponse = _client.GetObject(getObjectRequest))
                {
                    Logger.Debug($"Request completed. Opening read stream.");
                    using (var stream = getObjectResponse.ResponseStream)
                    {
                        // Returns the array ReadEntireStream builds from the response, rather than
                        // a preallocated block-size buffer as in the Azure and Google callbacks.
                        return stream.ReadEntireStream(16384);
                    }
                }

            }, _hashKey, RemoteSize, position, bytesToRead));
        }

        public async Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite)
        {
            return await Task.Run(() =>
            {
                var retVal = new ShadowIoResults();

                // Initiate, upload part and complete must run in this order and share the UploadId
                // from the initiate response. The ETag returned for part 1 is what the completion
                // step uses to assemble the object.
                var initiateRequest = new InitiateMultipartUploadRequest
                {
                    BucketName = BucketName,
                    Key = _key
                };

                var initResponse = _client.InitiateMultipartUpload(initiateRequest);
                Logger.Debug($"Initiate upload request status code: {initResponse.HttpStatusCode}");

                // The single part carries the whole buffer: PartSize is bytesToWrite and the
                // stream wraps writeBuffer, marked as part 1 and as the last part.
                var request = new UploadPartRequest
                {
                    PartSize = bytesToWrite,
                    BucketName = BucketName,
                    Key = _key,
                    UploadId = initResponse.UploadId,
                    PartNumber = 1,
                    InputStream = new MemoryStream(writeBuffer),
                    FilePosition = position,
                    IsLastPart = true
                };

                var response = _client.UploadPart(request);

                // Completing the upload with its one part writes the data to the object.
                var completeRequest = new CompleteMultipartUploadRequest()
                {
                    BucketName = BucketName,
                    Key = _key,
                    UploadId = initResponse.UploadId,
                    PartETags = new List<PartETag> { new PartETag
                        {
                            ETag = response.ETag,
                            PartNumber = 1
                        }
                    }
                };
                _client.CompleteMultipartUpload(completeRequest);

                // WriteCount reports bytesToWrite once the completion call returns without
                // throwing. The initiate status code is only logged, and Data and ReadCount stay
                // unset.
                retVal.WriteCount = bytesToWrite;
                return retVal;
            });
        }

        private long GetLength()
        {
            var cacheKey = $"{_hashKey}_Length";
            // Uses the same cache scheme as the other cloud shadows: 8 bytes from BitConverter
            // under the hash plus "_Length", returned without contacting S3 when present.
            var cachedValue = _fileCacheManager.Cache[cacheKey] as byte[];
            if (cachedValue != null)
            {
                var cachedLength = BitConverter.ToInt64(cachedValue, 0);
                Logger.Debug($"Returning remote azure blob length: {cachedLength} from cache.");
                return cachedLength;
            }
            var request = new GetObjectMetadataRequest
            {
                BucketName = BucketName,
                Key = _key
            };
            // The metadata request reads the object's ContentLength without downloading its body.
            var length = _client.GetObjectMetadata(request).ContentLength;
            Logger.Debug($"Remote object: {_key}. Content-Length: {length}");
            _fileCacheManager.Cache[cacheKey] = BitConverter.GetBytes(length);
            return length;
        }
    }
}
