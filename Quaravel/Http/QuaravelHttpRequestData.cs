/*
 * Bundles a request, whether it needs authentication, and the Async that receives its response.
 */
namespace Quaravel.Http
{
    internal struct QuaravelHttpRequestData
    {
        public HttpRequestData Request;
        public bool Authenticated;
        public Async<HttpResponseData> ResponseHandler;
    }
}
