namespace Quaravel.Marketing
{
    /// <summary>
    /// The game's install tracking, beside its analytics; nothing in the game reads it yet.
    /// </summary>
    public class AppsFlyerTracking
    {
        internal AppsFlyerTracking(DeltaDNAAnalytics pAnalytics)
        {
        }
    }
}
