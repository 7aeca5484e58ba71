/*
 * Abstracts an HTTP call that turns request data into an awaitable response.
 */
namespace Quaravel.Http
{
    internal interface IHttpRequest
    {
        Async<HttpResponseData> GetResponse(HttpRequestData pRequestData);
    }
}
