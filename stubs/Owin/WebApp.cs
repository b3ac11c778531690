// Stand-in for Microsoft.Owin.Hosting's WebApp and its HttpListener server
// (Microsoft.Owin.Hosting / Microsoft.Owin.Host.HttpListener packages, not served here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Finds the startup class, lets it configure the app, and serves the app on url
        /// (for example http://127.0.0.1:8732/) over HttpListener until the result is disposed.
        /// </summary>
        public static IDisposable Start(string url)
        {
            var startupType = FindStartupType();
            if (startupType == null)
            {
                throw new InvalidOperationException(
                    "No OWIN startup class found: no [assembly: OwinStartup(typeof(...))] and no class named Startup with Configuration(IAppBuilder).");
            }

            var builder = new AppBuilder();
            var configuration = startupType.GetMethod("Configuration", new[] { typeof(IAppBuilder) });
            try
            {
                configuration.Invoke(configuration.IsStatic ? null : Activator.CreateInstance(startupType), new object[] { builder });
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }

            var server = new HttpListenerServer(url, builder.App);
            server.Start();
            return server;
        }

        private static Type FindStartupType()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();

            // Takes the first OwinStartup attribute of any loaded assembly; Katana also honours
            // the owin:AppStartup app setting and attribute friendly names, both ignored here.
            var attribute = assemblies
                .SelectMany(a => a.GetCustomAttributes(typeof(OwinStartupAttribute), false))
                .Cast<OwinStartupAttribute>()
                .FirstOrDefault();
            if (attribute != null)
            {
                return attribute.StartupType;
            }

            // Any class named Startup in any namespace qualifies, entry assembly first; Katana's
            // convention looks for Startup in the assembly-named namespace or the global one.
            var entry = Assembly.GetEntryAssembly();
            return assemblies
                .OrderBy(a => a == entry ? 0 : 1)
                .SelectMany(GetLoadableTypes)
                .FirstOrDefault(t => t.Name == "Startup" && t.IsClass && !t.IsAbstract
                                     && t.GetMethod("Configuration", new[] { typeof(IAppBuilder) }) != null);
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private class AppBuilder : IAppBuilder
        {
            public Func<IDictionary<string, object>, Task> App { get; private set; }

            public IAppBuilder Use(Func<IDictionary<string, object>, Task> app)
            {
                // Each call replaces the previous app, where Katana chains every middleware in
                // call order.
                App = app;
                return this;
            }
        }
    }

    /// <summary>
    /// Accepts requests and handles each on the thread pool. The response body is
    /// buffered, then sent with its status and headers.
    /// </summary>
    internal sealed class HttpListenerServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<IDictionary<string, object>, Task> _app;
        private volatile bool _closed;

        public HttpListenerServer(string url, Func<IDictionary<string, object>, Task> app)
        {
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _app = app;
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        /// <summary>
        /// Closes the listener; the accept loop ends with it. Requests being handled finish on
        /// their own.
        /// </summary>
        public void Dispose()
        {
            // Mono's HttpListener keeps IsListening true after Close, so a flag ends the loop.
            _closed = true;
            _listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (!_closed)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    continue;
                }

                var unused = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            var responseBody = new MemoryStream();
            var environment = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["owin.RequestMethod"] = request.HttpMethod,
                ["owin.RequestPathBase"] = string.Empty,
                ["owin.RequestPath"] = request.Url.AbsolutePath,
                ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'),
                ["owin.RequestBody"] = request.InputStream,
                ["owin.ResponseStatusCode"] = 200,
                ["owin.ResponseHeaders"] = responseHeaders,
                ["owin.ResponseBody"] = responseBody
            };

            try
            {
                if (_app == null)
                {
                    environment["owin.ResponseStatusCode"] = 404;
                }
                else
                {
                    await _app(environment);
                }
            }
            catch (Exception ex)
            {
                environment["owin.ResponseStatusCode"] = 500;
                responseHeaders.Clear();
                responseHeaders["Content-Type"] = new[] { "text/plain; charset=utf-8" };
                responseBody.SetLength(0);
                var message = Encoding.UTF8.GetBytes(ex.Message);
                responseBody.Write(message, 0, message.Length);
            }

            var response = context.Response;
            try
            {
                response.StatusCode = (int)environment["owin.ResponseStatusCode"];
                foreach (var header in responseHeaders)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        response.ContentType = header.Value.FirstOrDefault();
                    }
                    else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var value in header.Value)
                        {
                            response.AppendHeader(header.Key, value);
                        }
                    }
                }

                // Content length comes from the fully buffered body; Katana's listener server
                // streams the body to the connection as the app writes it.
                response.ContentLength64 = responseBody.Length;
                responseBody.WriteTo(response.OutputStream);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away or the listener was closed: nothing is left to answer.
                try
                {
                    response.Abort();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
