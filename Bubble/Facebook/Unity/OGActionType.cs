using System;

namespace Facebook.Unity
{
    /// <summary>
    /// Action type for Open Graph requests.
    /// </summary>
    public enum OGActionType
    {
        /// <summary>
        /// Member names are upper case, so ToString() gives "SEND", "ASKFOR" and "TURN".
        /// </summary>
        SEND,
        ASKFOR,
        TURN
    }
}
