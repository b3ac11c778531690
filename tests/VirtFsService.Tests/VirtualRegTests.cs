/*
 * Tests of the virtual registry manager taken from the fixture's shared kernel. Some tests call it
 * directly, others go through HTTP endpoints for keys, redirects, the current user, virtualized
 * keys, printers and the registry filter switch. Entry builds registry records as a cap stream
 * carries them, and Add plays each under one fixed cap file. The assertions then check the
 * kernel-form key paths, values, startup commands, services, printers and allowed sessions. Random
 * key names keep tests on the shared kernel apart. The constructor clears the current user SID
 * because several tests set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Ninject;
using VirtFsService.CapSupport;
using VirtFsService.Model;
using VirtFsService.Tasks;
using VirtFsService.Util.Native;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualReg;
using Xunit;
using Op = VirtFsService.CapSupport.CapFileStream.RegOperationKind;

namespace VirtFsService.Tests
{
    public class VirtualRegTests : IClassFixture<ApiHost>
    {
        /// <summary>
        /// A well-formed SID used as the current user and accepted by PUT api/currentuser.
        /// </summary>
        private const string Sid = "S-1-5-21-11-22-33-1001";
        private readonly ApiHost _api;
        private readonly IVirtualRegManager _reg;

        public VirtualRegTests(ApiHost api)
        {
            _api = api;
            _reg = api.Kernel.Get<IVirtualRegManager>();
            // HKCU entries otherwise map to the SID a previous test left set; with null they map
            // to \REGISTRY\USER\*.
            _reg.CurrentUserSid = null;
        }

        /// <summary>
        /// A letter followed by 12 hex characters, unique per call, so key names never collide
        /// across tests.
        /// </summary>
        private static string Unique() => "T" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// String data is stored as UTF-16LE with its terminating null: for example "blue" becomes
        /// 10 bytes. Entries without data get type 0 and a null buffer.
        /// </summary>
        private static RegistryEntry Entry(Op op, string key, string value = null, string data = null) => new RegistryEntry
        {
            operation = (uint)op, key_name = key, value_name = value, data_type = data == null ? 0u : 1u,
            data = data == null ? null : Encoding.Unicode.GetBytes(data + "\0")
        };

        /// <summary>
        /// Plays the entry as part of cap C:\caps\app.cap. A session of -1 means no session limit.
        /// It returns the startup command the manager reports, which is null for values outside Run
        /// and RunOnce.
        /// </summary>
        private StartupCommandModel Add(RegistryEntry entry, int session = -1, int capIndex = 0)
        {
            _reg.AddRegEntry(@"C:\caps\app.cap", entry, capIndex, out var command, session);
            return command;
        }

        [Fact]
        public void CapProcessorWritesAKeysDefaultStringValue()
        {
            var name = Unique();
            // Processing must run in order: StartProcessing opens the cap, ProcessRegistry feeds
            // entries, and CompleteProcessing finishes. A null value name sets the key's default
            // value, which makes HKLM\SOFTWARE\name appear under \REGISTRY\MACHINE.
            var processor = new CapProcessor(_reg, _api.Kernel.Get<IVirtualFsManager>(), _api.Kernel.Get<IScheduledTaskManager>());
            processor.StartProcessing($@"C:\caps\{name}2024-01-01UTC-1\a.cap", null);
            processor.ProcessRegistry(Entry(Op.SetValue, $@"HKLM\SOFTWARE\{name}", null, "x"));
            processor.CompleteProcessing();
            Assert.Contains($@"\REGISTRY\MACHINE\SOFTWARE\{name}", _api.Json<List<string>>(HttpMethod.Get, "api/regkeys"));
        }

        [Fact]
        public void RegistryRedirectsAreAddedListedAndRemoved()
        {
            var name = Unique();
            // HKLM sources are listed as \REGISTRY\MACHINE and HKCU sources as \REGISTRY\USER\*.
            // Adding a redirect also starts the native registry module.
            _api.Text(HttpMethod.Post, "api/registryredirects", new { Source = $@"HKLM\SOFTWARE\{name}A", Target = $@"HKLM\SOFTWARE\{name}B" });
            _api.Text(HttpMethod.Post, "api/registryredirects", new { Source = $@"HKCU\Software\{name}C", Target = $@"HKCU\Software\{name}D" });
            // Posted again, the source's target is replaced.
            _api.Text(HttpMethod.Post, "api/registryredirects", new { Source = $@"HKCU\Software\{name}C", Target = $@"HKCU\Software\{name}F" });

            var listed = JArray.Parse(_api.Text(HttpMethod.Get, "api/registryredirects"));
            var sources = listed.Select(r => (string)r["Source"]).ToList();
            Assert.Contains($@"\REGISTRY\MACHINE\SOFTWARE\{name}A", sources);
            Assert.Contains($@"\REGISTRY\USER\*\Software\{name}C", sources);
            Assert.EndsWith(name + "F", (string)listed.Single(r => ((string)r["Source"]).EndsWith(name + "C"))["Target"]);
            Assert.True(NativeRegInterface.IsStarted());

            // Deleting by Source removes only that redirect. An unknown source answers 404, and a
            // post without Target answers 500.
            _api.Text(HttpMethod.Delete, "api/registryredirects", new { Source = $@"HKLM\SOFTWARE\{name}A" });
            listed = JArray.Parse(_api.Text(HttpMethod.Get, "api/registryredirects"));
            Assert.DoesNotContain(listed, r => ((string)r["Source"]).EndsWith(name + "A"));
            Assert.Contains(listed, r => ((string)r["Source"]).EndsWith(name + "C"));

            Assert.Equal(HttpStatusCode.NotFound, _api.Send(HttpMethod.Delete, "api/registryredirects", new { Source = $@"HKLM\SOFTWARE\{name}X" }).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, _api.Send(HttpMethod.Post, "api/registryredirects", new { Source = $@"HKLM\SOFTWARE\{name}E" }).StatusCode);
        }

        [Fact]
        public void CurrentUserTakesOnlyAWellFormedSid()
        {
            // A well-formed SID is taken (200). "S-1-x" is refused with 304 and the earlier SID is
            // kept.
            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Put, "api/currentuser", new { Sid }).StatusCode);
            Assert.Equal(Sid, _reg.CurrentUserSid);

            Assert.Equal(HttpStatusCode.NotModified, _api.Send(HttpMethod.Put, "api/currentuser", new { Sid = "S-1-x" }).StatusCode);
            Assert.Equal(Sid, _reg.CurrentUserSid);
        }

        [Fact]
        public void ActivatedCapKeysServiceAndPrinterAreShownAndRemoved()
        {
            var name = Unique();
            // The index returned for the cap directory is passed with each entry. virtualizedkeys
            // reports it back as CapIndex, and search reports the directory as CapDirectory.
            var capIndex = NativeRegInterface.AddCapDirectory($@"C:\caps\2024-01-01UTC-{name}-1\");
            var entries = new List<RegistryEntry>
            {
                Entry(Op.Create, $@"HKLM\SOFTWARE\{name}"),
                Entry(Op.SetValue, $@"HKLM\SOFTWARE\{name}\Settings", "Color", "blue"),
                Entry(Op.SetValue, $@"HKCU\Software\Classes\{name}", "", "handler")
            };
            // The native filter is started before the entries are added.
            _reg.StartNativeRegFilter();
            entries.ForEach(e => Add(e, capIndex: capIndex));
            var service = new ServiceEntry { service_name = name, display_name = name, binary_path = @"C:\caps\svc.exe", service_type = 0x10, start_type = 2 };
            _reg.AddServiceEntries(new List<ServiceEntry> { service });
            var port = new CapFileStream.PrinterPortEntry { port_name = name + ":", monitor_name = "Local Port", monitor_dll = "localspl.dll", monitor_environemnt = "Windows x64" };
            var driver = new PrinterDriverEntry { name = name + " Driver", environment = "Windows x64", driver_path = "UNIDRV.DLL", data_file = "TTY.GPD", config_file = "UNIDRVUI.DLL", version = 3 };
            var printer = new PrinterEntry { printer_name = name + " Printer", port_name = port.port_name, port = port, driver_name = driver.name, print_processor = "winprint", data_type = "RAW" };
            _reg.AddPrinterEntries(new List<PrinterDriverEntry> { driver }, new List<PrinterEntry> { printer });

            var regKeys = _api.Json<List<string>>(HttpMethod.Get, "api/regkeys");
            Assert.Contains($@"\REGISTRY\MACHINE\SOFTWARE\{name}\Settings", regKeys);
            var virtualized = JObject.Parse(_api.Text(HttpMethod.Get, "api/virtualizedkeys"));
            var key = virtualized["Keys"].Single(k => (string)k["Path"] == $@"\REGISTRY\MACHINE\SOFTWARE\{name}\Settings");
            Assert.Equal(capIndex, (int)key["CapIndex"]);
            Assert.Equal("blue", (string)key["Values"][0]["Data"]);

            // The query is a regular expression over the key path and value name: in the verbatim
            // string, a doubled backslash matches one backslash and $ anchors at the value name.
            // The lower-case "settings" still finds "Settings\Color". An empty query list answers
            // 204.
            var found = JObject.Parse(_api.Text(HttpMethod.Post, "api/virtualizedkeys/search", new { QueryList = new[] { name + @"\\settings\\color$" } }));
            var match = Assert.Single(found["MatchingKeys"]);
            Assert.EndsWith(name + @"\Settings", (string)match["Path"]);
            Assert.EndsWith(name + @"-1\", (string)match["CapDirectory"]);
            Assert.Equal(HttpStatusCode.NoContent, _api.Send(HttpMethod.Post, "api/virtualizedkeys/search", new { QueryList = new string[0] }).StatusCode);

            Assert.Contains(JArray.Parse(_api.Text(HttpMethod.Get, "api/printers")), p => (string)p["printer_name"] == printer.printer_name);
            // The installed service is recorded as started and reports Run.
            Assert.Contains(name, _reg.StartedServices);
            Assert.Equal(ServiceState.Run, new ServiceHelper().GetServiceStatus(name));

            // Removal as DELETE /api/capfiles does it.
            _reg.UninstallServices(new List<ServiceEntry> { service });
            // The printer and each played entry's key are removed too, after which the service,
            // printer and every key with this name are gone.
            PrinterUtil.UninstallPrinter(printer.printer_name);
            entries.ForEach(_reg.CleanupKey);

            Assert.False(new ServiceHelper().ServiceIsInstalled(name));
            Assert.DoesNotContain(name, _reg.StartedServices);
            Assert.DoesNotContain(JArray.Parse(_api.Text(HttpMethod.Get, "api/printers")), p => (string)p["printer_name"] == printer.printer_name);
            Assert.DoesNotContain(_api.Json<List<string>>(HttpMethod.Get, "api/regkeys"), k => k.Contains(name));
        }

        [Fact]
        public void RegistryFilterOffStopsTheModule()
        {
            // Switching the registry filter off through the API stops the native module the
            // manager started.
            _reg.StartNativeRegFilter();
            Assert.True(NativeRegInterface.IsStarted());
            _api.Text(HttpMethod.Get, "api/filters/registry/off");
            Assert.False(NativeRegInterface.IsStarted());
        }

        [Fact]
        public void UserPathsMapToKernelPaths()
        {
            var name = Unique();
            // CurrentControlSet maps to ControlSet001 and HKCR to MACHINE\SOFTWARE\Classes. HKCU
            // maps to USER\* while no current user is set.
            Add(Entry(Op.Create, $@"HKLM\SYSTEM\CurrentControlSet\Services\{name}"));
            Add(Entry(Op.Create, $@"HKCR\.{name}"));
            Add(Entry(Op.Create, $@"HKCU\Software\{name}All"));
            // Once the SID is set, HKEY_CURRENT_USER maps to
            // \REGISTRY\USER\S-1-5-21-11-22-33-1001.
            _reg.CurrentUserSid = Sid;
            Add(Entry(Op.Create, $@"HKEY_CURRENT_USER\Software\{name}One"));

            var keys = _reg.GetRegKeys();
            Assert.Contains($@"\REGISTRY\MACHINE\SYSTEM\ControlSet001\Services\{name}", keys);
            Assert.Contains($@"\REGISTRY\MACHINE\SOFTWARE\Classes\.{name}", keys);
            Assert.Contains($@"\REGISTRY\USER\*\Software\{name}All", keys);
            Assert.Contains($@"\REGISTRY\USER\{Sid}\Software\{name}One", keys);
        }

        [Fact]
        public void EntriesArePlayedByTheirOperation()
        {
            var name = Unique();
            var key = $@"HKLM\SOFTWARE\{name}";
            // Create records a pure virtual key without values. Two SetValue calls and a
            // DeleteKeyValue leave Sub with only Size.
            Add(Entry(Op.Create, key));
            Add(Entry(Op.SetValue, key + @"\Sub", "Size", "big"));
            Add(Entry(Op.SetValue, key + @"\Sub", "Gone", "x"));
            Add(Entry(Op.DeleteKeyValue, key + @"\Sub", "Gone"));
            Add(Entry(Op.SetValue, key + @"\Other", "Name", "y"));

            // Keyed by the last path component: the cap key name, Sub and Other.
            var recorded = _reg.GetRegEntries().Where(k => k.PathKey.Contains(name)).ToDictionary(k => k.PathKey.Substring(k.PathKey.LastIndexOf('\\') + 1));
            Assert.Empty(recorded[name].Values);
            Assert.True(recorded[name].PureVirtual);
            Assert.Equal("big", Assert.Single(recorded["Sub"].Values.Values).Data);

            // DeleteKey removes Sub and its record but keeps its parent and sibling, listed parent
            // first.
            Add(Entry(Op.DeleteKey, key + @"\Sub"));
            Assert.Equal(new[] { $@"\REGISTRY\MACHINE\SOFTWARE\{name}", $@"\REGISTRY\MACHINE\SOFTWARE\{name}\Other" },
                _reg.GetRegKeys().Where(k => k.Contains(name)));
            Assert.DoesNotContain(_reg.GetRegEntries(), k => k.PathKey.EndsWith(name + @"\Sub"));
        }

        [Fact]
        public void RunAndRunOnceValuesComeBackAsStartupCommands()
        {
            var name = Unique();
            // A Run value under WOW6432Node and a RunOnce value under HKCU both come back as
            // commands carrying the cap file. A value named Run under an ordinary key does not.
            var run = Add(Entry(Op.SetValue, @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", name, @"C:\app\tray.exe /min"));
            var once = Add(Entry(Op.SetValue, @"HKCU\Software\Microsoft\Windows\CurrentVersion\RunOnce", name, @"C:\app\setup.exe"));
            var plain = Add(Entry(Op.SetValue, $@"HKLM\SOFTWARE\{name}\Run", name, "x"));

            Assert.Equal(@"C:\app\tray.exe /min", run.CommandLine);
            Assert.Equal(@"C:\caps\app.cap", run.CapFile);
            Assert.Equal(@"C:\app\setup.exe", once.CommandLine);
            Assert.Null(plain);
            // Run values are also kept as registry values, while RunOnce values are not recorded.
            var values = _reg.GetRegEntries().SelectMany(k => k.Values.Keys.Select(v => k.PathKey + "|" + v)).ToList();
            Assert.Contains(values, v => v.EndsWith(@"CurrentVersion\Run|" + name));
            Assert.DoesNotContain(values, v => v.EndsWith(@"CurrentVersion\RunOnce|" + name));
        }

        [Fact]
        public void CaptureModeReportsOnlyWhatItAdded()
        {
            var name = Unique();
            var port = new CapFileStream.PrinterPortEntry { port_name = "LPT1:" };
            // All printers share one LPT1: port and a generic driver, so no driver entries are
            // needed.
            PrinterEntry Printer(string n) => new PrinterEntry { printer_name = n, port_name = "LPT1:", port = port, driver_name = "Generic / Text Only", print_processor = "winprint" };
            Add(Entry(Op.SetValue, $@"HKLM\SOFTWARE\{name}Before", "A", "1"));
            _reg.AddPrinterEntries(new List<PrinterDriverEntry>(), new List<PrinterEntry> { Printer(name + "Before") });

            // Only what is added between turning CaptureMode on and off is reported by the Get
            // methods. The Before key and printer stay out of them, yet api/printers still lists
            // the printer added during capture.
            _reg.CaptureMode = true;
            Add(Entry(Op.SetValue, $@"HKLM\SOFTWARE\{name}During", "A", "1"));
            _reg.AddPrinterEntries(new List<PrinterDriverEntry>(), new List<PrinterEntry> { Printer(name + "During") });
            _reg.AddServiceEntries(new List<ServiceEntry> { new ServiceEntry { service_name = name, binary_path = "svc.exe", service_type = 0x10, start_type = 3 } });
            _reg.CaptureMode = false;

            Assert.Equal($@"\REGISTRY\MACHINE\SOFTWARE\{name}During", Assert.Single(_reg.GetRegEntries()).PathKey);
            Assert.Equal(name, Assert.Single(_reg.GetServiceEntries()).service_name);
            // A service added in capture mode is recorded but not started.
            Assert.DoesNotContain(name, _reg.StartedServices);
            _reg.GetPrinterEntries(out var printers, out _);
            Assert.Equal(name + "During", Assert.Single(printers).printer_name);
            Assert.Contains(JArray.Parse(_api.Text(HttpMethod.Get, "api/printers")), p => (string)p["printer_name"] == name + "During");
        }

        [Fact]
        public void SessionLimitedUserKeysFollowLogoffAndLogon()
        {
            // The SID of session 1's user becomes the current user, so HKCU maps to
            // \REGISTRY\USER\{that SID}.
            var userSid = SessionUtil.GetUserSid(1);
            var name = Unique();
            _reg.CurrentUserSid = userSid;
            Add(Entry(Op.SetValue, $@"HKCU\Software\{name}", "A", "1"), session: 5);
            Add(Entry(Op.SetValue, $@"HKLM\SOFTWARE\{name}", "A", "1"), session: 5);
            Add(Entry(Op.SetValue, $@"HKLM\SOFTWARE\{name}All", "A", "1"));

            // Null means the key has no session limit; an empty list means no session is allowed.
            List<int> Sessions(string path) => _reg.GetMicroIsolationEntries().SingleOrDefault(k => k.PathKey == path)?.AllowedSessions;
            var userKey = $@"\REGISTRY\USER\{userSid}\Software\{name}";
            var machineKey = $@"\REGISTRY\MACHINE\SOFTWARE\{name}";
            Assert.Equal(new[] { 5 }, Sessions(userKey));
            Assert.Null(Sessions(machineKey + "All"));

            // After session 5 is dropped and session 1 logs on, the user key is allowed in session
            // 1 because its SID belongs to that session. The machine key is left with no allowed
            // session.
            _reg.RemoveAllowedSession(5);
            _reg.HandleLogon(1);
            Assert.Equal(new[] { 1 }, Sessions(userKey));
            Assert.Empty(Sessions(machineKey));
        }
    }
}
