// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy
{
    /// <summary>
    /// One registered route: method, full path (module path + route path, "{name}" segments
    /// capture one path segment) and action. Matching ignores case and a trailing slash.
    /// </summary>
    internal class Route
    {
        public Route(string method, string modulePath, string path, Func<object, CancellationToken, Task<object>> action)
        {
            Method = method;
            Action = action;

            var segments = (modulePath + "/" + path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var pattern = segments.Select(segment =>
                segment.StartsWith("{") && segment.EndsWith("}")
                    ? "(?<" + segment.Substring(1, segment.Length - 2) + ">[^/]+)"
                    : Regex.Escape(segment));
            Pattern = new Regex("^/" + string.Join("/", pattern) + "/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            ParameterCount = segments.Count(segment => segment.StartsWith("{"));
        }

        public string Method { get; }

        public Regex Pattern { get; }

        public int ParameterCount { get; }

        public Func<object, CancellationToken, Task<object>> Action { get; }
    }
}
