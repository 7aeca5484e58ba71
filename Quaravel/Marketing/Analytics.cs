using System.Collections.Generic;

namespace Quaravel.Marketing
{
    /// <summary>
    /// An analytics service: game events go to it, and it answers engagement requests (the
    /// parameters a decision point gives this player).
    /// </summary>
    public abstract class Analytics
    {
        public abstract void SendGameEvent(string pEventName, Dictionary<string, object> pParameters);

        public abstract Async<Dictionary<string, object>> RequestGameEngagement(string pDecisionPoint, Dictionary<string, object> pParameters);

        /// <summary>
        /// Stops the service; nothing is sent after this.
        /// </summary>
        public abstract void Clear();
    }
}
