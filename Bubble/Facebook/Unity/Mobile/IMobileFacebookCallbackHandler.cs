namespace Facebook.Unity.Mobile
{
    /// <summary>
    /// Mobile facebook callback handler.
    /// </summary>
    internal interface IMobileFacebookCallbackHandler : IFacebookCallbackHandler
    {
        /// <summary>
        /// Ons the app invite complete from native.
        /// </summary>
        /// <param name="message">Message.</param>
        void OnAppInviteComplete(string message);

        /// <summary>
        /// Like OnAppInviteComplete, this gets the raw message string from the native side, and the
        /// handler parses it.
        /// </summary>
        void OnFetchDeferredAppLinkComplete(string message);

        void OnRefreshCurrentAccessTokenComplete(string message);
    }
}
