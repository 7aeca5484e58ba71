/*
 * Authorizes with a password grant. Credentials are stored as a username plus an MD5 password
 * hash, either hashed here or passed in already hashed. Authorize posts grant_type "password",
 * login and md5 to AuthPath + "/token" on the auth host and builds an AccessToken from the
 * response payload. Credentials must be set first; otherwise Authorize logs an error and returns a
 * completed Async without a request. The app-switch and store members of the interface are empty
 * or return constants.
 */
using System.Collections.Generic;
using Quaravel.Http;
using UnityEngine;

namespace Quaravel
{
    public class PasswordAuthorization : IAuthorizationService
    {
        protected string _clientId;
        protected AccessToken _token;

        private string _username;
        private string _passwordHash;
        private string _errorMessage;
        private HostConfiguration _authHost;

        public PasswordAuthorization(HostConfiguration authHost, string clientId)
        {
            _authHost = authHost;
            _clientId = clientId;
        }

        public void SetCredentials(string username, string password)
        {
            // Empty input wipes any stored credentials instead of keeping the old ones, so the
            // next Authorize makes no request.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                Debug.LogError("You must provide a username/password");
                _username = string.Empty;
                _passwordHash = string.Empty;
            }
            else
            {
                // Routed through SetPrehashedCredentials, so both entry points share the same
                // check and storage.
                SetPrehashedCredentials(username, Crypto.MD5(password));
            }
        }

        public void SetPrehashedCredentials(string username, string passwordHash)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(passwordHash))
            {
                Debug.LogError("You must provide a username/password");
                _username = string.Empty;
                _passwordHash = string.Empty;
            }
            else
            {
                // Stored as given, and later sent as the md5 field.
                _username = username;
                _passwordHash = passwordHash;
            }
        }

        public bool IsClientInstalled
        {
            // Always true, so callers never take an install or store path for this service.
            get { return true; }
        }

        public virtual void OpenAppStore()
        {
        }

        public void OpenQuaravel()
        {
        }

        public AccessToken AccessToken
        {
            get { return _token; }
        }

        public virtual float AuthorizationTimeout
        {
            get
            {
                return 8F;
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        public bool WasCancelledByUser()
        {
            return false;
        }

        public Async Authorize(AuthorizeOptions pOptions)
        {
            // The options are ignored, and every call runs the same password grant.
            return Authorize();
        }

        public virtual Async Authorize()
        {
            if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_passwordHash))
            {
                Debug.LogError("You must provide a username/password");
                return Async.MakePrecompleted();
            }

            // Cleared before the request, so AccessToken reads empty while the fetch is pending
            // and stays empty if it fails.
            _token = AccessToken.EmptyToken;
            var http = new HttpRemote(_authHost.Host, _authHost.UriScheme) { ClientId = _clientId };

            var endpoint = _authHost.AuthPath + "/token";
            var data = new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "login", _username },
                    { "md5", _passwordHash }
                };
            // Returns the continuation's Async; for an unsuccessful response nothing is assigned,
            // so the token stays EmptyToken and _errorMessage keeps whatever it held before.
            return http.Fetch(endpoint, data).Then(resp =>
                {
                    if (resp.IsSuccessful)
                    {
                        _token = new AccessToken(resp.Payload);
                        // Reads the property, which returns the _token just built; an invalid
                        // token stays stored, and only the error message is set.
                        if (!AccessToken.IsValid)
                        {
                            const string msg = "Got invalid or expired access token";
                            Debug.LogError(msg);
                            _errorMessage = msg;
                        }
                    }
                });
        }
    }
}
