/*
 * Tests the AppStream side of the service. Applications posted to api/AppStream are checked in
 * ApplicationCatalogStore, and AppstreamManager is called directly with Start Menu shortcuts. The
 * cases cover adding and removing, retrying after catalog server errors, sending only shortcuts to
 * programs, delaying applications of a user with no session, and LnkFilter's choice of shortcuts.
 * Tests use a fresh SID or unique names, so results in the shared catalog stay apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using AppStream.ApplicationCatalogService.Model;
using Ninject;
using VirtFsService.Appstream;
using VirtFsService.Util.Native;
using Xunit;

namespace VirtFsService.Tests
{
    public class AppStreamTests : IClassFixture<ApiHost>
    {
        private readonly ApiHost _api;

        public AppStreamTests(ApiHost api)
        {
            _api = api;
        }

        private static string NewSid()
        {
            // The hash code is cast to uint so the last part has no minus sign; a hash of -5
            // becomes 4294967291.
            return "S-1-5-21-7-7-7-" + (uint)Guid.NewGuid().GetHashCode();
        }

        [Fact]
        public void ApplicationsAreAddedListedAndRemoved()
        {
            var sid = NewSid();
            var icon = Path.Combine(ApiHost.TempDir(), "editor.ico");
            WriteIcon(icon);
            _api.Text(HttpMethod.Post, "api/AppStream", new { UserSid = sid, Id = "a1", DisplayName = "Editor",
                LaunchPath = @"C:\Apps\editor.exe", IconPath = icon });
            _api.Text(HttpMethod.Post, "api/AppStream", new { UserSid = sid, Id = "a2", DisplayName = "Viewer",
                LaunchPath = @"C:\Apps\viewer.exe" });

            var catalog = ApplicationCatalogStore.GetApplications(sid);
            // Catalog order follows the order of the two POSTs.
            Assert.Equal(new[] { "a1", "a2" }, catalog.Select(a => a.Id));
            // The icon file's image, scaled to 48 pixels (the default icon is 31).
            var png = Convert.FromBase64String(catalog[0].IconData);
            // A PNG stores the image width as a big-endian 32-bit value in bytes 16 to 19, so
            // bytes 18 and 19 hold any width below 65536. A width of 48 means the 16-pixel icon
            // was scaled up.
            Assert.Equal(48, (png[18] << 8) | png[19]);

            _api.Text(HttpMethod.Delete, "api/AppStream", new { UserSid = sid, Id = "a1" });
            Assert.Equal("a2", Assert.Single(ApplicationCatalogStore.GetApplications(sid)).Id);
            // The client's own list keeps what it added.
            var listed = _api.Json<List<Tuple<string, Application>>>(HttpMethod.Get, "api/AppStream");
            Assert.Equal(new[] { "Editor", "Viewer" }, listed.Where(t => t.Item1 == sid).Select(t => t.Item2.DisplayName));

            // DisplayName is left out, and the service rejects the request with 500.
            var noName = _api.Send(HttpMethod.Post, "api/AppStream", new { UserSid = sid, Id = "a3" });
            Assert.Equal(HttpStatusCode.InternalServerError, noName.StatusCode);
        }

        [Fact]
        public void AServerErrorIsRetriedUntilTheCatalogAccepts()
        {
            var sid = NewSid();
            // The next two catalog requests fail with 503, so this POST succeeds only if the
            // client retries at least twice.
            ApplicationCatalogStore.FailNextRequests(2, 503, "Catalog starting");
            _api.Text(HttpMethod.Post, "api/AppStream", new { UserSid = sid, Id = "r1", DisplayName = "Retried" });
            Assert.Equal("r1", Assert.Single(ApplicationCatalogStore.GetApplications(sid)).Id);
        }

        [Fact]
        public void OnlyShortcutsToProgramsAreSentForTheActiveUser()
        {
            var startMenu = ApiHost.TempDir();
            // An upper-case .EXE target is still taken as a program, and the unique name keeps
            // this run's shortcut apart from earlier ones.
            var exe = Shortcut(startMenu, "Tool" + Guid.NewGuid().ToString("N"), "tool.EXE");
            var text = Shortcut(startMenu, "Readme", "readme.txt");
            // Session 1's user has a session, so the application goes straight to the catalog.
            var sid = SessionUtil.GetUserSid(1);

            var sent = AppstreamManager.HandleAppstream(_api.Kernel.Get<IAppstreamClient>(), sid, startMenu,
                new List<Tuple<string, int>> { Tuple.Create(exe, 0), Tuple.Create(text, 0) }, 1);

            // Only the .exe shortcut comes back; the .txt one is dropped.
            var app = Assert.Single(sent);
            // The shortcut's file name without .lnk becomes the display name.
            Assert.Equal(Path.GetFileNameWithoutExtension(exe), app.DisplayName);
            Assert.EndsWith("tool.EXE", app.LaunchPath);
            Assert.Contains(ApplicationCatalogStore.GetApplications(sid), a => a.Id == app.Id);
        }

        [Fact]
        public void ApplicationsOfAUserWithoutASessionAreDelayed()
        {
            // A random SID belongs to no session, so the application is parked in
            // DelayedApplications instead of going to the catalog.
            var sid = NewSid();
            var lnk = Shortcut(ApiHost.TempDir(), "Later", "later.exe");

            var sent = AppstreamManager.HandleAppstream(_api.Kernel.Get<IAppstreamClient>(), sid,
                Path.GetDirectoryName(lnk), new List<Tuple<string, int>> { Tuple.Create(lnk, 0) });

            Assert.Contains(Assert.Single(sent), AppstreamManager.DelayedApplications);
            Assert.Empty(ApplicationCatalogStore.GetApplications(sid));
        }

        [Fact]
        public void FilterKeepsDesktopEntriesAloneOrStartMenuEntriesThreeLevelsDeep()
        {
            const string start = @"C:\ProgramData\Microsoft\Windows\Start Menu";
            var entries = new[] { start + @"\Programs\App.lnk", start + @"\Programs\Vendor\App.lnk",
                start + @"\Programs\Vendor\Tools\App.lnk", @"C:\Other\App.lnk" };
            var list = entries.Select(e => Tuple.Create(e, 0)).ToList();

            // Counted from the Start Menu folder, Programs\App.lnk (two parts) and
            // Programs\Vendor\App.lnk (three parts) are kept. Programs\Vendor\Tools\App.lnk (four
            // parts) and the path outside the Start Menu are dropped.
            Assert.Equal(entries.Take(2), LnkFilter.FilterList(start, list).Select(t => t.Item1));

            list.Add(Tuple.Create(@"C:\Users\Public\Desktop\App.lnk", 0));
            // Once a Public Desktop shortcut is in the list, it is the only entry returned and the
            // Start Menu ones are dropped.
            Assert.Equal(@"C:\Users\Public\Desktop\App.lnk", Assert.Single(LnkFilter.FilterList(start, list)).Item1);
        }

        private static string Shortcut(string folder, string name, string target)
        {
            var lnk = Path.Combine(folder, name + ".lnk");
            // The tests read target back through LaunchPath; the remaining arguments are left null
            // or zero.
            ShortcutUtil.CreateShortcut(lnk, null, folder, target, null, null, 0, null);
            return lnk;
        }

        /// <summary>
        /// An .ico holding one 16-pixel PNG image.
        /// </summary>
        private static void WriteIcon(string path)
        {
            byte[] png;
            using (var bitmap = new Bitmap(16, 16))
            using (var stream = new MemoryStream())
            {
                bitmap.SetPixel(3, 3, Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }

            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // ICONDIR header: reserved 0, type 1 for an icon, and a count of one image.
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)1);
                // ICONDIRENTRY: 16 by 16 pixels, no palette and a reserved byte, followed by one
                // plane and 32 bits per pixel.
                writer.Write(new byte[] { 16, 16, 0, 0 });
                writer.Write((ushort)1);
                writer.Write((ushort)32);
                // These fields give the size of the image data and then its offset. The 6 header
                // bytes plus one 16-byte entry put the PNG at byte 22.
                writer.Write(png.Length);
                writer.Write(22);
                writer.Write(png);
            }
        }
    }
}
