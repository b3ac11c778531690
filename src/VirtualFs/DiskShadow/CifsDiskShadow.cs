/*
 * Reads a file on a CIFS share, or any path FileStream can open, block by block through the shared
 * file cache. The constructor takes the file size from FileInfo, derives HashKey from the path
 * alone, and opens one read-only stream that stays open until Dispose. ReadAsync seeks and reads
 * that stream inside the callback it gives ShadowBlockFetcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Polly;
using VirtFsService.Api;
using VirtFsService.ErrorHandling;
using VirtFsService.Properties;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class CifsDiskShadow : IDiskShadow, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IFileCacheManager _fileCacheManager;
        private bool _disposed;
        private FileStream _remoteStream;
        public string Id { get; }
        public long LastModifiedTicks { get; }
        public string LocalPath { get; }
        public string RemotePath { get; }
        public string Region { get; }
        public List<DiskShadowSpec> AssociatedShadowSpecs { get; set; }
        public string HashKey { get; set; }
        public long RemoteSize { get; }
        public int SentinelPid { get; }
        public DiskShadowKinds Kind { get; } = DiskShadowKinds.Cifs;
        public string BucketName { get; } = "CIFS";
        public CifsDiskShadow(IFileCacheManager cacheManager, string remotePath, string localPath)
        {
            _fileCacheManager = cacheManager;
            LocalPath = localPath;
            RemotePath = remotePath;
            // FileInfo.Length throws if the file is missing, so a bad path fails here before any
            // stream is opened; the size is read from the share on every construction and is not
            // cached.
            RemoteSize = GetLength();
            HashKey = DiskShadowHelper.CalculateHash(RemotePath);
            Logger.Debug($"Opening remote path CIFS: {RemotePath}.");
            // FileShare.Read lets other readers open the file but refuses writers while this
            // stream is open.
            _remoteStream = new FileStream(RemotePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            Logger.Debug($"Remote path: {RemotePath} opened successfully.");
        }

        public async Task<ShadowIoResults> ReadAsync(long position, int bytesToRead)
        {
            // All reads share one stream, so a seek and the read after it are taken under its lock,
            // and concurrent calls do not interleave.
            return await Task.Run(() => ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager, (rangeStart, rangeEnd) =>
            {
                var buffer = new byte[Settings.Default.DiskShadowBlockSizeBytes];
                lock (_remoteStream)
                {
                    _remoteStream.Seek(rangeStart, SeekOrigin.Begin);
                    // Read may return fewer bytes than the buffer near the end of the file, and
                    // the remaining bytes stay zero: a 10-byte file with a 4-byte block, read from
                    // offset 8, yields two data bytes and two zeros.
                    _remoteStream.Read(buffer, 0, buffer.Length);
                }
                return buffer;
            }, HashKey, RemoteSize, position, bytesToRead));
        }

        public Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite)
        {
            throw new NotImplementedException();
        }

        public void ClearCache()
        {
            throw new NotImplementedException();
        }

        private long GetLength()
        {
            var fi = new FileInfo(RemotePath);
            return fi.Length;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if (_disposed)
                return;
            if (disposing)
            {
                _remoteStream?.Dispose();
            }
            _disposed = true;
        }
    }
}
