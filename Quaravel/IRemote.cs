using System.Collections.Generic;
using Quaravel.JSON;

namespace Quaravel
{
    /// <summary>
    /// Espesially basic interface that allows you to do simple requests async.
    /// </summary>
    public interface IRemote
    {
        /// <summary>
        /// Set this in order to make authenticated requests.
        /// </summary>
        AccessToken AccessToken { set; }

        /// <summary>
        /// Set this to the ID of your client. This needs to be
        /// set either before or after setting the AccessToken.
        /// </summary>
        string ClientId { set; }

        /// <summary>
        /// Performs a GET request to <seealso cref="Settings"/>.Remote.BaseAddress+{endpoint}.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> Fetch(string endpoint);

        /// <summary>
        /// Performs a GET request to <seealso cref="Settings"/>.Remote.BaseAddress+{endpoint} with the given parameters.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <param name="parameters">Parameters as dictionary of key-value pairs.</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> Fetch(string endpoint, Dictionary<string, string> parameters);

        /// <summary>
        /// Performs a POST request to <seealso cref="Settings"/>.Remote.BaseAddress+{endpoint}
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> Submit(string endpoint);

        /// <summary>
        /// Performs a POST request to <seealso cref="Settings"/>.Remote.BaseAddress+{endpoint} with the given payload.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <param name="payload">A json value to be POST'ed</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> Submit(string endpoint, JValue payload);

        /// <summary>
        /// Performs a POST request to <seealso cref="Settings"/>.Remote.BaseAddress+{endpoint} with the given parameters.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <param name="parameters">Parameters as dictionary of key-value pairs.</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> Submit(string endpoint, Dictionary<string, string> parameters);

        /// <summary>
        /// Performs a POST request to <seealso cref="Settings"/>.Remote.BaseAddress+{endpoint} with the given payload and parameters.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <param name="payload">A json value to be POST'ed</param>
        /// <param name="parameters">Parameters as dictionary of key-value pairs.</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> Submit(string endpoint, JValue payload, Dictionary<string, string> parameters);

        /// <summary>
        /// Same as Fetch, but requires an authentication token.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> FetchAuthenticated(string endpoint);

        /// <summary>
        /// Same as Fetch, but requires an authentication token.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <param name="parameters">Parameters as dictionary of key-value pairs.</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> FetchAuthenticated(string endpoint, Dictionary<string, string> parameters);

        /// <summary>
        /// Same as Submit, but requires an authentication token.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> SubmitAuthenticated(string endpoint);

        /// <summary>
        /// Same as Submit, but requires an authentication token.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <param name="payload">A json value to be POST'ed</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> SubmitAuthenticated(string endpoint, JValue payload);

        /// <summary>
        /// Same as Submit, but requires an authentication token.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <param name="parameters">Parameters as dictionary of key-value pairs.</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> SubmitAuthenticated(string endpoint, Dictionary<string, string> parameters);

        /// <summary>
        /// Same as Submit, but requires an authentication token.
        /// </summary>
        /// <param name="endpoint">Appended to BaseAddress</param>
        /// <param name="payload">JValue containing data we want to send off to this endpoint</param>
        /// <param name="parameters">Parameters as dictionary of key-value pairs.</param>
        /// <returns Async`<RemoteResponse` true if the request was successfully send, false otherwise.></returns>
        Async<RemoteResponse> SubmitAuthenticated(string endpoint, JValue payload, Dictionary<string, string> parameters);
    }
}
