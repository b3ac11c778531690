/*
 * Presents two or more backings of equal size as one disk shadow, reading from the fastest backing
 * that has not failed. The constructor checks that the sizes match and then calls UpdateOrder,
 * which times a first-block read on each backing and reorders Backings fastest first. ReadAsync
 * walks that order through GetShadow, records any backing that throws in _failedIoShadows and
 * retries with the next. WriteAsync sends each write to every backing not yet recorded. Reads,
 * writes and UpdateOrder all use the Backings list, and only UpdateOrder takes _orderLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using VirtFsService.Api;
using VirtFsService.ErrorHandling;
using VirtFsService.Properties;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class CompositeDiskShadow : IDiskShadow, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public List<IDiskShadow> Backings { get; set; } = new List<IDiskShadow>();
        private readonly object _orderLock = new object();

        /// <summary>
        /// Holds backings whose read threw, used as a set with key and value the same object.
        /// Nothing in this class removes an entry, so a backing that fails once is skipped by reads
        /// and writes for the life of this object.
        /// </summary>
        private ConcurrentDictionary<IDiskShadow, IDiskShadow> _failedIoShadows = new ConcurrentDictionary<IDiskShadow, IDiskShadow>();

        public CompositeDiskShadow(string localPath, List<IDiskShadow> backingList)
        {
            if (backingList == null || !backingList.Any() || backingList.Count < 2)
                throw new VirtFsException($"Cannot create a composite disk shadow with fewer than (2) backings specified.");

            Backings = backingList;
            // Joins each backing's path with commas, a null path becoming empty: paths "a", null
            // and "b" give "a,,b". BucketName is built the same way.
            RemotePath = string.Join(",", Backings.Select(b=>(b.RemotePath ?? "")));
            BucketName = string.Join(",", Backings.Select(b=>(b.BucketName ?? "")));
            LocalPath = localPath;
            Kind = DiskShadowKinds.Composite;

            // Every backing must report the same size as the first. With sizes 100, 100 and 120
            // the third fails the check, the backings that hold resources are disposed, and the
            // constructor throws.
            RemoteSize = Backings.First().RemoteSize;
            foreach (var remote in Backings)
            {
                if (remote.RemoteSize != RemoteSize)
                {
                    Dispose();
                    throw new VirtFsException($"File sizes for all remote disks must match exactly. [{remote.Kind}][{remote.RemotePath}] size: {remote.RemoteSize} is different.");
                }
            }

            // A backing that fails its timing read is dropped here; if none is left the
            // constructor throws.
            UpdateOrder();
        }
        public List<DiskShadowSpec> AssociatedShadowSpecs { get; set; }
        public string BucketName { get; }
        public string HashKey { get; }
        public string Id { get; }
        public DiskShadowKinds Kind { get; }
        public long LastModifiedTicks { get; }
        public string LocalPath { get; }
        public string RemotePath { get; }
        public string Region { get; }
        public long RemoteSize { get; }
        public int SentinelPid { get; }

        public void ClearCache()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Disposes the backings that hold resources, such as a CIFS backing's open stream.
        /// </summary>
        public void Dispose()
        {
            Backings.ForEach(b => (b as IDisposable)?.Dispose());
        }

        public async Task<ShadowIoResults> ReadAsync(long position, int bytesToRead)
        {
            ShadowIoResults result;
            while (true)
            {
                // GetShadow returns the first backing in current order that is not in
                // _failedIoShadows, so each failure moves the next attempt one backing further
                // down. Once all have failed it returns null and the loop ends with an exception.
                var backing = GetShadow();
                if (backing == null)
                    throw new VirtFsException("Could not find any available disk shadow which could handle I/O " +
                                              "operation. Unable to proceed.");
                try
                {
                    result = await backing.ReadAsync(position, bytesToRead);
                }
                catch (Exception e)
                {
                    Logger.Error($"Failed to read from backing: [{backing.Kind}] [{backing.RemotePath}]. " +
                                 $"Failing over to other backing if present. Error: {e}");
                    // Any exception type excludes the backing, and the same position is retried on
                    // the next one.
                    _failedIoShadows.TryAdd(backing, backing);
                    continue;
                }
                break;
            }

            return result;
        }

        /// <summary>
        /// Times one block read at offset 0 per backing and rebuilds Backings fastest first; a
        /// backing that throws here is disposed and dropped from the list entirely.
        /// </summary>
        public void UpdateOrder()
        {
            lock (_orderLock)
            {
                var order = new List<Tuple<IDiskShadow, TimeSpan>>();
                foreach (var item in Backings)
                {
                    var sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    Logger.Debug($"Testing remote latency for backing: [{item.Kind}] [{item.RemotePath}].");
                    // Each backing is timed on the same request, one block from offset 0, and
                    // waited on synchronously while _orderLock is held, so the list is rebuilt
                    // from a full set of measurements.
                    var readTask = item.ReadAsync(0, Settings.Default.DiskShadowBlockSizeBytes);
                    try
                    {
                        readTask.Wait();
                    }
                    catch (AggregateException e)
                    {
                        Logger.Error("Exception caught while testing " +
                                     $"read speed for backing: [{item.Kind}] [{item.RemotePath}]. Error: {e}. " +
                                     "This backing will not be included in composite disk shadow.");
                        (item as IDisposable)?.Dispose();
                        continue;
                    }
                    
                    sw.Stop();
                    Logger.Debug($"Elapsed time to read a block: {sw.Elapsed.TotalSeconds} seconds.");

                    order.Add(new Tuple<IDiskShadow, TimeSpan>(item, sw.Elapsed));
                }
                // Thrown before Backings is cleared, so on this path the list still holds the
                // backings that failed and were disposed.
                if (order.Count < 1)
                    throw new VirtFsException($"After performance testing there are no longer any backings left. " +
                                              "Unable to proceed.");
                var ordered = order.OrderBy(tuple => tuple.Item2);

                Backings.Clear();
                foreach (var tuple in ordered)
                {
                    Logger.Debug($"Adding backing: [{tuple.Item1.Kind}] " +
                                 $"[{tuple.Item1.RemotePath}] in position: [{Backings.Count}].");
                    Backings.Add(tuple.Item1);
                }
            }
        }

        /// <summary>
        /// Writes every backing that has not failed a read, so none goes stale. A failed write
        /// fails the call and does not mark the backing failed, so reads still use it.
        /// </summary>
        public async Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite)
        {
            ShadowIoResults result = null;
            // Backings are written one after another in current order; if the third of three
            // throws, the first two already hold the data and the exception reaches the caller.
            foreach (var backing in Backings.Where(b => !_failedIoShadows.ContainsKey(b)))
            {
                try
                {
                    result =  await backing.WriteAsync(writeBuffer, position, bytesToWrite);
                }
                catch (Exception e)
                {
                    Logger.Error($"Failed to write to backing: [{backing.Kind}] [{backing.RemotePath}]. " +
                                 $"Error: {e}");
                    throw;
                }
            }

            // result holds the value from the last backing written; it stays null when every
            // backing is in _failedIoShadows.
            if (result == null)
                throw new VirtFsException("Could not find any available disk shadow which could handle I/O " +
                                          "operation. Unable to proceed.");
            return result;
        }

        private IDiskShadow GetShadow()
        {
            foreach (var backing in Backings)
            {
                _failedIoShadows.TryGetValue(backing, out var failed);
                if (failed == null)
                {
                    return backing;
                }
            }

            return null;
        }
    }
}
