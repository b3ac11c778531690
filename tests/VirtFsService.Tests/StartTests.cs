/*
 * Runs the built executable as a separate process in each of its three start modes and checks its
 * output and the HTTP API. The console and service hosts are started, waited on until the API
 * answers, and then stopped through standard input or SIGTERM. The install mode is run twice,
 * first with no package beside the executable and then with one, with a different program
 * directory placed first on PATH. Helpers scans /proc to find the child helper processes that must
 * be gone after the service stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using VirtFsService.Api;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VirtFsService.Tests
{
    /// <summary>
    /// The three ways the program starts: console host, service host, MSI install.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// The process ids of the running Sentinel helpers that a process started.
        /// </summary>
        private static string[] Helpers(int parentId)
        {
            // Only directories with all-digit names under /proc are processes; the others are
            // skipped.
            return Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)).Where(d =>
            {
                try
                {
                    var stat = File.ReadAllText(Path.Combine(d, "stat"));
                    // The text after the last ')' skips the command name, which may itself contain
                    // spaces or ')'. For "812 (mono) S 800 ..." the remainder is "S 800 ...", and
                    // field [1] is the parent id "800".
                    return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == parentId.ToString() &&
                           File.ReadAllText(Path.Combine(d, "cmdline")).Contains("DormeRiaSentinel.exe");
                }
                catch (IOException)
                {
                    // A process can exit between the directory listing and the read, so a failed
                    // read just excludes it.
                    return false;
                }
            }).ToArray();
        }

        [Theory]
        [InlineData("exit")]
        [InlineData(null)]
        public void ConsoleHostServesApiAndStopsOnExitOrEndOfInput(string command)
        {
            using (var service = new ServiceProcess("mono", $"\"{ServiceProcess.ExePath}\" /debug"))
            using (var client = ServiceProcess.Client())
            {
                ApiHost.WaitForApi(client, service.Process);
                Assert.Equal("[]", client.GetStringAsync("api/activecapfiles").Result);

                // Both ways of ending the console host are covered: an "exit" line, or end of
                // input from closing stdin.
                if (command != null) service.Process.StandardInput.WriteLine(command);
                else service.Process.StandardInput.Close();
                Assert.True(service.WaitForExit(), service.Output);
                Assert.Contains("Log Header", service.Output);
                Assert.Contains("Stop request received", service.Output);
            }
        }

        [Fact]
        public void ServiceHostRunsOnStartAndOnStopOnSigterm()
        {
            var lockFile = Path.Combine(ApiHost.TempDir(), "service.lock");
            // --no-daemon keeps mono-service in the foreground, so the started process is the
            // service itself and its output is captured; -l sets the lock file to a temp path.
            using (var service = new ServiceProcess("mono-service", $"--no-daemon -l:\"{lockFile}\" \"{ServiceProcess.ExePath}\""))
            using (var client = ServiceProcess.Client())
            {
                ApiHost.WaitForApi(client, service.Process);
                Assert.Contains("starting in service mode", service.Output);
                var remote = Path.Combine(ApiHost.TempDir(), "remote.img");
                File.WriteAllBytes(remote, new byte[1000]);
                // Registering a CIFS disk shadow makes the service start the Sentinel helpers that
                // the stop must end.
                var spec = new DiskShadowSpec { Kind = "cifs", RemotePath = remote, LocalPath = Path.Combine(ApiHost.TempDir(), "local.img") };
                Assert.True(client.PostAsync("api/diskshadows", new StringContent(JsonConvert.SerializeObject(spec),
                    Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode, service.Output);
                var helpers = Helpers(service.Process.Id);
                Assert.NotEmpty(helpers);

                // SIGTERM is how mono-service is told to run the service's stop path.
                System.Diagnostics.Process.Start("kill", "-TERM " + service.Process.Id).WaitForExit();
                Assert.True(service.WaitForExit(), service.Output);
                Assert.Contains("Stop service request received", service.Output);
                Assert.Contains("Wait executed. Shutting down.", service.Output);
                // Gives the helpers time to exit before checking that their /proc entries are
                // gone.
                Thread.Sleep(1000);
                Assert.DoesNotContain(helpers, Directory.Exists);
            }
        }

        [Fact]
        public void InstallRunsMsiexecWithThePackageOrLogsItsAbsence()
        {
            var msiexecDir = Path.Combine(Path.GetDirectoryName(ServiceProcess.ExePath), "msiexec");
            var dir = ApiHost.TempDir();
            // The msiexec directory beside the executable is put first on PATH, and the working
            // directory is a temp dir, so the package has to be found beside the executable.
            using (var service = new ServiceProcess("mono", $"\"{ServiceProcess.ExePath}\" /install", dir, msiexecDir))
            {
                Assert.True(service.WaitForExit(), service.Output);
                Assert.Contains("Couldn't locate any MSI installers", service.Output);
            }

            // The package lies beside the EXE; the install runs from another current directory.
            var package = Path.Combine(Path.GetDirectoryName(ServiceProcess.ExePath), "VirtFsService-1.0.msi");
            File.WriteAllText(package, "package");
            try
            {
                using (var service = new ServiceProcess("mono", $"\"{ServiceProcess.ExePath}\" /install", dir, msiexecDir))
                {
                    Assert.True(service.WaitForExit(), service.Output);
                    // The receipt and the SVCEXE line come from the msiexec found first on PATH,
                    // showing the package path and executable path it was given.
                    Assert.Contains("MSI receipt: Installed package " + package, service.Output);
                    Assert.Contains("SVCEXE=" + ServiceProcess.ExePath, service.Output);
                }
            }
            finally
            {
                // The package is deleted even if an assertion fails, so later runs start again
                // from the no-installer case.
                File.Delete(package);
            }
        }
    }
}
