using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ninject;
using Ninject.Extensions.Logging.Log4net;
using VirtFsService.Api;
using VirtFsService.Appstream;
using VirtFsService.Bundle;
using VirtFsService.Configuration;
using VirtFsService.Crypto;
using VirtFsService.Model;
using VirtFsService.Properties;
using VirtFsService.Tasks;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualFs.DiskShadow;
using VirtFsService.VirtualReg;

namespace VirtFsService
{
    /// <summary>
    /// Builds the kernel that the service, the console host and the API modules share. Managers
    /// that hold state are singletons, so every module sees the same CAPs, entries and shadows.
    /// </summary>
    public static class NinjectLoader
    {
        /// <summary>
        /// VER_SUITE_TERMINAL: terminal services are installed.
        /// </summary>
        private const ushort VerSuiteTerminal = 0x0010;
        /// <summary>
        /// VER_SUITE_SINGLEUSERTS: only one interactive session is supported (remote desktop).
        /// </summary>
        private const ushort VerSuiteSingleUserTs = 0x0100;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfoEx
        {
            public int OSVersionInfoSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
            public ushort ServicePackMajor;
            public ushort ServicePackMinor;
            public ushort SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetVersionExW")]
        private static extern bool GetVersionEx(ref OsVersionInfoEx versionInfo);

        /// <summary>
        /// The kernel most recently built; the OWIN startup hands it to Nancy.
        /// </summary>
        public static IKernel Kernel { get; private set; }

        public static IKernel CreateKernel()
        {
            var kernel = new StandardKernel(new Log4NetModule());

            kernel.Bind<VirtFsService.ISelfHost>().To<VirtFsService.SelfHost>().InSingletonScope();
            kernel.Bind<ICertMgr>().To<CertMgr>().InSingletonScope();
            kernel.Bind<ICapManager>().To<CapManager>().InSingletonScope();
            kernel.Bind<IConfigurationManager>().ToMethod(ctx => new ConfigurationManager(
                new ConfigModel { AppstreamMode = Settings.Default.AppstreamMode }, IsTerminalServer())).InSingletonScope();
            kernel.Bind<IScheduledTaskManager>().To<ScheduledTaskManager>().InSingletonScope();
            kernel.Bind<IDiskShadowManager>().To<SentinelDiskShadowManager>().InSingletonScope();
            kernel.Bind<IFileCacheManager>().To<FileCacheManager>().InSingletonScope();
            kernel.Bind<IBundleManager>().To<BundleManager>().InSingletonScope();
            kernel.Bind<IAppstreamClient>().To<AppstreamClient>().InSingletonScope();
            kernel.Bind<IVirtualFsManager>().To<VirtualFsManager>().InSingletonScope();
            kernel.Bind<IVirtualRegManager>().To<VirtualRegManager>().InSingletonScope().OnActivation((ctx, manager) =>
            {
                // Nothing configures these lists yet: the module starts with none.
                manager.IgnoredProcesses = new string[0];
                manager.IncludedProcesses = new string[0];
                manager.IgnoredRegPaths = new string[0];
                manager.RegIsolationExcludes = new string[0];
                manager.MergedRegKeys = new Dictionary<string, string>();
                manager.ConfigManager = ctx.Kernel.Get<IConfigurationManager>();
            });

            Kernel = kernel;
            return kernel;
        }

        /// <summary>
        /// A terminal server has terminal services in multi-session mode: the terminal suite bit
        /// without the single-user one.
        /// </summary>
        private static bool IsTerminalServer()
        {
            var info = new OsVersionInfoEx { OSVersionInfoSize = Marshal.SizeOf(typeof(OsVersionInfoEx)) };
            return GetVersionEx(ref info) && (info.SuiteMask & VerSuiteTerminal) != 0 &&
                   (info.SuiteMask & VerSuiteSingleUserTs) == 0;
        }
    }
}
