using System;
using System.Collections.Generic;
using AppStream.ApplicationCatalogService.Model;

namespace VirtFsService.Appstream
{
    public interface IAppstreamClient
    {
        void AddApp(string appId, string userSid, string displayName, string launchPath, string launchParams,
            string workingDirectory, string iconData);

        /// <summary>
        /// Returns false if the list could not be published.
        /// </summary>
        bool AddApps(string userSid, List<Application> appList);

        /// <summary>
        /// Each item pairs a user SID with an application registered for that user.
        /// </summary>
        List<Tuple<string, Application>> GetCurrentApplications();

        void RemoveApp(string userSid, string appId);

        bool RemoveApps(string userSid, List<Application> appList);
    }
}
