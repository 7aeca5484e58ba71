using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Quaravel.Localisation.MiniJSON;

namespace Quaravel.Localisation {
	public sealed class ServerConnectionRuntime : MonoBehaviour {
		private string _server;
		private string _port;
		private string _applicationName;
		private bool _isSSL;
		private bool _verboseLogging = false;

		/// <summary>
		/// pPort is used only when pIsSSL is false.
		/// </summary>
		public void Initialize( string pServer, string pPort, bool pIsSSL, string pApplicationName, bool pVerboseLogging = false ) {
			_server = pServer;
			_port = pPort;
			_isSSL = pIsSSL;
			_applicationName = pApplicationName;

			_verboseLogging = pVerboseLogging;
			if( _verboseLogging ) {
				Debug.Log( "(Localisation) Created a server connection instance to " + pServer + ":" + pPort + ", application name: " + _applicationName );
			}
		}

		/// <summary>
		/// A missing success callback is reported to the failure callback with code -1, and a
		/// missing failure callback is only logged; in both cases no request is made.
		/// </summary>
		public void GetLanguage( Action<string> pSuccessCallback, Action<int, string> pFailureCallback, string pLanguageCode, int pCurrentLanguageVersion ) {
			if( pSuccessCallback == null ) {
				Debug.LogError( "(Localisation) Callback is null. You need a success callback to handle success." );
				if( pFailureCallback != null ) {
					pFailureCallback( -1, "Callback is null. You need a success callback to handle success." );
				}
				return;
			}
			
			if( pFailureCallback == null ) {
				Debug.LogError( "(Localisation) Callback is null. You need a failure callback to handle errors." );
				return;
			}

			// With SSL the port is left out so the protocol's default applies; without it the URL
			// reads protocol, server, colon and port, then the path.
			string protocol = _isSSL ? "https://" : "http://";
			StringBuilder requestURL = new StringBuilder( protocol );
			requestURL.Append( _server );
			if( !_isSSL ) {
				requestURL.Append( ":" );
				requestURL.Append( _port );
			}
			requestURL.Append( "/Localisation/app/" );
			requestURL.Append( _applicationName );
			// An empty code leaves the request at application level with no version query. A
			// version of 2 appends a version query of 2, while a negative version, as
			// LanguageVersionController passes, adds nothing.
			if( !string.IsNullOrEmpty( pLanguageCode ) ) {
				requestURL.Append( "/" );
				requestURL.Append( pLanguageCode );
				if( pCurrentLanguageVersion >= 0 ) {
					requestURL.Append( "?version=" );
					requestURL.Append( pCurrentLanguageVersion.ToString() );
				}
			}

			if( _verboseLogging ) {
				Debug.Log( "(Localisation) Request URL: " + requestURL.ToString() );
			}

			StartCoroutine( DownloadLanguage( new WWW( requestURL.ToString() ), pSuccessCallback, pFailureCallback ) );
		}
		
		/// <summary>
		/// Has the same callback checks and URL shape as GetLanguage, with an extra last segment
		/// placed before the application name.
		/// </summary>
		public void GetLatestUnapprovedLanguage( Action<string> pSuccessCallback, Action<int, string> pFailureCallback, string pLanguageCode, int pCurrentLanguageVersion ) {
			if( pSuccessCallback == null ) {
				Debug.LogError( "(Localisation) Callback is null. You need a success callback to handle success." );
				if( pFailureCallback != null ) {
					pFailureCallback( -1, "Callback is null. You need a success callback to handle success." );
				}
				return;
			}
			
			if( pFailureCallback == null ) {
				Debug.LogError( "(Localisation) Callback is null. You need a failure callback to handle errors." );
				return;
			}

			string protocol = _isSSL ? "https://" : "http://";
			StringBuilder requestURL = new StringBuilder( protocol );
			requestURL.Append( _server );
			if( !_isSSL ) {
				requestURL.Append( ":" );
				requestURL.Append( _port );
			}
			requestURL.Append( "/Localisation/app/last/" );
			requestURL.Append( _applicationName );
			if( !string.IsNullOrEmpty( pLanguageCode ) ) {
				requestURL.Append( "/" );
				requestURL.Append( pLanguageCode );
				if( pCurrentLanguageVersion >= 0 ) {
					requestURL.Append( "?version=" );
					requestURL.Append( pCurrentLanguageVersion.ToString() );
				}
			}

			if( _verboseLogging ) {
				Debug.Log( "(Localisation) Request URL: " + requestURL.ToString() );
			}

			StartCoroutine( DownloadLanguage( new WWW( requestURL.ToString() ), pSuccessCallback, pFailureCallback ) );
		}

		/// <summary>
		/// This URL takes no language code or version.
		/// </summary>
		public void GetAvailableLanguages( Action<IList<AvailableLanguageData>> pSuccessCallback, Action<int, string> pFailureCallback ) {
			if( pSuccessCallback == null ) {
				Debug.LogError( "(Localisation) Callback is null. You need a success callback to handle success." );
				if( pFailureCallback != null ) {
					pFailureCallback( -1, "Callback is null. You need a success callback to handle success." );
				}
				return;
			}
			
			if( pFailureCallback == null ) {
				Debug.LogError( "(Localisation) Callback is null. You need a failure callback to handle errors." );
				return;
			}

			string protocol = _isSSL ? "https://" : "http://";
			StringBuilder requestURL = new StringBuilder( protocol );
			requestURL.Append( _server );
			if( !_isSSL ) {
				requestURL.Append( ":" );
				requestURL.Append( _port );
			}
			requestURL.Append( "/Localisation/lang/available/" );
			requestURL.Append( _applicationName );

			if( _verboseLogging ) {
				Debug.Log( "(Localisation) Request URL: " + requestURL.ToString() );
			}

			StartCoroutine( DownloadAvailableLanguages( new WWW( requestURL.ToString() ), pSuccessCallback, pFailureCallback ) );
		}

		/// <summary>
		/// Yields until the WWW request finishes. A non-empty error goes to the failure callback
		/// with code -1. Otherwise the text is wrapped in a QuaravelHttpResponse with status 200
		/// and passed on unless its HasError is set.
		/// </summary>
		private IEnumerator DownloadLanguage( WWW pRequest, Action<string> pSuccessCallback, Action<int, string> pFailureCallback ) {
			if( _verboseLogging ) {
				Debug.Log( "(Localisation) Started download of language file, " + pRequest );
			}

			yield return pRequest;

			if( !string.IsNullOrEmpty( pRequest.error ) ) {
				pFailureCallback( -1, pRequest.error );
				if( _verboseLogging ) {
					Debug.LogError( "(Localisation) Failed to download language file from server, " + pRequest.error );
				}
			}
			else {
				QuaravelHttpResponse response = new QuaravelHttpResponse( 200, pRequest.text, false, null );
				if( _verboseLogging && !response.HasError ) {
					Debug.Log( "(Localisation) Successfully downloaded language file from server, DATA: " + pRequest.text );
				}
				if( response.HasError ) {
					pFailureCallback( response.HttpStatusCode, response.Text ?? response.ExceptionMessage );
					if( _verboseLogging ) {
						Debug.LogError( "(Localisation) Failed to download available languages from server, " + ( response.Text ?? response.ExceptionMessage ) );
					}
				}
				else {
					pSuccessCallback( pRequest.text );
				}
			}

			// Disposed only after whichever callback ran has returned.
			pRequest.Dispose();
		}

		/// <summary>
		/// Follows the same flow as DownloadLanguage, but parses the text as JSON before reporting
		/// success.
		/// </summary>
		private IEnumerator DownloadAvailableLanguages( WWW pRequest, Action<IList<AvailableLanguageData>> pSuccessCallback, Action<int, string> pFailureCallback ) {
			if( _verboseLogging ) {
				Debug.Log( "(Localisation) Started download of available languages, " + pRequest );
			}

			yield return pRequest;

			if( !string.IsNullOrEmpty( pRequest.error ) ) {
				pFailureCallback( -1, pRequest.error );
				if( _verboseLogging ) {
					Debug.LogError( "(Localisation) Failed to download available languages from server, " + pRequest.error );
				}
			}
			else {
				string jsonData = pRequest.text;
				QuaravelHttpResponse response = new QuaravelHttpResponse( 200, pRequest.text, false, null );
				if( _verboseLogging && !response.HasError ) {
					Debug.Log( "(Localisation) Successfully received jSON Data from server, DATA:" + jsonData );
				}
				if( response.HasError ) {
					pFailureCallback( response.HttpStatusCode, response.Text ?? response.ExceptionMessage );
					if( _verboseLogging ) {
						Debug.LogError( "(Localisation) Failed to download available languages from server, " + ( response.Text ?? response.ExceptionMessage ) );
					}
				}
				else {
					List<AvailableLanguageData> availableLanguages = new List<AvailableLanguageData>();
					// Anything other than a JSON object holding an entity list yields an empty
					// list, which is still reported as success.
					Dictionary<string, object> responseData = Json.Deserialize( jsonData ) as Dictionary<string, object>;
					if( responseData != null && responseData.ContainsKey( "entity" ) ) {
						List<object> entityResponseList = responseData[ "entity" ] as List<object>;
						if( entityResponseList != null ) {
							foreach( Dictionary<string, object> availableLanguageData in entityResponseList ) {
								// Each entry starts as code ERROR with both versions -1, and only
								// the keys present overwrite those defaults. An entry with
								// language en, lastVersion 5 and approvedVersion 3 gives
								// CurrentVersion 5 and ApprovedVersion 3; without approvedVersion
								// it keeps -1.
								AvailableLanguageData data = new AvailableLanguageData( "ERROR", -1, -1 ); // Default data
								if( availableLanguageData.ContainsKey( "language" ) ) {
									data.LanguageCode = availableLanguageData[ "language" ].ToString();
								}
								if( availableLanguageData.ContainsKey( "lastVersion" ) ) {
									data.CurrentVersion = Convert.ToInt32( availableLanguageData[ "lastVersion" ].ToString() );
								}
								if( availableLanguageData.ContainsKey( "approvedVersion" ) ) {
									data.ApprovedVersion = Convert.ToInt32( availableLanguageData[ "approvedVersion" ].ToString() );
								}
								availableLanguages.Add( data );
							}
						}
					}
					pSuccessCallback( availableLanguages );
				}
			}

			pRequest.Dispose();
		}
	}
}
