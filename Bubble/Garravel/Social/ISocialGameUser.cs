/*
 * Social user with game progress: level, completed level, gate and an active flag.
 */
namespace Garravel.Social
{
    public interface ISocialGameUser : ISocialUser
    {
        int level { get; }
        int completedLevel { get; }
        int gate { get; }
        bool activePlayer { get; }
    }
}
