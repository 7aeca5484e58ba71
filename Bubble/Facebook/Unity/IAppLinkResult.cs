using System.Collections.Generic;

namespace Facebook.Unity
{
    /// <summary>
    /// Result of a deferred AppLink
    /// </summary>
    public interface IAppLinkResult : IResult
    {
        /// <summary>
        /// Gets the target URL. Android only, return null iOS and Web
        /// </summary>
        /// <value>The target URL.</value>
        string Url { get; }

        /// <summary>
        /// Gets the target URL. iOS only, return null Android and Web
        /// </summary>
        /// <value>The target URL.</value>
        string TargetUrl { get; }

        /// <summary>
        /// Gets the ref.
        /// </summary>
        /// <value>The ref.</value>
        string Ref { get; }

        /// <summary>
        /// Gets extra data.
        /// </summary>
        /// <value>The extras.</value>
        IDictionary<string, object> Extras { get; }
    }
}
