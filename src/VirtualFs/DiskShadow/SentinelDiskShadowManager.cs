/*
 * Manages helper-backed disk shadows: Add(DiskShadowSpec) takes the write lock, adds the spec to
 * the first helper found below the per-helper limit or starts a new helper for it. Delete, under
 * the same lock, finds the helper holding the path, sends it a delete, and disposes and removes
 * the helper once its spec list is empty. Contains, Get and GetSpec all go through Find under the
 * read lock. Dispose disposes every helper, which tells each helper process to quit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using VirtFsService.Api;
using VirtFsService.ErrorHandling;
using VirtFsService.Properties;

namespace VirtFsService.VirtualFs.DiskShadow
{
    /// <summary>
    /// Spreads disk specs over helper processes, up to Settings.Default.DisksPerSentinel per
    /// helper. The dictionary holds one entry per helper, keyed by its Id, so lookups by path search
    /// every helper's specs instead.
    /// </summary>
    public class SentinelDiskShadowManager : IDiskShadowManager, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards the choice of helper and the changes to each helper's spec list; the dictionary
        /// itself is already safe for concurrent access.
        /// </summary>
        private readonly ReaderWriterLockSlim _sentinelLock = new ReaderWriterLockSlim();

        private readonly ConcurrentDictionary<string, IDiskShadow> _diskShadows = new ConcurrentDictionary<string, IDiskShadow>(StringComparer.OrdinalIgnoreCase);

        private bool _disposedValue = false;

        public bool Add(IDiskShadow shadow)
        {
            // Keys by LocalPath without taking the lock, unlike Add(DiskShadowSpec), which keys
            // helpers by Id.
            return _diskShadows.TryAdd(shadow.LocalPath, shadow);
        }

        public void Add(DiskShadowSpec spec)
        {
            _sentinelLock.EnterWriteLock();
            try
            {
                SentinelDiskShadow shadow = null;
                // ConcurrentDictionary gives no fixed order, so which helper with free slots is
                // picked is not predictable.
                foreach (var existingShadow in _diskShadows.Values)
                {
                    if (!(existingShadow is SentinelDiskShadow sentinelShadow))
                    {
                        continue;
                    }

                    // With DisksPerSentinel set to 4, for example, a helper reporting DiskCount 4
                    // is skipped and the search goes on to the next one.
                    if (sentinelShadow.DiskCount >= Settings.Default.DisksPerSentinel)
                    {
                        Logger.Debug($"Shadow: {sentinelShadow.DiskCount} is too high. Pid: {sentinelShadow.SentinelPid}.");
                        continue;
                    }

                    shadow = sentinelShadow;
                    Logger.Debug($"Located existing sentinel with: {shadow.DiskCount} disks under management. Adding spec to it.");
                    break;
                }

                if (shadow != null)
                {
                    shadow.AddShadowToSentinel(spec);
                    return;
                }

                Logger.Debug("Couldn't find a sentinel for: " + spec.LocalPath + " with enough free slots. Running new sentinel.");
                // The constructor throws if the process cannot be started; nothing is added then,
                // and the finally block still releases the lock.
                var sentinel = new SentinelDiskShadow(spec);
                _diskShadows.TryAdd(sentinel.Id, sentinel);
            }
            finally
            {
                _sentinelLock.ExitWriteLock();
            }
        }

        public bool Contains(string localPath)
        {
            return Find(localPath, out _) != null;
        }

        public IDiskShadow Get(string localPath)
        {
            return Find(localPath, out _);
        }

        public DiskShadowSpec GetSpec(string localPath)
        {
            Find(localPath, out var spec);
            return spec;
        }

        /// <summary>
        /// The dictionary key names no disk, so every spec list is searched, under the read lock
        /// since adds and deletes change the lists under the write lock. Gives the helper serving
        /// the path and its spec, or null for both.
        /// </summary>
        private IDiskShadow Find(string localPath, out DiskShadowSpec spec)
        {
            _sentinelLock.EnterReadLock();
            try
            {
                // Snapshots the helpers so the loop does not depend on concurrent changes to the
                // dictionary.
                foreach (var shadow in _diskShadows.Values.ToList())
                {
                    foreach (var associatedSpec in shadow.AssociatedShadowSpecs)
                    {
                        if (associatedSpec.LocalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase))
                        {
                            spec = associatedSpec;
                            return shadow;
                        }
                    }
                }
            }
            finally
            {
                _sentinelLock.ExitReadLock();
            }

            spec = null;
            return null;
        }

        public bool Delete(string localPath)
        {
            // The lock is held through the helper's delete reply, so lookups and adds wait until
            // that exchange finishes.
            _sentinelLock.EnterWriteLock();
            try
            {
                SentinelDiskShadow shadow = null;
                DiskShadowSpec associatedSpec = null;

                var diskShadows = List();
                Logger.Debug($"Attempting to locate path: {localPath} among: {diskShadows.Count} disk shadows " +
                             $"and their associated shadows.");

                foreach (var d in diskShadows)
                {
                    foreach (var spec in d.AssociatedShadowSpecs)
                    {
                        Logger.Debug("Found associated shadow. Path: " + spec.LocalPath + ".");

                        // The loop does not stop at a match, so if several specs share the path,
                        // the last one found is used.
                        if (spec.LocalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase) 
                            && d is SentinelDiskShadow)
                        {
                            
                            associatedSpec = spec;
                            shadow = d as SentinelDiskShadow;
                        }
                    }
                }

                if (associatedSpec == null)
                {
                    Logger.Debug($"Didn't find associated disk shadow for path: {localPath}.");
                    return false;
                }

                Logger.Debug($"Matching associated spec found. Transmitting delete for path: {associatedSpec.LocalPath}.");
                // The reply is not checked; when the helper refuses, the spec stays recorded, the
                // count below stays above zero and the method still returns true.
                shadow.TransmitDelete(associatedSpec);

                // There are no longer any disks mapped off this shadow, so we can
                // let the sentinel handle its own cleanup.
                if (shadow.AssociatedShadowSpecs.Count == 0)
                {
                    Logger.Debug("Cleaning up DormeRiaSentinel process as there are no more associated disk shadows.");
                    // Dispose sends quit to the helper and marks it disposed, so its Exited
                    // handler does not respawn it.
                    shadow?.Dispose();
                    // We remove it such that if the overall service is programmatically
                    // issued a stop, the service won't re-spawn the sentinel.
                    Logger.Debug("Shadow disposed. Removing from list.");
                    // The Id is the dictionary key, and stays unique when a helper that still serves
                    // other disks keeps the LocalPath of its first one.
                    var removeResult = _diskShadows.TryRemove(shadow.Id, out var _);
                    Logger.Debug($"Removal from shadow list result: {removeResult}.");
                }

                return true;
            }
            finally
            {
                _sentinelLock.ExitWriteLock();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public List<IDiskShadow> List()
        {
            return _diskShadows.Values.ToList();
        }

        /// <summary>
        /// The returned list is new, but it holds the same spec objects that the helpers keep and
        /// update.
        /// </summary>
        public List<DiskShadowSpec> ListSpecs()
        {
            var specs = new List<DiskShadowSpec>();
            _sentinelLock.EnterReadLock();
            try
            {
                foreach (var item in _diskShadows.Values)
                {
                    foreach (var spec in item.AssociatedShadowSpecs)
                    {
                        specs.Add(spec);
                    }
                }
            }
            finally
            {
                _sentinelLock.ExitReadLock();
            }

            return specs;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Helpers are disposed but left in the dictionary, so List still returns them
                    // afterwards.
                    List().ForEach(
                        (s) =>
                        {
                            if (s is IDisposable item)
                            {
                                item.Dispose();
                            }
                        });
                }

                _disposedValue = true;
            }
        }
    }
}
