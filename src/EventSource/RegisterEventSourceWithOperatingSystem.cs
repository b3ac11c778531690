/*
 * Deploys the ETW manifests that sit beside the executing assembly into a target folder and
 * registers them with the operating system through wevtutil. SimulateInstall first removes any
 * earlier deployment through SimulateUninstall without prompting, copies the matching manifest
 * files, and then, for each .man file, unregisters and reinstalls it with its sibling .dll as
 * resource and message file. SimulateUninstall unregisters every .man in the folder and deletes
 * the folder. Each wevtutil run asks for elevation through the runAs verb and is waited on before
 * the next step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using log4net;

namespace VirtFsService.EventSource
{
    internal static class RegisterEventSourceWithOperatingSystem
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// An empty eventSourceName makes the pattern "**.etwManifest.???", which matches every
        /// manifest in the assembly folder; a name narrows it to files such as
        /// "XName.etwManifest.man" and "XName.etwManifest.dll".
        /// </summary>
        public static void SimulateInstall(string destFolder, string eventSourceName = "", bool prompt = true)
        {
            Logger.Debug($"Deploying EventSource to {destFolder}");

            if (Directory.Exists(destFolder))
            {
                Logger.Debug("Error: detected a previous deployment.   Cleaning it up.");
                // prompt is false so the cleanup runs without waiting for console input.
                SimulateUninstall(destFolder, false);
                Logger.Debug("Done Cleaning up orphaned installation.");
            }

            Logger.Debug("Copying the EventSource manifest and compiled Manifest DLL to target directory.");
            Directory.CreateDirectory(destFolder);
            var srcFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var manifestsToCopy = Directory.GetFiles(srcFolder, "*" + eventSourceName + "*.etwManifest.???");
            foreach (var source in manifestsToCopy)
            {
                var dest = Path.Combine(destFolder, Path.GetFileName(source));
                Logger.Debug($"xcopy \"{source}\" \"{dest}\"");
                // Overwrites an existing file of the same name in the target folder.
                File.Copy(source, dest, true);
            }

            Logger.Debug("Registering the manifest with the OS (Need to be elevated)");
            // Iterates over the copies in destFolder, so the registered paths point at the
            // deployed files, not the build output.
            foreach (var manifest in Directory.GetFiles(destFolder, "*.etwManifest.man"))
            {
                // For "C:\d\A.etwManifest.man" this gives: im "C:\d\A.etwManifest.man"
                // /rf:"C:\d\A.etwManifest.dll" /mf:"C:\d\A.etwManifest.dll";
                // GetFileNameWithoutExtension removes only ".man".
                string args = $"im \"{manifest}\" /rf:\"{Path.Combine(destFolder, Path.GetFileNameWithoutExtension(manifest) + ".dll")}\" /mf:\"{Path.Combine(destFolder, Path.GetFileNameWithoutExtension(manifest) + ".dll")}\"";

                // Replacing the leading "im" with "um" unregisters the same manifest first, so an
                // earlier registration is removed before it is installed again; runAs asks the
                // shell to start wevtutil elevated.
                var process = Process.Start(new ProcessStartInfo("wevtutil.exe", "um" + args.Substring(2))
                {
                    Verb = "runAs"
                });
                process.WaitForExit();
                process.Dispose();

                Thread.Sleep(200);
                Logger.Debug("  wevtutil " + args);
                process = Process.Start(new ProcessStartInfo("wevtutil.exe", args)
                {
                    Verb = "runAs"
                });
                process.WaitForExit();
                process.Dispose();
            }
            Logger.Debug("Done deploying App.");
        }

        public static void SimulateUninstall(string destFolder, bool prompt = true)
        {
            Logger.Debug($"Uninstalling the EventSoure demos from {destFolder}");
            Logger.Debug("This also requires elevation.");
            Logger.Debug("Please close the event viewer if you have not already done so!");
            // Blocks on Console.ReadLine only when prompt is true; the cleanup call from
            // SimulateInstall passes false.
            if (prompt)
            {
                Logger.Debug("Press <Enter> to proceed with uninstall.");
                Console.ReadLine();
            }

            Logger.Debug("Unregistering manifests");
            // GetFiles runs before the existence check below, so a missing destFolder throws
            // DirectoryNotFoundException here.
            foreach (var manifest in Directory.GetFiles(destFolder, "*.etwManifest.man"))
            {
                var args = $"um \"{manifest}\"";
                Logger.Debug("    wevtutil " + args);
                var process = Process.Start(new ProcessStartInfo("wevtutil.exe", args)
                {
                    Verb = "runAs"
                });
                process.WaitForExit();
                process.Dispose();
            }

            Logger.Debug($"Removing {destFolder}");

            if (Directory.Exists(destFolder))
            {
                // The recursive delete removes the copied manifests and DLLs along with the
                // folder.
                Directory.Delete(destFolder, true);
            }

            Logger.Debug("Done uninstalling app.");
        }
    }
}
