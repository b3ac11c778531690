using System;
using System.IO;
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
        [Fact]
        public void ConsoleHostServesApiAndStopsOnExit()
        {
            using (var service = new ServiceProcess("mono", $"\"{ServiceProcess.ExePath}\" /debug"))
            using (var client = ServiceProcess.Client())
            {
                ApiHost.WaitForApi(client, service.Process);
                Assert.Equal("[]", client.GetStringAsync("api/activecapfiles").Result);

                service.Process.StandardInput.WriteLine("exit");
                Assert.True(service.WaitForExit(), service.Output);
                Assert.Contains("Log Header", service.Output);
                Assert.Contains("Stop request received", service.Output);
            }
        }

        [Fact]
        public void ServiceHostRunsOnStartAndOnStopOnSigterm()
        {
            var lockFile = Path.Combine(ApiHost.TempDir(), "service.lock");
            using (var service = new ServiceProcess("mono-service", $"--no-daemon -l:\"{lockFile}\" \"{ServiceProcess.ExePath}\""))
            using (var client = ServiceProcess.Client())
            {
                ApiHost.WaitForApi(client, service.Process);
                Assert.Contains("starting in service mode", service.Output);

                System.Diagnostics.Process.Start("kill", "-TERM " + service.Process.Id).WaitForExit();
                Assert.True(service.WaitForExit(), service.Output);
                Assert.Contains("Stop service request received", service.Output);
                Assert.Contains("Wait executed. Shutting down.", service.Output);
            }
        }

        [Fact]
        public void InstallRunsMsiexecWithThePackageOrLogsItsAbsence()
        {
            var msiexecDir = Path.Combine(Path.GetDirectoryName(ServiceProcess.ExePath), "msiexec");
            var dir = ApiHost.TempDir();
            using (var service = new ServiceProcess("mono", $"\"{ServiceProcess.ExePath}\" /install", dir, msiexecDir))
            {
                Assert.True(service.WaitForExit(), service.Output);
                Assert.Contains("Couldn't locate any MSI installers", service.Output);
            }

            File.WriteAllText(Path.Combine(dir, "VirtFsService-1.0.msi"), "package");
            using (var service = new ServiceProcess("mono", $"\"{ServiceProcess.ExePath}\" /install", dir, msiexecDir))
            {
                Assert.True(service.WaitForExit(), service.Output);
                Assert.Contains("MSI receipt: ", service.Output);
                Assert.Contains("VirtFsService-1.0.msi", service.Output);
                Assert.Contains("SVCEXE=" + ServiceProcess.ExePath, service.Output);
            }
        }
    }
}
