namespace Quaravel
{
    /// <summary>
    /// Results of an attempted upgrade of user
    /// </summary>
    public enum SimpleSignupUpgradeResult
    {
        /// <summary>
        /// Cancelled is reported separately from Failed, so callers can tell a closed webview from
        /// an error.
        /// </summary>
        Succeeded,
        Failed,
        Cancelled
    }

    /// <summary>
    /// Allows for a simple signup user to upgrade via a web browser
    /// </summary>
    public interface ISimpleSignupUpgrade
    {
        /// <summary>
        /// Upgrades a simple signup user using a webview. The webview can be optionally customized by calling RegisterCustomChatView before calling this
        /// method. This method is async and waits for a native callback implemented in tandem with the webview to close.
        /// </summary>
        /// <param name="pAccessToken">Access token that was returned</param>
        /// <param name="pClientId">Client id to use</param>
        /// <param name="pUrlSuffix">Suffix to be appended to the upgrade URL</param>
        /// <returns>A SimpleSignupUpgradeResponse</returns>
        Async<SimpleSignupUpgradeResult> UpgradeUsingWebView(AccessToken pAccessToken, string pClientId, string pUrlSuffix);
    }
}
