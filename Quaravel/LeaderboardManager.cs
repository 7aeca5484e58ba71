using System.Collections.Generic;
using Quaravel.Marketing;

namespace Quaravel
{
    /// <summary>
    /// The game's leaderboards. Scores are only read through it, so no local score is kept to
    /// sync, reload or clear.
    /// </summary>
    public class LeaderboardManager
    {
        private Connect _connect;
        private Dictionary<string, Leaderboard> _leaderboards = new Dictionary<string, Leaderboard>();

        internal LeaderboardManager(Connect pConnect, Connect.Options pOptions, MarketingEventDispatcher pDispatcher)
        {
            _connect = pConnect;
        }

        public Leaderboard GetLeaderboard(string pLeaderboardId)
        {
            Leaderboard leaderboard;
            if (!_leaderboards.TryGetValue(pLeaderboardId, out leaderboard))
            {
                leaderboard = new Leaderboard(_connect, pLeaderboardId);
                _leaderboards.Add(pLeaderboardId, leaderboard);
            }
            return leaderboard;
        }

        internal void StartSyncScores() { }

        internal void ReloadLocalData() { }

        internal void ClearLocalData() { }
    }
}
