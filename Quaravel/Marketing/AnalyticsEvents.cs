/*
 * Forwards marketing events to analytics. The base class subscribes to the dispatcher's
 * EventDispatched on construction, lets through only the event types its subclass passed, and
 * sends each as a game event with a parameter dictionary. Subclasses only choose the types, and
 * AuthorizationAnalyticsEvents also sends a game-start event. Clear unsubscribes and drops the
 * analytics, after which nothing is sent.
 */
using System;
using System.Collections.Generic;

namespace Quaravel.Marketing
{
    /// <summary>
    /// Sends the marketing events of the given types to analytics, each as a game event named
    /// after its type (e.g. "quaravelAuthorizationSuccess"), until Clear.
    /// </summary>
    internal class MarketingAnalyticsEvents
    {
        private MarketingEventDispatcher _dispatcher;
        private MarketingEventType[] _types;
        protected Analytics _analytics;

        /// <summary>
        /// With a null dispatcher nothing is subscribed, and Clear then has nothing to remove.
        /// </summary>
        protected MarketingAnalyticsEvents(MarketingEventDispatcher pDispatcher, Analytics pAnalytics, params MarketingEventType[] pTypes)
        {
            _dispatcher = pDispatcher;
            _analytics = pAnalytics;
            _types = pTypes;
            if (_dispatcher != null)
                _dispatcher.EventDispatched += OnEventDispatched;
        }

        public void Clear()
        {
            if (_dispatcher != null)
                _dispatcher.EventDispatched -= OnEventDispatched;
            // Dropping the dispatcher makes a second Clear do nothing.
            _dispatcher = null;
            _analytics = null;
        }

        private void OnEventDispatched(MarketingEventType pType, EventArgs pArgs)
        {
            // A linear search over the types given; an event of another type, or one arriving
            // after Clear, sends nothing.
            if (_analytics == null || Array.IndexOf(_types, pType) < 0)
                return;

            var parameters = new Dictionary<string, object>();
            // Only authorization failures carry parameters: the result as its enum name and the
            // error message. Other events go out with an empty dictionary.
            var failure = pArgs as AuthorizationFailureEventArgs;
            if (failure != null)
            {
                parameters["result"] = failure.Result.ToString();
                parameters["errorMessage"] = failure.ErrorMessage;
            }
            // The type's enum name is appended, e.g. AuthorizationFailure gives
            // quaravelAuthorizationFailure.
            _analytics.SendGameEvent("quaravel" + pType, parameters);
        }
    }

    internal class ApplicationAnalyticsEvents : MarketingAnalyticsEvents
    {
        public ApplicationAnalyticsEvents(Analytics pAnalytics, Connect pConnect) : base(null, pAnalytics) { }
    }

    internal class AuthorizationAnalyticsEvents : MarketingAnalyticsEvents
    {
        private Connect _connect;

        public AuthorizationAnalyticsEvents(Connect pConnect, Analytics pAnalytics, AppsFlyerTracking pAppsFlyer, UserManager pUserManager, MarketingEventDispatcher pDispatcher)
            : base(pDispatcher, pAnalytics, MarketingEventType.AuthorizationSuccess, MarketingEventType.AuthorizationFailure, MarketingEventType.AuthorizationCancelled, MarketingEventType.AccessTokenExpired)
        {
            _connect = pConnect;
        }

        /// <summary>
        /// Tells analytics the game started, and whether a user is signed in.
        /// </summary>
        public void SendPGSGameStartedEvent()
        {
            // Sends nothing after Clear; _connect.IsAuthorized is read at the moment of sending.
            if (_analytics != null)
                _analytics.SendGameEvent("quaravelGameStarted", new Dictionary<string, object> { { "authorized", _connect.IsAuthorized } });
        }
    }

    internal class AchievementsAnalyticsEvents : MarketingAnalyticsEvents
    {
        public AchievementsAnalyticsEvents(MarketingEventDispatcher pDispatcher, Analytics pAnalytics)
            : base(pDispatcher, pAnalytics, MarketingEventType.AchievementAwarded) { }
    }

    internal class LeaderboardAnalyticsEvents : MarketingAnalyticsEvents
    {
        public LeaderboardAnalyticsEvents(MarketingEventDispatcher pDispatcher, Analytics pAnalytics)
            : base(pDispatcher, pAnalytics, MarketingEventType.LeaderboardScoreSubmitted) { }
    }

    internal class PaymentsAnalyticsEvents : MarketingAnalyticsEvents
    {
        public PaymentsAnalyticsEvents(MarketingEventDispatcher pDispatcher, Analytics pAnalytics)
            : base(pDispatcher, pAnalytics, MarketingEventType.AppleIAPSucceeded, MarketingEventType.GoogleIAPSucceeded, MarketingEventType.PaymentHacked) { }
    }

    internal class SimpleSignupAnalyticsEvents : MarketingAnalyticsEvents
    {
        public SimpleSignupAnalyticsEvents(MarketingEventDispatcher pDispatcher, Analytics pAnalytics)
            : base(pDispatcher, pAnalytics, MarketingEventType.SimpleSignupUpgradeAttempt) { }
    }

    internal class UserAnalyticsEvents : MarketingAnalyticsEvents
    {
        public UserAnalyticsEvents(MarketingEventDispatcher pDispatcher, Analytics pAnalytics)
            : base(pDispatcher, pAnalytics, MarketingEventType.UserReported) { }
    }
}
