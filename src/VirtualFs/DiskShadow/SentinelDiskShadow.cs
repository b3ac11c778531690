/*
 * Runs a helper process for one or more disk specs and talks to it line by line over redirected
 * standard input and output, sending each request line and then reading exactly one reply line.
 * The constructor records its first spec, starts the process and replays every recorded spec to
 * it; AddShadowToSentinel later adds more specs, and TransmitDelete removes them. When the process
 * exits unexpectedly, the Exited handler waits, starts a new process and replays all recorded
 * specs again, up to a fixed respawn limit. Dispose sends quit and sets the flag that stops any
 * further respawn. ReadAsync, WriteAsync and ClearCache are not supported by this class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using VirtFsService.Api;
using VirtFsService.ErrorHandling;
using VirtFsService.Extensions;
using VirtFsService.Util;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class SentinelDiskShadow : IDiskShadow, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by Dispose and read by the Exited handler to decide whether an exit is expected.
        /// </summary>
        private bool _disposedValue;

        /// <summary>
        /// Every spec served by the helper; RunSentinel replays this whole list to each newly
        /// started process.
        /// </summary>
        public List<DiskShadowSpec> AssociatedShadowSpecs { get; set; } = new List<DiskShadowSpec>();

        /// <summary>
        /// Counts respawns over the object's life and is never reset, so the limit applies in total
        /// and not per burst of failures.
        /// </summary>
        private int _respawnCount = 0;

        private const int MaxRespawnCount = 10;

        public SentinelDiskShadow(DiskShadowSpec inputSpec)
        {
            // The spec is recorded before RunSentinel, so the replay loop in RunSentinel sends it
            // to the new process.
            AssociatedShadowSpecs.Add(inputSpec);
            LocalPath = inputSpec.LocalPath;
            RemotePath = inputSpec.RemotePath;
            BucketName = inputSpec.BucketName;
            LastModifiedTicks = inputSpec.LastModifiedTicks;
            if (inputSpec.Kind.Equals("Composite", StringComparison.OrdinalIgnoreCase))
            {
                // For a composite spec BucketName lists every backing bucket joined by commas, for
                // example buckets a and b give "a,b".
                BucketName = string.Join(",", inputSpec.BackingList.Select(b => b.BucketName));
            }

            // The per-disk sizes learned from the helper go into each spec's RemoteSize; this
            // property is not set from them.
            RemoteSize = 0;
            // Enum.TryParse is case-sensitive here; an unmatched Kind leaves kind at the enum's
            // default value.
            Enum.TryParse(inputSpec.Kind, out DiskShadowKinds kind);
            Kind = kind;
            Region = inputSpec.Region;
            Id = this.NewId();

            // RunSentinel returns with SentinelProcess still null when Process.Start throws, which
            // the check below turns into an exception.
            RunSentinel();
            if (SentinelProcess == null)
            {
                throw new VirtFsException("Unable to spawn I/O sentinel process.");
            }
        }

        public string BucketName { get; }

        public string HashKey { get; set; }

        public string Id { get; }

        public DiskShadowKinds Kind { get; }

        public long LastModifiedTicks { get; set; }

        public string LocalPath { get; }

        public string Region { get; }

        public string RemotePath { get; }

        public long RemoteSize { get; set; }

        public int SentinelPid { get; set; }

        public int DiskCount { get; set; }

        private Process SentinelProcess { get; set; }

        public void ClearCache()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void AddShadowToSentinel(DiskShadowSpec inputSpec)
        {
            // Any "error:" reply throws before the count and list change; if the process is not
            // running, the transmit returns silently and the spec is still recorded, so a later
            // respawn sends it.
            TransmitSentinelData(inputSpec);

            ++DiskCount;
            AssociatedShadowSpecs.Add(inputSpec);
        }

        public bool TransmitDelete(DiskShadowSpec inputSpec)
        {
            // A helper that has exited or was cleared after too many respawns cannot take a
            // delete, and the spec stays recorded.
            if (SentinelProcess == null || SentinelProcess.HasExited)
            {
                Logger.Error("Sentinel process is not running. Cannot add disk shadow to it.");
                return false;
            }

            Logger.Debug($"Transmitting delete for path: {inputSpec.LocalPath}.");
            SentinelProcess.StandardInput.WriteLine("delete:" + inputSpec.LocalPath);
            var result = SentinelProcess.StandardOutput.ReadLine();
            Logger.Debug($"Delete transmission result: {result}");

            // bool.TryParse ignores case and surrounding whitespace, so "True" or "true" counts as
            // success; any other reply, including null at end of stream, leaves success false.
            bool.TryParse(result, out bool success);

            if (success == false)
            {
                return false;
            }

            DiskShadowSpec associatedSpec = null;

            foreach (var spec in AssociatedShadowSpecs)
            {
                // The first recorded spec whose LocalPath matches, ignoring case, is removed.
                if (spec.LocalPath.Equals(inputSpec.LocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    associatedSpec = spec;
                    break;
                }
            }

            if (associatedSpec == null)
            {
                return false;
            }

            Logger.Debug($"Removing spec for associated path: {associatedSpec.LocalPath} collection.");
            AssociatedShadowSpecs.Remove(associatedSpec);

            return true;
        }

        /// <summary>
        /// Registers a spec with the helper through four exchanges in a fixed order: the spec as
        /// JSON, then cachekey, size and blocksize. Each reply line is read right after its
        /// request, so replies pair with requests only while this order is kept. Results are
        /// written into the spec object itself, so anyone holding that spec sees them.
        /// </summary>
        private void TransmitSentinelData(DiskShadowSpec inputSpec)
        {
            if (inputSpec == null)
            {
                Logger.Warn("Attempt to add null spec to shadow.");
                return;
            }

            if (SentinelProcess == null || SentinelProcess.HasExited)
            {
                Logger.Error("Sentinel process is not running. Cannot add disk shadow to it.");
                return;
            }

            Logger.Debug("I/O sentinel process started. Establishing sentinel I/O operations.");
            SentinelProcess.StandardInput.WriteLine(JsonConvert.SerializeObject(inputSpec));
            // Stupid handshake for properly registering the disk.
            var output = SentinelProcess.StandardOutput.ReadLine();

            Logger.Debug("Output from establishing I/O sentinel operations: " + output);

            // Only a reply beginning "error:" counts as failure; any other text, including null,
            // continues with the next exchange.
            if (output != null && output.StartsWith("error:", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Error(
                    $"Failed to create disk shadow for input: {inputSpec.Kind} {inputSpec.RemotePath} {inputSpec.BucketName}. Error: {output}");
                throw new VirtFsException("Disk shadow creation failed. Error: " + output);
            }

            Logger.Debug("Getting hash key from sentinel process.");
            SentinelProcess.StandardInput.WriteLine("cachekey:" + inputSpec.LocalPath);

            output = SentinelProcess.StandardOutput.ReadLine();
            Logger.Debug("Hash key output: " + output);
            // The reply is stored as given; a null reply at end of stream leaves HashKey null.
            inputSpec.HashKey = output;

            Logger.Debug("Getting remote size from sentinel process.");
            // Set the remote size.
            SentinelProcess.StandardInput.WriteLine("size:" + inputSpec.LocalPath);

            output = SentinelProcess.StandardOutput.ReadLine();
            Logger.Debug("Size output: " + output);
            // An unparsable or null reply leaves parsedSize at 0, so the disk then reports a size
            // of 0.
            long.TryParse(output, out long parsedSize);

            inputSpec.RemoteSize = parsedSize;

            Logger.Debug("Getting block size from sentinel process.");
            // Finally, get the actual block size.
            SentinelProcess.StandardInput.WriteLine("blocksize");
            output = SentinelProcess.StandardOutput.ReadLine();
            Logger.Debug("Block size output: " + output);

            // As with the size, an unparsable reply gives a block size of 0.
            int.TryParse(output, out int parsedBlockSize);
            inputSpec.BlockSizeBytes = parsedBlockSize;

            SentinelPid = SentinelProcess.Id;
        }

        public Task<ShadowIoResults> ReadAsync(long position, int bytesToRead)
        {
            throw new NotSupportedException();
        }

        public Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite)
        {
            throw new NotSupportedException();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
                if (disposing)
                {
                    // Sends quit and releases the Process handle without waiting for the helper to
                    // exit. Setting _disposedValue above keeps the Exited handler from reading the
                    // process or respawning it afterwards.
                    Logger.Debug("Sending 'quit' message to sentinel process.");
                    if (SentinelProcess != null)
                    {
                        SentinelProcess.StandardInput.WriteLine("quit");
                        SentinelProcess.Dispose();
                    }
                }
            }
        }

        private void RunSentinel()
        {
            // Starts the helper and, if that works, attaches the respawn handler and replays every
            // recorded spec to it. The Exited handler also calls this method to start a
            // replacement process.
            Logger.Debug("Executing I/O sentinel for kind: " + $"[{Kind}] region: [{Region}] remotepath: [{RemotePath}]");
            var info = new ProcessStartInfo();
            // Redirecting standard input and output requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            // The helper executable must sit in a Sentinel folder under the application's base
            // directory.
            info.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sentinel", "DormeRiaSentinel.exe");
            info.Arguments = string.Format("[{0}] [{1}] [{2}]", Kind, Region, RemotePath);
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            try
            {
                Logger.Debug("Starting sentinel process.");
                SentinelProcess = Process.Start(info);
                Logger.Debug($"Sentinel process started. ID: {SentinelProcess?.Id}");
            }
            catch (Exception ex)
            {
                // A failed start is only logged. SentinelProcess stays null, the constructor throws
                // and later transmissions after a respawn return without sending.
                Logger.Error($"Failed to execute sentinel process. Error: {ex}");
                return;
            }

            if (SentinelProcess == null)
            {
                throw new VirtFsException("Unable to spawn I/O sentinel process.");
            }

            if (SentinelProcess != null)
            {
                // Exited is raised only when EnableRaisingEvents is true.
                SentinelProcess.EnableRaisingEvents = true;
                // Runs on a thread-pool thread when the process exits; the respawn below,
                // including the 5 s sleep and the replay of every spec, happens on that thread.
                SentinelProcess.Exited += (sender, args) =>
                {
                    if (_disposedValue)
                    {
                        return;
                    }

                    if (SentinelProcess.ExitCode != 0)
                    {
                        Logger.Error($"Sentinel process: {SentinelProcess.Id} has exited with an error. " +
                            $"Code: {SentinelProcess.ExitCode}.");
                    }

                    // The check passes while the count is 0 through 10 and each respawn adds one,
                    // so at most 11 respawns occur; the next exit after that stops respawning.
                    if (_respawnCount > MaxRespawnCount)
                    {
                        Logger.Error("Maximum respawn count reached for I/O sentinel. " +
                                     "Please check logs and environment to determine the issue.");
                        SentinelPid = 0;
                        // With the process cleared, later transmits and deletes log an error and
                        // return instead of writing to a dead process.
                        SentinelProcess = null;
                        return;
                    }


                    if (!_disposedValue)
                    {
                        Logger.Warn("Sentinel process exited unexpectedly. Respawning in 5s.");
                        Thread.Sleep(5000);
                        SentinelProcess.Dispose();
                        SentinelProcess = null;

                        ++_respawnCount;

                        // The replacement process receives every spec in AssociatedShadowSpecs,
                        // including ones added after the first start.
                        RunSentinel();
                    }
                };
            }

            // Each transmit can throw on an "error:" reply, which ends the replay for the
            // remaining specs.
            foreach (var inputSpec in AssociatedShadowSpecs)
            {
                TransmitSentinelData(inputSpec);
            }
        }
    }
}
