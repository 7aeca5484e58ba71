using System.Collections.Generic;

namespace Facebook.Unity
{
    /// <summary>
    /// App request result interface.
    /// </summary>
    public interface IAppRequestResult : IResult
    {
        /// <summary>
        /// Gets the request ID.
        /// </summary>
        /// <value>The request ID.</value>
        string RequestID { get; }

        /// <summary>
        /// Gets the recipients to which this request was sent.
        /// </summary>
        /// <value>The recipients.</value>
        IEnumerable<string> To { get; }
    }
}
