using System.Collections.Generic;
using Quaravel.Http;

namespace Quaravel
{
    /// <summary>
    /// The paths of the service's endpoints on a host, and the query strings of its web pages.
    /// The v2 paths are the base paths under "v2/".
    /// </summary>
    internal class PathConfiguration
    {
        public string AuthPath;
        public string SubscriberPath;
        public string LeaderboardPath;
        public string AchievementPath;
        public string GroupPath;
        public string PaymentPath;
        public string GameEventPath = "v2/resource/gameevent";

        /// <summary>Web login and simple signup pages, on the API host.</summary>
        public string WebLoginPath = "auth/weblogin";
        public string SimpleSignupPath = "auth/simplesignup";

        /// <summary>Chat pages on the chat host: {0} is the client id, {1} the group id.</summary>
        public string GroupChatPath = "chat/{0}/group/{1}";
        public string DiscoverPagePath = "chat/{0}/discover";

        /// <summary>Hosts the in-game chat web view may navigate to; other links leave the view.</summary>
        public string[] AllowedIngameChatHosts = { "chat.gameservice.example", "test.gameservice.example" };

        public string SubscriberPathV2 { get { return "v2/" + SubscriberPath; } }

        public string GroupPathV2 { get { return "v2/" + GroupPath; } }

        public string GenerateWebLoginQueryParameters(string pClientId, string pUrlSuffix)
        {
            return Query("client_id", pClientId, "suffix", pUrlSuffix);
        }

        public string GenerateSimpleSignupQueryParameters(string pClientId, string pUrlSuffix)
        {
            return Query("client_id", pClientId, "suffix", pUrlSuffix);
        }

        public string GenerateGroupChatQueryParameters(string pAccessToken, bool pHideAdminActions, string pUrlSuffix)
        {
            return Query("access_token", pAccessToken, "hide_admin", pHideAdminActions ? "true" : "false", "suffix", pUrlSuffix);
        }

        public string GenerateDiscoverPageQueryParameters(string pAccessToken, string pUrlSuffix)
        {
            return Query("access_token", pAccessToken, "suffix", pUrlSuffix);
        }

        /// <summary>
        /// Name/value pairs as a URL-encoded query; pairs with no value are left out.
        /// </summary>
        private static string Query(params string[] pNamesAndValues)
        {
            var parameters = new Dictionary<string, string>();
            for (int i = 0; i < pNamesAndValues.Length; i += 2)
            {
                if (!string.IsNullOrEmpty(pNamesAndValues[i + 1]))
                    parameters.Add(pNamesAndValues[i], pNamesAndValues[i + 1]);
            }
            return parameters.UrlEncode();
        }
    }
}
