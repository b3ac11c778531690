// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
namespace Nancy
{
    /// <summary>
    /// The HTTP status codes the modules answer with.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        NoContent = 204,
        NotModified = 304,
        NotFound = 404,
        Conflict = 409,
        InternalServerError = 500
    }
}
