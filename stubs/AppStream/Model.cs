// Stand-in for the AppStream application catalog model (namespace
// AppStream.ApplicationCatalogService.Model): the Application record, the add/remove requests and
// the two exceptions the catalog answers with. Plain classes; nothing is serialized.
using System;
using System.Collections.Generic;

namespace AppStream.ApplicationCatalogService.Model
{
    /// <summary>
    /// One catalog entry. Equality is by reference, so a set of (SID, Application) pairs keeps
    /// every instance it is given.
    /// </summary>
    public class Application
    {
        public Application()
        {
        }

        public Application(string id, string displayName, string launchPath, string iconData)
        {
            Id = id;
            DisplayName = displayName;
            LaunchPath = launchPath;
            IconData = iconData;
        }

        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string LaunchPath { get; set; }

        public string LaunchParams { get; set; }

        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Base64 of the icon image.
        /// </summary>
        public string IconData { get; set; }

        internal Application Copy()
        {
            return (Application) MemberwiseClone();
        }
    }

    public class AddApplicationsRequest
    {
        public AddApplicationsRequest()
        {
        }

        public AddApplicationsRequest(string userSid, List<Application> applications)
        {
            UserSid = userSid;
            Applications = applications;
        }

        public string UserSid { get; set; }

        public List<Application> Applications { get; set; }
    }

    public class RemoveApplicationsRequest
    {
        public RemoveApplicationsRequest()
        {
        }

        public RemoveApplicationsRequest(string userSid, List<string> applicationIds)
        {
            UserSid = userSid;
            ApplicationIds = applicationIds;
        }

        public string UserSid { get; set; }

        public List<string> ApplicationIds { get; set; }
    }

    /// <summary>
    /// The catalog rejected the request itself (a missing SID, id or name). Retrying does not help.
    /// </summary>
    public class AppStreamClientException : Exception
    {
        public AppStreamClientException(int errorCode, string errorMessage)
            : base(errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// The catalog could not serve the request now; AppstreamManager's policy retries on it.
    /// </summary>
    public class AppStreamServerException : Exception
    {
        public AppStreamServerException(int errorCode, string errorMessage)
            : base(errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
