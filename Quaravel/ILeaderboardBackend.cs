/*
 * Lists leaderboard time and contact views, and whether higher or lower scores rank better.
 */
using Quaravel.JSON;

namespace Quaravel
{
    public enum LeaderboardViewType
    {
        Alltime,
        Daily,
        Weekly,
        Contacts,
        WeeklyContacts,
        DailyContacts
    }

    public enum LeaderboardComparatorType
    {
        HigherIsBetter,
        LowerIsBetter
    }
}
