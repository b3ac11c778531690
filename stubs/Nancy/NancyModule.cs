// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy
{
    /// <summary>
    /// Base of the API modules. The constructor registers routes with Get/Post/Put/Delete; the
    /// engine makes a new module for every request and runs the matching route.
    /// </summary>
    public abstract class NancyModule
    {
        protected NancyModule()
            : this(string.Empty)
        {
        }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath ?? string.Empty;
            Routes = new List<Route>();
            After = new AfterPipeline();
            Response = new ResponseFormatter();
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Put = new RouteBuilder("PUT", this);
            Delete = new RouteBuilder("DELETE", this);
        }

        public string ModulePath { get; }

        public RouteBuilder Get { get; }

        public RouteBuilder Post { get; }

        public RouteBuilder Put { get; }

        public RouteBuilder Delete { get; }

        public AfterPipeline After { get; set; }

        public NancyContext Context { get; set; }

        public Request Request
        {
            get { return Context?.Request; }
        }

        public ResponseFormatter Response { get; }

        internal List<Route> Routes { get; }

        public class RouteBuilder
        {
            private readonly string _method;
            private readonly NancyModule _module;

            public RouteBuilder(string method, NancyModule module)
            {
                _method = method;
                _module = module;
            }

            /// <summary>
            /// A route answering at once; the action gets the route parameters.
            /// </summary>
            public Func<dynamic, dynamic> this[string path]
            {
                set
                {
                    AddRoute(path, (parameters, token) =>
                    {
                        object result = value(parameters);
                        return Task.FromResult(result);
                    });
                }
            }

            /// <summary>
            /// An async route (Get[path, true] = async (parameters, token) => ...).
            /// </summary>
            public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync]
            {
                set { AddRoute(path, value); }
            }

            private void AddRoute(string path, Func<object, CancellationToken, Task<object>> action)
            {
                _module.Routes.Add(new Route(_method, _module.ModulePath, path, action));
            }
        }
    }
}
