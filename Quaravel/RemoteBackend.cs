/*
 * Implements the backend calls over an IRemote. Each method builds a path from the host
 * configuration, sends a fetch or an authenticated submit, and maps the reply with Then. An
 * unsuccessful or non-JSON reply gives null, false or the empty token. User and group calls go to
 * dedicated backends built from the same remote and host. ClientId and AccessToken only push
 * values into the remote, but the token is also kept here so RefreshAccessToken can tell whether a
 * refresh is due. The token must therefore be set before a refresh is requested.
 */
using System.Collections.Generic;
using Quaravel.Groups;
using Quaravel.JSON;
using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// The service's API over a remote: tokens, achievements and leaderboards here, the user and
    /// group calls through their own backends. The client id and token set here go to the remote.
    /// </summary>
    internal class RemoteBackend : IBackend
    {
        private HostConfiguration _host;
        private IRemote _remote;
        /// <summary>
        /// Set only by the AccessToken setter and read by RefreshAccessToken.
        /// </summary>
        private AccessToken _accessToken;
        private RemoteUserBackend _userBackend;
        private RemoteGroupBackend _groupBackend;

        public RemoteBackend(HostConfiguration pHost, IRemote pRemote)
        {
            _host = pHost;
            _remote = pRemote;
            _userBackend = new RemoteUserBackend(pRemote, pHost);
            _groupBackend = new RemoteGroupBackend(pRemote, pHost);
        }

        public string ClientId { set { _remote.ClientId = value; } }

        public AccessToken AccessToken
        {
            set
            {
                _accessToken = value;
                _remote.AccessToken = value;
            }
        }

        /// <summary>
        /// A token not yet due is given back as it is; a refused refresh gives the empty token.
        /// </summary>
        public Async<AccessToken> RefreshAccessToken()
        {
            // The check is made on the locally kept token, so a token set directly on the remote
            // elsewhere is not considered.
            if (!_accessToken.ShouldBeRefreshed)
                return Async.MakePrecompleted(_accessToken);

            // The only parameter is grant_type, and it goes through the plain Fetch to the token
            // route under the auth path.
            var parameters = new Dictionary<string, string> { { "grant_type", "refresh_token" } };
            return _remote.Fetch(_host.AuthPath + "/token", parameters).Then(pResponse =>
                pResponse.IsSuccessful && pResponse.IsJson ? new AccessToken(pResponse.Payload) : AccessToken.EmptyToken);
        }

        public Async<GroupInfo> FetchGroupInformation(string pGroupID)
        {
            return _groupBackend.FetchGroupInformation(pGroupID);
        }

        public Async<List<GroupMemberInfo>> FetchGroupMembersInformation(string pGroupID)
        {
            return _groupBackend.FetchGroupMembersInformation(pGroupID);
        }

        public Async<List<int>> GetAchievements()
        {
            return _remote.FetchAuthenticated(_host.AchievementPath).Then(pResponse =>
            {
                if (!pResponse.IsSuccessful || !pResponse.IsJson)
                    return null;

                var ids = new List<int>();
                // Every entry of the achievements array becomes one id. An entry with no integer
                // value is recorded as -1 rather than skipped, so the list always has as many
                // items as the array.
                foreach (JValue id in pResponse.Payload["achievements"])
                    ids.Add(id.IntValue ?? -1);
                return ids;
            });
        }

        public Async<AchievementInfo> GetAchievementInfo(int pAchievementID)
        {
            // Only success and JSON are checked; the AchievementInfo returned takes nothing from
            // the payload.
            return _remote.FetchAuthenticated(_host.AchievementPath + "/" + pAchievementID).Then(pResponse =>
                pResponse.IsSuccessful && pResponse.IsJson ? new AchievementInfo() : null);
        }

        public Async<bool> AwardAchievement(int achievementId)
        {
            // A single award takes the batch path and sends a one-element achievementIds array.
            return BatchAwardAchievements(new List<int> { achievementId });
        }

        public Async<bool> BatchAwardAchievements(List<int> pAchievements)
        {
            // Ids are widened to long for the JSON array, and the result reports only whether the
            // submit succeeded.
            var payload = new JValue(new Dictionary<string, JValue> { { "achievementIds", new JValue(pAchievements.ConvertAll(id => (long)id)) } });
            return _remote.SubmitAuthenticated(_host.AchievementPath, payload).Then(pResponse => pResponse.IsSuccessful);
        }

        public Async<bool> HasQuaravelAchievement(int pAchievementID)
        {
            // The whole list is fetched on every call, and a failed fetch (a null list) counts as
            // not having the achievement.
            return GetAchievements().Then(pIds => pIds != null && pIds.Contains(pAchievementID));
        }

        /// <summary>
        /// The id is one of another game of the service, so it goes to the "flexi" endpoint.
        /// </summary>
        public Async<bool> AwardFlexiAchievement(int achievementID)
        {
            // Same payload shape as the batch award, always with exactly one id.
            var payload = new JValue(new Dictionary<string, JValue> { { "achievementIds", new JValue(new List<long> { achievementID }) } });
            return _remote.SubmitAuthenticated(_host.AchievementPath + "/flexi", payload).Then(pResponse => pResponse.IsSuccessful);
        }

        public Async<List<LeaderboardEntry>> GetLeaderboardRanks()
        {
            // Failure gives null through EntriesOf, the same as a score submission.
            return _remote.FetchAuthenticated(_host.LeaderboardPath + "/ranks").Then(pResponse => EntriesOf(pResponse));
        }

        public Async<LeaderboardScoresResult> GetLeaderboardScores(string id, LeaderboardViewType view, int start, int limit)
        {
            // The view is sent by its enum member name and start and limit as decimal text, so
            // start 0 and limit 20 become "0" and "20".
            var parameters = new Dictionary<string, string>
            {
                { "view", view.ToString() },
                { "start", start.ToString() },
                { "limit", limit.ToString() }
            };
            return _remote.FetchAuthenticated(_host.LeaderboardPath + "/" + id, parameters).Then(pResponse =>
                pResponse.IsSuccessful && pResponse.IsJson ? new LeaderboardScoresResult(pResponse.Payload) : null);
        }

        public Async<List<LeaderboardEntry>> SubmitLeaderboardScore(string leaderboardId, int score, int secondaryScore)
        {
            // Wrapping one score in a ScoreBundle lets single and batch submissions share one
            // payload format.
            var bundle = new ScoreBundle();
            bundle.Add(leaderboardId, score, secondaryScore);
            return SubmitLeaderboardScores(bundle);
        }

        /// <summary>
        /// Sends {"scores": {leaderboard id: [score, secondary score]}}; the reply lists the user's
        /// entries that the scores bettered.
        /// </summary>
        public Async<List<LeaderboardEntry>> SubmitLeaderboardScores(ScoreBundle scores)
        {
            var bundle = new Dictionary<string, JValue>();
            // Each bundle value is read as score at index 0 and secondary score at index 1; any
            // further elements are not sent.
            foreach (var pair in scores.Scores)
                bundle.Add(pair.Key, new JValue(new List<long> { pair.Value[0], pair.Value[1] }));

            var payload = new JValue(new Dictionary<string, JValue> { { "scores", new JValue(bundle) } });
            return _remote.SubmitAuthenticated(_host.LeaderboardPath, payload).Then(pResponse => EntriesOf(pResponse));
        }

        public Async<UserInfo> FetchUserInformation(string userIdOrToken)
        {
            return _userBackend.FetchUserInformation(userIdOrToken);
        }

        public Async<List<UserInfo>> FetchUserContacts(string pUserIdOrToken)
        {
            return _userBackend.FetchUserContacts(pUserIdOrToken);
        }

        public Async<List<UserGroupResponse>> FetchUserGroups(string pUserId)
        {
            return _userBackend.FetchUserGroups(pUserId);
        }

        public Async<Texture2D> FetchUserAvatar(string userId)
        {
            // Unwraps the avatar container to its texture, and a null container gives a null
            // texture.
            return _userBackend.FetchUserAvatar(userId).Then(pAvatar => pAvatar == null ? null : pAvatar.Texture);
        }

        private static List<LeaderboardEntry> EntriesOf(RemoteResponse pResponse)
        {
            // Shared by the rank and submission calls: a failed or non-JSON reply gives null,
            // otherwise the entries field is handed to LeaderboardEntry.ListFrom.
            return pResponse.IsSuccessful && pResponse.IsJson ? LeaderboardEntry.ListFrom(pResponse.Payload["entries"]) : null;
        }
    }

    public class AchievementInfo
    {
    }
}
