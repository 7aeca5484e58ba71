using System.Collections.Generic;
using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// Most members require AccessToken to be set first. The members marked Obsolete give the same
    /// results as the separate group and user backends.
    /// </summary>
    public interface IBackend
    {
        /// <summary>
        /// Set this to the ID of your client. This needs to be
        /// set either before or after setting the AccessToken.
        /// </summary>
        string ClientId { set; }

        /// <summary>
        /// This needs to be set before making any authentication
        /// required API calls.
        /// </summary>
        AccessToken AccessToken { set; }

        /// <summary>
        /// Inspects the stored access token. If the access token is close enough expiration date, it will be refreshed.
        /// </summary>
        Async<AccessToken> RefreshAccessToken();

        [System.Obsolete("Access through IGroupBackend.FetchGroupInformation")]
        Async<GroupInfo> FetchGroupInformation(string pGroupID);

        [System.Obsolete("Access through IGroupBackend.FetchGroupMembersInformation")]
        Async<List<GroupMemberInfo>> FetchGroupMembersInformation(string pGroupID);

        /// <summary>
        /// Fetches all achievement IDs.
        /// </summary>
        Async<List<int>> GetAchievements();
        /// <summary>
        /// Gets information about an achievement.
        /// </summary>
        Async<AchievementInfo> GetAchievementInfo(int pAchievementID);
        /// <summary>
        /// Awards the user with an achievement.
        /// This is an authenticated call.
        /// </summary>
        /// <param name="achievementId">Achievement ID.</param>
        Async<bool> AwardAchievement(int achievementId);
        /// <summary>
        /// Sends a list of achievement ids in one call instead of one call per achievement.
        /// </summary>
        Async<bool> BatchAwardAchievements(List<int> pAchievements);
        /// <summary>
        /// Checks whether the user already holds this achievement.
        /// </summary>
        Async<bool> HasQuaravelAchievement(int pAchievementID);

        /// <summary>
        /// Awards the user with a flexible achievement.
        /// It's flexible in a way that you don't need to create
        /// entries on Quaravel's database, simply give it an
        /// existing achievement ID of a Quaravel Dev's game.
        /// </summary>
        /// <param name="achievementID">Achievement ID.</param>
        /// <returns>Async.</returns>
        Async<bool> AwardFlexiAchievement(int achievementID);

        /// <summary>
        /// Fetches the current user's leaderboard ranks.
        /// </summary>
        Async<List<LeaderboardEntry>> GetLeaderboardRanks();
        /// <summary>
        /// Retrieves scores from leaderboard ID, given a view type.
        /// Using start and limit, enables you to fetch only sections you'd like.
        /// awaits, LeaderboardScoresResult.
        /// </summary>
        Async<LeaderboardScoresResult> GetLeaderboardScores(string id, LeaderboardViewType view, int start, int limit);
        /// <summary>
        /// Submits a leaderboard score associated with the given leaderboard Id.
        /// Returns the user's best leaderboard entries or an empty list if the score 
        /// was not greater than an existing entry.
        /// </summary>
        Async<List<LeaderboardEntry>> SubmitLeaderboardScore(string leaderboardId, int score, int secondaryScore);

        /// <summary>
        /// Submits leaderboard scores for the indicated leaderboardIds, the scores also of those leaderboards are 
        /// also hard coded into a structure called ScoreBundle. Returns the user's best leaderboard entries for the 
        /// existing leaderboardIds in the submitted ScoreBundle, or an empty list if the score  was not greater than 
        /// an existing entry. This call is authenticated.
        /// </summary>
        Async<List<LeaderboardEntry>> SubmitLeaderboardScores(ScoreBundle scores);

        [System.Obsolete("Access through IUserBackend.FetchUserInformation")]
        Async<UserInfo> FetchUserInformation(string userIdOrToken);

        [System.Obsolete("Access through IUserBackend.FetchUserContacts")]
        Async<List<UserInfo>> FetchUserContacts(string pUserIdOrToken);

        [System.Obsolete("Access through IUserBackend.FetchUserGroups")]
        Async<List<UserGroupResponse>> FetchUserGroups(string pUserId);

        /// <summary>
        /// Returns a Texture2D, whereas IUserBackend.FetchUserAvatar returns a TextureContainer.
        /// </summary>
        [System.Obsolete("Access through IUserBackend.FetchUserAvatar")]
        Async<Texture2D> FetchUserAvatar(string userId);
    }
}
