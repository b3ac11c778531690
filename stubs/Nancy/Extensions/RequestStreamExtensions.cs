// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System.IO;
using System.Text;

namespace Nancy.Extensions
{
    public static class RequestStreamExtensions
    {
        /// <summary>
        /// The whole stream as text (from its start when it can seek), leaving it open.
        /// </summary>
        public static string AsString(this Stream stream, Encoding encoding = null)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, true, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
