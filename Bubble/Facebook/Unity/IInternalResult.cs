using UnityEngine;

namespace Facebook.Unity
{
    /// <summary>
    /// Internal result.
    /// </summary>
    internal interface IInternalResult : IResult
    {
        /// <summary>
        /// Gets the callback identifier.
        /// </summary>
        /// <value>The callback identifier.</value>
        string CallbackId { get; }
    }
}
