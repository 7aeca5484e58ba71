/*
 * Value type carrying what is needed to send one HTTP request: method, URL, optional body and
 * optional headers. The body is stored only as bytes, and Payload is a UTF-8 string view over
 * them.
 */
using System.Collections.Generic;
using System.Text;

namespace Quaravel.Http
{
    /// <summary>Request Data for a HTTP request</summary>
    struct HttpRequestData
    {
        private RequestMethod _method;
        private string _url;
        private byte[] _payloadBytes;
        /// <summary>
        /// Copies of this struct share the same dictionary object, so a header added through one
        /// copy is seen by all of them.
        /// </summary>
        private Dictionary<string, string> _headers;
        
        public RequestMethod Method
        {
            get
            {
                return _method;
            }
            set
            {
                _method = value;
            }
        }
        
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;                    
            }
        }
        
        /// <summary>
        /// Setting null or an empty string clears the body, so no request stream is written when
        /// the request is sent.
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
            set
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
            set
            {
                _payloadBytes = value;
            }
        }
        public Dictionary<string,string> Headers
        {
            get
            {
                return _headers;
            }
            set
            {
                _headers = value;
            }
        }
        
        /// <summary>Request method enumeration</summary>
        public enum RequestMethod
        {
            /// <summary>
            /// The names are sent as the HTTP method through ToString.
            /// </summary>
            GET,
            HEAD,
            POST
        }
    }
}
