using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using AppStream.ApplicationCatalogService.Model;
using log4net.Appender;
using log4net.Config;
using Microsoft.Win32;
using Ninject;
using VirtFsService.Api;
using VirtFsService.Appstream;
using VirtFsService.Model;
using VirtFsService.Properties;
using VirtFsService.Util.Native;
using VirtFsService.VirtualFs;
using Xunit;

namespace VirtFsService.Tests
{
    /// <summary>
    /// Session events and the stop, delivered to the service the kernel builds, as Windows would
    /// deliver them.
    /// </summary>
    public class SessionTests : IClassFixture<ApiHost>
    {
        private static readonly MemoryAppender Log = new MemoryAppender();
        private readonly ApiHost _api;
        private readonly VirtFsService _service;

        static SessionTests()
        {
            BasicConfigurator.Configure(Log);
        }

        public SessionTests(ApiHost api)
        {
            _api = api;
            _service = api.Kernel.Get<VirtFsService>();
            Log.Clear();
        }

        private void Deliver(SessionChangeReason reason, int session)
        {
            Deliver(_service, reason, session);
        }

        internal static void Deliver(VirtFsService service, SessionChangeReason reason, int session)
        {
            var description = Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { reason, session }, null);
            typeof(VirtFsService).GetMethod("OnSessionChange", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(service, new[] { description });
        }

        internal static string Logged()
        {
            return string.Join("\n", Log.GetEvents().Select(e => e.RenderedMessage));
        }

        private static string ListProfile(string sid)
        {
            var profile = ApiHost.TempDir();
            using (var key = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid))
            {
                key.SetValue("ProfileImagePath", profile);
            }
            return profile;
        }

        [Fact]
        public void LogonCachesTheUserAndLogoffWithdrawsTheSessionEverywhere()
        {
            var sid = SessionUtil.GetUserSid(2);
            var profile = ListProfile(sid);
            var capManager = _api.Kernel.Get<ICapManager>();
            capManager.AddOrUpdateCapInfo(@"C:\caps\App2026-01-01UTC-1\app.cap", 2, out _);
            _api.Kernel.Get<IVirtualFsManager>().AddEntry(new VirtualFsEntry(2) { Path = profile + @"\App\app.exe", TargetPath = profile + @"\Cap\app.exe" });
            _api.Text(HttpMethod.Post, "api/reparse", new { Path = profile, TargetPath = ApiHost.TempDir() });

            Deliver(SessionChangeReason.SessionLogon, 2);
            Assert.Contains("Profile image path resolved to value: " + profile, Logged());

            Deliver(SessionChangeReason.SessionLogoff, 2);
            Assert.DoesNotContain(2, capManager.GetAllInfo().Single().AllowedSessions);
            Assert.DoesNotContain(2, _api.Kernel.Get<IVirtualFsManager>().GetByPath(profile + @"\App\app.exe").AllowedSessions);
            Assert.DoesNotContain(profile, _api.Text(HttpMethod.Get, "api/reparse").Replace(@"\\", @"\"));

            // A session the service never saw log on: nothing to withdraw, nothing breaks.
            var before = _api.Text(HttpMethod.Get, "api/reparse");
            Deliver(SessionChangeReason.SessionLogoff, 7);
            Assert.Equal(before, _api.Text(HttpMethod.Get, "api/reparse"));
            Assert.Contains("Couldn't find profile information for session: 7", Logged());
        }

        [Fact]
        public void ConnectsResolveTheUserAndLaunchItsBundles()
        {
            Deliver(SessionChangeReason.RemoteConnect, 1);
            Assert.Contains("Connected user SID: " + SessionUtil.GetUserSid(1) + ".", Logged());

            // Bundles launch once an explorer runs in the session; under Mono every process is in
            // session 0.
            var explorer = Path.Combine(ApiHost.TempDir(), "explorer");
            File.Copy("/bin/sleep", explorer);
            using (var process = Process.Start(explorer, "30"))
            {
                Deliver(SessionChangeReason.ConsoleConnect, 0);
                Assert.Contains("Got console connect for user: S-1-5-18.", Logged());
                var deadline = DateTime.Now.AddSeconds(10);
                while (!Logged().Contains("Launching bundle processes for user: S-1-5-18 in user's session: 0.") && DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                }
                process.Kill();
            }
            Assert.Contains("Launching bundle processes for user: S-1-5-18 in user's session: 0.", Logged());
        }
    }

    /// <summary>
    /// The stop ends the API host, so it runs on a service of its own.
    /// </summary>
    public class ServiceStopTests : IClassFixture<ApiHost>
    {
        private readonly ApiHost _api;
        private readonly VirtFsService _service;

        public ServiceStopTests(ApiHost api)
        {
            _api = api;
            _service = api.Kernel.Get<VirtFsService>();
        }

        [Fact]
        public void InAppstreamModeLogonSubmitsDelayedApplicationsAndStopClearsTheCatalog()
        {
            Settings.Default["AppstreamMode"] = true;
            try
            {
                var app = new Application("delayed-1", "Delayed", @"C:\Apps\delayed.exe", null);
                AppstreamManager.DelayedApplications.Add(app);
                var sid = SessionUtil.GetUserSid(1);

                SessionTests.Deliver(_service, SessionChangeReason.SessionLogon, 1);
                var deadline = DateTime.Now.AddSeconds(10);
                while (!ApplicationCatalogStore.GetApplications(sid).Any(a => a.Id == "delayed-1") && DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                }
                Assert.Contains(ApplicationCatalogStore.GetApplications(sid), a => a.Id == "delayed-1");

                typeof(VirtFsService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, null);
                Assert.Empty(ApplicationCatalogStore.GetApplications(sid));
                Assert.True(_api.SelfHost.Stop);
                Assert.Contains("Wait executed. Shutting down.", SessionTests.Logged());
            }
            finally
            {
                Settings.Default["AppstreamMode"] = false;
                while (AppstreamManager.DelayedApplications.TryTake(out _)) { }
            }
        }
    }
}
