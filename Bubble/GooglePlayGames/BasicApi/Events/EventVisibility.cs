/*
 * Event visibility values, Hidden as 1 and Revealed as 2; a default value of 0 matches neither.
 */
namespace GooglePlayGames.BasicApi.Events
{
    public enum EventVisibility
    {
        Hidden = 1,
        Revealed = 2
    }
}
