/*
 * Starts a program in its own process with standard input, output and error redirected, and
 * collects output and error lines into one buffer. Tests write to StandardInput, wait for exit,
 * and then assert on Output. Dispose kills the process if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;

namespace VirtFsService.Tests
{
    /// <summary>
    /// The built VirtFsService.exe run as its own process under Mono, as a user starts it.
    /// </summary>
    public sealed class ServiceProcess : IDisposable
    {
        public static readonly string ExePath = typeof(VirtFsService).Assembly.Location;
        private readonly StringBuilder _output = new StringBuilder();
        public Process Process { get; }

        public ServiceProcess(string program, string arguments, string workingDirectory = null, string path = null)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(ExePath)
            };
            // MONO_IOMAP=all asks Mono to map Windows-style paths (backslashes, case-insensitive
            // names) onto the file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (path != null)
            {
                // The given directory is put ahead of the inherited PATH, so a program found there
                // wins over one of the same name elsewhere.
                info.EnvironmentVariables["PATH"] = path + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            }
            Process = new Process { StartInfo = info };
            // Both handlers run on reader threads and Output is read from the test thread, so
            // every access to the buffer takes the same lock.
            Process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public static HttpClient Client()
        {
            // This reads the setting's default value, not any value changed at run time, so the
            // client targets the address the built service listens on.
            return new HttpClient { BaseAddress = new Uri(Properties.Settings.Default.Properties["SiteUrl"].DefaultValue.ToString()) };
        }

        public bool WaitForExit(int seconds = 30)
        {
            var exited = Process.WaitForExit(seconds * 1000);
            // The untimed wait runs only after a timed wait succeeds; it also waits for the
            // asynchronous output readers to drain, so Output is complete.
            if (exited) Process.WaitForExit();
            return exited;
        }

        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill();
            Process.Dispose();
        }
    }
}
