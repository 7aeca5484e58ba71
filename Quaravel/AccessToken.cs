using System;
using Quaravel.JSON;

namespace Quaravel
{
    /// <summary>
    /// The token the service grants on authorization, with its expiry. The default value is the
    /// empty, invalid token.
    /// </summary>
    public struct AccessToken
    {
        /// <summary>
        /// A token this close to its expiry is refreshed on the next start.
        /// </summary>
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromDays(1);

        public static readonly AccessToken EmptyToken = new AccessToken();

        private string _tokenString;
        private DateTime _expirationTime;

        /// <summary>
        /// Reads the service's token object: "access_token" and "expires_in" (seconds from now).
        /// </summary>
        public AccessToken(JValue pTokenData)
        {
            _tokenString = pTokenData["access_token"].StringValue;
            _expirationTime = DateTime.UtcNow.AddSeconds(pTokenData["expires_in"].LongValue ?? 0);
        }

        public string TokenString { get { return _tokenString; } }

        public bool IsExpired { get { return _expirationTime <= DateTime.UtcNow; } }

        public bool IsValid { get { return !string.IsNullOrEmpty(_tokenString) && !IsExpired; } }

        public bool ShouldBeRefreshed { get { return IsValid && _expirationTime - DateTime.UtcNow < RefreshMargin; } }

        /// <summary>
        /// The token and its expiry (UTC ticks) as JSON text, as Deserialize reads it back.
        /// </summary>
        public string Serialize()
        {
            return Garravel.JSON.Encode(new System.Collections.Generic.Dictionary<string, object> { { "token", _tokenString }, { "expires", _expirationTime.Ticks } });
        }

        /// <summary>
        /// Text that is not a serialized token gives the empty token.
        /// </summary>
        public static AccessToken Deserialize(string pSerialized)
        {
            JValue data = JValue.Parse(pSerialized);
            if (data == null || data["token"].StringValue == null)
                return EmptyToken;

            return new AccessToken { _tokenString = data["token"].StringValue, _expirationTime = new DateTime(data["expires"].LongValue ?? 0, DateTimeKind.Utc) };
        }

        public override string ToString()
        {
            return string.Format("[AccessToken: expires {0:u}]", _expirationTime);
        }
    }
}
