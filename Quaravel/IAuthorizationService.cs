using System;

namespace Quaravel
{

    /// <summary>
    /// Results of an authorization
    /// </summary>
    public enum AuthorizationResult
    {
        Denied,             // The user denied the request
        Granted,            // The user granted access to the application.
        ClientNotInstalled, // The client is not installed on this device.
        Error               // Some unforseen error occured.
    }

    /// <summary>
    /// Options to apply when authorizing
    /// </summary>
    [Flags]
    public enum AuthorizeOptions
    {
        /// <summary>
        /// This is a flags enum, so options combine with bitwise OR. None and Default are both 0,
        /// which means no options are applied.
        /// </summary>
        SimpleSignup = 0x01,
        None = 0,
        Default = None
    }

    /// <summary>
    /// Sign-in contract. After Authorize finishes, read AccessToken, ErrorMessage and
    /// WasCancelledByUser to find out the outcome.
    /// </summary>
    public interface IAuthorizationService
    {
        /// <summary>
        /// Check if Quaravel client is installed
        /// </summary>
        bool IsClientInstalled { get; }

        /// <summary>
        /// Open the store hosting the Quaravel client
        /// </summary>
        void OpenAppStore();

        /// <summary>
        /// Handle authorizing the application. Depending on the options passed to this, the user may be converted to a simple signup
        /// user instead of a full Quaravel user. Check the AccessToken and determine which it is. Upon authorization, make sure to
        /// use this new AccessToken.
        /// </summary>
        Async Authorize();

        /// <summary>
        /// Handle authorizing the application. Depending on the options passed to this, the user may be converted to a simple signup
        /// user instead of a full Quaravel user. Check the AccessToken and determine which it is. Upon authorization, make sure to
        /// use this new AccessToken.
        /// </summary>
        /// <param name="pOptions">The options applied to the authorization request</param>
        Async Authorize(AuthorizeOptions pOptions);

        /// <summary>
        /// Determines if the user cancelled the session
        /// </summary>
        bool WasCancelledByUser();

        /// <summary>
        /// Error message from the process.
        /// </summary>
        string ErrorMessage { get; }

        /// <summary>
        /// Access token returned from Quaravel client during authorization.
        /// </summary>
        AccessToken AccessToken { get; }

        /// <summary>
        /// How long to wait for authorization to occur.
        /// </summary>
        float AuthorizationTimeout { get; }

        /// <summary>
        /// Moves user to the Quaravel client if installed.
        /// </summary>
        void OpenQuaravel();
    }
}
