/*
 * Holds one leaderboard row's name and score and an optional factory for its avatar request.
 * GetAvatar calls the factory on every call and returns null when there is none.
 */
using Garravel.Social;

public class GameLeaderboardScore
{
  public readonly string playerName;
  public readonly int score;

  private System.Func<SocialUserAvatarRequest> avatarRequestConstructor = null;

  public GameLeaderboardScore(string playerName, int score, System.Func<SocialUserAvatarRequest> avatarRequestConstructor)
  {
    this.playerName = playerName;
    this.score = score;
    this.avatarRequestConstructor = avatarRequestConstructor;
  }

  public SocialUserAvatarRequest GetAvatar()
  {
    if (this.avatarRequestConstructor != null)
    {
      return this.avatarRequestConstructor();
    }
    else
    {
      return null;
    }
  }
}
