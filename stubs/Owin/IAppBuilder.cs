// Stand-in for the OWIN IAppBuilder interface (Owin package, not served here): only what
// Nancy's UseNancy needs to hand its request handler to the server.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Owin
{
    /// <summary>
    /// Collects the application function that the server calls for every request. The function
    /// gets an OWIN environment ("owin.RequestMethod", "owin.RequestPath",
    /// "owin.RequestQueryString", "owin.RequestBody", "owin.ResponseStatusCode",
    /// "owin.ResponseHeaders", "owin.ResponseBody").
    /// </summary>
    public interface IAppBuilder
    {
        IAppBuilder Use(Func<IDictionary<string, object>, Task> app);
    }
}
