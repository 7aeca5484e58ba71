/*
 * On an iPhone player, this drives authorization through native plugin functions bound with
 * DllImport("__Internal"), and every other platform gets an empty token and an already completed
 * Async. Authorize resets the result state and then starts either an app switch, when the native
 * client reports it is installed, or a web login whose path and query come from the host
 * configuration. Native results arrive as messages to the shared IPhoneMessageHandler, whose
 * events feed the three Handle methods. Those methods store a token, an error or a cancel flag,
 * then complete and release the pending Async. The static _disregardLastResult links instances:
 * ClearForHostSwitch sets it, so the next instance's Initialize skips replaying the stored native
 * result once.
 */
using System;
using System.Runtime.InteropServices;
using Quaravel.JSON;
using UnityEngine;

namespace Quaravel
{
    public class IPhoneAuthorization : IAuthorizationService
    {
        /// <summary>
        /// Static so it outlives the instance that sets it in ClearForHostSwitch; the next
        /// Initialize on an iPhone reads it and resets it to false.
        /// </summary>
        private static bool _disregardLastResult = false;
        /// <summary>
        /// Cached on first use by GetMessageHandler and shared by every instance, and each instance
        /// subscribes its own handlers to its events.
        /// </summary>
        private static IPhoneMessageHandler _msgHandler = null;

        /// <summary>
        /// The single pending operation returned by Authorize; a handler completes it and nulls it,
        /// so calls made before a result share one Async and later calls get a new one.
        /// </summary>
        private Async _authAsync = null;
        private AccessToken _authToken;
        private string _errorMessage = null;
        private bool _cancelled = false;

        private string _clientId;
        private string _urlSuffix;
        private HostConfiguration _hostConfiguration;

        [DllImport("__Internal")]
        private static extern void soldeNoInitialize(string unityHandler, string apiHost, string scheme, int port);

        [DllImport("__Internal")]
        private static extern bool soldeNoIsInstalled();

        [DllImport("__Internal")]
        private static extern bool soldeNoOpenQuaravel();

        [DllImport("__Internal")]
        private static extern void soldeNoAuthorizeAppSwitch();

        [DllImport("__Internal")]
        private static extern void soldeNoAuthorizeWebLogin(string urlPath, string queryParameters);

        [DllImport("__Internal")]
        private static extern void soldeNoShowInAppStore();

        [DllImport("__Internal")]
        private static extern System.IntPtr soldeNoGetLastResult();

        public IPhoneAuthorization(HostConfiguration pHost, string pClientId, string pUrlSuffix)
        {
            _clientId = pClientId;
            _urlSuffix = pUrlSuffix;
            Initialize(pHost);
        }

        private static IPhoneMessageHandler GetMessageHandler()
        {
            if (_msgHandler == null)
            {
                _msgHandler = GameObjectManager.Get<IPhoneMessageHandler>();
            }
            return _msgHandler;
        }

        private void Initialize(HostConfiguration pHost)
        {
            _hostConfiguration = pHost;

            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                IPhoneMessageHandler msgHandler = GetMessageHandler();

                msgHandler.AuthSucceeded += HandleAuthSucceeded;
                msgHandler.AuthFailed += HandleAuthFailed;
                msgHandler.AuthCancelled += HandleAuthCancelled;

                // Passes the handler GameObject's name with the host, scheme and port, so native
                // results can be sent as messages to that object's methods.
                soldeNoInitialize(msgHandler.gameObject.name, pHost.Host, pHost.UriScheme, pHost.Port);

                if (!_disregardLastResult)
                {
                    // A zero pointer from native code gives null here, and the replay is skipped;
                    // otherwise the stored string is handled as a success, so AccessToken can be
                    // filled before any Authorize call.
                    string lastResult = Marshal.PtrToStringAuto(soldeNoGetLastResult());

                    if (lastResult != null)
                    {
                        HandleAuthSucceeded(lastResult);
                    }
                }
                // Reset on every iPhone Initialize, so only the first instance created after a
                // host switch ignores the stored result.
                _disregardLastResult = false;
            }
        }

        /// <summary>
        /// Detaches this instance from the cached handler, drops the pending Async without
        /// completing it, empties the token and makes the next instance skip the last native
        /// result; the handler itself stays cached.
        /// </summary>
        internal void ClearForHostSwitch()
        {
            if (_msgHandler != null)
            {
                _msgHandler.AuthSucceeded -= HandleAuthSucceeded;
                _msgHandler.AuthFailed -= HandleAuthFailed;
                _msgHandler.AuthCancelled -= HandleAuthCancelled;
            }

            _authAsync = null;
            _authToken = AccessToken.EmptyToken;
            _disregardLastResult = true;
        }

        private void HandleAuthCancelled(string message)
        {
            if (Connect.EnableDebugLogging)
            {
                Debug.Log("Auth cancelled: " + message);
            }
            // The only place _cancelled becomes true, and Authorize clears it, so
            // WasCancelledByUser reflects only the latest attempt.
            _cancelled = true;
            _errorMessage = message;
            if (_authAsync != null)
            {
                _authAsync.Complete();
                _authAsync = null;
            }
        }

        /// <summary>
        /// If parsing yields null, an error is logged and _authToken keeps its value, which after
        /// Authorize is EmptyToken; the Async is still completed, so callers must inspect
        /// AccessToken and not treat completion as success.
        /// </summary>
        private void HandleAuthSucceeded(string authToken)
        {
            JValue decodedToken = JValue.Parse(authToken);

            if (decodedToken == null)
            {
                Debug.LogError("could not decode auth token");
            }
            else
            {
                _authToken = new AccessToken(decodedToken);
                if (Connect.EnableDebugLogging)
                {
                    Debug.Log("got auth token: " + _authToken.ToString());
                }
            }

            if (_authAsync != null)
            {
                _authAsync.Complete();
                _authAsync = null;
            }
        }

        private void HandleAuthFailed(string message)
        {
            if (Connect.EnableDebugLogging)
            {
                Debug.Log("Failed to auth: " + message);
            }
            // Unlike a cancel, this leaves _cancelled false, so callers can tell a failure from a
            // user cancel.
            _errorMessage = message;
            if (_authAsync != null)
            {
                _authAsync.Complete();
                _authAsync = null;
            }
        }

        public bool IsClientInstalled
        {
            get
            {
                // Off the iPhone this is always false, and native code is not called.
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return soldeNoIsInstalled();
                }
                return false;
            }
        }

        public void OpenAppStore()
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                soldeNoShowInAppStore();
            }
        }

        public void OpenQuaravel()
        {
            soldeNoOpenQuaravel();
        }

        public AccessToken AccessToken
        {
            get
            {
                // Off the iPhone this returns EmptyToken whatever _authToken holds.
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return _authToken;
                }
                else
                {
                    return AccessToken.EmptyToken;
                }
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
        }

        public bool WasCancelledByUser()
        {
            return _cancelled;
        }

        public float AuthorizationTimeout
        {
            get
            {
                // 8 when the native client is installed, the app-switch path; otherwise -1, the
                // web-login path.
                bool isClientInstalled = soldeNoIsInstalled();

                if (isClientInstalled)
                {
                    return 8.0F;
                }
                return -1F;
            }
        }

        public Async Authorize(AuthorizeOptions pOptions)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // Earlier results are cleared before starting, so a handler firing for this
                // attempt is the only source of token, error or cancel.
                _cancelled = false;
                _errorMessage = null;
                _authToken = AccessToken.EmptyToken;

                if (_authAsync == null)
                {
                    _authAsync = new Async();
                }

                bool isClientInstalled = soldeNoIsInstalled();

                if (isClientInstalled)
                {
                    soldeNoAuthorizeAppSwitch();
                }
                else
                {
                    string path = string.Empty;
                    string query = string.Empty;
                    // A bitwise test, so SimpleSignup picks the signup path even when it is
                    // combined with other flags.
                    if ((pOptions & AuthorizeOptions.SimpleSignup) == AuthorizeOptions.SimpleSignup)
                    {
                        path = _hostConfiguration.PathConfiguration.SimpleSignupPath;
                        query = _hostConfiguration.PathConfiguration.GenerateSimpleSignupQueryParameters(_clientId, _urlSuffix);
                    }
                    else
                    {
                        path = _hostConfiguration.PathConfiguration.WebLoginPath;
                        query = _hostConfiguration.PathConfiguration.GenerateWebLoginQueryParameters(_clientId, _urlSuffix);
                    }
                    soldeNoAuthorizeWebLogin(path, query);
                }
                return _authAsync;
            }
            else
            {
                // Non-iPhone platforms complete at once with no token, and AccessToken stays
                // EmptyToken.
                return Async.MakePrecompleted();
            }
        }

        public Async Authorize()
        {
            return Authorize(AuthorizeOptions.None);
        }
    }
}
