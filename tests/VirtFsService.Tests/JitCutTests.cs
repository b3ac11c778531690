using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using VirtFsService.Model;
using VirtFsService.Util;
using Xunit;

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
            var dir = ApiHost.TempDir();
            var programs = Path.Combine(dir, "Programs");
            Directory.CreateDirectory(programs);
            var vendor = Path.Combine(programs, "Vendor");
            var package = Path.Combine(dir, "app.vhdx");
            var cut = new JitCut { PackagePath = package, Shortcuts = {
                new ShortCutInfo { ShortcutLocation = Path.Combine(programs, "App.lnk"), IconIndex = 2 },
                new ShortCutInfo { ShortcutLocation = Path.Combine(vendor, "Tool.lnk") } } };

            var made = _api.Json<JitCut>(HttpMethod.Post, "api/jitcuts?sessionid=1", cut);
            Assert.Equal(new[] { vendor }, made.Shortcuts[1].CleanupDirs);
            var lnk = LnkFile.GetLnkData(Path.Combine(programs, "App.lnk"));
            Assert.Equal("JitCut.exe", Path.GetFileName(lnk.Target));
            Assert.StartsWith(Path.GetDirectoryName(lnk.Target), AppDomain.CurrentDomain.BaseDirectory);
            Assert.Equal($"\"{package}\" 2", lnk.Arguments);
            Assert.True(File.Exists(Path.Combine(vendor, "Tool.lnk")));
            Assert.Contains(_api.Json<List<JitCut>>(HttpMethod.Get, "api/jitcuts"), j => j.PackagePath == package);

            _api.Text(HttpMethod.Post, "api/jitcutcleanrequests", new JitCut { PackagePath = package });
            Assert.False(File.Exists(Path.Combine(programs, "App.lnk")));
            Assert.False(Directory.Exists(vendor));

            Assert.Equal(made.Id, _api.Json<JitCut>(HttpMethod.Delete, "api/jitcuts", new JitCut { PackagePath = package }).Id);
            Assert.DoesNotContain(_api.Json<List<JitCut>>(HttpMethod.Get, "api/jitcuts"), j => j.PackagePath == package);
        }

        [Fact]
        public void ATargetBinaryShortcutStartsTheBinaryWithItsIndexAndArguments()
        {
            var dir = ApiHost.TempDir();
            var binary = Path.Combine(dir, "bundle", "launch.exe");
            var cut = new JitCut { TargetBinary = binary, TargetArgs = "-quiet", Shortcuts = {
                new ShortCutInfo { ShortcutLocation = Path.Combine(dir, "First.lnk") },
                new ShortCutInfo { ShortcutLocation = Path.Combine(dir, "Second.lnk") } } };

            Assert.Equal(binary, _api.Json<JitCut>(HttpMethod.Post, "api/jitcuts", cut).PackagePath);

            var lnk = LnkFile.GetLnkData(Path.Combine(dir, "Second.lnk"));
            Assert.Equal(binary, lnk.Target);
            Assert.Equal("--index 1 -quiet", lnk.Arguments);
            Assert.Equal(Path.GetDirectoryName(binary), lnk.WorkingDirectory);
        }

        [Fact]
        public void DeleteAnswersNotFoundForAnUnknownPackageAndAnErrorWithoutOne()
        {
            var unknown = _api.Send(HttpMethod.Delete, "api/jitcuts", new JitCut { PackagePath = @"C:\none.vhdx" });
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, _api.Send(HttpMethod.Delete, "api/jitcuts", new JitCut()).StatusCode);
        }

        [Fact]
        public void SessionInfoAnswersTheUserSid()
        {
            Assert.StartsWith("S-1-5-21-", _api.Json<string>(HttpMethod.Get, "api/sessioninfo?sessionid=1"));
        }
    }
}
