// Stand-in for the AppStream application catalog service and its Thrift client
// (AppStream.ApplicationCatalogService.Model.ApplicationCatalogService.Client). The real catalog
// is an outside server behind a named pipe; here the client works on ApplicationCatalogStore, one
// in-memory catalog per process, so every client instance sees the same applications.
using System;
using System.Collections.Generic;
using System.Linq;
using Thrift.Protocol;

namespace AppStream.ApplicationCatalogService.Model
{
    public class ApplicationCatalogService
    {
        public class Client
        {
            private readonly TProtocol _protocol;

            public Client(TProtocol protocol)
            {
                if (protocol == null)
                {
                    throw new ArgumentNullException(nameof(protocol));
                }

                _protocol = protocol;
            }

            /// <summary>
            /// Adds the applications to the user's catalog; an application whose id is already
            /// there replaces it.
            /// </summary>
            public void AddApplications(AddApplicationsRequest request)
            {
                EnsureOpen();
                ApplicationCatalogStore.Add(request);
            }

            /// <summary>
            /// Removes the user's applications with the given ids; an id the catalog does not hold
            /// is passed over.
            /// </summary>
            public void RemoveApplications(RemoveApplicationsRequest request)
            {
                EnsureOpen();
                ApplicationCatalogStore.Remove(request);
            }

            private void EnsureOpen()
            {
                if (!_protocol.Transport.IsOpen)
                {
                    throw new InvalidOperationException("The catalog transport is not open.");
                }
            }
        }
    }

    /// <summary>
    /// The process-wide catalog: applications per user SID (SIDs compared ignoring case), in the
    /// order they were added. Requests are validated as the catalog does and answered with
    /// AppStreamClientException when malformed.
    /// </summary>
    public static class ApplicationCatalogStore
    {
        public const int InvalidRequestCode = 400;

        private static readonly object Lock = new object();

        private static readonly Dictionary<string, List<Application>> Catalog =
            new Dictionary<string, List<Application>>(StringComparer.OrdinalIgnoreCase);

        private static int _failuresLeft;
        private static int _failureCode;
        private static string _failureMessage;

        /// <summary>
        /// Copies of the applications held for the user, or an empty list.
        /// </summary>
        public static List<Application> GetApplications(string userSid)
        {
            lock (Lock)
            {
                List<Application> apps;
                if (userSid == null || !Catalog.TryGetValue(userSid, out apps))
                {
                    return new List<Application>();
                }

                return apps.Select(a => a.Copy()).ToList();
            }
        }

        public static void Clear()
        {
            lock (Lock)
            {
                Catalog.Clear();
                _failuresLeft = 0;
            }
        }

        /// <summary>
        /// Makes the next count requests fail with AppStreamServerException (the catalog not being
        /// ready), as the service does while it starts.
        /// </summary>
        public static void FailNextRequests(int count, int errorCode, string errorMessage)
        {
            lock (Lock)
            {
                _failuresLeft = count;
                _failureCode = errorCode;
                _failureMessage = errorMessage;
            }
        }

        internal static void Add(AddApplicationsRequest request)
        {
            lock (Lock)
            {
                ThrowIfFailing();
                if (request == null || string.IsNullOrEmpty(request.UserSid))
                {
                    throw new AppStreamClientException(InvalidRequestCode, "A user SID is required.");
                }

                if (request.Applications == null)
                {
                    throw new AppStreamClientException(InvalidRequestCode, "An application list is required.");
                }

                foreach (var app in request.Applications)
                {
                    if (app == null || string.IsNullOrEmpty(app.Id) || string.IsNullOrEmpty(app.DisplayName))
                    {
                        throw new AppStreamClientException(InvalidRequestCode, "Every application needs an id and a display name.");
                    }
                }

                List<Application> apps;
                if (!Catalog.TryGetValue(request.UserSid, out apps))
                {
                    apps = new List<Application>();
                    Catalog[request.UserSid] = apps;
                }

                foreach (var app in request.Applications)
                {
                    apps.RemoveAll(a => a.Id.Equals(app.Id, StringComparison.OrdinalIgnoreCase));
                    apps.Add(app.Copy());
                }
            }
        }

        internal static void Remove(RemoveApplicationsRequest request)
        {
            lock (Lock)
            {
                ThrowIfFailing();
                if (request == null || string.IsNullOrEmpty(request.UserSid))
                {
                    throw new AppStreamClientException(InvalidRequestCode, "A user SID is required.");
                }

                if (request.ApplicationIds == null || request.ApplicationIds.Any(string.IsNullOrEmpty))
                {
                    throw new AppStreamClientException(InvalidRequestCode, "Application ids are required.");
                }

                List<Application> apps;
                if (!Catalog.TryGetValue(request.UserSid, out apps))
                {
                    return;
                }

                apps.RemoveAll(a => request.ApplicationIds.Contains(a.Id, StringComparer.OrdinalIgnoreCase));
                if (apps.Count == 0)
                {
                    Catalog.Remove(request.UserSid);
                }
            }
        }

        private static void ThrowIfFailing()
        {
            if (_failuresLeft > 0)
            {
                _failuresLeft--;
                throw new AppStreamServerException(_failureCode, _failureMessage);
            }
        }
    }
}
