using System.Collections.Generic;
using Quaravel.Marketing;

namespace Quaravel
{
    /// <summary>
    /// The signed-in user's achievements on the service. Awards go straight to the service (the
    /// game keeps its own record and sends what the service lacks), so nothing is kept locally
    /// to sync, reload or clear.
    /// </summary>
    public class AchievementsManager
    {
        private Connect _connect;
        private MarketingEventDispatcher _dispatcher;

        internal AchievementsManager(Connect pConnect, Connect.Options pOptions, MarketingEventDispatcher pDispatcher)
        {
            _connect = pConnect;
            _dispatcher = pDispatcher;
        }

        /// <summary>
        /// The ids of the user's achievements; null when not signed in or on failure.
        /// </summary>
        public Async<List<int>> GetAchievements()
        {
            if (!_connect.IsAuthorized)
                return Async<List<int>>.MakePrecompleted(null);

            return _connect.Backend.GetAchievements();
        }

        public Async<bool> GetAchievement(int pAchievementId)
        {
            return GetAchievements().Then(pIds => pIds != null && pIds.Contains(pAchievementId));
        }

        public void AwardAchievement(int pAchievementId)
        {
            AwardAchievement(new List<int> { pAchievementId });
        }

        /// <summary>
        /// Does nothing when no one is signed in.
        /// </summary>
        public void AwardAchievement(List<int> pAchievementIds)
        {
            if (!_connect.IsAuthorized)
                return;

            _connect.Backend.BatchAwardAchievements(pAchievementIds).Wait(pAwarded =>
            {
                if (pAwarded)
                    _dispatcher.Dispatch(MarketingEventType.AchievementAwarded, null);
            });
        }

        internal void StartSyncAchievements() { }

        internal void ReloadLocalData() { }

        internal void ClearLocalData() { }
    }
}
