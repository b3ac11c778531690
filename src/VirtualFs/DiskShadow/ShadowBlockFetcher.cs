using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using log4net;
using VirtFsService.Api;
using VirtFsService.Properties;

namespace VirtFsService.VirtualFs.DiskShadow
{
    /// <summary>
    /// Serves byte ranges in whole blocks of DiskShadowBlockSizeBytes. It looks first in a memo
    /// that holds one block per file, then in the cache manager, then fetches from the remote
    /// store.
    /// </summary>
    public static class ShadowBlockFetcher
    {
        private static readonly ILog Logger = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so shared by every shadow, and it keeps only the most recent block per hashKey.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BlockBufferItem> _lastBlockCache = new ConcurrentDictionary<string, BlockBufferItem>();

        /// <summary>
        /// The returned buffer is always bytesToRead long. Only the first ReadCount bytes are
        /// valid.
        /// </summary>
        public static ShadowIoResults ReadRemoteBlock(
            IFileCacheManager cacheManager,
            Func<long, long, byte[]> fetchFunc,
            string hashKey,
            long remoteSizeBytes,
            long position,
            int bytesToRead)
        {
            int bytesRemaining;
            try
            {
                bytesRemaining = bytesToRead;
                int destArrOffset = 0;
                int readCount = 0;
                var buffer = new byte[bytesToRead];
                

                byte[] blockData;
                long currentBufferPosition = position;
                while (bytesRemaining > 0 && currentBufferPosition < remoteSizeBytes)
                {
                    
                   
                    // This is the block index of the position. With a block size of 1,048,576 and
                    // position 2,500,000, the index is 2.
                    var blockIndex = (long)Math.Floor((decimal)currentBufferPosition / Settings.Default.DiskShadowBlockSizeBytes);
                    Logger.Debug($"Current buffer pointer: {blockIndex}. Current buffer position: {currentBufferPosition}");
                    

                    // The cache key represents the index into the overall file but also includes the block size
                    // in case it changes in the configuration. 
                    var cacheKey = $"{hashKey}{blockIndex}{Settings.Default.DiskShadowBlockSizeBytes}";
                    Logger.Debug("CacheKey: " + cacheKey);

                    // Keys are plain concatenation, e.g. hash "ab", block 2 and size 1048576 give
                    // "ab21048576". The memo hits only when the same block is read again.
                    _lastBlockCache.TryGetValue(hashKey, out BlockBufferItem lastItem);
                    if (lastItem != null && lastItem.BlockKey == cacheKey)
                    {
                        Logger.Debug("Got block from last request cache.");
                        blockData = lastItem.Data;
                    }
                    // A little backwards, this section can probably be written more cleanly but we are
                    // trying to maintain a cache of the individual size which is typically 1 MB
                    // by default. This allows for quicker lookups when the underlying app reads in small
                    // chunks. i.e. 4k
                    else if ((blockData = cacheManager.Cache.GetCacheItem(cacheKey)?.Value as byte[]) != null)
                    {
                        Logger.Debug($"Returning {Settings.Default.DiskShadowBlockSizeBytes} bytes from cache.");
                        _lastBlockCache[hashKey] = new BlockBufferItem() { BlockKey = cacheKey, Data = blockData };

                    }
                    else
                    {
                        // Build a request fetch range that the specified block size, i.e. the range of 
                        // the fetch request is now always the size of the block.
                        var fetchRequestStart = blockIndex * Settings.Default.DiskShadowBlockSizeBytes;
                        // The end is inclusive: block 2 spans 2,097,152 to 3,145,727. The last
                        // block of a file may come back shorter.
                        var fetchRequestEnd = fetchRequestStart + Settings.Default.DiskShadowBlockSizeBytes - 1;

                        Logger.Debug($"Request range start: {fetchRequestStart}. End: {fetchRequestEnd}");

                        Logger.Debug($"Issuing request to get block. Position: {blockIndex}. To Read: {Settings.Default.DiskShadowBlockSizeBytes}.");

                        blockData = fetchFunc.Invoke(fetchRequestStart, fetchRequestEnd);

                        Logger.Debug($"Request completed. Read: {blockData.Length} bytes from remote storage.");
                        cacheManager.Cache[cacheKey] = blockData;
                        _lastBlockCache[hashKey] = new BlockBufferItem() { BlockKey = cacheKey, Data = blockData };
                    }

                    // This section determines what the currentBufferPosition's read end
                    // should be. The currentBufferPosition position will be some offset of
                    // the total file. The current buffer position % block size will tell you
                    // how far "in" the block size the read needs to start. i.e. 
                    // Position = 0 so readStart = 0;
                    // Position = Block Size + 1 so readStart = 1 -> Since you have to move past the 1st block.
                    // Position = Block Size * 4 - 1 -> readStart = Block Size - 1.
                    // From here, you add the read range the subtract the block size potentially offset by
                    // the readStart.
                    var readStart = currentBufferPosition % Settings.Default.DiskShadowBlockSizeBytes;
                    // readEnd is the smallest of readStart plus the remaining count, the block's
                    // length and the end of the file within the block. Position 2,500,000 with
                    // 10,000 bytes gives readStart 402,848 and readEnd 412,848.
                    var readEnd = Math.Min(readStart + bytesRemaining < blockData.Length ? readStart + bytesRemaining
                        : readStart + (blockData.Length - readStart), remoteSizeBytes - currentBufferPosition + readStart);


                    // EOF or there's nothing to read.
                    if (readStart == readEnd)
                    {
                        // Breaking leaves readCount below bytesToRead and the rest of the buffer
                        // zero.
                        Logger.Debug($"EOF: {readEnd}");
                        break;
                    }

                    Logger.Debug($"Buffer read start: {readStart}, Read end: {readEnd}");
                    
                    // Finally shove what we want into the buffer.
                    Array.Copy(blockData, readStart, buffer, destArrOffset, readEnd - readStart);

                    // After the first block the position sits on a block boundary, so later blocks
                    // are read from offset 0.
                    readCount += (int) (readEnd - readStart);
                    currentBufferPosition += (readEnd - readStart);
                    destArrOffset += (int)(readEnd - readStart);
                    bytesRemaining -= (int)(readEnd - readStart);

                    ++blockIndex;
                    Logger.Debug($"Current Buffer Position: {currentBufferPosition}. Dest Index: {destArrOffset}. " +
                                 $"Remaining bytes: {bytesRemaining}. Buffer pointer: {blockIndex}");
                }

                return new ShadowIoResults { Data = buffer, ReadCount = readCount };
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception on read request. Error: {ex}");
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}
