/*
 * Drives the service's session-change and stop handlers directly in this test process, the way
 * Windows would call them, and checks the results through the API and the log. TestLog attaches
 * one in-memory log4net appender for the whole process; each test class constructor clears it, so
 * Logged() returns only the current test's messages. Deliver builds SessionChangeDescription
 * through its non-public constructor and invokes the protected OnSessionChange through reflection.
 * The stop test has its own fixture because OnStop ends the API host.
 */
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
using Newtonsoft.Json.Linq;
using Ninject;
using VirtFsService.Api;
using VirtFsService.CapSupport;
using VirtFsService.Appstream;
using VirtFsService.Model;
using VirtFsService.Properties;
using VirtFsService.Util.Native;
using VirtFsService.VirtualFs;
using Xunit;

namespace VirtFsService.Tests
{
    /// <summary>
    /// What the service logs in this process.
    /// </summary>
    internal static class TestLog
    {
        private static readonly MemoryAppender Log = new MemoryAppender();

        static TestLog()
        {
            // Runs once per process, on first use of TestLog, so every logger writes into this
            // single appender.
            BasicConfigurator.Configure(Log);
        }

        public static void Clear()
        {
            Log.Clear();
        }

        public static string Text()
        {
            return string.Join("\n", Log.GetEvents().Select(e => e.RenderedMessage));
        }
    }

    /// <summary>
    /// Session events and the stop, delivered to the service the kernel builds, as Windows would
    /// deliver them.
    /// </summary>
    public class SessionTests : IClassFixture<ApiHost>
    {
        private readonly ApiHost _api;
        private readonly VirtFsService _service;

        public SessionTests(ApiHost api)
        {
            _api = api;
            // The service comes from the fixture's kernel, so it shares state with the API that
            // the assertions query.
            _service = api.Kernel.Get<VirtFsService>();
            // xUnit creates a new instance for each test, so clearing here keeps earlier tests'
            // messages out of Logged().
            TestLog.Clear();
        }

        private void Deliver(SessionChangeReason reason, int session)
        {
            Deliver(_service, reason, session);
        }

        internal static void Deliver(VirtFsService service, SessionChangeReason reason, int session)
        {
            // SessionChangeDescription has no public constructor, so the reason and session id are
            // passed to its non-public one.
            var description = Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { reason, session }, null);
            typeof(VirtFsService).GetMethod("OnSessionChange", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(service, new[] { description });
        }

        internal static string Logged()
        {
            return TestLog.Text();
        }

        private static string ListProfile(string sid)
        {
            var profile = ApiHost.TempDir();
            // Registering the SID under ProfileList lets the service resolve the profile path at
            // logon; the temp directory stands in as ProfileImagePath.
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
            var root = $@"C:\caps\Session{Guid.NewGuid():N}2026-01-01UTC-1\";
            var file = $@"C:\Program Files\Session{Guid.NewGuid():N}\app.exe";
            var key = $@"HKLM\SOFTWARE\Session{Guid.NewGuid():N}";
            CapActivationTests.WriteCap(root + "app.cap", new CapMetadata(),
                new List<RegistryEntry> { CapActivationTests.Reg(CapFileStream.RegOperationKind.SetValue, key, "Color", "blue") },
                new List<MapEntry> { CapActivationTests.Map(file) });
            // The cap file is activated for session 2, giving the file map and registry key a
            // session-2 grant that logoff must withdraw.
            _api.Text(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { root + "app.cap" }, Session = 2 });
            // A reparse point on the profile path, which logoff is expected to remove.
            _api.Text(HttpMethod.Post, "api/reparse", new { Path = profile, TargetPath = ApiHost.TempDir() });

            Deliver(SessionChangeReason.SessionLogon, 2);
            // Logon looks the profile up through the ProfileList entry written above.
            Assert.Contains("Profile image path resolved to value: " + profile, Logged());

            Deliver(SessionChangeReason.SessionLogoff, 2);
            var cap = _api.Json<List<ActiveCapInfo>>(HttpMethod.Get, "api/activecapfiles").Single(c => c.CapFilePath == root + "app.cap");
            // After logoff only the always-present session 0 remains on the cap, the file entry
            // and the key.
            Assert.Equal(new[] { 0 }, cap.AllowedSessions);
            Assert.Equal(new[] { 0 }, _api.Kernel.Get<IVirtualFsManager>().GetByPath(file).AllowedSessions.Keys);
            // Maps the HKLM form to the kernel path: for "HKLM\SOFTWARE\X", Substring(4) gives
            // "\SOFTWARE\X", and the result is "\REGISTRY\MACHINE\SOFTWARE\X".
            var kernelKey = @"\REGISTRY\MACHINE" + key.Substring(4);
            Assert.DoesNotContain(2, JObject.Parse(_api.Text(HttpMethod.Get, "api/virtualizedkeys"))["Keys"]
                .Single(k => (string)k["Path"] == kernelKey)["AllowedSessions"].Values<int>());
            // The JSON escapes backslashes as double backslashes, so they are collapsed before
            // searching for the raw profile path.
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
            // A copy of sleep named explorer gives the service an explorer process to find;
            // because every process here is in session 0, the launch is seen for session 0.
            File.Copy("/bin/sleep", explorer);
            using (var process = Process.Start(explorer, "30"))
            {
                Deliver(SessionChangeReason.ConsoleConnect, 0);
                Assert.Contains("Got console connect for user: S-1-5-18.", Logged());
                // The launch happens asynchronously after the explorer process appears, so the log
                // is polled rather than checked once.
                Assert.True(ApiHost.WaitUntil(() => Logged().Contains("Launching bundle processes for user: S-1-5-18 in user's session: 0.")));
                process.Kill();
            }
        }

        [Fact]
        public void LogoffBeforeExplorerAppearsCancelsTheBundleLaunch()
        {
            Deliver(SessionChangeReason.ConsoleConnect, 0);
            // The logoff arrives before any explorer process exists, so the pending launch for
            // session 0 is dropped.
            Deliver(SessionChangeReason.SessionLogoff, 0);
            var explorer = Path.Combine(ApiHost.TempDir(), "explorer");
            File.Copy("/bin/sleep", explorer);
            using (var process = Process.Start(explorer, "30"))
            {
                // Leaves time for a launch that was not cancelled to show up in the log before the
                // negative assertion.
                Thread.Sleep(3000);
                process.Kill();
            }
            Assert.DoesNotContain("Launching bundle processes for user: S-1-5-18 in user's session: 0.", Logged());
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
            TestLog.Clear();
        }

        [Fact]
        public void StopEndsTheHostAndInAppstreamModeClearsTheCatalog()
        {
            var sid = SessionUtil.GetUserSid(1);
            _api.Text(HttpMethod.Post, "api/AppStream", new { UserSid = sid, Id = "stop-1", DisplayName = "Stop",
                LaunchPath = @"C:\Apps\stop.exe" });
            // OnStop clears the catalog only in AppStream mode, so the setting is on just for the
            // call and set back to false afterwards.
            Settings.Default["AppstreamMode"] = true;
            try
            {
                typeof(VirtFsService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, null);
            }
            finally
            {
                Settings.Default["AppstreamMode"] = false;
            }
            Assert.Empty(ApplicationCatalogStore.GetApplications(sid));
            // Stop on the self host shows that OnStop ended the API host this fixture owns.
            Assert.True(_api.SelfHost.Stop);
            Assert.Contains("Wait executed. Shutting down.", SessionTests.Logged());
        }
    }
}
