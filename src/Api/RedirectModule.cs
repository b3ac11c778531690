/*
 * Exposes /api/registryredirects to add, list and remove registry redirects through a native
 * interface. It keeps a static map of active redirects, keyed by the source path after conversion
 * to a kernel registry path. POST converts both paths, asks the native layer to add the redirect
 * and records it only on success. DELETE converts the source the same way to find the record,
 * removes it, then asks the native layer to remove the redirect.
 */
using log4net;
using Newtonsoft.Json;
using Nancy;
using Nancy.ModelBinding;
using System;
using System.Collections.Concurrent;
using VirtFsService.ErrorHandling;
using VirtFsService.EventSource;
using VirtFsService.Model;
using VirtFsService.Util;
using VirtFsService.VirtualReg;
using System.Linq;
using System.Reflection;

namespace VirtFsService.Api
{
    public class RedirectModule : NancyModule
    {
        /// <summary>
        /// Serves as both the request model and the stored record; after POST, both paths hold the
        /// converted kernel form, not the paths the caller sent.
        /// </summary>
        public class RedirectInfo {
            public string Source { get; set; }
            public string Target { get; set; }

            public RedirectInfo() {

            }
        }

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IVirtualRegManager _regManager;
        /// <summary>
        /// Keyed by the converted Source, case-insensitively; being static, it is shared by every
        /// instance of the module.
        /// </summary>
        private static ConcurrentDictionary<string, RedirectInfo> redirectInfos =
            new ConcurrentDictionary<string, RedirectInfo>(StringComparer.OrdinalIgnoreCase);

        private const string _endPointName = "/registryredirects";

        public RedirectModule(IVirtualRegManager regManager) : base("/api") {
            _regManager = regManager;

            Get[_endPointName] = _ => {
                var redirectInfoList = redirectInfos.Values.ToList();
                var jsonResponse = JsonConvert.SerializeObject(redirectInfoList);
                return Response.AsText(jsonResponse);
            };
                        
            Delete[_endPointName] = _ => {
                var redirectModel = this.Bind<RedirectInfo>();
                Logger.Debug("DELETE: Received redirect info: " + JsonConvert.SerializeObject(redirectModel));

                RedirectInfo removedInfo;
                // The caller's source path goes through the same conversion as in POST, so the key
                // matches only if the conversion yields the same string as when the redirect was
                // added.
                var sourceKernelPath = RegistryPath.GetKernelRegPath(redirectModel.Source, "*", RegistryPath.GetCurrentControlSetName());
                redirectInfos.TryRemove(sourceKernelPath, out removedInfo);
                // A redirect missing from the map returns NotFound without calling the native
                // layer.
                if (null == removedInfo) {
                    return HttpStatusCode.NotFound;
                }

                // The record is already removed; the native result is only logged, and OK is
                // returned whatever it is.
                var result = NativeRegInterface.RemoveRedirect(sourceKernelPath);
                Logger.Debug($"Remove redirect call result: {result}.");

                return HttpStatusCode.OK;
            };

            Post[_endPointName] = _ => {
                var redirectModel = this.Bind<RedirectInfo>();
                Logger.Debug("POST: Received redirect info: " + JsonConvert.SerializeObject(redirectModel));
                if (string.IsNullOrEmpty(redirectModel.Source) || string.IsNullOrEmpty(redirectModel.Target)) {
                    throw new VirtFsException($"Please provide both source and target. Provided source: {redirectModel.Source}, Provided target: {redirectModel.Target}.");
                }

                // Start the native registry filter. Sets up driver communication so sessions are updated to be allowed kernel access on subsequent logons.
                _regManager.StartNativeRegFilter();

                // Returns ControlSet00x
                var currentControlSetName = RegistryPath.GetCurrentControlSetName();

                Logger.Debug("Transforming user registry paths to kernel registry paths.");

                // Convert user reg paths to kernel reg path.
                redirectModel.Source = RegistryPath.GetKernelRegPath(redirectModel.Source, "*", currentControlSetName);
                // Both paths use "*" and the same control set name, so source and target are
                // converted consistently.
                redirectModel.Target = RegistryPath.GetKernelRegPath(redirectModel.Target, "*", currentControlSetName);

                Logger.Debug($@"Final kernel registry paths calculated '*' is duplicated for all user sessions. " +
                             $@"Source: {redirectModel.Source}. Target: {redirectModel.Target}. Adding redirect.");
                var result = NativeRegInterface.AddRedirect(redirectModel.Source, redirectModel.Target);
                Logger.Debug($"Redirect call result: {result}.");
                // A non-zero result means the add failed; the request throws and the map is left
                // unchanged.
                if (result != 0) {
                    throw new VirtFsException($"Failed to add redirect. Source: {redirectModel.Source}, target: {redirectModel.Target}, result: {result}.");
                }

                // Posting the same source again replaces the stored record.
                redirectInfos[redirectModel.Source] = redirectModel;
                return HttpStatusCode.OK;
            };
        }
    }
}
