// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using System.IO;

namespace Nancy.Responses
{
    /// <summary>
    /// Answers with the contents of a stream. A seekable stream is sent from its start and is
    /// left open, so the same stream can be sent again by a later request.
    /// </summary>
    public class StreamResponse : Response
    {
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = output =>
            {
                var stream = source();
                lock (stream)
                {
                    if (stream.CanSeek)
                    {
                        stream.Position = 0;
                    }

                    stream.CopyTo(output);
                }
            };
        }
    }
}
