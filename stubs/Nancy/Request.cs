// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System.IO;

namespace Nancy
{
    /// <summary>
    /// The incoming request. Query reads like Nancy's: Request.Query.name gives a value that
    /// converts to string, int, uint, bool or Guid (missing names give null/default).
    /// </summary>
    public class Request
    {
        public Request(string method, string path, DynamicDictionary query, Stream body)
        {
            Method = method;
            Path = path;
            Query = query;
            Body = body;
        }

        public string Method { get; }

        public string Path { get; }

        public dynamic Query { get; }

        public Stream Body { get; }
    }
}
