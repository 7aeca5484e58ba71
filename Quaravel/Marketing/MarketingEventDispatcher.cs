/*
 * Relays marketing events to subscribers. Dispatch invokes every handler attached to
 * EventDispatched with the event type and its optional details, and does nothing when no handler
 * is attached. AuthorizationFailureEventArgs is one such detail, holding a result and a message
 * that are set once.
 */
using System;

namespace Quaravel.Marketing
{
    /// <summary>
    /// Passes each marketing event, with its details if any, to every tracker listening.
    /// </summary>
    internal class MarketingEventDispatcher
    {
        public event Action<MarketingEventType, EventArgs> EventDispatched;

        public void Dispatch(MarketingEventType pType, EventArgs pArgs)
        {
            if (EventDispatched != null)
                EventDispatched(pType, pArgs);
        }
    }

    internal class AuthorizationFailureEventArgs : EventArgs
    {
        public AuthorizationFailureEventArgs(AuthorizationResult pResult, string pErrorMessage)
        {
            Result = pResult;
            ErrorMessage = pErrorMessage;
        }

        public AuthorizationResult Result { get; private set; }

        public string ErrorMessage { get; private set; }
    }
}
