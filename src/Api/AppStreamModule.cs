/*
 * Manages AppStream applications under /api/AppStream. GET returns the client's current
 * applications as JSON text. DELETE binds a user SID and id from the request and asks the client
 * to remove that app. POST checks the bound fields, extracts an icon when the icon file exists,
 * and passes everything to AppstreamManager together with the injected client. All routes are
 * registered in the constructor, and GetIconData and AppStreamInfo serve only the request
 * handlers.
 */
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;
using VirtFsService.Appstream;
using VirtFsService.ErrorHandling;

namespace VirtFsService.Api
{
    public class AppStreamModule : NancyModule
    {
        #region Private Fields

        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IAppstreamClient _appstreamClient;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Nancy builds this module with the client injected; the base path puts every route below
        /// under /api.
        /// </summary>
        public AppStreamModule(IAppstreamClient appStreamClient)
            : base("/api")
        {
            _appstreamClient = appStreamClient;

            // GET request to see the running applications (used for testing)
            Get["/AppStream"] = _ =>
            {
                Logger.Debug("Got GET from /api/AppStream.");

                var applications = _appstreamClient.GetCurrentApplications();

                var ret = JsonConvert.SerializeObject(applications);

                return Response.AsText(ret);
            };

            // DELETE — Remove and AppStream application
            Delete["/AppStream"] = _ =>
            {
                Logger.Debug("Got DELETE from /api/AppStream.");

                // Binds the request to AppStreamInfo; only UserSid and Id are read for the
                // removal, and the whole bound object is logged first.
                var info = this.Bind<AppStreamInfo>();

                var json = JsonConvert.SerializeObject(info);
                Logger.Debug($"Got the following information from DELETE: {json}.");

                var id = info.Id;
                var userSid = info.UserSid;

                _appstreamClient.RemoveApp(userSid, id);

                // OK is returned whenever RemoveApp returns without throwing; this route has no
                // not-found response.
                return HttpStatusCode.OK;
            };

            // POST — Create AppStream application
            Post["/AppStream"] = _ =>
            {
                Logger.Debug("Got POST to /api/AppStream.");

                var info = this.Bind<AppStreamInfo>();

                var json = JsonConvert.SerializeObject(info);
                Logger.Debug($"Got: {json} in POST information. Processing.");

                // verify required fields
                if ((string.IsNullOrEmpty(info.UserSid)) || (string.IsNullOrEmpty(info.Id))
                   || (string.IsNullOrEmpty(info.DisplayName)))
                {
                    // If any of UserSid, Id or DisplayName is null or empty, the request ends here
                    // with a VirtFsException; the launch and icon fields are not checked.
                    throw new VirtFsException("Please fill in all required fields.");
                }

                // AddApplication gets this empty string when the icon file is missing or
                // extraction yields null.
                var iconData = string.Empty;
                // File.Exists returns false for a null or empty path, so requests without IconPath
                // skip extraction entirely.
                if ((File.Exists(info.IconPath)))
                {
                    Logger.Debug($"Getting icon data from path: {info.IconPath}. Index: {info.IconIndex}.");

                    var iconBytes = GetIconData(info.IconPath, info.IconIndex);

                    if (iconBytes != null)
                    {
                        // The icon bytes are passed to AddApplication as Base64 text.
                        iconData = Convert.ToBase64String(iconBytes);
                        Logger.Debug("Set icon data from file.");
                    }
                }

                Logger.Info("Submitting application data to AppStream.");
                // AddApplication is static and takes the client as an argument, so it works
                // through the same client this module was given.
                AppstreamManager.AddApplication(_appstreamClient, info.UserSid, info.Id, info.DisplayName,
                    info.LaunchPath, info.LaunchParams, info.WorkingDirectory, iconData);
                Logger.Info("AppStream application submitted.");

                return HttpStatusCode.OK;
            };
        }

        #endregion Public Constructors

        #region Private Methods

        /// <summary>
        /// Returns the icon at iconIndex as bytes, or null when the file is absent or extraction
        /// throws; every exception is logged and swallowed, so a bad icon does not fail the POST.
        /// </summary>
        private byte[] GetIconData(string iconFilePath, int iconIndex)
        {
            if (!File.Exists(iconFilePath))
            {
                Logger.Debug($"The path: {iconFilePath} does not appear to exist, skipping.");

                return null;
            }

            byte[] iconData = null;

            try
            {
                Logger.Debug($"Getting ICON data for path: {iconFilePath}. Icon index: {iconIndex}");

                // FromLoHi combines the low and high values 48 and 48 into one size value, whose
                // Number is passed as the extractor's size argument.
                var size = BrisaTec.FlexApp.PackageEditor.Framework.IconExtractor.Shell32.FromLoHi(48, 48);
                iconData = BrisaTec.FlexApp.PackageEditor.Framework.IconExtractor.ExtractSizeIcon(iconFilePath, iconIndex, size.Number);

                Logger.Debug($"Icon data gotten. Size: {iconData?.Length} bytes.");
            }
            catch (NullReferenceException nullEx)
            {
                Logger.Error($"Failed to get icon data for LNK: {iconFilePath}. Error: {nullEx}.");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in extracting ICON data. Error: {ex}");
            }

            return iconData;
        }

        #endregion Private Methods

        #region Private Classes

        /// <summary>
        /// The request binds to this shape for both DELETE and POST; IconIndex is 0 when the
        /// request leaves it out.
        /// </summary>
        private class AppStreamInfo
        {
            #region Public Properties

            public string DisplayName { get; set; }

            public int IconIndex { get; set; }

            public string IconPath { get; set; }

            public string Id { get; set; }

            public string LaunchParams { get; set; }

            public string LaunchPath { get; set; }

            public string UserSid { get; set; }

            public string WorkingDirectory { get; set; }

            #endregion Public Properties
        }

        #endregion Private Classes
    }
}
