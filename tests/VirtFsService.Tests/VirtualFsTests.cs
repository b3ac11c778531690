/*
 * Tests of the virtual file-system manager taken from the fixture's shared kernel. Some tests
 * drive it through the HTTP API (reparse, entries, virtualfs, filters); others call it directly.
 * Others raise the filter's events by hand on the Cbfilter read out of the manager by reflection,
 * then check what the handlers wrote back into the event arguments. Session-dependent cases pass
 * the token of a session-1 process, while omitted tokens test the no-session path. Every path and
 * name carries a per-test random suffix, so entries left by one test don't match another test's
 * assertions on the shared kernel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using callback.CBFSFilter;
using Ninject;
using VirtFsService.Extensions;
using VirtFsService.Model;
using VirtFsService.Util.Native;
using VirtFsService.Util.ProfileList;
using VirtFsService.VirtualFs;
using Xunit;

namespace VirtFsService.Tests
{
    /// <summary>
    /// The file manager the kernel shares, through the API and through its filter's events (raised
    /// on the filter stand-in as the driver would raise them).
    /// </summary>
    public class VirtualFsTests : IClassFixture<ApiHost>
    {
        /// <summary>
        /// Bound to libwinapi.so, the shared-object form the tests load in this Linux build; the
        /// out token is what the filter's Raise methods take as the caller's token.
        /// </summary>
        [DllImport("libwinapi.so")]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        private readonly ApiHost _api;
        private readonly IVirtualFsManager _fs;
        private readonly Cbfilter _filter;
        /// <summary>
        /// The first 8 hex characters of a new GUID ("N" has no hyphens). xUnit builds a new
        /// instance for each test, so each test gets its own suffix.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public VirtualFsTests(ApiHost api)
        {
            _api = api;
            _fs = api.Kernel.Get<IVirtualFsManager>();
            // Reads the manager's private filter by reflection; this needs _fs to be a
            // VirtualFsManager and the field to keep this name, otherwise GetValue or the cast
            // throws and every test in the class fails in construction.
            _filter = (Cbfilter) typeof(VirtualFsManager).GetField("_filter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_fs);
        }

        /// <summary>
        /// A token of a process in session 1, the console session of the session API's stand-in.
        /// </summary>
        private static long Session1Token()
        {
            // A false return fails the test at once rather than passing a zero token to the
            // filter.
            Assert.True(WTSQueryUserToken(1, out var token));
            return token.ToInt64();
        }

        /// <summary>
        /// Raises the reparse event as a file open would and returns the redirected name. The
        /// default -1 stands for no caller token: the tests expect null from rules that are limited
        /// to a user or session. A null result means the handler set no new name.
        /// </summary>
        private string Reparse(string fileName, long token = -1)
        {
            var args = new CbfilterReparseFileNameEventArgs { FileName = fileName };
            _filter.RaiseReparseFileName(args, token);
            return args.NewFileName;
        }

        /// <summary>
        /// Lists the service's reparse directories as (path, target) pairs, the form the assertions
        /// below compare against.
        /// </summary>
        private List<Tuple<string, string>> ReparseList() => _api.Json<List<Tuple<string, string>>>(HttpMethod.Get, "api/reparse");

        [Fact]
        public void ReparseDirectoriesAreAddedListedAndDeleted()
        {
            // Entries without a UserSid apply to any caller.
            var alice = new VirtualFsEntry { Path = $@"C:\Users\alice{_id}", TargetPath = @"D:\Profiles\alice" };
            var bob = new VirtualFsEntry { Path = $@"C:\Users\bob{_id}", TargetPath = @"D:\Profiles\bob" };
            _api.Text(HttpMethod.Post, "api/reparse", alice);
            _api.Text(HttpMethod.Post, "api/reparse", bob);
            Assert.Contains(Tuple.Create(alice.Path, alice.TargetPath), ReparseList());
            Assert.Contains(Tuple.Create(bob.Path, bob.TargetPath), ReparseList());

            // Deletion matches on Path alone; no target is sent.
            _api.Text(HttpMethod.Delete, "api/reparse", new VirtualFsEntry { Path = alice.Path });
            Assert.DoesNotContain(Tuple.Create(alice.Path, alice.TargetPath), ReparseList());
            Assert.Contains(Tuple.Create(bob.Path, bob.TargetPath), ReparseList());
            // Each reparse directory becomes one filter rule: mask Path + "\*" mapped to
            // TargetPath + "\*", so removing alice must drop hers and leave bob's.
            Assert.DoesNotContain(_filter.ReparseRules, r => r.Mask.StartsWith(alice.Path));
            Assert.Contains(_filter.ReparseRules, r => r.Mask == bob.Path + @"\*" && r.NewMask == bob.TargetPath + @"\*");

            // An entry without a Path is refused with 500, and the existing entries stay listed.
            var empty = _api.Send(HttpMethod.Post, "api/reparse", new VirtualFsEntry { TargetPath = @"D:\Profiles\x" });
            Assert.Equal(HttpStatusCode.InternalServerError, empty.StatusCode);
            Assert.Contains(Tuple.Create(bob.Path, bob.TargetPath), ReparseList());
        }

        [Fact]
        public void UserReparseDirectoryAnswersThatUsersOpensUntilLogoff()
        {
            var token = Session1Token();
            var sid = SessionUtil.GetTokenUserSid(new IntPtr(token));
            // carol is bound to the SID of the session-1 token; dave to an unrelated SID, so the
            // same token must not match his rule.
            var carol = new VirtualFsEntry { Path = $@"C:\Users\carol{_id}", TargetPath = @"D:\Profiles\carol", UserSid = sid };
            var dave = new VirtualFsEntry { Path = $@"C:\Users\dave{_id}", TargetPath = @"D:\Profiles\dave", UserSid = "S-1-5-21-1-2-3-4" };
            _api.Text(HttpMethod.Post, "api/reparse", carol);
            _api.Text(HttpMethod.Post, "api/reparse", dave);

            // With the session-1 token, C:\Users\carol{id}\Desktop\a.txt keeps its tail and swaps
            // the prefix for D:\Profiles\carol. With no token, or with dave's rule, there is no
            // redirect.
            Assert.Equal(@"D:\Profiles\carol\Desktop\a.txt", Reparse(carol.Path + @"\Desktop\a.txt", token));
            Assert.Null(Reparse(carol.Path + @"\Desktop\a.txt"));
            Assert.Null(Reparse(dave.Path + @"\Desktop\a.txt", token));

            // Logoff of carol's SID removes her rule from the filter and from the API listing, and
            // leaves dave's.
            _fs.RemoveUser(sid);
            Assert.Null(Reparse(carol.Path + @"\Desktop\a.txt", token));
            Assert.DoesNotContain(Tuple.Create(carol.Path, carol.TargetPath), ReparseList());
            Assert.Contains(Tuple.Create(dave.Path, dave.TargetPath), ReparseList());
        }

        [Fact]
        public void UserDataIsRedirectedFromTheProfileFolderEvenWhenTheNameRecursUnderIt()
        {
            var token = Session1Token();
            // RedirectPath starts with a volume name and ends in Folders. The user name appears
            // again deeper in the path below, so only the leading profile prefix may be replaced.
            var user = new ProfileInformation
            {
                UserSid = SessionUtil.GetTokenUserSid(new IntPtr(token)), UserName = "erin" + _id,
                ProfilePath = $@"C:\Users\erin{_id}", RedirectPath = $@"\Volume{{1}}\UserData\erin{_id}\Folders"
            };
            var manager = new UserDataManager();
            // Registers the user directly in the private dictionary, keyed by SID, so no logon is
            // needed.
            var users = (IDictionary<string, ProfileInformation>) typeof(UserDataManager).GetField("_userDictionary", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            users.Add(user.UserSid, user);
            // Dispatched through the static filter (hence GetValue(null)) with the session-1 token
            // whose SID matches the registered user.
            var args = new CbfilterReparseFileNameEventArgs { FileName = user.ProfilePath + $@"\AppData\Roaming\Microsoft\AppV\erin{_id}\a.dat" };
            ((Cbfilter) typeof(UserDataManager).GetField("_appvFilter", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).RaiseReparseFileName(args, token);
            Assert.Equal(user.RedirectPath + $@"\AppData\Roaming\Microsoft\AppV\erin{_id}\a.dat", args.NewFileName);
        }

        [Fact]
        public void CapEntriesAreListedAndOneIsDeletedById()
        {
            // The cap root follows the Name_dateUTC-n layout whose Volumes\C tree mirrors drive C.
            var root = $@"C:\caps\App{_id}_2024-01-01UTC-1\";
            var dir = new VirtualFsEntry(2) { Path = $@"C:\Program Files\App{_id}", TargetPath = root + $@"Volumes\C\Program Files\App{_id}", Directory = true };
            var file = new VirtualFsEntry(2) { Path = $@"C:\Windows\App{_id}.ini", TargetPath = root + $@"Volumes\C\Windows\App{_id}.ini" };
            _fs.AddEntry(dir);
            _fs.AddEntry(file);

            // Both listings must contain both entries, and the directory's target must survive the
            // round trip through JSON.
            var entries = _api.Json<EntryContainerModel>(HttpMethod.Get, "api/entries").FsEntries;
            Assert.Contains(entries, e => e.Id == dir.Id && e.TargetPath == dir.TargetPath);
            Assert.Contains(entries, e => e.Id == file.Id);
            var isolated = _api.Json<EntryContainerModel>(HttpMethod.Get, "api/microisolationentries").FsEntries;
            Assert.Contains(isolated, e => e.Id == dir.Id);
            Assert.Contains(isolated, e => e.Id == file.Id);

            // Deletion by Id removes only that entry and its filter rules, compared
            // case-insensitively. An unknown Id answers 404.
            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Delete, $"api/virtualfs/{dir.Id}").StatusCode);
            entries = _api.Json<EntryContainerModel>(HttpMethod.Get, "api/entries").FsEntries;
            Assert.DoesNotContain(entries, e => e.Id == dir.Id);
            Assert.Contains(entries, e => e.Id == file.Id);
            Assert.DoesNotContain(_filter.FilterRules, r => r.Mask.StartsWith(dir.Path, StringComparison.OrdinalIgnoreCase));
            Assert.Equal(HttpStatusCode.NotFound, _api.Send(HttpMethod.Delete, $"api/virtualfs/{Guid.NewGuid()}").StatusCode);
        }

        [Fact]
        public void FiltersOffStopsTheFilter()
        {
            // Added first, so the test can check that switching filters off also drops this
            // entry's rule.
            var entry = new VirtualFsEntry { Path = $@"C:\Windows\Off{_id}.dll", TargetPath = @"D:\x\Off.dll" };
            _fs.AddEntry(entry);
            try
            {
                _api.Text(HttpMethod.Get, "api/filters/off");
                Assert.False(_filter.Active);
                Assert.DoesNotContain(_filter.FilterRules, r => r.Mask == entry.Path);
            }
            finally
            {
                // The other tests of this class share the kernel.
                _filter.StartFilter(0);
            }
        }

        [Fact]
        public void ReparseFollowsTheSessionsAnEntryAllows()
        {
            var token = Session1Token();
            // Without an allowed session this entry redirects nothing, even for a session-1
            // caller.
            var dir = new VirtualFsEntry(2) { Path = $@"C:\Program Files\Sess{_id}", TargetPath = @"D:\cap\Volumes\C\Program Files\Sess", Directory = true };
            _fs.AddEntry(dir);
            var exe = dir.Path + @"\bin\app.exe";
            Assert.Null(Reparse(exe, token));

            // After session 1 is allowed, the whole-component prefix decides. For example,
            // dir.Path\bin\app.exe becomes TargetPath\bin\app.exe and dir.Path becomes TargetPath.
            // dir.Path + "x" (a longer sibling name), a UNC path and a tokenless caller get no
            // redirect.
            _fs.AddAllowedSession(dir.Path, 1);
            Assert.Equal(dir.TargetPath + @"\bin\app.exe", Reparse(exe, token));
            Assert.Equal(dir.TargetPath, Reparse(dir.Path, token));
            Assert.Null(Reparse(dir.Path + @"x\app.exe", token));
            Assert.Null(Reparse(@"\\server\share\app.exe", token));
            Assert.Null(Reparse(exe));

            // An entry with no session limit on the exact file redirects even without a token.
            var patch = new VirtualFsEntry { Path = exe, TargetPath = @"D:\patch\app.exe" };
            _fs.AddEntry(patch);
            Assert.Equal(patch.TargetPath, Reparse(exe));

            // Removing session 1 from the allowed list ends the directory redirect for that
            // session.
            _fs.RemoveAllowedSession(1);
            Assert.Null(Reparse(dir.Path + @"\bin\other.exe", token));
        }

        [Fact]
        public void CloakedShortcutIsListedInItsSessionOnlyAndGoesWithItsFile()
        {
            var folder = $@"C:\Users\Public\Desktop{_id}";
            var link = folder + @"\App.lnk";
            // The directory is created with forward slashes so it exists on the host file system.
            Directory.CreateDirectory(folder.Replace('\\', '/'));
            File.WriteAllText(link, "shortcut");
            var token = Session1Token();

            // Raises a directory listing of App.lnk in folder as seen by session 1; ProcessRequest
            // tells whether the name stays in the listing.
            bool Listed()
            {
                var args = new CbfilterAfterEnumerateDirectoryEventArgs { DirectoryName = folder, FileName = "App.lnk" };
                _filter.RaiseAfterEnumerateDirectory(args, token);
                return args.ProcessRequest;
            }

            // Cloaked with session 2 only, the shortcut is hidden from session 1, and an
            // enumeration rule on the folder is registered. Adding session 1 makes it visible
            // there.
            _fs.AddCloakedPath(link, 2);
            Assert.False(Listed());
            Assert.Contains(_filter.FilterRules, r => r.Mask == folder && (r.ControlFlags & (long) Operations.Enum) != 0);
            _fs.AddCloakedPath(link, 1);
            Assert.True(Listed());

            // Removing the entry removes the shortcut file itself and forgets the path.
            _fs.RemoveEntry(new VirtualFsEntry { Path = link });
            Assert.False(File.Exists(link));
            Assert.Null(_fs.GetByPath(link));
        }

        [Fact]
        public void CaptureModeWritesGoUnderTheRedirectPath()
        {
            var redirect = ApiHost.TempDir();
            var file = $@"C:\Data{_id}\app.cfg";
            // A non-empty RedirectPath turns on capture mode; an empty one turns it off.
            _fs.RedirectPath = redirect;
            // "hello" is 5 ANSI bytes plus a terminator, so BytesToWrite and BufferLength of 5
            // exclude the null. The unmanaged buffer is freed in finally.
            var data = Marshal.StringToHGlobalAnsi("hello");
            try
            {
                var write = new CbfilterBeforeWriteFileEventArgs { FileName = file, Buffer = data, BytesToWrite = 5, BufferLength = 5 };
                _filter.RaiseBeforeWriteFile(write);
                // In capture mode the write is not passed on (ProcessRequest false); its bytes
                // land in a file under the redirect path instead.
                Assert.False(write.ProcessRequest);

                // With capture off, a write passes through and no entry is recorded.
                _fs.RedirectPath = string.Empty;
                var after = new CbfilterBeforeWriteFileEventArgs { FileName = file + ".bak", Buffer = data, BytesToWrite = 5, BufferLength = 5 };
                _filter.RaiseBeforeWriteFile(after);
                Assert.True(after.ProcessRequest);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }

            // The captured file's entry targets GetRedirectPath(redirect, file), holds "hello",
            // and later opens of the path reparse to it. Its size of 5 is reported both by the
            // size query and in directory listings.
            var entry = _fs.GetByPath(file);
            Assert.Equal(VirtualFsEntry.GetRedirectPath(redirect, file), entry.TargetPath);
            Assert.Equal("hello", File.ReadAllText(entry.TargetPath));
            Assert.Null(_fs.GetByPath(file + ".bak"));
            Assert.Equal(entry.TargetPath, Reparse(file));

            var sizes = new CbfilterAfterGetFileSizesEventArgs { FileName = file };
            _filter.RaiseAfterGetFileSizes(sizes);
            Assert.Equal(5, sizes.Size);
            var listing = new CbfilterAfterEnumerateDirectoryEventArgs { DirectoryName = $@"C:\Data{_id}\", FileName = "app.cfg" };
            _filter.RaiseAfterEnumerateDirectory(listing);
            Assert.Equal(5, listing.Size);
        }

        [Fact]
        public void RemoveEntriesTakesEveryEntryOfThatCapOnly()
        {
            // Each cap file lies under files\ of a dated cap root; entries belong to the cap whose
            // root their TargetPath sits under.
            var capA = $@"C:\caps\A{_id}_2024-01-01UTC-1\files\appinstall.cap";
            var capB = $@"C:\caps\B{_id}_2024-01-01UTC-2\files\appinstall.cap";
            var programs = new VirtualFsEntry(2)
            {
                Path = _fs.StartMenuDir + $@"\Programs\A{_id}", Directory = true,
                TargetPath = $@"C:\caps\A{_id}_2024-01-01UTC-1\Volumes\C\ProgramData\Microsoft\Windows\Start Menu\Programs\A{_id}"
            };
            // The link has no TargetPath of its own but lies under the programs directory, so it
            // must go with cap A.
            var link = new VirtualFsEntry(2) { Path = programs.Path + @"\A.lnk" };
            var other = new VirtualFsEntry { Path = $@"C:\Windows\B{_id}.dll", TargetPath = $@"C:\caps\B{_id}_2024-01-01UTC-2\Volumes\C\Windows\B{_id}.dll" };
            _fs.AddEntry(programs);
            _fs.AddEntry(link);
            _fs.AddEntry(other);

            // Removing cap A's entries leaves cap B's entry until cap B is removed too.
            _fs.RemoveEntries(capA);
            Assert.Null(_fs.GetByPath(programs.Path));
            Assert.Null(_fs.GetByPath(link.Path));
            Assert.NotNull(_fs.GetByPath(other.Path));
            _fs.RemoveEntries(capB);
            Assert.Null(_fs.GetByPath(other.Path));
        }

        [Fact]
        public void TerminateProcessesForCapPathEndsTheProcessesRunFromTheCap()
        {
            var root = $@"C:\caps\T{_id}_2024-01-01UTC-1\";
            // Copies /bin/sleep into the cap's Volumes tree under the working directory, so the
            // child's image path starts with the cap root.
            var exe = Path.Combine(Directory.GetCurrentDirectory(), (root + @"Volumes\C\App\sleep").Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy("/bin/sleep", exe);
            var inCap = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            var outside = Process.Start(new ProcessStartInfo("/bin/sleep", "60") { UseShellExecute = false });
            try
            {
                // Process.Start returns before the child has exec'd its image from the CAP.
                Assert.True(ApiHost.WaitUntil(() => inCap.GetMainModuleFileName()?.StartsWith(root) == true));
                // Given the cap file path, only processes whose image lies under that cap's root
                // end. The plain /bin/sleep must still be running, and finally kills it.
                _fs.TerminateProcessesForCapPath(root + @"files\appinstall.cap");
                Assert.True(inCap.WaitForExit(5000));
                Assert.False(outside.HasExited);
            }
            finally
            {
                outside.Kill();
            }
        }
    }
}
