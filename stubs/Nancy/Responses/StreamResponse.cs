// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using System.IO;

namespace Nancy.Responses
{
    /// <summary>
    /// Answers with the contents of a stream from its current position, and disposes the stream
    /// afterwards, as Nancy does.
    /// </summary>
    public class StreamResponse : Response
    {
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = output =>
            {
                using (var stream = source())
                {
                    stream.CopyTo(output);
                }
            };
        }
    }
}
