// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Nancy
{
    /// <summary>
    /// What a route answers: status, content type, headers and a writer for the body.
    /// </summary>
    public class Response
    {
        public Response()
        {
            StatusCode = HttpStatusCode.OK;
            ContentType = "text/html";
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Contents = stream => { };
        }

        public HttpStatusCode StatusCode { get; set; }

        public string ContentType { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public Action<Stream> Contents { get; set; }

        public static implicit operator Response(HttpStatusCode statusCode)
        {
            return new Response { StatusCode = statusCode };
        }

        public static implicit operator Response(string contents)
        {
            return new Response { ContentType = "text/html; charset=utf-8", Contents = TextContents(contents) };
        }

        internal static Action<Stream> TextContents(string text)
        {
            return stream =>
            {
                var bytes = new UTF8Encoding(false).GetBytes(text ?? string.Empty);
                stream.Write(bytes, 0, bytes.Length);
            };
        }
    }

    public static class ResponseExtensions
    {
        /// <summary>
        /// Marks the response as a download named fileName.
        /// </summary>
        public static Response AsAttachment(this Response response, string fileName = null, string contentType = null)
        {
            response.Headers["Content-Disposition"] = "attachment; filename=" + (fileName ?? "attachment");
            if (contentType != null)
            {
                response.ContentType = contentType;
            }

            return response;
        }
    }
}
