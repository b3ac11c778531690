/*
 * Builds CAP files with AdvancedCapWriter and drives them through the API. The cases cover playing
 * with dependencies and sessions, reverse playing, ignoring dependencies, capture mode and export,
 * and plain or LZ4-packed (.opt) round trips through AdvancedCapReader. Helpers build sized
 * entries, write a dependent pair of CAPs, and read active CAPs and printers back from the API.
 * Each test's own _id goes into every path, key, service and printer name, so tests sharing the
 * service do not collide. CapAppstreamTests checks that a played CAP's shortcuts reach the catalog
 * or wait for a logon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using callback.CBFSFilter;
using K4os.Compression.LZ4;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using Ninject;
using VirtFsService.Api;
using VirtFsService.CapSupport;
using VirtFsService.Model;
using VirtFsService.Properties;
using VirtFsService.Appstream;
using AppStream.ApplicationCatalogService.Model;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualReg;
using Xunit;
using Op = VirtFsService.CapSupport.CapFileStream.RegOperationKind;

namespace VirtFsService.Tests
{
    /// <summary>
    /// CAPs made with AdvancedCapWriter under a folder named "C:" in the current directory, played
    /// back, reverse played, captured and exported through the API.
    /// </summary>
    public class CapActivationTests : IClassFixture<ApiHost>
    {
        /// <summary>
        /// This recorded root appears in every Map target; the round-trip test expects the reader
        /// to rebase such targets onto the CAP's own folder.
        /// </summary>
        private const string Recorded = @"C:\capture\Rec2023-06-01UTC-7\";
        /// <summary>
        /// The Run value that Base sets; playing Base answers it as the single startup command.
        /// </summary>
        private const string Tray = @"C:\Program Files\Base\tray.exe /min";
        private readonly ApiHost _api;
        private readonly IVirtualFsManager _fs;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own eight hex
        /// characters.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public CapActivationTests(ApiHost api)
        {
            _api = api;
            _fs = api.Kernel.Get<IVirtualFsManager>();
        }

        /// <summary>
        /// CAP files sit directly in these folders, and their Volumes and Tasks sub-folders hold
        /// the files the CAPs map or restore.
        /// </summary>
        private string BaseRoot => $@"C:\caps\Base{_id}2024-01-01UTC-1\";
        private string AppRoot => $@"C:\caps\App{_id}2024-01-01UTC-2\";
        /// <summary>
        /// The App CAP's Start Menu folder, under the virtual file system's Start Menu and unique
        /// for each test.
        /// </summary>
        private string Programs => _fs.StartMenuDir + $@"\Programs\App{_id}";

        /// <summary>
        /// Turns backslashes into forward slashes for System.IO calls, e.g. C:\caps\x\a.cap becomes
        /// C:/caps/x/a.cap. The backslash form is what goes to the API and into CAP entries.
        /// </summary>
        internal static string Local(string path) => path.Replace('\\', '/');

        /// <summary>
        /// Sets each string's size field (name_size, or target_size for target_path) to its UTF-16 byte count.
        /// </summary>
        internal static T Sized<T>(T entry)
        {
            // The entry is boxed once so that each SetValue changes that one copy when T is a
            // struct. Setting fields on an unboxed value would change only temporary copies.
            object boxed = entry;
            foreach (var field in typeof(T).GetFields().Where(f => f.FieldType == typeof(string)))
            {
                // Field "name" pairs with "name_size", and "target_path" pairs with "target_size".
                // When no matching field exists, GetField gives null and the ?. skips it.
                var size = typeof(T).GetField(field.Name == "target_path" ? "target_size" : field.Name + "_size");
                // A null string counts as 0 bytes; "Svc" gives 6.
                size?.SetValue(boxed, (uint)Encoding.Unicode.GetByteCount((string)field.GetValue(boxed) ?? ""));
            }
            return (T)boxed;
        }

        /// <summary>
        /// The target is the recorded root plus Volumes\C plus the path without its drive. For
        /// example, C:\Program Files\Trip\trip.exe maps to
        /// C:\capture\Rec2023-06-01UTC-7\Volumes\C\Program Files\Trip\trip.exe.
        /// </summary>
        internal static MapEntry Map(string orig, bool directory = false) => Sized(new MapEntry
            { orig_path = orig, target_path = Recorded + @"Volumes\C" + orig.Substring(2), kind = directory ? 1u : 0u });

        /// <summary>
        /// Data is UTF-16 without a terminator, and data_size is twice the character count, so
        /// "blue" gives 8. data_type is 1 only when data is given.
        /// </summary>
        internal static RegistryEntry Reg(Op op, string key, string value = null, string data = null) => Sized(new RegistryEntry
        {
            operation = (uint)op, key_name = key, value_name = value, data_type = data == null ? 0u : 1u,
            data = data == null ? null : Encoding.Unicode.GetBytes(data), data_size = (ulong)(data ?? "").Length * 2
        });

        /// <summary>
        /// Each call returns a new sized entry, so a test can change one copy without touching
        /// another.
        /// </summary>
        private ServiceEntry Service() => Sized(new ServiceEntry
            { service_name = "Svc" + _id, display_name = "Svc", binary_path = @"C:\Program Files\Base\svc.exe", service_type = 0x10, start_type = 2 });

        private PrinterEntry Printer() => Sized(new PrinterEntry
        {
            printer_name = "Prn" + _id, port_name = "LPT1:", driver_name = "Generic / Text Only", print_processor = "winprint",
            data_type = "RAW", port = new CapFileStream.PrinterPortEntry { port_name = "LPT1:" }
        });

        /// <summary>
        /// Writes a CAP and its metadata; an ".opt" path is then packed in LZ4 blocks.
        /// </summary>
        internal static void WriteCap(string path, CapMetadata metadata, List<RegistryEntry> regs, List<MapEntry> maps = null,
            List<ServiceEntry> services = null, List<PrinterEntry> printers = null, List<PrinterDriverEntry> drivers = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(path)));
            // An ".opt" path is first written plainly as path + ".cap" (app.opt becomes
            // app.opt.cap). Metadata is added to that plain file before it is packed and deleted.
            var plainPath = path.EndsWith(".opt") ? path + ".cap" : path;
            using (var stream = new AdvancedCapWriter().CreateFromEntries(regs, maps ?? new List<MapEntry>(),
                services ?? new List<ServiceEntry>(), printers ?? new List<PrinterEntry>(), drivers ?? new List<PrinterDriverEntry>()))
            {
                File.WriteAllBytes(Local(plainPath), stream.ToArray());
            }
            // For a plain path, the file with its metadata is the final result and the method
            // returns here.
            new AdvancedCapWriter().UpdateCapMetadata(plainPath, metadata);
            if (plainPath == path)
            {
                return;
            }

            var plain = File.ReadAllBytes(Local(plainPath));
            File.Delete(Local(plainPath));
            using (var writer = new BinaryWriter(File.Create(Local(path))))
            {
                // The packed header holds the magic, the unpacked length, a 1 and the compression
                // kind; the blocks follow it.
                writer.Write(CapFileStream.OptMagic);
                writer.Write((ulong)plain.Length);
                writer.Write(1u);
                writer.Write((uint)CapFileStream.OptCompressionKind.Lz4);
                // The plain bytes go out in 512-byte chunks with a shorter last one, so 1300 bytes
                // give 512, 512 and 276.
                for (var offset = 0; offset < plain.Length; offset += 512)
                {
                    var length = Math.Min(512, plain.Length - offset);
                    // MaximumOutputSize leaves room for the worst case, since LZ4 output can be
                    // larger than its input when data does not compress.
                    var block = new byte[LZ4Codec.MaximumOutputSize(length)];
                    var packed = LZ4Codec.Encode(plain, offset, length, block, 0, block.Length);
                    // Each block holds the packed size plus 4, the chunk's plain length twice (as
                    // uint, then int), and then the packed bytes.
                    writer.Write((uint)packed + 4);
                    writer.Write((uint)length);
                    writer.Write(length);
                    writer.Write(block, 0, packed);
                }
            }
        }

        /// <summary>
        /// Base (.cap): a file, a Run command, an Uninstall and a Classes key, a service, a printer
        /// and a task backup. App (.opt, depending on Base): a Start Menu folder holding a shortcut,
        /// a program folder and a value.
        /// </summary>
        private (string basePath, string appPath) WritePair()
        {
            // When Base plays, this task XML under Tasks\Sub is registered as task Sub\Job{_id}.
            // Its Task root and single action are what TaskDefinition validation requires.
            Directory.CreateDirectory(Local(BaseRoot + @"Tasks\Sub"));
            File.WriteAllText(Local(BaseRoot + @"Tasks\Sub\Job" + _id), "<Task><Actions><Exec/></Actions></Task>");
            // The shortcut lies where the App CAP maps its Start Menu folder, in the Volumes\C
            // copy of Programs.
            var shortcuts = AppRoot + @"Volumes\C" + Programs.Substring(2);
            Directory.CreateDirectory(Local(shortcuts));
            File.WriteAllText(Local(shortcuts + @"\App.lnk"), "shortcut");

            WriteCap(BaseRoot + "base.cap", new CapMetadata { Id = "base" + _id }, new List<RegistryEntry>
                {
                    Reg(Op.Create, $@"HKLM\SOFTWARE\Base{_id}"),
                    Reg(Op.SetValue, @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Base" + _id, Tray),
                    Reg(Op.SetValue, $@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Base{_id}", "DisplayName", "Base"),
                    Reg(Op.SetValue, $@"HKLM\SOFTWARE\Classes\.base{_id}", "", "Base.File")
                },
                new List<MapEntry> { Map($@"C:\Program Files\Base{_id}\base.exe") }, new List<ServiceEntry> { Service() },
                new List<PrinterEntry> { Printer() });
            // App names Base's ID as a dependency, so App plays only after Base.
            WriteCap(AppRoot + "app.opt", new CapMetadata { Id = "app" + _id, DependentCaps = { new DependentCapDescriptor { Id = "base" + _id } } },
                new List<RegistryEntry> { Reg(Op.SetValue, $@"HKLM\SOFTWARE\App{_id}", "Color", "blue") },
                new List<MapEntry> { Map(Programs, true), Map($@"C:\Program Files\App{_id}", true) });
            return (BaseRoot + "base.cap", AppRoot + "app.opt");
        }

        /// <summary>
        /// Results keep the order of the given paths, not the API's order, so index 1 below is the
        /// second path asked for. A path with no active entry adds nothing.
        /// </summary>
        private List<ActiveCapInfo> Active(params string[] paths)
        {
            var active = _api.Json<List<ActiveCapInfo>>(HttpMethod.Get, "api/activecapfiles");
            return paths.SelectMany(p => active.Where(a => a.CapFilePath == p)).ToList();
        }

        private List<string> Printers() => JArray.Parse(_api.Text(HttpMethod.Get, "api/printers")).Select(p => (string)p["printer_name"]).ToList();

        [Fact]
        public void PostPlaysCapsAfterTheirDependenciesAndWidensSessions()
        {
            var (basePath, appPath) = WritePair();

            // The dependent comes first: it plays once Base has played.
            var answer = _api.Json<List<StartupCommandModel>>(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { appPath, basePath }, Session = 1 });
            // Only Base has a Run value, so one startup command comes back.
            Assert.Equal(Tray, Assert.Single(answer).CommandLine);
            var active = Active(basePath, appPath);
            Assert.All(active, a => Assert.Equal("Activated", a.State));
            Assert.All(active, a => Assert.Equal(new[] { 1, 0 }, a.AllowedSessions));
            // active[1] is App, because Active keeps the order basePath, appPath.
            Assert.Contains(Programs + @"\App.lnk", active[1].LnkFiles);
            // ProcessedCapInformation is keyed by CAP ID, here App's.
            Assert.True(CapProcessor.ProcessedCapInformation.ContainsKey("app" + _id));
            // Maps each key path to the index of the CAP that virtualized it. App played after
            // Base, so its key has the higher index.
            var keys = JObject.Parse(_api.Text(HttpMethod.Get, "api/virtualizedkeys"))["Keys"].ToDictionary(k => (string)k["Path"], k => (int)k["CapIndex"]);
            Assert.True(keys[$@"\REGISTRY\MACHINE\SOFTWARE\App{_id}"] > keys[$@"\REGISTRY\MACHINE\SOFTWARE\Base{_id}"]);

            var entries = JObject.Parse(_api.Text(HttpMethod.Get, "api/entries"))["FsEntries"].ToDictionary(e => (string)e["Path"], e => (string)e["TargetPath"]);
            Assert.Equal(BaseRoot + $@"Volumes\C\Program Files\Base{_id}\base.exe", entries[$@"C:\Program Files\Base{_id}\base.exe"]);
            Assert.Equal(AppRoot + @"Volumes\C" + Programs.Substring(2), entries[Programs]);
            // A SetValue alone is enough to make App's key appear in api/regkeys.
            Assert.Contains($@"\REGISTRY\MACHINE\SOFTWARE\App{_id}", _api.Json<List<string>>(HttpMethod.Get, "api/regkeys"));
            Assert.Contains("Prn" + _id, Printers());
            Assert.Equal(ServiceState.Run, new ServiceHelper().GetServiceStatus("Svc" + _id));
            // The Tasks\Sub backup in Base's folder has been registered as a scheduled task.
            Assert.NotNull(new TaskService().GetTask($@"Sub\Job{_id}"));

            // Posting the same pair with session 2 adds that session to the CAPs already active,
            // and still answers Base's Run command.
            answer = _api.Json<List<StartupCommandModel>>(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { appPath, basePath }, Session = 2 });
            Assert.Equal(Tray, Assert.Single(answer).CommandLine);
            Assert.All(Active(basePath, appPath), a => Assert.Equal(new[] { 1, 0, 2 }, a.AllowedSessions));
            // The new session also reaches the file entries and, below, the isolated registry
            // keys.
            Assert.True(_fs.GetByPath($@"C:\Program Files\Base{_id}\base.exe").AllowedSessions.ContainsKey(2));
            var isolated = JObject.Parse(_api.Text(HttpMethod.Get, "api/microisolationentries"))["RegEntries"];
            Assert.Contains(2, isolated.Single(k => (string)k["PathKey"] == $@"\REGISTRY\MACHINE\SOFTWARE\App{_id}")["AllowedSessions"].Values<int>());

            // A descriptor with no paths answers 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, _api.Send(HttpMethod.Post, "api/capfiles", new CapDescriptor()).StatusCode);
        }

        [Fact]
        public void DeleteReversePlaysTheActiveCaps()
        {
            var (basePath, appPath) = WritePair();
            _api.Text(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { basePath, appPath } });
            var uninstall = $@"\REGISTRY\MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Base{_id}";
            Assert.Contains(uninstall, _api.Json<List<string>>(HttpMethod.Get, "api/regkeys"));
            Assert.NotNull(_fs.GetByPath(Programs + @"\App.lnk"));

            // none.cap was never played. The answer lists only the active CAPs that were reverse
            // played, in the order asked.
            var removed = _api.Json<List<string>>(HttpMethod.Delete, "api/capfiles", new CapDescriptor { Paths = { appPath, basePath, BaseRoot + "none.cap" } });
            Assert.Equal(new[] { appPath, basePath }, removed);
            Assert.Empty(Active(basePath, appPath));
            // No file entry of either CAP remains; every one of them was named with _id.
            Assert.DoesNotContain(_id, JObject.Parse(_api.Text(HttpMethod.Get, "api/entries"))["FsEntries"].ToString());
            Assert.Null(_fs.GetByPath(Programs + @"\App.lnk"));
            Assert.DoesNotContain("Prn" + _id, Printers());
            Assert.False(new ServiceHelper().ServiceIsInstalled("Svc" + _id));
            var keys = _api.Json<List<string>>(HttpMethod.Get, "api/regkeys");
            Assert.DoesNotContain(uninstall, keys);
            Assert.DoesNotContain($@"\REGISTRY\MACHINE\SOFTWARE\Classes\.base{_id}", keys);

            // An empty descriptor makes DELETE answer 500, where POST answers it with 204.
            Assert.Equal(HttpStatusCode.InternalServerError, _api.Send(HttpMethod.Delete, "api/capfiles", new CapDescriptor()).StatusCode);
        }

        [Fact]
        public void IgnoreDependenciesPlaysACapWhoseDependencyNeverComes()
        {
            var path = $@"C:\caps\Lone{_id}2024-01-01UTC-5\lone.cap";
            // No CAP carries the ID never{_id}, so this dependency is never met.
            WriteCap(path, new CapMetadata { DependentCaps = { new DependentCapDescriptor { Id = "never" + _id } } },
                new List<RegistryEntry> { Reg(Op.Create, $@"HKLM\SOFTWARE\Lone{_id}") });

            _api.Text(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { path }, IgnoreDependencies = true });
            Assert.Equal("Activated", Assert.Single(Active(path)).State);
            Assert.Contains($@"\REGISTRY\MACHINE\SOFTWARE\Lone{_id}", _api.Json<List<string>>(HttpMethod.Get, "api/regkeys"));
        }

        [Fact]
        public void CaptureModeExportsWhatWasCapturedAsACap()
        {
            var redirect = $@"C:\capture\Rec{_id}2026-12-13UTC-1";
            Directory.CreateDirectory(Local(redirect));
            // A redirect folder that does not exist leaves capture mode unchanged and answers 304
            // Not Modified.
            Assert.Equal(HttpStatusCode.NotModified, _api.Send(HttpMethod.Put, "api/capturemode", new CaptureModeModel { Enabled = true, RedirectPath = redirect + @"\none" }).StatusCode);
            _api.Text(HttpMethod.Put, "api/capturemode", new CaptureModeModel { Enabled = true, RedirectPath = redirect });
            var mode = _api.Json<ConfigModel>(HttpMethod.Get, "api/capturemode");
            Assert.True(mode.CaptureMode);
            Assert.Equal(redirect, mode.RedirectPath);

            // What an install does meanwhile: a file written (the filter's event) and a CAP played.
            var file = $@"C:\Data{_id}\app.cfg";
            // A write is simulated by raising BeforeWriteFile on the VirtualFsManager's private
            // _filter, which is read by reflection.
            var filter = (Cbfilter)typeof(VirtualFsManager).GetField("_filter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_fs);
            // The buffer holds five ANSI bytes for "hello" and is freed once the event call
            // returns.
            var data = Marshal.StringToHGlobalAnsi("hello");
            filter.RaiseBeforeWriteFile(new CbfilterBeforeWriteFileEventArgs { FileName = file, Buffer = data, BytesToWrite = 5, BufferLength = 5 });
            Marshal.FreeHGlobal(data);
            var path = $@"C:\caps\Cap{_id}2024-01-01UTC-3\cap.cap";
            WriteCap(path, new CapMetadata(), new List<RegistryEntry> { Reg(Op.SetValue, $@"HKLM\SOFTWARE\Cap{_id}", "Color", "red") },
                services: new List<ServiceEntry> { Service() }, printers: new List<PrinterEntry> { Printer() }, drivers: new List<PrinterDriverEntry>
                    { Sized(new PrinterDriverEntry { name = "Drv" + _id, environment = "Windows x64", version = 3, driver_path = "UNIDRV.DLL", data_file = "TTY.GPD" }) });
            _api.Text(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { path } });

            // Flush turns capture mode off and removes the printer and keys played during capture,
            // yet the export below still holds them.
            _api.Text(HttpMethod.Put, "api/capturemode", new CaptureModeModel { Flush = true });
            Assert.False(_api.Json<ConfigModel>(HttpMethod.Get, "api/capturemode").CaptureMode);
            Assert.DoesNotContain("Prn" + _id, Printers());
            Assert.DoesNotContain(_api.Json<List<string>>(HttpMethod.Get, "api/regkeys"), k => k.Contains(_id));

            var response = _api.Send(HttpMethod.Get, "api/capfile");
            // The export comes as a download named appinstall.cap.
            Assert.Equal("appinstall.cap", response.Content.Headers.ContentDisposition.FileName);
            var exported = Path.Combine(ApiHost.TempDir(), "appinstall.cap");
            var bytes = response.Content.ReadAsByteArrayAsync().Result;
            File.WriteAllBytes(exported, bytes);
            // A second download gives the same CAP.
            Assert.Equal(bytes, _api.Send(HttpMethod.Get, "api/capfile").Content.ReadAsByteArrayAsync().Result);
            new AdvancedCapReader(exported).GetEntriesByType(out var regs, out var maps, out var services, out var drivers, out var printers);
            // The file written during capture maps to its place under the redirect folder.
            Assert.Equal(VirtualFsEntry.GetRedirectPath(redirect, file), maps.Single(m => m.orig_path == file).target_path);
            Assert.Equal("red", regs.Single(r => r.key_name.EndsWith($@"SOFTWARE\Cap{_id}") && r.value_name == "Color").data.StringFromBytes());
            Assert.Equal("Svc" + _id, Assert.Single(services).service_name);
            // The printer comes back together with its port.
            Assert.Equal(new[] { "Prn" + _id, "LPT1:" }, new[] { Assert.Single(printers).printer_name, printers[0].port.port_name });
            Assert.Equal("Drv" + _id, Assert.Single(drivers).name);
        }

        [Fact]
        public void EachEntryKindRoundTripsPlainAndPackedAndMetadataIsReplaced()
        {
            var root = $@"C:\caps\Trip{_id}2024-01-01UTC-4\";
            var service = Service();
            // A multi-string ends in a double null: "RpcSs\0Tcpip\0\0".
            service.dependencies = "RpcSs\0Tcpip\0\0";
            service.service_security_sddl = "D:(A;;GA;;;SY)";
            var driver = Sized(new PrinterDriverEntry { name = "Trip", environment = "Windows x64", version = 3,
                driver_path = @"C:\Windows\System32\spool\drivers\x64\3\TRIP.DLL", dependent_files = "A.DLL\0B.DLL\0\0" });
            var printer = Printer();
            printer.port = new CapFileStream.PrinterPortEntry { port_name = "TRIP:", monitor_name = "Local Port", monitor_dll = "localspl.dll", monitor_environemnt = "Windows x64" };
            printer.devmode_present = 1;
            printer.dev_mode = new CapFileStream.DEVMODE { dmDeviceName = "Trip", dmFormName = "A4" };

            foreach (var path in new[] { root + "trip.cap", root + "trip.opt" })
            {
                // The changed service is sized again, because Service() sized it before the
                // dependencies and SDDL were set.
                WriteCap(path, new CapMetadata { Id = "trip" }, new List<RegistryEntry> { Reg(Op.SetValue, @"HKLM\SOFTWARE\Trip", "Name", "x") },
                    new List<MapEntry> { Map(@"C:\Program Files\Trip\trip.exe") }, new List<ServiceEntry> { Sized(service) },
                    new List<PrinterEntry> { printer }, new List<PrinterDriverEntry> { driver });
                new AdvancedCapReader(path).GetEntriesByType(out var regs, out var maps, out var services, out var drivers, out var printers);

                // The target recorded under C:\capture\Rec... comes back rebased onto this CAP's
                // own folder.
                Assert.Equal(root + @"Volumes\C\Program Files\Trip\trip.exe", Assert.Single(maps).target_path);
                var reg = Assert.Single(regs);
                Assert.Equal(new[] { @"HKLM\SOFTWARE\Trip", "Name" }, new[] { reg.key_name, reg.value_name });
                // The data reads back with a UTF-16 null terminator added, "x\0".
                Assert.Equal(Encoding.Unicode.GetBytes("x\0"), reg.data);
                var readService = Assert.Single(services);
                Assert.Equal(new[] { "Svc", service.service_security_sddl, service.dependencies },
                    new[] { readService.display_name, readService.service_security_sddl, readService.dependencies });
                var readDriver = Assert.Single(drivers);
                // Driver and dependent files come back redirected into the CAP folder, and the
                // dependent list is still a multi-string.
                Assert.Equal(VirtualFsEntry.GetRedirectPath(root, driver.driver_path), readDriver.driver_path);
                Assert.Equal(VirtualRegManager.StringArrayToMultiString(new[] { "A.DLL", "B.DLL" }.Select(f => VirtualFsEntry.GetRedirectPath(root, f))),
                    readDriver.dependent_files);
                var readPrinter = Assert.Single(printers);
                // The monitor DLL, given by file name only, resolves under the system directory
                // before being redirected. The print processor resolves to winprint.dll in the x64
                // processor directory.
                Assert.Equal(new[] { "TRIP:", "Trip", "A4", VirtualFsEntry.GetRedirectPath(root, Environment.SystemDirectory + @"\localspl.dll") },
                    new[] { readPrinter.port.port_name, readPrinter.dev_mode.dmDeviceName, readPrinter.dev_mode.dmFormName, readPrinter.port.monitor_dll });
                Assert.Equal(Path.Combine(VirtualFsEntry.GetRedirectPath(root, PrinterUtil.GetProcessorDirectory("Windows x64")), "winprint.dll"), readPrinter.print_processor);
            }

            // Replacing the metadata with a shorter one (ID "t" instead of "trip") shrinks the
            // file, so no old metadata is left behind.
            var plain = root + "trip.cap";
            var length = new FileInfo(Local(plain)).Length;
            new AdvancedCapWriter().UpdateCapMetadata(plain, new CapMetadata { Id = "t" });
            Assert.True(new FileInfo(Local(plain)).Length < length);
            using (var stream = File.OpenRead(Local(plain)))
            {
                // The new metadata is read back from the file's footer.
                AdvancedCapReader.GetFooterAndMetadata(plain, stream, out var metadata);
                Assert.Equal("t", metadata.Id);
            }
            // The entries before the footer still read, as one registry entry.
            new AdvancedCapReader(plain).GetEntriesByType(out var after, out _, out _, out _, out _);
            Assert.Single(after);
        }

        [Fact]
        public void PostPlaysACapWithoutADependentListAndAnswersACapItCannotRead()
        {
            var path = $@"C:\caps\Flat{_id}2024-01-01UTC-6\flat.cap";
            WriteCap(path, new CapMetadata(), new List<RegistryEntry> { Reg(Op.Create, $@"HKLM\SOFTWARE\Flat{_id}") });
            _api.Text(HttpMethod.Put, "api/capmetadata", new CapMetadataUpdateModel { CapFilePath = path, Metadata = new CapMetadata { DependentCaps = null } });
            _api.Text(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { path } });
            Assert.Equal("Activated", Assert.Single(Active(path)).State);
            Assert.Contains($@"\REGISTRY\MACHINE\SOFTWARE\Flat{_id}", _api.Json<List<string>>(HttpMethod.Get, "api/regkeys"));

            // Cut short inside its first entry's target path.
            var cut = $@"C:\caps\Cut{_id}2024-01-01UTC-6\cut.cap";
            WriteCap(cut, new CapMetadata(), new List<RegistryEntry>(), new List<MapEntry> { Map(@"C:\Program Files\Cut\cut.exe") });
            // Keeping only the first 60 bytes leaves an entry that cannot be read, so POST answers
            // 500.
            File.WriteAllBytes(Local(cut), File.ReadAllBytes(Local(cut)).Take(60).ToArray());
            Assert.Equal(HttpStatusCode.InternalServerError, _api.Send(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { cut } }).StatusCode);
        }

        /// <summary>
        /// The first entry of a CAP holding these entries, the stream placed after its entry header.
        /// </summary>
        private static Stream FirstEntry(List<MapEntry> maps, List<PrinterDriverEntry> drivers, List<RegistryEntry> regs = null)
        {
            var stream = new AdvancedCapWriter().CreateFromEntries(regs ?? new List<RegistryEntry>(), maps, new List<ServiceEntry>(), new List<PrinterEntry>(), drivers);
            // Marshal.SizeOf gives the unmanaged sizes of both headers, so the position lands on
            // the first entry's body.
            stream.Position = Marshal.SizeOf(typeof(CapFileStream.CapHeader)) + Marshal.SizeOf(typeof(CapFileStream.EntryHeader));
            return stream;
        }

        [Fact]
        public void EntriesAreWrittenInOrderAndReadInAnyOrderAndLayout()
        {
            // Entries of equal key size are written by operation.
            var regs = new List<RegistryEntry> { Reg(Op.DeleteKey, @"HKLM\A"), Reg(Op.Create, @"HKLM\B") };
            // The stream is disposed without being read. The check is that writing sorted the
            // caller's list in place, putting Create before DeleteKey.
            FirstEntry(new List<MapEntry>(), new List<PrinterDriverEntry>(), regs).Dispose();
            Assert.Equal(new[] { (uint)Op.Create, (uint)Op.DeleteKey }, regs.Select(r => r.operation));

            // A driver entry before a map entry whose target holds no package root.
            var reader = new AdvancedCapReader(AppRoot + "app.cap");
            // The driver entry is read first and its result dropped, so the map entry below is
            // read by a reader that has already handled a driver.
            reader.GetPrinterDriverEntry(FirstEntry(new List<MapEntry>(), new List<PrinterDriverEntry> { Sized(new PrinterDriverEntry { name = "Drv" }) }), default);
            var map = Sized(new MapEntry { orig_path = @"C:\Data\a.txt", target_path = @"D:\Data\a.txt" });
            // D:\Data\a.txt holds no package root, so it comes back as written.
            Assert.Equal(map.target_path, reader.GetMapEntry(FirstEntry(new List<MapEntry> { map }, new List<PrinterDriverEntry>()), default).target_path);

            // The folder reader takes a printer's jobs field.
            var path = Local($@"C:\caps\Old{_id}2024-01-01UTC-8\old.cap");
            WriteCap(path, new CapMetadata(), new List<RegistryEntry>(), printers: new List<PrinterEntry> { Printer() });
            // CapFileReader returns every entry of the file; the printer entry is picked out by
            // its Tag.
            var printer = new CapFileReader(path).GetEntries(path).Select(e => e.Tag).OfType<CapFileStream.PrinterEntry>().Single();
            Assert.Equal("Prn" + _id, printer.printer_name);
        }

        [Fact]
        public void VirtualFileWritesAndReadsItsFile()
        {
            var file = new VirtualFile(Path.Combine(ApiHost.TempDir(), "virtual.bin"));
            int written = 0, read = 0;
            var buffer = new byte[5];
            file.Write(Encoding.ASCII.GetBytes("hello"), 2, 5, ref written);
            file.Read(buffer, 2, 5, ref read);
            file.Close();
            // Both calls report all five bytes, and the read returns what was written.
            Assert.Equal(new[] { 5, 5 }, new[] { written, read });
            Assert.Equal("hello", Encoding.ASCII.GetString(buffer));
        }
    }

    /// <summary>
    /// In AppstreamMode a CAP's Start Menu shortcuts to programs go to the catalog, for the user
    /// the descriptor names, or wait for that user's logon.
    /// </summary>
    public class CapAppstreamTests : IClassFixture<AppstreamModeHost>
    {
        private readonly ApiHost _api;

        /// <summary>
        /// The ApiHost comes from an AppstreamModeHost fixture instead of a plain ApiHost.
        /// </summary>
        public CapAppstreamTests(AppstreamModeHost host)
        {
            _api = host.Api;
        }

        /// <summary>
        /// A CAP whose Start Menu folder holds a shortcut to a program, which the filter would show
        /// at the shortcut's own path: the stand-in filter shows nothing, so it is written there too.
        /// </summary>
        private string WriteCap(string name)
        {
            // Each CAP gets a root folder named after its application, e.g.
            // C:\caps\Tool1a2b3c4d2024-02-01UTC-3\.
            var root = $@"C:\caps\{name}2024-02-01UTC-3\";
            var programs = _api.Kernel.Get<IVirtualFsManager>().StartMenuDir + @"\Programs\" + name;
            foreach (var folder in new[] { root + @"Volumes\C" + programs.Substring(2), programs })
            {
                Directory.CreateDirectory(CapActivationTests.Local(folder));
                ShortcutUtil.CreateShortcut(CapActivationTests.Local(folder + @"\" + name + ".lnk"), null, @"C:\Apps", name + ".exe", null, null, 0, null);
            }
            // The CAP only maps the Start Menu folder as a directory and has no registry entries.
            CapActivationTests.WriteCap(root + "app.cap", new CapMetadata(), new List<RegistryEntry>(),
                new List<MapEntry> { CapActivationTests.Map(programs, true) });
            return root + "app.cap";
        }

        [Fact]
        public void ShortcutsGoToTheCatalogOrWaitForTheUsersLogon()
        {
            var name = "Tool" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Session 1's user is logged on, so the application reaches the catalog at once.
            var sid = SessionUtil.GetUserSid(1);
            _api.Text(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { WriteCap(name) }, UserSid = sid });
            Assert.Contains(ApplicationCatalogStore.GetApplications(sid), a => a.DisplayName == name);

            // A user with no session: the application waits, and goes to whoever logs on next.
            var later = "Later" + name;
            // This SID has no session, so the application is delayed.
            _api.Text(HttpMethod.Post, "api/capfiles", new CapDescriptor { Paths = { WriteCap(later) }, UserSid = "S-1-5-21-9-9-9-1001" });
            Assert.DoesNotContain(ApplicationCatalogStore.GetApplications(sid), a => a.DisplayName == later);
            // AppstreamMode is switched on for the logon handling and reset in finally, so other
            // tests see it off.
            Settings.Default["AppstreamMode"] = true;
            try
            {
                // A logon for session 1 hands the waiting application to that session's user. This
                // happens in the background, hence WaitUntil.
                SessionTests.Deliver(_api.Kernel.Get<VirtFsService>(), System.ServiceProcess.SessionChangeReason.SessionLogon, 1);
                Assert.True(ApiHost.WaitUntil(() => ApplicationCatalogStore.GetApplications(sid).Any(a => a.DisplayName == later)));
            }
            finally
            {
                Settings.Default["AppstreamMode"] = false;
                // Drains anything still delayed so it cannot reach a later test's logon.
                while (AppstreamManager.DelayedApplications.TryTake(out _)) { }
            }
        }
    }
}
