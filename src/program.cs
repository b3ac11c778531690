/*
 * Entry point that logs unhandled exceptions, configures log4net, writes a header, then picks a
 * mode from the arguments. /debug runs the console host, and /install runs the MSI beside the exe
 * silently through msiexec. Anything else runs the service, falling back to the console host if
 * creating or running the service throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using log4net;
using Ninject;
using Ninject.Extensions.Logging;
using VirtFsService.Util;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using VirtFsService.VirtualFs;

namespace VirtFsService {
	/// <summary>
	/// The class representing the service controller.
	/// </summary>
	static class Program {
	    private static readonly ILog Logger = 
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args) {
		    // Registered before anything else runs. It only logs, and IsTerminating shows whether
		    // the process is ending.
		    AppDomain.CurrentDomain.UnhandledException +=
		        (sender, exArgs) =>
		        {
		            var ex = exArgs.ExceptionObject as Exception;
		            Logger.Error("Unhandled exception caught. Runtime terminating: " + exArgs.IsTerminating + ". Error: "
		                         + ex + " Stack: " + ex.StackTrace);
		        };

            SetupLogging();
		    LogHeader();

            // The arguments are lower-cased before comparing, and /debug takes priority over
            // /install when both are given.
            if (args.Any(x => x.ToLower() == "/debug"))
		    {
                // VirtFsServiceConsole does not set the working directory itself, so it is set
                // here before the kernel resolves it.
                VirtFsService.SelfHost.SetWorkingDirectory();
                var app = NinjectLoader.CreateKernel().Get<VirtFsServiceConsole>();
		        app.Start();
		    }
			else if (args.Any(x => x.ToLower() == "/install"))
		    {
		        // Install ourselves and launch the maintenance service
			    try {
			        // GetShortName is applied to the assembly's own path, and its result is passed
			        // to msiexec as SVCEXE.
			        var svcExe = ServiceStub.GetShortName(typeof(VirtFsService).Assembly.Location);
                    // Looked up in the service EXE's folder, whatever the current directory; the
                    // first match is used.
                    var msiInstaller = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "VirtFsService*.msi").FirstOrDefault();
			        if (msiInstaller == null)
			        {
			            Logger.Error("Couldn't locate any MSI installers in "
			                        + AppDomain.CurrentDomain.BaseDirectory + " MSI must reside in " +
			                        "the same folder with the service EXE.");
			            return;
			        }

					// /qn runs with no UI and /norestart stops msiexec from rebooting; the
					// returned output is logged.
					var output = Powershell.Util.Execute("msiexec /I \"" + msiInstaller + "\" /qn /norestart SVCEXE=" + svcExe);
					Logger.Info(string.Format("MSI receipt: {0}", output));
				} catch (Exception ex) {
					// Install failures are logged at Info level, and Main returns normally either
					// way.
					Logger.Info(string.Format("MSI Install failure: {0},{1}", ex.Message, ex.StackTrace));
				}
            }
			else
			{
				// try starting the service and then an interactive session
				try
				{
				    var kernel = NinjectLoader.CreateKernel();
                    // The service is disposed after Run returns, which releases its components
                    // container.
                    using (var service = kernel.Get<VirtFsService>()) {
						ServiceBase.Run(service);
					}
				}
				catch
				{
				    // Any exception from building the kernel or running the service leads here. A
				    // fresh kernel is built for the console host.
				    VirtFsService.SelfHost.SetWorkingDirectory();
					var interactive = NinjectLoader.CreateKernel().Get<VirtFsServiceConsole>();
					interactive.Start();
				}
			}
		}

	    private static void LogHeader() {
            Logger.Info("********************************************************************");
            Logger.Info("********************************************************************");
            Logger.Info("Log Header");
            Logger.Info(string.Format("{0} {1}", "Date:".PadRight(10, ' '), DateTime.Now.ToString(CultureInfo.InvariantCulture)));
            Logger.Info(string.Format("{0} {1}", "User:".PadRight(10, ' '), Environment.UserName));
            Logger.Info(string.Format("{0} {1}", "Domain:".PadRight(10, ' '), Environment.UserDomainName));
            Logger.Info(string.Format("{0} {1}", "Machine:".PadRight(10, ' '), Environment.MachineName));
            // If no identity is returned, the admin, OS and version lines are left out of the
            // header.
            var identity = WindowsIdentity.GetCurrent();
            if (identity == null)
            {
                return;
            }
            var principal = new WindowsPrincipal(identity);
            var uacAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            Logger.Info(string.Format("{0} {1}", "UAC+Admin:".PadRight(10, ' '), uacAdmin));
            var os = string.Format("OS: {0} - Version: {1}", OsInfo.Name, OsInfo.Version);
            Logger.Info(string.Format("{0} {1}", "Os:".PadRight(10, ' '), os));
            // First() throws if the assembly carries no informational-version attribute.
            var version = Assembly.GetExecutingAssembly().GetCustomAttributes(true)
                .OfType<AssemblyInformationalVersionAttribute>().First().InformationalVersion;
            Logger.Info(string.Format("{0} {1}", "Version:".PadRight(10, ' '), version));
        }

	    /// <summary>
	    /// Sends every log line to the console and to logs/VirtFsService.log beside the exe.
	    /// </summary>
	    private static void SetupLogging()
	    {
	        // Each layout and appender needs ActivateOptions after its properties are set and
	        // before it goes to the configurator.
	        var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
	        layout.ActivateOptions();
	        var console = new ConsoleAppender { Layout = layout };
	        console.ActivateOptions();
	        // Appends across restarts. The file rolls at 10 MB, and up to five backups are kept.
	        var file = new RollingFileAppender
	        {
	            File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "VirtFsService.log"),
	            AppendToFile = true,
	            MaxSizeRollBackups = 5,
	            MaximumFileSize = "10MB",
	            Layout = layout
	        };
	        file.ActivateOptions();
	        BasicConfigurator.Configure(console, file);
	    }
	}
}
