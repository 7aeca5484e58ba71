/*
 * Result of one HTTP call, read-only to callers: status code, URL, body bytes and response
 * headers, with the body also readable as UTF-8 text. The string constructor serves locally built
 * error responses and the byte constructor serves data read from the server. GetHeaderValue looks
 * a header up in the stored dictionary, with optional case folding.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace Quaravel.Http
{
    /// <summary>Response data for a HTTP request</summary>
    struct HttpResponseData
    {
        private HttpStatusCode _statusCode;
        private byte[] _payloadBytes;
        private string _url;
        private Dictionary<string, string> _headers;
        
        public HttpResponseData(HttpStatusCode pStatusCode, string pUrl, string pPayload = null, Dictionary<string, string> pHeaders = null)
        {
            _statusCode = pStatusCode;
            _url = pUrl;
            _headers = pHeaders;
            // Every field must be assigned before the Payload setter runs, because a struct
            // constructor cannot use its members until all fields are set. Null or empty text
            // leaves the body null.
            _payloadBytes = null;
            Payload = pPayload;
        }
        
        public HttpResponseData(HttpStatusCode pStatusCode, string pUrl, byte[] pPayload, Dictionary<string, string> pHeaders = null)
        {
            _statusCode = pStatusCode;
            _url = pUrl;
            _headers = pHeaders;
            // The array is kept by reference, and null is stored as given.
            _payloadBytes = pPayload;
        }
        
        public HttpStatusCode StatusCode
        {
            get
            {
                return _statusCode;
            }
        }

        /// <summary>
        /// Decodes as UTF-8 on each read. A null body gives null, and an empty array gives an empty
        /// string.
        /// </summary>
        public string Payload
        {
            get
            {
                if(_payloadBytes != null)
                {
                    return Encoding.UTF8.GetString(_payloadBytes);   
                }
                return null;
            }
            private set
            {
                if(!string.IsNullOrEmpty(value))
                {
                    _payloadBytes = Encoding.UTF8.GetBytes(value);   
                }
                else
                {
                    _payloadBytes = null;
                }
            }
        }    
        
        public byte[] PayloadBytes
        {
            get
            {
                return _payloadBytes;
            }
            private set
            {
                _payloadBytes = value;
            }
        }
        
        public string Url
        {
            get
            {
                return _url;
            }
        }
        
        public Dictionary<string, string> Headers
        {
            get
            {
                return _headers;
            }
        }
    }
    
    internal static class HttpResponseDataExtensions
    {
        /// <summary>
        /// Returns the first matching value. It returns null when there are no headers, the key is
        /// null or empty, or nothing matches. Example: with pIgnoreCase true, the key
        /// "content-type" matches a stored "Content-Type".
        /// </summary>
        public static string GetHeaderValue(this HttpResponseData pResponseData, string pKey, bool pIgnoreCase)
        {
            if(pResponseData.Headers == null)
            {
                return null;
            }
            
            if(string.IsNullOrEmpty(pKey))
            {
                return null;
            }
            
            foreach(KeyValuePair<string, string> header in pResponseData.Headers)
            {
                if(pIgnoreCase)
                {
                    if(header.Key.ToUpper() == pKey.ToUpper())
                    {
                        return header.Value;
                    }
                }
                else if(header.Key == pKey)
                {
                    return header.Value;
                }
             }
             return null;
        }
    }
}
