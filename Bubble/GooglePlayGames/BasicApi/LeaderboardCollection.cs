namespace GooglePlayGames.BasicApi
{
    public enum LeaderboardCollection
    {
        /// <summary>
        /// Like LeaderboardStart and LeaderboardTimeSpan, this starts at 1, so a default of 0
        /// matches no named value.
        /// </summary>
        Public = 1, Social = 2
    }

    /// <summary>
    /// Leaderboard start.
    /// </summary>
    /// <remarks>
    /// Corresponds to values in the Java constant class, LeaderboardVariance
    /// </remarks>
    public enum LeaderboardStart
    {
        TopScores = 1,
        PlayerCentered = 2
    }

    /// <summary>
    /// Leaderboard time span.
    /// </summary>
    /// <remarks>
    /// Corresponds to LeaderboardVariance
    /// </remarks>
    public enum LeaderboardTimeSpan
    {
        Daily = 1,
        Weekly = 2,
        AllTime = 3
    }
}
