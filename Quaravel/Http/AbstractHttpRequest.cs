/*
 * Base for HTTP back ends that turn request data into an Async response and can be disposed.
 */
using System;

namespace Quaravel.Http
{
    /// <summary>Abstract static HTTP request</summary>
    abstract class AbstractHttpRequest : IHttpRequest, IDisposable
    {
        public abstract void Dispose();

        public abstract Async<HttpResponseData> GetResponse(HttpRequestData pRequestData);
    }
}
