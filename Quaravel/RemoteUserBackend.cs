/*
 * Maps user operations onto paths under the host configuration and sends them through IRemote,
 * turning each response into a result inside a Then continuation. Reads use SubscriberPath. Writes
 * use PathConfiguration.SubscriberPathV2 and send JSON bodies built from JValue dictionaries. The
 * class holds no state beyond the two references given to its constructor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// Talks to the remote subscriber service. Every fetch resolves to null (or Failed/false for
    /// submits) when the response is unsuccessful or not JSON, so callers must handle null rather
    /// than expect an exception.
    /// </summary>
    internal class RemoteUserBackend : IUserBackend
    {
        private IRemote _remote;

        private HostConfiguration _hostConfig;

        public RemoteUserBackend(IRemote pRemote, HostConfiguration pHostConfig)
        {
            _remote = pRemote;
            _hostConfig = pHostConfig;
        }

        /// <summary>
        /// Requests "{SubscriberPath}/{userIdOrToken}" with authentication, and UserInfo is built
        /// from the whole payload.
        /// </summary>
        public Async<UserInfo> FetchUserInformation(string userIdOrToken)
        {
            string path = string.Format("{0}/{1}", _hostConfig.SubscriberPath, userIdOrToken);

            return _remote.FetchAuthenticated(path).Then(infoResponse => {
                if(!infoResponse.IsSuccessful || !infoResponse.IsJson)
                {
                    return null;
                }

                return new UserInfo(infoResponse.Payload);
            });
        }

        /// <summary>
        /// The payload is walked as an array, with one UserInfo per element. A successful JSON
        /// response with an empty array yields an empty list, not null.
        /// </summary>
        public Async<List<UserInfo>> FetchUserContacts(string pUserIdOrToken)
        {
            string path = string.Format(@"{0}/{1}/contacts", _hostConfig.SubscriberPath, pUserIdOrToken);

            return _remote.FetchAuthenticated(path).Then(infoResponse => {
                if (!infoResponse.IsSuccessful || !infoResponse.IsJson)
                {
                    return null;
                }

                var userInfos = new List<UserInfo>();

                foreach (Quaravel.JSON.JValue infoJObject in infoResponse.Payload)
                {
                    userInfos.Add(new UserInfo(infoJObject));
                }

				return userInfos;
			});
		}

        /// <summary>
        /// The response is one user object holding a "groups" array. The user fields are read once
        /// and copied into the member record of every group entry.
        /// </summary>
        public Async<List<UserGroupResponse>> FetchUserGroups(string pUserId)
        {
            string path = string.Format(@"{0}/{1}/groups", _hostConfig.SubscriberPath, pUserId);

            return _remote.FetchAuthenticated(path).Then(infoResponse =>
            {
                if(!infoResponse.IsSuccessful || !infoResponse.IsJson)
                {
                    return null;
                }

                // A missing or non-numeric id gives a null LongValue, which becomes -1 and so the
                // string "-1".
                var userId = (infoResponse.Payload["id"].LongValue ?? -1).ToString();
                var simpleSignupUsername = infoResponse.Payload["hash"].StringValue;
                var nickname = infoResponse.Payload["nickname"].StringValue;

                var groupResponses = new List<UserGroupResponse>();
                
                foreach(Quaravel.JSON.JValue group in infoResponse.Payload["groups"])
                {
                    // Uses the same -1 fallback per group. Each flag becomes false when its
                    // BoolValue is null.
                    string groupId = (group["id"].LongValue?? -1).ToString();
                    string groupName = group["name"].StringValue;
                    bool isDiscoverableGroup = group["discoverable"].BoolValue ?? false;
                    bool isModerator = group["mod"].BoolValue ?? false;
                    bool isAdministrator = group["admin"].BoolValue ?? false;
                    bool isBanned = group["banned"].BoolValue ?? false;
                    bool isSilenced = group["silenced"].BoolValue ?? false;

					GroupInfo groupInfo = new GroupInfo(groupId, groupName, -1, isDiscoverableGroup);
					GroupMemberInfo member = new GroupMemberInfo();
					member.UserId = userId;
					member.GameUniqueIdentifier = simpleSignupUsername;
					member.Nickname = nickname;
					member.IsModerator = isModerator;
					member.IsAdministrator = isAdministrator;
					member.IsBanned = isBanned;
					member.HasSilenced = isSilenced;

					UserGroupResponse userGroupResponse = new UserGroupResponse(groupInfo, member);

					groupResponses.Add(userGroupResponse);
                }

                return groupResponses;
            });
        }

        /// <summary>
        /// Unlike the other reads, this uses an unauthenticated Fetch with the query parameter
        /// size=64. The result is null unless the response is successful and holds a texture.
        /// </summary>
        public Async<TextureContainer> FetchUserAvatar(string userId)
        {
            string path = string.Format("{0}/avatar/{1}", _hostConfig.SubscriberPath, userId);

            return _remote.Fetch(path, new Dictionary<string, string> {
                {"size", "64"}
            }).Then(avatarResponse => {
                if(avatarResponse.IsSuccessful && avatarResponse.IsTexture)
                {
                    return avatarResponse.TextureContainer;
                }

                return null;
            });
        }

        /// <summary>
        /// Sends the body {"nickname": pNickname}. Only the success flag is checked, so any
        /// unsuccessful response maps to Failed.
        /// </summary>
        public Async<UpdateNicknameResult> SubmitSimpleSignupUserNickname(string pNickname)
        {
            string path = string.Format("{0}/nickname", _hostConfig.PathConfiguration.SubscriberPathV2);

            var payloadDictionary = new Dictionary<string, Quaravel.JSON.JValue>();

            payloadDictionary.Add("nickname", new Quaravel.JSON.JValue(pNickname));

            Quaravel.JSON.JValue payload = new Quaravel.JSON.JValue(payloadDictionary);

            return _remote.SubmitAuthenticated(path, payload).Then(pNicknameResponse => {
                return pNicknameResponse.IsSuccessful ? UpdateNicknameResult.Success : UpdateNicknameResult.Failed;
            });
        }

        /// <summary>
        /// Sends the body {"contactIds": [...]}. Ids are converted with Convert.ToInt64 so they go
        /// out as JSON numbers; a non-numeric id throws a FormatException before any request is
        /// made.
        /// </summary>
        public Async<bool> SubmitContactRequests(List<string> pUserIds)
        {
            string path = string.Format("{0}/contacts", _hostConfig.PathConfiguration.SubscriberPathV2);

            List<long> idsAsLongs = new List<long>();

            for(int i = 0; i < pUserIds.Count; i++)
            {
                idsAsLongs.Add(Convert.ToInt64(pUserIds[i]));
            }

            var payloadDictionary = new Dictionary<string, Quaravel.JSON.JValue>();

            payloadDictionary.Add("contactIds", new Quaravel.JSON.JValue(idsAsLongs));

            Quaravel.JSON.JValue payload = new Quaravel.JSON.JValue(payloadDictionary);

            // The result is only the response's success flag, with no payload read.
            return _remote.SubmitAuthenticated(path, payload).Then(pContactResponse => {
                return pContactResponse.IsSuccessful;
            });            
        }
    }
}
