/*
 * Sends HTTP requests with HttpWebRequest and reports each outcome through the returned Async
 * instead of throwing to the caller. GetResponse builds the request, writes its body
 * synchronously, starts BeginGetResponse with FinishRequest as the callback, and registers a
 * thread-pool wait that aborts the request after the timeout. FinishRequest reads the status, body
 * and headers from the response, or from the error response of a WebException, and completes the
 * Async. Construction hooks a certificate check into the process-wide ServicePointManager, and
 * Dispose unhooks it.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Quaravel.Http
{
    
    /// <summary>Simple Http implementation using .net</summary>
    sealed class DotNETHttpRequest : AbstractHttpRequest
    {
        /// <summary>
        /// Shared between GetResponse and the timeout callback. Each field is cleared when used so
        /// that Abort or Unregister runs once.
        /// </summary>
        private class TimeOutInfo
        {
            public HttpWebRequest Request;
            public RegisteredWaitHandle TimeOutHandle;
            public WaitHandle RequestWaitHandle;
        }
        
        /// <summary>
        /// Passed as AsyncState to BeginGetResponse so FinishRequest can end the right request and
        /// complete the right Async.
        /// </summary>
        private class RequestState
        {
            public HttpWebRequest Request;
            public Async<HttpResponseData> ResponseHandler;
        }
        
        /// <summary>
        /// 30000 ms is 30 s, counted from the wait registration that follows BeginGetResponse.
        /// </summary>
        private const int TimeOutInMilliseconds = 30000;

        /// <summary>
        /// ServerCertificateValidationCallback is static, so this handler covers every HTTPS
        /// request in the process until Dispose removes it. Each instance adds its own handler.
        /// </summary>
        public DotNETHttpRequest()
        {
            // Validate SSL certificates of the servers
            ServicePointManager.ServerCertificateValidationCallback += ValidateSSLCertificate;
        }

        public override void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback -= ValidateSSLCertificate;
        }
        
        /// <summary>
        /// Accepts a server certificate only when the platform reports no SSL policy errors at all.
        /// </summary>
        private bool ValidateSSLCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public override Async<HttpResponseData> GetResponse(HttpRequestData pRequestData)
        {
            Async<HttpResponseData> responseHandler = new Async<HttpResponseData>();
            
            try
            {
                HttpWebRequest request = CreateRequestWithData(pRequestData);
                RequestState state = new RequestState()
                {
                    Request = request,
                    ResponseHandler = responseHandler
                };
                
                // Callback
                IAsyncResult pResult = request.BeginGetResponse(FinishRequest, state);
                
                // Set timeout for the request
                TimeOutInfo timeOutState = new TimeOutInfo();
                timeOutState.Request = request;
                timeOutState.RequestWaitHandle = pResult.AsyncWaitHandle;
                // executeOnlyOnce is true, so TimeoutCallback runs a single time: after 30 s with
                // timedOut true, or earlier with false when completion signals the wait handle.
                timeOutState.TimeOutHandle = ThreadPool.RegisterWaitForSingleObject(pResult.AsyncWaitHandle, TimeoutCallback, timeOutState, TimeOutInMilliseconds, true);
            }
            catch (Exception pException)
            {
                // Failures while building the request complete the Async at once with 400 and the
                // exception message. Examples are an invalid URL, a failed body write, or a bad
                // Content-Length value.
                responseHandler.Complete(new HttpResponseData(HttpStatusCode.BadRequest, pRequestData.Url, pException.Message));
            }
            return responseHandler;
        }
        
        private void FinishRequest(IAsyncResult pResult)
        {
            RequestState state = pResult.AsyncState as RequestState;
            
            try
            {
                HttpStatusCode statusCode;
                byte[] payloadBytes;
                Dictionary<string, string> headers;                                    
                // The response is disposed after its data has been copied out and before the Async
                // is completed.
                using (HttpWebResponse response = (state.Request.EndGetResponse(pResult) as HttpWebResponse))
                {
                    ExtractDataFromResponse(pResult, response, out statusCode, out payloadBytes, out headers);                    
                }
                    
                state.ResponseHandler.Complete(new HttpResponseData(statusCode, state.Request.RequestUri.AbsoluteUri, payloadBytes, headers));
            }
            catch(WebException pWebException)
            {
                // Defaults for a WebException that has no usable response: 400, no headers and no
                // body.
                byte[] payloadBytes = null;
                Dictionary<string, string> headers = null;
                HttpStatusCode statusCode = HttpStatusCode.BadRequest;
                
                // HTTP error statuses such as 404 arrive with a response, and its real status,
                // body and headers replace the defaults.
                using (HttpWebResponse response = (pWebException.Response as HttpWebResponse))
                {
                    if(response != null)
                    {
                        ExtractDataFromResponse(pResult, response, out statusCode, out payloadBytes, out headers);
                    }
                }
                
                // The exception message becomes the body only when the server sent none, so a
                // server's error body is kept. Example: a request aborted by TimeOut has no
                // response, so the message becomes the body, and if it reads "Aborted." the status
                // becomes RequestTimeout.
                if((payloadBytes == null) || ((payloadBytes != null) && (payloadBytes.Length == 0)))
                {
                    if(!string.IsNullOrEmpty(pWebException.Message))
                    {
                        payloadBytes = System.Text.Encoding.UTF8.GetBytes(pWebException.Message);
                        if(pWebException.Message == "Aborted.")
                        {
                            statusCode = HttpStatusCode.RequestTimeout;
                        }
                    }
                }
            
                state.ResponseHandler.Complete(new HttpResponseData(statusCode, state.Request.RequestUri.AbsoluteUri, payloadBytes, headers));
            }
            catch(Exception pException)
            {
                // Any other failure, including one raised while reading the response, is reported
                // as 400 with the message.
                state.ResponseHandler.Complete(new HttpResponseData(HttpStatusCode.BadRequest, state.Request.RequestUri.AbsoluteUri, pException.Message));
            }
        }
        
        private static void ExtractDataFromResponse(
            IAsyncResult pResult, HttpWebResponse pResponse, 
            out HttpStatusCode pStatus, out byte[] pPayloadBytes, out Dictionary<string, string> pHeaders)
        {            
            // pStatus starts as OK and is replaced with the real status after the body and headers
            // have been read.
            pStatus = HttpStatusCode.OK;
            pPayloadBytes = null;
            pHeaders = null;
            
            // Extract response data
            using(Stream stream = pResponse.GetResponseStream())
            {
                using(MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    byte[] buffer = new byte[1024];
                    // Copies the stream in 1 KB chunks until Read returns 0, which marks the end
                    // of the stream. The final zero-length Write adds nothing.
                    do
                    {
                        count = stream.Read(buffer, 0, buffer.Length);
                        memory.Write(buffer, 0, count);
                    }
                    while (count > 0);
                    pPayloadBytes = memory.ToArray();
                }
            }
            pHeaders = GetHeaderDictionary(pResponse);
            pStatus = pResponse.StatusCode;
        }
        
        private HttpWebRequest CreateRequestWithData(HttpRequestData pRequestData)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create (new Uri(UnityEngine.WWW.Redirect(pRequestData.Url)));
            // The RequestMethod names are the HTTP verbs, so ToString yields GET, HEAD or POST.
            request.Method = pRequestData.Method.ToString();
            
            if(pRequestData.Headers != null)
            {
                foreach(KeyValuePair<string,string> header in pRequestData.Headers)
                {
                    // Restricted headers cannot be added to Headers directly, so they are routed
                    // to the typed request properties.
                    if(WebHeaderCollection.IsRestricted(header.Key))
                    {
                        SetRestrictedHttpHeader(request, header.Key, header.Value);
                    }
                    else
                    {
                        // Add is used for a new name and Set for an existing one, so a header
                        // already present is replaced instead of getting a second value.
                        if(request.Headers.Get(header.Key) == null)
                        {
                            request.Headers.Add(header.Key, header.Value);
                        }
                        else
                        {
                            request.Headers.Set(header.Key, header.Value);
                        }
                    }
                }
            }
            
            // The body is written synchronously before BeginGetResponse, so upload time is not
            // covered by the 30 s timeout.
            if(pRequestData.PayloadBytes != null)
            {
                using(Stream stream = request.GetRequestStream())
                {
                    byte[] payloadBytes = pRequestData.PayloadBytes;
                    stream.Write(payloadBytes, 0, payloadBytes.Length);
                }
            }
            return request;
        }
        
        /// <summary>
        /// Adapter with the WaitOrTimerCallback signature that RegisterWaitForSingleObject
        /// requires.
        /// </summary>
        private static void TimeoutCallback(object state, bool timedOut)
        {
            TimeOut(state as TimeOutInfo, timedOut);
        }
        
        private static void TimeOut(TimeOutInfo pTimeOutInfo, bool pTimedOut)
        {
            // On timeout the request is aborted, which makes EndGetResponse in FinishRequest fail
            // with a WebException. On completion the wait registration is released instead.
            if(pTimedOut)
            {
                if(pTimeOutInfo.Request != null)
                {
                    HttpWebRequest request = pTimeOutInfo.Request;
                    // Cleared before aborting, so a repeated call finds null and does nothing.
                    pTimeOutInfo.Request = null;
                    
                    request.Abort();    
                }
            }
            else
            {
                if(pTimeOutInfo.TimeOutHandle != null)
                {
                    RegisteredWaitHandle handle = pTimeOutInfo.TimeOutHandle;                
                    pTimeOutInfo.TimeOutHandle = null;
                    handle.Unregister(null);              
                }
            }
        }
        
        /// <summary>
        /// Copies the headers into a plain dictionary keyed by each name as the response reports
        /// it, for HttpResponseData.
        /// </summary>
        private static Dictionary<string, string> GetHeaderDictionary(HttpWebResponse pResponse)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            foreach(string key in pResponse.Headers.AllKeys)
            {
                string value = pResponse.Headers[key];
                headers.Add(key, value);
            }
            return headers;            
        }
        
        
        private static void SetRestrictedHttpHeader(HttpWebRequest pRequest, string pHeaderName, string pValue)
        {
            // Matching ignores case because the name is lower-cased first. Example:
            // "Content-Length" with "12" sets ContentLength to 12, while "abc" makes
            // Convert.ToInt64 throw, and GetResponse turns that into a 400 response.
            switch (pHeaderName.ToLower())
            {
                case "accept":
                    pRequest.Accept = pValue;
                break;
                
                case "connection":
                    pRequest.Connection = pValue;
                break;
                
                case "content-length":
                    pRequest.ContentLength = Convert.ToInt64(pValue);
                break;
                
                case "content-type":
                    pRequest.ContentType = pValue;
                break;
                
                case "expect":
                    pRequest.Expect = pValue;
                break;
                
                case "if-modified-since":
                    pRequest.IfModifiedSince = Convert.ToDateTime(pValue);
                break;
                  
                case "referer":
                    pRequest.Referer = pValue;
                break;
                
                case "transfer-encoding":
                    pRequest.TransferEncoding = pValue;
                break;
                
                case "user-agent":
                    pRequest.UserAgent = pValue;
                break;
                
                case "proxy-connection":
                    // The value is used as a proxy address, not sent as a header.
                    pRequest.Proxy = new WebProxy(pValue);
                break;
                
                default:
                    // A restricted header not listed above is dropped after a console message, and
                    // the request goes out without it.
                    Console.WriteLine("DotNETHttpRequest.cs; (Error): Could not set restricted header: " + pHeaderName + "!");
                break;
            }
        }        
    }
}
