// Stand-in for Nancy.Owin (Nancy's OWIN glue, not served here): app.UseNancy(options).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nancy;
using Nancy.Owin;
using Owin;

/// <summary>
/// In the global namespace (Nancy's own is in Owin) so that app.UseNancy(...) is found with or
/// without a using Owin directive.
/// </summary>
public static class NancyAppBuilderExtensions
{
    /// <summary>
    /// Serves every request with the modules the bootstrapper gives. The route table is read
    /// here, so a module that cannot be made fails at start.
    /// </summary>
    public static IAppBuilder UseNancy(this IAppBuilder app, NancyOptions options)
    {
        var engine = new NancyEngine(options.Bootstrapper);
        return app.Use(environment => HandleAsync(engine, environment));
    }

    private static async Task HandleAsync(NancyEngine engine, IDictionary<string, object> environment)
    {
        // The body is buffered so that binding can read it from its start.
        var body = new MemoryStream();
        await ((Stream)environment["owin.RequestBody"]).CopyToAsync(body);
        body.Position = 0;

        var query = new DynamicDictionary();
        var queryString = (string)environment["owin.RequestQueryString"];
        foreach (var pair in queryString.Split('&').Where(pair => pair.Length > 0))
        {
            var parts = pair.Split(new[] { '=' }, 2);
            query.Add(Unescape(parts[0]), parts.Length > 1 ? Unescape(parts[1]) : string.Empty);
        }

        var path = (string)environment["owin.RequestPathBase"] + (string)environment["owin.RequestPath"];
        var request = new Request((string)environment["owin.RequestMethod"], path, query, body);
        var response = await engine.HandleRequest(request);

        var headers = (IDictionary<string, string[]>)environment["owin.ResponseHeaders"];
        environment["owin.ResponseStatusCode"] = (int)response.StatusCode;
        headers["Content-Type"] = new[] { response.ContentType };
        foreach (var header in response.Headers)
        {
            headers[header.Key] = new[] { header.Value };
        }

        response.Contents((Stream)environment["owin.ResponseBody"]);
    }

    private static string Unescape(string value)
    {
        return System.Uri.UnescapeDataString(value.Replace('+', ' '));
    }
}
