/*
 * Lets a file-system filter driver serve shadowed files whose on-disk stubs are empty, using each
 * shadow registered by its local path. Add creates a zero-length stub file and a filter rule for
 * the stub's directory. The filter callbacks then look up each intercepted path in the shared
 * dictionary: size and directory-listing callbacks report the shadow's RemoteSize, and read
 * callbacks fill the request buffer from the shadow's ReadAsync. The constructor must wire the
 * handlers and start the filter before any Add, and Dispose deletes every stub before it stops the
 * filter and detaches the handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using callback.CBFSFilter;
using log4net;
using VirtFsService.Api;
using VirtFsService.ErrorHandling;
using VirtFsService.Extensions;
using VirtFsService.Util;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class DiskShadowManager : IDiskShadowManager, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Lookups use the filter's reported path text as given, so a path finds its shadow only
        /// when it matches the stored LocalPath character for character apart from case.
        /// </summary>
        private readonly ConcurrentDictionary<string, IDiskShadow> _diskShadows = new ConcurrentDictionary<string, IDiskShadow>(StringComparer.OrdinalIgnoreCase);

        private readonly Cbfilter _filter = new Cbfilter();

        /// <summary>
        /// A named mutex is shared across processes, so only one constructor at a time starts the
        /// filter; it is released once the filter has started.
        /// </summary>
        private readonly Mutex _installMutex = new Mutex(false, "BrisatecDriverInstall");

        public DiskShadowManager()
        {
            Logger.Debug("Waiting for driver infrastructure to be initialized.");
            // Wait our turn to work with the driver.
            _installMutex.WaitOne();
            Logger.Debug("Driver infrastructure initialized.");
            // Handlers are attached before StartFilter, so every event raised once the filter runs
            // already reaches them.
            _filter.OnBeforeReadFile += ReadFileCallback;
            _filter.OnBeforeWriteFile += WriteFileCallback;
            _filter.OnAfterGetFileSizes += GetFileSizesCallback;
            _filter.OnAfterEnumerateDirectory += EnumerateDirectoryCallback;
            _filter.ProcessCachedIORequests = true;
            _filter.StartFilter(5000);
            // Released only after StartFilter returns, so a second instance waiting in its
            // constructor cannot start its own filter in between.
            _installMutex.ReleaseMutex();
        }

        public bool Add(IDiskShadow shadow)
        {

            // A duplicate LocalPath returns false here, before any directory, stub file or filter
            // rule is created.
            if (!_diskShadows.TryAdd(shadow.LocalPath, shadow))
            {
                return false;
            }

            var directory = Path.GetDirectoryName(shadow.LocalPath);
            // The short (8.3) form of the directory is taken so that requests arriving under
            // either spelling of the directory match a rule.
            var shortDirectory = FsPath.GetShortPath(directory);

            if (string.IsNullOrEmpty(directory))
            {
                throw new VirtFsException("Failed to get directory name for path: " + shadow.LocalPath);
            }

            // CreateDirectory does nothing when the directory already exists, so repeated adds
            // into one folder are harmless.
            Directory.CreateDirectory(directory);

            // This actual stub only needs to exist for context menus to be launched
            // i.e. things like delete isn't possible without a real file. 
            if (!File.Exists(shadow.LocalPath))
            {
                Logger.Debug("Creating stub file at path: " + shadow.LocalPath);
                // The stream is disposed at once so no handle stays open on the stub; the file
                // stays zero-length and its visible size comes from the size callbacks.
                File.Create(shadow.LocalPath).Dispose();
                Logger.Debug("Stub file created.");
            }

            // The rule matches every file in the directory, not only the stub; callbacks for
            // unregistered files find no shadow and return without changing the request.
            _filter.AddFilterRule(directory + "\\*.*", 0, 8388608, 0);

            // A second rule is added only when a short form exists and differs from the long
            // directory name.
            if (!string.IsNullOrEmpty(shortDirectory) && !shortDirectory.Equals(directory, StringComparison.OrdinalIgnoreCase))
            {
                _filter.AddFilterRule(shortDirectory + "\\*.*", 0, 8388608, 0);
            }

            return true;
        }

        public void Add(DiskShadowSpec spec)
        {
            throw new NotSupportedException();
        }

        public bool Contains(string localPath)
        {
            throw new NotSupportedException();
        }

        public bool Delete(string localPath)
        {
            IDiskShadow shadow;
            // The entry is removed first, so callbacks stop serving the path even if the stub
            // cannot be deleted below.
            if (!_diskShadows.TryRemove(localPath, out shadow))
            {
                return false;
            }

            try
            {
                Logger.Debug("Deleting stub file: " + localPath);
                File.Delete(localPath);
                Logger.Debug("Local path: " + localPath + " deleted.");
            }
            catch (IOException ex)
            {
                // Only IOException is caught; other exception types propagate after the entry has
                // already been removed.
                Logger.Debug(
                    $"Could not delete local path: {localPath}. Error: {ex}");
            }

            // True means the entry was removed, whether or not the stub file itself was deleted.
            return true;        
        }

        public IDiskShadow Get(string localPath)
        {
            throw new NotSupportedException();
        }

        public DiskShadowSpec GetSpec(string localPath)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            // Delete removes entries from the dictionary while this loop enumerates it;
            // ConcurrentDictionary enumeration does not throw on such changes.
            foreach (var item in _diskShadows.Values)
            {
                Logger.Debug($"Deleting shadow: {item.RemotePath} of Kind: {item.Kind}");
                Delete(item.LocalPath);
                Logger.Debug("Shadow deleted.");
            }

            // Stubs are deleted while the filter is still running, and only then is it stopped and
            // the handlers detached.
            _filter.StopFilter();
            _filter.OnBeforeReadFile -= ReadFileCallback;
            _filter.OnBeforeWriteFile -= WriteFileCallback;
            _filter.OnAfterGetFileSizes -= GetFileSizesCallback;
            _filter.OnAfterEnumerateDirectory -= EnumerateDirectoryCallback;
        }

        public List<IDiskShadow> List()
        {
            return _diskShadows.Values.ToList();
        }

        public List<DiskShadowSpec> ListSpecs()
        {
            throw new NotSupportedException();
        }

        private void EnumerateDirectoryCallback(object sender, CbfilterAfterEnumerateDirectoryEventArgs args)
        {
            var baseDir = args.DirectoryName;
            var fileName = args.FileName;
            // Combines the listed directory with the entry name so it can be looked up against the
            // full LocalPath keys.
            var path = Path.Combine(baseDir, fileName);

            IDiskShadow shadow;
            _diskShadows.TryGetValue(path, out shadow);
            if (shadow == null)
            {
                return;
            }

            Logger.Debug($"Enumerate directory for path: {path}. Size: {shadow.RemoteSize}");
            // Update the file information that this file has a length based on something from the service layer.
            args.Size = shadow.RemoteSize;
        }

        private void GetFileSizesCallback(object sender, CbfilterAfterGetFileSizesEventArgs args)
        {
            var filePath = args.FileName;
            Logger.Debug("Got get sizes callback for file: " + filePath);
            IDiskShadow shadow;
            _diskShadows.TryGetValue(filePath, out shadow);
            if (shadow == null)
            {
                return;
            }

            Logger.Debug(
                $"Setting EOF to be: {shadow.RemoteSize} for path: {shadow.LocalPath}");
            // Update the file information that this file has a length based on something from the service layer.
            args.Size = shadow.RemoteSize;
        }

        /// <summary>
        /// Serves reads of shadowed files from the shadow rather than the empty stub; reads of
        /// other files pass through untouched.
        /// </summary>
        private void ReadFileCallback(object sender, CbfilterBeforeReadFileEventArgs args)
        {
            var filePath = args.FileName;
            var position = args.Position;
            var bufferLength = args.BufferLength;
            var bytesToRead = args.BytesToRead;
            Logger.Debug($"Reading file: {filePath}. Offset: {position}. Buffer Size: {bufferLength}. To Read: {bytesToRead}.");

            IDiskShadow shadow;
            _diskShadows.TryGetValue(filePath, out shadow);
            
            if (shadow == null)
            {
                Logger.Debug("No shadow for path: " + filePath);
                return;
            }

            // The filter thread blocks until the shadow has produced the data. A fault stays on the
            // task for the check below.
            var ioJob = shadow.ReadAsync(position, bytesToRead);
            try
            {
                // Wait rethrows a faulted task as AggregateException; it is swallowed so that the
                // single check on ioJob.Exception below handles every failure.
                ioJob.Wait();
            }
            catch (AggregateException)
            {
            }

            if (ioJob.Exception != null)
            {
                Logger.Error($"Exception on read request. Error: {ioJob.Exception}");
                // On failure the method returns with the request still set to be processed, so the
                // read goes on to the zero-length stub.
                return;
            }

            if (ioJob.Result == null)
            {
                Logger.Error($"No result from read operation. Error: {ioJob.Exception}");
                return;
            }           


            Logger.Debug($"Read operation complete. Result length: {ioJob.Result?.ReadCount}.");
            // Copies ReadCount bytes from the start of Data into the filter's unmanaged request
            // buffer; Data must hold at least that many bytes.
            Marshal.Copy(ioJob.Result.Data,0, args.Buffer, (int) ioJob.Result.ReadCount);
            
            // Clearing ProcessRequest stops the request from being passed on to the stub file, so
            // the caller receives the bytes copied above.
            args.ProcessRequest = false;

        }

        /// <summary>
        /// Logs the write and looks up its shadow; the request itself is left to proceed unchanged.
        /// </summary>
        private void WriteFileCallback(object sender, CbfilterBeforeWriteFileEventArgs args)
        {
            var filePath = args.FileName;
            var position = args.Position;
            var bufferLength = args.BufferLength;
            var bytesToWrite = args.BytesToWrite;
            Logger.Debug($"Writing file: {filePath}. Offset: {position}. Buffer Size: {bufferLength}. To Write: {bytesToWrite}.");

            IDiskShadow shadow;
            _diskShadows.TryGetValue(filePath, out shadow);
            if (shadow == null)
            {
                Logger.Debug("No shadow for path: " + filePath);
                return;
            }
        }
    }
}
