// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;

namespace Nancy
{
    /// <summary>
    /// Routes requests to modules. The route table is read once from one instance of every
    /// module; each request then gets a new instance of the module owning the matched route.
    /// </summary>
    internal class NancyEngine
    {
        private readonly INancyBootstrapper _bootstrapper;
        private readonly List<RouteEntry> _routes = new List<RouteEntry>();

        public NancyEngine(INancyBootstrapper bootstrapper)
        {
            if (bootstrapper == null)
            {
                throw new ArgumentNullException(nameof(bootstrapper));
            }

            _bootstrapper = bootstrapper;
            foreach (var moduleType in bootstrapper.GetModuleTypes())
            {
                var module = bootstrapper.GetModule(moduleType);
                for (var index = 0; index < module.Routes.Count; index++)
                {
                    _routes.Add(new RouteEntry { ModuleType = moduleType, Index = index, Route = module.Routes[index] });
                }
            }
        }

        public async Task<Response> HandleRequest(Request request)
        {
            // Fewest {name} captures wins and ties go to the first registered; Nancy scores routes
            // by segment kind instead, so picks can differ.
            var match = _routes
                .Where(entry => entry.Route.Method.Equals(request.Method, StringComparison.OrdinalIgnoreCase))
                .Select(entry => new { Entry = entry, Match = entry.Route.Pattern.Match(request.Path) })
                .Where(candidate => candidate.Match.Success)
                .OrderBy(candidate => candidate.Entry.Route.ParameterCount)
                .FirstOrDefault();
            if (match == null)
            {
                return HttpStatusCode.NotFound;
            }

            var context = new NancyContext { Request = request };
            try
            {
                var module = _bootstrapper.GetModule(match.Entry.ModuleType);
                module.Context = context;

                var parameters = new DynamicDictionary();
                foreach (var name in match.Entry.Route.Pattern.GetGroupNames().Where(name => name != "0"))
                {
                    parameters.Add(name, Uri.UnescapeDataString(match.Match.Groups[name].Value));
                }

                var result = await module.Routes[match.Entry.Index].Action(parameters, CancellationToken.None);
                context.Response = ToResponse(result);
                module.After.Invoke(context);
                return context.Response;
            }
            catch (Exception ex)
            {
                while ((ex is AggregateException || ex is TargetInvocationException) && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }

                // Nancy answers an unhandled error with an HTML error page; here the innermost
                // exception message goes back as plain text.
                var response = new ResponseFormatter().AsText(ex.Message);
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
        }

        private static Response ToResponse(object result)
        {
            if (result == null)
            {
                return new Response();
            }

            if (result is Response)
            {
                return (Response)result;
            }

            if (result is HttpStatusCode)
            {
                return (HttpStatusCode)result;
            }

            if (result is string)
            {
                return (string)result;
            }

            if (result is int)
            {
                return (HttpStatusCode)(int)result;
            }

            // Always JSON here; Nancy negotiates the format from the Accept header.
            return new ResponseFormatter().AsJson(result);
        }

        private class RouteEntry
        {
            public Type ModuleType { get; set; }

            public int Index { get; set; }

            public Route Route { get; set; }
        }
    }
}
