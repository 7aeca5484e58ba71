using UnityEngine;
using System;
using System.Text;
using System.Net;
using System.Collections.Generic;
using CallbackType = System.Action<Quaravel.Http.HttpResponseData>;

using Quaravel.JSON;
using Quaravel.ThirdParty;

namespace Quaravel.Http
{
	/// <summary>
	/// Handles all Http-related operation.
	/// 
	/// All methods are thread-safe and can be called from multiple sources.
	/// Methods will internally schedule the request for a proper thread
	/// setting, thus reading back the data may need to be done on the main
	/// thread.
	/// </summary>
	internal class HttpRemote : IRemote
	{
		private string _hostname;
		private AccessToken _accessToken;
        private String _uriScheme = "https";
		/// <summary>
		/// Non-null only after EnableMessageAuthentication; authenticated calls are signed only
		/// then.
		/// </summary>
		private MessageAuthenticator _mac;
		/// <summary>
		/// One-time code from the server. It is cleared once used to sign a request and replaced
		/// from the next signed reply or a "security" fetch.
		/// </summary>
		private String _macNonce;

		/// <summary>
		/// True while one request is in flight; requests are sent strictly one at a time.
		/// </summary>
		private bool _processingRequest = false;

		private AbstractHttpRequest _http;
		private IThreadRunner _threadHelper;
		/// <summary>
		/// Pending requests, front first. Nonce fetches are pushed to the top so they run before
		/// the request waiting on them.
		/// </summary>
		DynamicQueue<QuaravelHttpRequestData> _httpQueue = new DynamicQueue<QuaravelHttpRequestData> ();

		public HttpRemote ( string pServerHostname, string pUriScheme )
		{
			_hostname = pServerHostname;
            _uriScheme = pUriScheme;
			RuntimeThreadHelper.Initialize ();
		}

		/// <summary>
		/// Gets a value indicating whether the remote has message authentication enabled.
		/// </summary>
		/// <value><c>true</c> if message authentication is enabled; otherwise, <c>false</c>.</value>
		public bool UseMessageAuthentication
		{
			get
			{
				return _mac != null;
			}
		}

		#region IThreadRunner injection

		internal IThreadRunner ThreadHelper
		{
			// Falls back to the shared helper created in the constructor unless one has been
			// injected.
			private get
			{
				if ( _threadHelper == null )
				{
					return RuntimeThreadHelper.Instance;
				}
				else
				{
					return _threadHelper;
				}
			}
			set
			{
				_threadHelper = value;
			}
		}

		#endregion

		#region AbstractHttpRequest injection

		internal AbstractHttpRequest HttpRequest
		{
			get
			{
				if ( _http == null )
				{
					_http = new DotNETHttpRequest ();
				}

				return _http;
			}

			set
			{
				// Disposes the old request object only when a different one replaces it, so
				// reassigning the same instance keeps it alive.
				if ( _http != null && _http != value )
				{
					_http.Dispose ();
				}
				_http = value;
			}
		}
		#endregion

        public void EnableMessageAuthentication ( String secretKey )
		{
			_mac = new MessageAuthenticator ( secretKey );
		}


		private void CompleteEntireQueue ( HttpResponseData pResponse )
		{
			// The count is taken up front, so only requests queued at this moment are completed.
			// Requests queued by their handlers during completion stay queued.
			int lItemCount = _httpQueue.Count;
			for ( int i = 0; i < lItemCount; i++ )
			{
				var lData = _httpQueue.Dequeue ();
				lData.ResponseHandler.Complete ( pResponse );
			}
		}

		/// <summary>
		/// Returns the base URL for the given endpoint.
		/// </summary>
		/// <returns>The endpoint URL.</returns>
		/// <param name="endpoint">The endpoint, minus the leading slash; e.g. 'resource'.</param>
		private string GetEndpointUrl ( string endpoint )
		{
			return string.Format ( "{0}://{1}/{2}", _uriScheme, _hostname, endpoint );
		}

		/// <summary>
		/// Makes the request URL given the endpoint and parameters.
		/// 
		/// This endpoint will also include the AccessToken and the ClientId
		/// as a matter of course.
		/// </summary>
		/// <returns>The request URL.</returns>
		/// <param name="endpoint">Endpoint.</param>
		/// <param name="parameters">Request parameters; may be null.</param>
		private string MakeRequestUrl ( string endpoint, Dictionary<string, string> parameters )
		{
			// Credentials are added first. A caller parameter named "client_id" or "access_token"
			// throws from Dictionary.Add when that credential is present.
			Dictionary<string, string> lParams = new Dictionary<string, string> ();

			if ( !string.IsNullOrEmpty ( ClientId ) )
			{
				lParams.Add ( "client_id", ClientId );
			}

			if ( AccessToken.IsValid )
			{
				lParams.Add ( "access_token", AccessToken.TokenString );
			}
			else
			{
				Debug.Log ( "Invalid accesstoken, not adding to request url" );
			}

			if ( parameters != null )
			{
				foreach ( var kvp in parameters )
				{
					lParams.Add ( kvp.Key, kvp.Value );
				}
			}

			return HttpUtility.MakeUrl ( GetEndpointUrl ( endpoint ), lParams );
		}

		private void UpdateNonce ( String newNonce )
		{
			_macNonce = newNonce;
		}

		#region remote settings
		/// <summary>
		/// Gets or sets the access token that will be used to identify and authenticate
		/// requests. Should generally be set before any requests are made.
		/// 
		/// Changing it mid-operation may lead to upredictable behaviour.
		/// </summary>
		/// <value>The access token.</value>
		public AccessToken AccessToken
		{
			get
			{
				return _accessToken;
			}
			set
			{
				_accessToken = value;
				// A nonce belongs to the token it was issued for, so changing the token drops it.
				// The next signed call will fetch a new one.
				_macNonce = null;
			}
		}

		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId
		{
			get;
			set;
		}
		#endregion

		#region public call implementations
		/// <summary>
		/// Fetch: sends an HTTP GET
		/// </summary>
		/// <returns>The async response.</returns>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		public Async<RemoteResponse> Fetch ( String endpoint )
		{
			return FetchInternal ( endpoint, false, null );
		}

		/// <summary>
		/// Fetch: sends an HTTP GET with the specified parameters.
		/// </summary>
		/// <returns>The async response.</returns>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		/// <param name="parameters">The endpoint parameters</param>
		public Async<RemoteResponse> Fetch ( string endpoint, Dictionary<string, string> parameters )
		{
			
			return FetchInternal ( endpoint, false, parameters );
		}

		/// <summary>
		/// Submit: sends an HTTP POST
		/// </summary>
		/// <returns>The async response.</returns>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		public Async<RemoteResponse> Submit ( string endpoint )
		{
			return Submit ( endpoint, null, null );
		}

		/// <summary>
		/// Submit the specified payload to an endpoint. Generally this will 
		/// be formatted into a JSON string, but can conceivably be anything
		/// </summary>
		/// <returns>The async response.</returns>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		/// <param name="payload">JSON payload to use as the request body, if any.</param>
		public Async<RemoteResponse> Submit ( string endpoint, JValue payload )
		{
			
			return Submit ( endpoint, payload, null );
		}

		/// <summary>
		/// Submit the specified parameters to an endpoint.
		/// </summary>
		/// <returns>The async response.</returns>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		/// <param name="parameters">The endpoint parameters</param>
		public Async<RemoteResponse> Submit ( string endpoint, Dictionary<string, string> parameters )
		{
			return Submit ( endpoint, null, parameters );
		}

		/// <summary>
		/// Submit the specified payload and parameters to an endpoint
		/// </summary>
		/// <returns>The async response.</returns>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		/// <param name="payload">JSON payload to use as the request body, if any.</param>
		/// <param name="parameters">The endpoint parameters</param>
		public Async<RemoteResponse> Submit ( string endpoint, JValue payload, Dictionary<string, string> parameters )
		{
			
			return SubmitInternal ( endpoint, false, payload, parameters );
		}
		/// <summary>
		/// Specialized version of Fetch to handle calls that must be authenticated.
		/// 
		/// Somewhat experimental convenience function, behaviour may change.
		/// </summary>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		public Async<RemoteResponse> FetchAuthenticated ( string endpoint )
		{
			return FetchInternal ( endpoint, true, null );
		}

		/// <summary>
		/// Specialized version of Fetch to handle calls that must be authenticated.
		/// 
		/// Somewhat experimental convenience function, behaviour may change.
		/// </summary>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		public Async<RemoteResponse> FetchAuthenticated ( string endpoint, Dictionary<string, string> parameters )
		{
			return FetchInternal ( endpoint, true, parameters );
		}

		/// <summary>
		/// Specialized version of Submit to handle calls that must be authenticated.
		/// 
		/// Somewhat experimental convenience function, behaviour may change.
		/// </summary>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		public Async<RemoteResponse> SubmitAuthenticated ( string endpoint )
		{
			return SubmitAuthenticated ( endpoint, null, null );
		}

		/// <summary>
		/// Specialized version of Submit to handle calls that must be authenticated.
		/// 
		/// Somewhat experimental convenience function, behaviour may change.
		/// </summary>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		/// <param name="payload">JSON payload to use as the request body, if any.</param>
		public Async<RemoteResponse> SubmitAuthenticated ( string endpoint, JValue payload )
		{
			return SubmitAuthenticated ( endpoint, payload, null );
		}

		/// <summary>
		/// Specialized version of Submit to handle calls that must be authenticated.
		/// 
		/// Somewhat experimental convenience function, behaviour may change.
		/// </summary>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		/// <param name="parameters">The endpoint parameters</param>
		public Async<RemoteResponse> SubmitAuthenticated ( string endpoint, Dictionary<string, string> parameters )
		{
			return SubmitAuthenticated ( endpoint, null, parameters );
		}

		/// <summary>
		/// Specialized version of Submit to handle calls that must be authenticated.
		/// 
		/// Somewhat experimental convenience function, behaviour may change.
		/// </summary>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		/// <param name="payload">JSON payload to use as the request body, if any.</param>
		/// <param name="parameters">The endpoint parameters</param>
		public Async<RemoteResponse> SubmitAuthenticated ( string endpoint, JValue payload, Dictionary<string, string> parameters )
		{
			return SubmitInternal ( endpoint, true, payload, parameters );
		}
		#endregion

		#region public call handling
		/// <summary>
		/// Common entry point for generic HTTP fetch functions.
		/// </summary>
		/// <returns>The async response.</returns>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		/// <param name="authenticate">Whether authentication should be forced.</param>
		/// <param name="parameters">(Optional) parameters. Can be null.</param>
		private Async<RemoteResponse> FetchInternal ( string endpoint, bool authenticate, Dictionary<string, string> parameters )
		{
			// Without a client id nothing is queued; the caller gets an already completed failed
			// response.
			if ( string.IsNullOrEmpty ( ClientId ) )
			{
				UnityEngine.Debug.LogError ( "No client ID set" );
				return Async.MakePrecompleted<RemoteResponse> ( new RemoteResponse ( RemoteResponse.Status.Failed ) );
			}
			var lUrl = MakeRequestUrl ( endpoint, parameters );
			var lHttpResult = QueueRequest ( lUrl, authenticate, null, null );
			// Starts sending only if nothing is in flight; otherwise the request waits its turn.
			ProcessNextRequestInQueue ();

			// Authenticated replies must pass the MAC check before conversion, and that check also
			// stores the next nonce.
			if ( authenticate )
			{
				return lHttpResult.Then ( w => AuthenticateAndProcessResponse ( w ) );
			}
			else
			{
				return lHttpResult.Then ( w => ConvertResponse ( w ) );
			}
		}

		/// <summary>
		/// Common entry point for generic HTTP submit functions.
		/// 
		/// NOTE: The body payload sent will always be a string. If a null payload is provided
		/// the no body will not be included in the outgoing request (and the request will be a GET)
		/// 
		/// If a payload is given a POST will be used.
		/// </summary>
		/// <returns>The async response.</returns>
		/// <param name="endpoint">The request endpoint, e.g. 'subscriber/login'</param>
		/// <param name="authenticate">Whether authentication should be forced.</param>
		/// <param name="payload">(Optional) The JValue to use as the payload</param>
		/// <param name="parameters">(Optional) The endpoint parameters</param>
		private Async<RemoteResponse> SubmitInternal ( string endpoint, bool authenticate, JValue payload, Dictionary<string, string> parameters )
		{

			if ( string.IsNullOrEmpty ( ClientId ) )
			{
				UnityEngine.Debug.LogError ( "No client ID set" );
				return Async.MakePrecompleted<RemoteResponse> ( new RemoteResponse ( RemoteResponse.Status.Failed ) );
			}

			var lUrl = MakeRequestUrl ( endpoint, parameters );
             
            Dictionary<string, string> lHeaders = new Dictionary<string, string>();
            // Only submits send this Accept header; fetches go out with no extra headers.
            lHeaders.Add("Accept", "application/json,image/jpeg,image/png,image/gif");

			Async<HttpResponseData> lHttpResult;
			if ( payload != null )
			{
				// The payload is sent as compact JSON text. The GET or POST choice is made later,
				// from whether a body exists.
				lHttpResult = QueueRequest ( lUrl, authenticate, payload.Format ( JValue.FormatMode.Compact ), lHeaders );
			}
			else
			{
				lHttpResult = QueueRequest ( lUrl, authenticate, null, lHeaders );
			}

			ProcessNextRequestInQueue ();

			if ( authenticate )
			{
				return lHttpResult.Then ( w => AuthenticateAndProcessResponse ( w ) );
			}
			else
			{
				return lHttpResult.Then ( w => ConvertResponse ( w ) );
			}
		}
		#endregion

		#region request handling

		private Async<HttpResponseData> QueueRequest ( string url, bool authenticated, string payload, Dictionary<string, string> headers )
		{
			HttpRequestData lReqData = new HttpRequestData ()
			{
				Url = url,
				Payload = payload,
				Headers = headers
			};

			var lQuaravelRequestData = new QuaravelHttpRequestData ()
			{
				Request = lReqData,
				Authenticated = authenticated,
				ResponseHandler = new Async<HttpResponseData> ()
			};

			_httpQueue.Enqueue ( lQuaravelRequestData );
			return lQuaravelRequestData.ResponseHandler;
		}

		/// <summary>
		/// Processes the next request in queue.
		/// </summary>
		private void ProcessNextRequestInQueue ()
		{
			// Does nothing while a request is in flight; FinishRequest calls this again when it
			// ends.
			if ( !_processingRequest && _httpQueue.Count > 0 )
			{
				QuaravelHttpRequestData lQuaravelRequestData = _httpQueue.Dequeue ();
				ProcessQueuedRequest ( lQuaravelRequestData );
			}
		}

		/// <summary>
		/// Called when a request is queued.
		/// 
		/// This function might trigger further system-level requests
		/// (a nonce request ahead of an authenticated one). The
		/// _processingRequest flag ensures we don't process any new
		/// requests until the current one has been properly finished.
		/// </summary>
		/// <param name="pQuaravelRequestData">P quaravel request data.</param>
		/// 
		private void ProcessQueuedRequest ( QuaravelHttpRequestData pQuaravelRequestData )
		{
			// flag off processing any more requests
			_processingRequest = true;

			// Requests marked authenticated go out unsigned when message authentication is off.
			if ( UseMessageAuthentication && pQuaravelRequestData.Authenticated )
			{
				if ( _macNonce == null )
				{
					// We want to authenticate this request but don't have the 
					// shared nonce...

					if ( Connect.EnableDebugLogging )
					{
						UnityEngine.Debug.Log ( "Want to send authenticated request but have no nonce; requesting new one" );
					}

					// Add the request we prevented from firing back at the 
					// top of the queue so it is the first item after one 
					// complete
					_httpQueue.EnqueueAtTop ( pQuaravelRequestData );
					
					Async<HttpResponseData> lNonceResponseHandler = new Async<HttpResponseData> ();
					// queue a callback to update the nonce as soon as we
					// retrieve it
					lNonceResponseHandler.Wait ( pResponse =>
					{
						HandleNonceResponse ( pResponse );
					} );

					// queue a request for a new nonce AHEAD of our currently
					// desired request (hence this being enqueued first)
					QuaravelHttpRequestData lNonceRequest = new QuaravelHttpRequestData ()
					{
						Authenticated = false,
						Request = new HttpRequestData ()
						{
							Url = MakeRequestUrl ( "security", null ),
							Method = HttpRequestData.RequestMethod.GET
						},
						ResponseHandler = lNonceResponseHandler
					};
					
					// queue it at the top; this is then followed by the original request
					_httpQueue.EnqueueAtTop ( lNonceRequest );

					// Cleared so the nonce request just queued can start now instead of stalling
					// the queue.
					_processingRequest = false;
					ProcessNextRequestInQueue ();

					// stop processing this request until we have the nonce -
					// the next request to be processed will that new nonce request.

					// not doing this leads to the initial request randomly 
					// failing sometimes, since it will race the nonce request,
					// possibly reaching the server before it, causing an auth
					// failure/mismatch error
					return;
				}
				else
				{
					string lMac;
					if ( pQuaravelRequestData.Request.Payload != null )
					{
						lMac = _mac.GenerateMAC ( _accessToken.TokenString, _macNonce, pQuaravelRequestData.Request.Payload );
					}
					else
					{
						lMac = _mac.GenerateMAC ( _accessToken.TokenString, _macNonce );
					}

					// A null MAC sends the request without the header, and the nonce is still
					// discarded.
					if ( lMac != null )
					{
						if ( pQuaravelRequestData.Request.Headers == null )
						{
							pQuaravelRequestData.Request.Headers = new Dictionary<string, string> ();
						}

						// The header carries the nonce and the MAC joined by a colon.
						pQuaravelRequestData.Request.Headers["X-Quaravel-Mac"] = string.Format ( "{0}:{1}", _macNonce, lMac );
					}

					// clear the nonce so we don't use it again, though we
					// may retrieve a new one for the next request
					_macNonce = null;
				}
			}

			// The method is decided here from the body and overrides any method set earlier. A
			// request with a body becomes a JSON POST; one without becomes a GET.
			if ( pQuaravelRequestData.Request.PayloadBytes != null )
			{
				if ( pQuaravelRequestData.Request.Headers == null )
				{
					pQuaravelRequestData.Request.Headers = new Dictionary<string, string> ();
				}

				pQuaravelRequestData.Request.Headers["Content-Type"] = "application/json";

				pQuaravelRequestData.Request.Method = HttpRequestData.RequestMethod.POST;
			}
			else
			{
				pQuaravelRequestData.Request.Method = HttpRequestData.RequestMethod.GET;
			}
			
			LogDebugInfo ( ref pQuaravelRequestData.Request );

			// The response callback may come on another thread. Finishing is moved to the main
			// thread so the queue and the flag are only changed there.
			HttpRequest.GetResponse ( pQuaravelRequestData.Request ).Wait ( response =>
			{
				ThreadHelper.QueueOnMainThread ( () =>
				{
					if ( response.StatusCode != HttpStatusCode.OK )
					{
						LogError ( ref response );
					}

					FinishRequest ( pQuaravelRequestData, response );
				} );
			} );
		}

		private void HandleNonceResponse ( HttpResponseData pResponseData )
		{
			if ( pResponseData.StatusCode == HttpStatusCode.OK )
			{
				string lNonce;
				// The nonce reply must itself be signed. On a mismatch every queued request,
				// including the one waiting for this nonce, completes with Conflict.
				if ( _mac.Authenticate ( pResponseData, _accessToken.TokenString, out lNonce ) )
				{
					UpdateNonce ( lNonce );
				}
				else
				{
					UpdateNonce ( null );
					UnityEngine.Debug.LogError ( "Unity SDK Client Detected a MAC mismatch" );

					// Complete the whole queue so the SDK can log out
					// and log in again for a new access token
					CompleteEntireQueue ( new HttpResponseData ( HttpStatusCode.Conflict, pResponseData.Url, "Unity SDK Client Detected a MAC mismatch", pResponseData.Headers ) );
				}
			}
			else
			{
				// On a non-OK status the nonce stays null. The request waiting at the front of the
				// queue completes with this failed response.
				UnityEngine.Debug.LogError ( "Problem starting authentication. Status:" + pResponseData.StatusCode.ToString () + ". Payload:" + pResponseData.Payload );
				_httpQueue.Dequeue ().ResponseHandler.Complete ( pResponseData );
			}
		}

		private RemoteResponse AuthenticateAndProcessResponse ( HttpResponseData pResponse )
		{
			// A non-OK reply fails without a MAC check and leaves the nonce null, so the next
			// signed call fetches a new one.
			if ( pResponse.StatusCode != HttpStatusCode.OK )
			{
				return new RemoteResponse ( RemoteResponse.Status.Failed );
			}

			if ( UseMessageAuthentication )
			{
				// this is authentication for generic, every-day messages
				string lNextNonce;
				if ( !_mac.Authenticate ( pResponse, _accessToken.TokenString, out lNextNonce ) )
				{
					return new RemoteResponse ( RemoteResponse.Status.Failed );
				}

				// Each signed reply carries the next nonce. Back-to-back authenticated calls can
				// then skip a separate "security" fetch.
				UpdateNonce ( lNextNonce );
			}

			return ConvertResponse ( pResponse );
		}

		private void FinishRequest ( QuaravelHttpRequestData pQuaravelRequestData, HttpResponseData pHttpResponse )
		{
			// The flag is cleared before completing, so handlers that queue new calls can start
			// them right away. The call on the next line then picks up whatever is still waiting.
			_processingRequest = false;
			pQuaravelRequestData.ResponseHandler.Complete ( pHttpResponse );
			ProcessNextRequestInQueue ();
		}


		#endregion

		#region processing responses
		private RemoteResponse ConvertResponse ( HttpResponseData pHttpResponse )
		{
			string lContentType = pHttpResponse.GetHeaderValue ( "Content-Type", true );

			if ( pHttpResponse.StatusCode == HttpStatusCode.OK )
			{
				if ( !string.IsNullOrEmpty ( lContentType ) && lContentType.StartsWith ( "image/" ) )
				{
					TextureContainer lContainer = null;
					int lWidth = 0;
					int lHeight = 0;
                    // Image replies get their own copy of the headers.
                    System.Collections.Generic.Dictionary<string, string> headers = new System.Collections.Generic.Dictionary<string, string>(pHttpResponse.Headers);

					if ( pHttpResponse.PayloadBytes != null && UniGif.IsGifImage ( pHttpResponse.PayloadBytes ) )
					{
						int lFrameCount;
						var lTextures = UniGif.GetTextureList ( pHttpResponse.PayloadBytes, out lFrameCount, out lWidth, out lHeight, FilterMode.Bilinear, TextureWrapMode.Clamp, false );

						List<TextureContainer.AnimationFrame> lFrames = new List<TextureContainer.AnimationFrame> ();

						if ( lTextures != null && lTextures.Count > 0 )
						{
							// Only the first GIF frame is kept and compressed; the other frames
							// are destroyed. The container ends up holding one frame, sized to the
							// GIF.
							lTextures[0].texture2d.Compress ( false );
							lFrames.Add ( new TextureContainer.AnimationFrame ( lTextures[0].texture2d, lTextures[0].delaySec ) );
							
							for ( int i = 1; i < lTextures.Count; i++)
							{
								UnityEngine.Object.Destroy ( lTextures[i].texture2d );
							}
						}
						
						lContainer = new TextureContainer ( lFrames, lWidth, lHeight );
                        
					}
					else
					{
						// The 2x2 size is a placeholder; LoadImage resizes the texture to the
						// decoded image.
						Texture2D lTempTexture = new Texture2D ( 2, 2, TextureFormat.RGB565, false );
						lTempTexture.LoadImage ( pHttpResponse.PayloadBytes );
						lWidth = lTempTexture.width;
						lHeight = lTempTexture.height;

						// If lTempTexture is not readable, texture compress wont work
						lTempTexture.Compress ( false );

					 	lContainer = new TextureContainer ( lTempTexture, lWidth, lHeight );
					}

					return new RemoteResponse ( RemoteResponse.Status.Success, lContainer, headers );
				}
				else if ( !string.IsNullOrEmpty ( pHttpResponse.Payload ) )
				{
					// handle text
					return new RemoteResponse ( RemoteResponse.Status.Success, pHttpResponse.Payload, pHttpResponse.Headers );
				}
				else
				{
					return new RemoteResponse ( RemoteResponse.Status.Success, pHttpResponse.Headers );
				}
			}
			else
			{
				// hack, sends back {"message": "<title>504 Gateway Time-Out</title>", "status": "504"}
				if ( !string.IsNullOrEmpty ( lContentType ) && lContentType == "text/html" && pHttpResponse.PayloadBytes != null )
				{
					// Quotes are removed so the HTML body can be wrapped in a JSON string. The
					// status is written by name, e.g. "GatewayTimeout".
					var lErrorMessage = pHttpResponse.Payload.Replace ( "\"", string.Empty );
					lErrorMessage = "{\"error\":\"" + lErrorMessage + "\", \"status\":\"" + pHttpResponse.StatusCode.ToString () + "\"}";
					return new RemoteResponse ( RemoteResponse.Status.Failed, lErrorMessage );
				}
				else
				{
					return new RemoteResponse ( RemoteResponse.Status.Failed );
				}
			}
		}
		#endregion

		#region debug logging
		private static string MaskAccessToken ( string pUrl )
		{
			if ( string.IsNullOrEmpty ( pUrl ) )
			{
				return pUrl;
			}

			// Replaces the token value up to the next '&' with "***" before the URL is logged.
			return System.Text.RegularExpressions.Regex.Replace ( pUrl, "(access_token=)[^&]*", "$1***" );
		}

		private static void LogDebugInfo ( ref HttpRequestData pRequestData )
		{
			if ( Connect.EnableDebugLogging )
			{
				var lSB = new StringBuilder ();
				lSB.Append ( "HTTP REQUEST " ).Append ( pRequestData.Method.ToString () + " " ).Append ( MaskAccessToken ( pRequestData.Url ) ).AppendLine ();
				if ( pRequestData.Headers != null )
				{
					foreach ( var header in pRequestData.Headers )
					{
						lSB.AppendFormat ( "{0}: {1}\n", header.Key, header.Value );
					}
				}

				if ( pRequestData.PayloadBytes != null )
				{
						lSB.AppendLine ( pRequestData.Payload );
				}

				UnityEngine.Debug.Log ( lSB.ToString () );
			}
		}

		private static void LogError ( ref HttpResponseData pResponse )
		{
			string lError;

			// A 404 for an avatar is expected often, so it is logged as plain info and only when
			// debug logging is on.
			if ( !string.IsNullOrEmpty ( pResponse.Url ) &&
				pResponse.Url.Contains ( "resource/subscriber/avatar/" ) &&
				pResponse.StatusCode == HttpStatusCode.NotFound )
			{
				// you'll see this a lot, so just silently ignore it if debug logging is off!
				if ( Connect.EnableDebugLogging )
				{
					lError = string.Format ( "HTTP RESPONSE: {0} {1} - Resource has no avatar. URL:{2} \n({3})", ( int ) pResponse.StatusCode, pResponse.StatusCode.ToString (), MaskAccessToken ( pResponse.Url ), pResponse.PayloadBytes == null ? string.Empty : pResponse.Payload );

					UnityEngine.Debug.Log ( lError );
				}
			}
			else
			{
				lError = string.Format ( "HTTP RESPONSE: {0} {1}. URL:{2} \n({3})", ( int ) pResponse.StatusCode, pResponse.StatusCode.ToString (), MaskAccessToken ( pResponse.Url ), pResponse.PayloadBytes == null ? string.Empty : pResponse.Payload );

				UnityEngine.Debug.LogError ( lError );
			}
		}
		#endregion

	}
}
