/*
 * Tests the JIT shortcut API over HTTP against a shared ApiHost fixture. Each test posts a JitCut,
 * checks the shortcut files and their link data on disk, checks the listing and session cloaking,
 * and then cleans or deletes the JitCut. Cleaning removes files but leaves the JitCut registered;
 * only DELETE removes it from the list. AppstreamModeHost builds a second host with the
 * AppstreamMode setting switched on, so that registering a shortcut also adds a catalog
 * application for the active user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using AppStream.ApplicationCatalogService.Model;
using Ninject;
using VirtFsService.Configuration;
using VirtFsService.Model;
using VirtFsService.Properties;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using VirtFsService.VirtualFs;
using Xunit;
using static VirtFsService.Tests.CapActivationTests;

namespace VirtFsService.Tests
{
    public class JitCutTests : IClassFixture<ApiHost>
    {
        private readonly ApiHost _api;

        public JitCutTests(ApiHost api)
        {
            _api = api;
        }

        [Fact]
        public void ShortcutsAreCreatedListedCleanedAndRemoved()
        {
            // Windows paths, as a client sends them; Programs is there already, Vendor is made.
            var dir = $@"C:\jit\{Guid.NewGuid():N}";
            var programs = dir + @"\Programs";
            // Programs is created before the POST, so the service finds it already there and must
            // not list it for cleanup; Vendor is left for the service to create.
            Directory.CreateDirectory(Local(programs));
            var vendor = programs + @"\Vendor";
            var package = dir + @"\app.vhdx";
            var cut = new JitCut { PackagePath = package, Shortcuts = {
                new ShortCutInfo { ShortcutLocation = programs + @"\App.lnk", IconIndex = 2 },
                new ShortCutInfo { ShortcutLocation = vendor + @"\Tool.lnk" } } };

            var made = _api.Json<JitCut>(HttpMethod.Post, "api/jitcuts?sessionid=2", cut);
            // Only the second shortcut needed a new directory, so only Vendor appears in its
            // CleanupDirs, and as the local path rather than the client's Windows path.
            Assert.Equal(new[] { Local(vendor) }, made.Shortcuts[1].CleanupDirs);
            var lnk = LnkFile.GetLnkData(Local(programs + @"\App.lnk"));
            Assert.Equal("JitCut.exe", Path.GetFileName(lnk.Target));
            Assert.StartsWith(Path.GetDirectoryName(lnk.Target), AppDomain.CurrentDomain.BaseDirectory);
            // The link passes the quoted package path followed by the first shortcut's IconIndex,
            // here 2.
            Assert.Equal($"\"{package}\" 2", lnk.Arguments);
            Assert.True(File.Exists(Local(vendor + @"\Tool.lnk")));
            // Cloaked: listed in its own session (and session 0) only.
            var entry = _api.Kernel.Get<IVirtualFsManager>().GetByPath(vendor + @"\Tool.lnk");
            // sessionid=2 in the POST query grants session 2, and session 0 is always granted
            // alongside it, giving the keys {0, 2}.
            Assert.Equal(new[] { 0, 2 }, entry.AllowedSessions.Keys.OrderBy(k => k));
            Assert.Contains(_api.Json<List<JitCut>>(HttpMethod.Get, "api/jitcuts"), j => j.PackagePath == package);

            // A clean request deletes the shortcut files and the directories listed in
            // CleanupDirs, but the JitCut stays registered; the DELETE below still finds it and
            // returns it.
            _api.Text(HttpMethod.Post, "api/jitcutcleanrequests", new JitCut { PackagePath = package });
            Assert.False(File.Exists(Local(programs + @"\App.lnk")));
            // Programs existed before the POST, so cleaning keeps it while removing the Vendor
            // directory the service made.
            Assert.True(Directory.Exists(Local(programs)));
            Assert.False(Directory.Exists(Local(vendor)));

            // DELETE answers with the removed JitCut, so its Id must match the one returned by the
            // POST.
            Assert.Equal(made.Id, _api.Json<JitCut>(HttpMethod.Delete, "api/jitcuts", new JitCut { PackagePath = package }).Id);
            Assert.DoesNotContain(_api.Json<List<JitCut>>(HttpMethod.Get, "api/jitcuts"), j => j.PackagePath == package);

            // Without a session id nothing cloaks the shortcut; DELETE takes it all the same.
            var other = dir + @"\other.vhdx";
            _api.Text(HttpMethod.Post, "api/jitcuts", new JitCut { PackagePath = other,
                Shortcuts = { new ShortCutInfo { ShortcutLocation = programs + @"\Other.lnk" } } });
            Assert.True(File.Exists(Local(programs + @"\Other.lnk")));
            _api.Text(HttpMethod.Delete, "api/jitcuts", new JitCut { PackagePath = other });
            Assert.False(File.Exists(Local(programs + @"\Other.lnk")));
            // DELETE removes the shortcut file but not Programs, which the service did not create.
            Assert.True(Directory.Exists(Local(programs)));
        }

        [Fact]
        public void ATargetBinaryShortcutStartsTheBinaryWithItsIndexAndArguments()
        {
            var dir = ApiHost.TempDir();
            var binary = Path.Combine(dir, "bundle", "launch.exe");
            var cut = new JitCut { TargetBinary = binary, TargetArgs = "-quiet", Shortcuts = {
                new ShortCutInfo { ShortcutLocation = Path.Combine(dir, "First.lnk") },
                new ShortCutInfo { ShortcutLocation = Path.Combine(dir, "Second.lnk") } } };

            // For a TargetBinary JitCut the service records the binary path as PackagePath, and
            // DELETE is later keyed on that value.
            Assert.Equal(binary, _api.Json<JitCut>(HttpMethod.Post, "api/jitcuts", cut).PackagePath);

            var lnk = LnkFile.GetLnkData(Path.Combine(dir, "Second.lnk"));
            Assert.Equal(binary, lnk.Target);
            // The index is the shortcut's position in the list: Second.lnk is at position 1, so it
            // gets "--index 1" followed by TargetArgs.
            Assert.Equal("--index 1 -quiet", lnk.Arguments);
            Assert.Equal(Path.GetDirectoryName(binary), lnk.WorkingDirectory);

            // A second POST for the binary replaces the JitCut, and DELETE takes that one.
            cut.TargetArgs = "-again";
            var again = _api.Json<JitCut>(HttpMethod.Post, "api/jitcuts", cut);
            // Single proves the second POST replaced the entry rather than adding another with the
            // same PackagePath.
            Assert.Equal("-again", _api.Json<List<JitCut>>(HttpMethod.Get, "api/jitcuts").Single(j => j.PackagePath == binary).TargetArgs);
            Assert.Equal(again.Id, _api.Json<JitCut>(HttpMethod.Delete, "api/jitcuts", new JitCut { PackagePath = binary }).Id);
        }

        [Fact]
        public void DeleteAnswersNotFoundForAnUnknownPackageAndAnErrorWithoutOne()
        {
            var unknown = _api.Send(HttpMethod.Delete, "api/jitcuts", new JitCut { PackagePath = @"C:\none.vhdx" });
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            // A JitCut with no PackagePath gives a server error, not NotFound.
            Assert.Equal(HttpStatusCode.InternalServerError, _api.Send(HttpMethod.Delete, "api/jitcuts", new JitCut()).StatusCode);
        }

        [Fact]
        public void SessionInfoAnswersTheUserSid()
        {
            // S-1-5-21- is the standard prefix of a domain or local user account SID.
            Assert.StartsWith("S-1-5-21-", _api.Json<string>(HttpMethod.Get, "api/sessioninfo?sessionid=1"));
        }
    }

    /// <summary>
    /// The API host with the AppstreamMode setting on while its kernel and configuration are built.
    /// </summary>
    public sealed class AppstreamModeHost : IDisposable
    {
        public ApiHost Api { get; }

        /// <summary>
        /// The setting is read while the host and the configuration manager are built, so it has to
        /// be on for that whole span.
        /// </summary>
        public AppstreamModeHost()
        {
            var before = Settings.Default.AppstreamMode;
            Settings.Default["AppstreamMode"] = true;
            try
            {
                Api = new ApiHost();
                // Resolving the configuration manager builds it now, while AppstreamMode is still
                // true.
                Api.Kernel.Get<IConfigurationManager>();
            }
            finally
            {
                // The previous value is restored even if construction throws, so that other
                // fixtures in the process see the setting unchanged.
                Settings.Default["AppstreamMode"] = before;
            }
        }

        public void Dispose()
        {
            Api.Dispose();
        }
    }

    public class JitCutAppstreamTests : IClassFixture<AppstreamModeHost>
    {
        private readonly ApiHost _api;

        public JitCutAppstreamTests(AppstreamModeHost host)
        {
            _api = host.Api;
        }

        [Fact]
        public void AShortcutsApplicationIsAddedForTheActiveUserAndGoesWithDelete()
        {
            var desktop = Path.Combine(ApiHost.TempDir(), "Desktop");
            var name = "Jit" + Guid.NewGuid().ToString("N");
            var package = Path.Combine(desktop, "app.vhdx");
            var sid = SessionUtil.GetUserSid(1);

            _api.Text(HttpMethod.Post, "api/jitcuts", new JitCut { PackagePath = package,
                Shortcuts = { new ShortCutInfo { ShortcutLocation = Path.Combine(desktop, name + ".lnk") } } });
            // In AppStream mode, registering a shortcut adds a catalog application under the
            // shortcut's file name for the SID of session 1.
            Assert.Contains(ApplicationCatalogStore.GetApplications(sid), a => a.DisplayName == name);

            _api.Text(HttpMethod.Delete, "api/jitcuts", new JitCut { PackagePath = package });
            Assert.DoesNotContain(ApplicationCatalogStore.GetApplications(sid), a => a.DisplayName == name);
        }
    }
}
