// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using Newtonsoft.Json;

namespace Nancy
{
    /// <summary>
    /// The module's Response property: builds text and JSON responses.
    /// </summary>
    public class ResponseFormatter
    {
        public Response AsText(string contents, string contentType = "text/plain")
        {
            return new Response
            {
                ContentType = contentType + "; charset=utf-8",
                Contents = Response.TextContents(contents)
            };
        }

        public Response AsJson<TModel>(TModel model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return new Response
            {
                StatusCode = statusCode,
                ContentType = "application/json; charset=utf-8",
                Contents = Response.TextContents(JsonConvert.SerializeObject(model))
            };
        }
    }
}
