/*
 * Serves disk shadow specs and their local block cache under /api/diskshadows. An injected
 * IDiskShadowManager holds the specs keyed by local path, and an IFileCacheManager holds cache
 * keys that start with each spec's HashKey. GET lists the specs with credentials blanked, and GET
 * cacheinfo compares a spec's expected block offsets with the cache keys. DELETE removes a spec or
 * its cached keys, and POST adds a spec unless its local path is already taken. POST cache reads
 * chosen offsets through a temporary shadow so that their blocks land in the shared cache.
 */
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using VirtFsService.Properties;
using log4net;
using System.Collections.Generic;
using VirtFsService.VirtualFs.DiskShadow;
using VirtFsService.ErrorHandling;

namespace VirtFsService.Api
{
    /// <summary>
    /// The module associated with mounted images mounted in S3.
    /// </summary>
    public class DiskShadowModule : NancyModule
    {
        #region Private Fields

        /// <summary>
        /// The singleton logger.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The disk shadow manager.
        /// </summary>
        private readonly IDiskShadowManager _diskShadowManager;

        /// <summary>
        /// The cache manager.
        /// </summary>
        private readonly IFileCacheManager _cacheManager;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DiskShadowModule"/> class.
        /// </summary>
        /// <param name="manager">The disk shadow manager.</param>
        /// <param name="cacheManager">The cache manager.</param>
        public DiskShadowModule(IDiskShadowManager manager, IFileCacheManager cacheManager)
            : base("/api")
        {
            _diskShadowManager = manager;
            _cacheManager = cacheManager;

            Get["/diskshadows"] = x =>
            {
                // Secrets, a composite's backings' too, are blanked on copies, so the kept specs can
                // still reach their remotes.
                var currentList = JsonConvert.DeserializeObject<List<DiskShadowSpec>>(JsonConvert.SerializeObject(_diskShadowManager.ListSpecs()));
                // Concat walks the top-level specs and then each one's BackingList, so this loop
                // blanks backings only one level down.
                foreach (var item in currentList.Concat(currentList.SelectMany(s => s.BackingList)))
                {
                    item.AwsSecretKey = "";
                    item.AzureCredential = "";
                    item.GoogleCredentialJson = "";
                }

                var json = JsonConvert.SerializeObject(currentList);
                return Response.AsText(json);
            };

            Get["/diskshadows/cacheinfo"] = x =>
            {
                // The local path is read from the query string; GetSpec looks the spec up by it,
                // and a miss gives 404.
                string localPath = Request.Query.localPath;
                Logger.Debug($"GET => /api/diskshadows/cacheinfo. Local Path: {localPath}");
                // All cache keys are fetched once, up front, and scanned below against this spec's
                // HashKey.
                var allKeys = _cacheManager.Cache.GetKeys();

                var spec = _diskShadowManager.GetSpec(localPath);
                if (spec == null)
                {
                    return HttpStatusCode.NotFound;
                }

                var fileSize = spec.RemoteSize;
                var blockSize = spec.BlockSizeBytes;

                // The block count rounds up so that a partial last block counts: RemoteSize 10000
                // with BlockSizeBytes 4096 gives ceil(2.44) = 3 blocks.
                var blockCount = (long)Math.Ceiling((decimal)fileSize / blockSize);
                Logger.Debug($"There are a total of: {blockCount} blocks at size: {blockSize} bytes block size.");

                // Block start offsets are kept as strings; in the example they are 0, 4096 and
                // 8192.
                var baseOffsets = new List<string>();
                for (var baseBlock = 0; baseBlock < blockCount; baseBlock++)
                {
                    baseOffsets.Add($"{(long)baseBlock * blockSize}");
                }

                // Now list all the block cachce locations this file has
                long cachedBlockCount = 0;
                // Each key adds to the cached count when it carries the spec's prefix and is not
                // the length entry, and it also removes the offset whose block key it equals.
                foreach (var key in allKeys)
                {
                    // The remote's length is kept beside the blocks under the same prefix.
                    if (key.StartsWith(spec.HashKey) && !key.EndsWith("_Length"))
                    {
                        cachedBlockCount++;
                    }

                    // Each offset maps back to its block index by floor division, e.g. 8192 / 4096
                    // = 2, and is dropped when the key equals that block's key.
                    baseOffsets.RemoveAll(s =>
                    {
                        // This should give us datapoint
                        var blockIndex = (long)Math.Floor(Convert.ToInt64(s) / (decimal)blockSize);
                        // A block key is HashKey, block index and block size joined with no
                        // separator, so block 2 at size 4096 is HashKey followed by 24096.
                        var match = $"{spec.HashKey}{blockIndex}{blockSize}";
                        return key == match;
                    });
                }

                // Offsets still left are the ones no cache key matched; they are converted back to
                // longs for the response.
                var uncached = new List<long>();
                foreach (var s in baseOffsets)
                {
                    uncached.Add(Convert.ToInt64(s));
                }

                // A file with zero blocks reports 100 percent; otherwise the result is cached
                // count over block count times 100, e.g. 2 of 3 gives about 66.67.
                var percentCached = blockCount == 0 ? 100 : ((decimal)cachedBlockCount / blockCount) * 100;

                Logger.Debug($"{percentCached}% of the path: {localPath} is cached. Cached block count: {cachedBlockCount}");

                var cacheInfo = new CacheInfo
                {
                    PercentCached = percentCached,
                    RemotePath = localPath,
                    UncachedOffsets = uncached.ToArray(),
                    CacheBlockSizeBytes = blockSize
                };

                var ret = JsonConvert.SerializeObject(cacheInfo);
                return Response.AsText(ret);
            };

            Delete["/diskshadows"] = x =>
            {
                // Only LocalPath is used from the bound spec; the manager's Delete result chooses
                // between 200 and 404.
                var spec = this.Bind<DiskShadowSpec>();
                Logger.Debug($"DELETE => /api/diskshadows. Local path: {spec.LocalPath}.");

                return _diskShadowManager.Delete(spec.LocalPath)
                    ? HttpStatusCode.OK
                    : HttpStatusCode.NotFound;
            };

            Delete["/diskshadows/cache"] = x =>
            {
                var spec = this.Bind<DiskShadowSpec>();
                Logger.Debug($"DELETE => /api/diskshadows/cache. Local path: {spec.LocalPath}.");

                var shadow = _diskShadowManager.GetSpec(spec.LocalPath);
                if (shadow == null)
                {
                    return HttpStatusCode.NotFound;
                }

                // Every key that starts with the shadow's HashKey is removed, including the
                // _Length entry kept under the same prefix.
                var keys = _cacheManager.Cache.GetKeys();
                foreach (var key in keys)
                {
                    if (key.StartsWith(shadow.HashKey))
                    {
                        _cacheManager.Cache.Remove(key);
                    }
                }

                return HttpStatusCode.OK;
            };

            /**
             * POST => Add new disk shadow
             */
            Post["/diskshadows"] = x =>
            {
                var spec = this.Bind<DiskShadowSpec>();
                Logger.Debug($"POST => /api/diskshadows. Kind: {spec.Kind}. Local path: {spec.LocalPath}. Remote path: {spec.RemotePath}.");

                // Specs are unique by local path: an existing one gives 409 Conflict, and the new
                // spec is not added.
                if (_diskShadowManager.Contains(spec.LocalPath))
                {
                    Logger.Debug($"Disk shadow already exists for local path: {spec.LocalPath}");
                    return HttpStatusCode.Conflict;
                }

                _diskShadowManager.Add(spec);

                return HttpStatusCode.OK;
            };

            Post["/diskshadows/cache"] = x =>
            {
                var cacheSpec = this.Bind<CacheRequestSpec>();
                Logger.Debug($"POST => /api/diskshadows/cache. JSON: {JsonConvert.SerializeObject(cacheSpec)}");
                // The helper serves the disk; the blocks are read here through a shadow built from
                // its spec, into the cache the helper shares.
                var spec = _diskShadowManager.ListSpecs().FirstOrDefault(s => string.Equals(s.RemotePath, cacheSpec.RemotePath, StringComparison.OrdinalIgnoreCase));

                // The spec is the first one whose RemotePath matches, ignoring case; no match
                // gives 404.
                if (spec == null)
                {
                    return HttpStatusCode.NotFound;
                }

                // The shadow is built fresh from the stored spec over the shared cache manager,
                // and it is disposed after the loop if it is IDisposable.
                var shadow = DiskShadowFactory.CreateDiskShadow(_cacheManager, spec);

                foreach (var offset in cacheSpec.Offsets)
                {
                    Logger.Debug($"Adding location: {offset} to local cache if not already present.");
                    // A one-byte read at each offset pulls in the block that contains it; Wait
                    // holds this request until the read finishes.
                    var task = shadow.ReadAsync(offset, 1);
                    task.Wait();
                    if ((task.Result != null) && (task.Exception == null))
                    {
                        Logger.Debug($"Added location: {offset} to local disk cache at location: {Settings.Default.DiskShadowCachePath}.");

                    }
                    else
                    {
                        // A null result or an exception at any offset ends the request with a
                        // VirtFsException; offsets read before it stay cached.
                        throw new VirtFsException($"Failed to cache location: {offset}. Error: {task.Exception}");

                    }
                }

                (shadow as IDisposable)?.Dispose();
                return HttpStatusCode.OK;
            };
        }

        #endregion Public Constructors
    }
}
