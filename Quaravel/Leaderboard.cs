using System.Collections.Generic;
using Quaravel.JSON;

namespace Quaravel
{
    /// <summary>
    /// One leaderboard of the game on the service.
    /// </summary>
    public class Leaderboard
    {
        private Connect _connect;
        private string _leaderboardId;

        internal Leaderboard(Connect pConnect, string pLeaderboardId)
        {
            _connect = pConnect;
            _leaderboardId = pLeaderboardId;
        }

        /// <summary>
        /// The entries from place pStart on, at most pLimit of them; null when not signed in or
        /// when the service gives none.
        /// </summary>
        public Async<List<LeaderboardEntry>> GetScores(LeaderboardViewType pView, int pStart, int pLimit)
        {
            if (!_connect.IsAuthorized)
                return Async<List<LeaderboardEntry>>.MakePrecompleted(null);

            return _connect.Backend.GetLeaderboardScores(_leaderboardId, pView, pStart, pLimit).Then(pResult => pResult == null ? null : pResult.Entries);
        }
    }

    public class LeaderboardEntry
    {
        internal LeaderboardEntry(JValue pEntryData)
        {
            Score = pEntryData["score"].IntValue ?? 0;
            SecondaryScore = pEntryData["secondaryScore"].IntValue ?? 0;
            User = new UserInfo(pEntryData["subscriber"]);
        }

        public int Score { get; private set; }

        public int SecondaryScore { get; private set; }

        public UserInfo User { get; private set; }

        /// <summary>
        /// The entries of a JSON array.
        /// </summary>
        internal static List<LeaderboardEntry> ListFrom(JValue pEntries)
        {
            var entries = new List<LeaderboardEntry>();
            foreach (JValue entry in pEntries)
                entries.Add(new LeaderboardEntry(entry));
            return entries;
        }
    }

    public class LeaderboardScoresResult
    {
        internal LeaderboardScoresResult(JValue pResultData)
        {
            Entries = LeaderboardEntry.ListFrom(pResultData["entries"]);
        }

        public List<LeaderboardEntry> Entries { get; private set; }
    }

    /// <summary>
    /// Scores for several leaderboards, sent in one call.
    /// </summary>
    public class ScoreBundle
    {
        internal readonly Dictionary<string, int[]> Scores = new Dictionary<string, int[]>();

        public void Add(string pLeaderboardId, int pScore, int pSecondaryScore)
        {
            Scores[pLeaderboardId] = new[] { pScore, pSecondaryScore };
        }
    }
}
