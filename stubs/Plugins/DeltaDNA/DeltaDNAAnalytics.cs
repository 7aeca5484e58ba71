// Stand-in for the DeltaDNA analytics service as the Quaravel SDK reaches it: no DeltaDNA environment is set up here, so
// events are only logged (with debug logging on) and sent nowhere, and engagement requests get no parameters.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quaravel.Marketing
{
    public class DeltaDNAAnalytics : Analytics
    {
        private const string UserIdStorageKey = "DeltaDNA.UserId";

        private PersistentStore _store;

        public DeltaDNAAnalytics(HostConfiguration pHost, PersistentStore pStore)
        {
            _store = pStore;
        }

        public bool DeltaDNAEnabled { get { return false; } }

        public bool EnableDebugLogging { get; set; }

        public string GameEnvironmentKey { get { return null; } }

        public string QuaravelEnvironmentKey { get { return null; } }

        /// <summary>
        /// The analytics id of this install, made once and kept in the store.
        /// </summary>
        public string GetUserId()
        {
            if (!_store.Has(UserIdStorageKey))
                _store.Set(UserIdStorageKey, Guid.NewGuid().ToString("N"));
            return _store.GetString(UserIdStorageKey);
        }

        public override void SendGameEvent(string pEventName, Dictionary<string, object> pParameters)
        {
            if (EnableDebugLogging)
                Debug.Log("DeltaDNA event (not sent): " + pEventName + " " + Garravel.JSON.Encode(pParameters));
        }

        public override Async<Dictionary<string, object>> RequestGameEngagement(string pDecisionPoint, Dictionary<string, object> pParameters)
        {
            return Async.MakePrecompleted(new Dictionary<string, object>());
        }

        public override void Clear()
        {
        }
    }
}
