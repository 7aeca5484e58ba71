namespace GooglePlayGames
{
    /// <summary>
    /// Token client class defining methods necessary to fetch OAuth tokens. This is an internal
    /// interface that is subject to change without notice.
    /// </summary>
    internal interface TokenClient
    {
        string GetEmail();
        string GetAccessToken();
        /// <summary>
        /// Both token calls take the server client id the token is issued for.
        /// </summary>
        string GetAuthorizationCode(string serverClientId);
        string GetIdToken(string serverClientId);
    }
}
