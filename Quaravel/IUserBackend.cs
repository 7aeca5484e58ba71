/*
 * Declares a public user backend whose calls each return an Async: profile, contact, group and
 * avatar lookups, a simple-signup nickname update, and contact requests.
 */
using System.Collections.Generic;

namespace Quaravel
{
    public enum UpdateNicknameResult
    {
        Success,
        Failed,
        NotEligible
    }
    
    public interface IUserBackend
    {
        Async<UserInfo> FetchUserInformation(string userIdOrToken);
        Async<List<UserInfo>> FetchUserContacts(string pUserIdOrToken);
        Async<List<UserGroupResponse>> FetchUserGroups(string pUserId);
        Async<TextureContainer> FetchUserAvatar(string userId);
        /// <summary>
        /// The result is one of Success, Failed or NotEligible.
        /// </summary>
        Async<UpdateNicknameResult> SubmitSimpleSignupUserNickname(string pNickname);
        Async<bool> SubmitContactRequests(List<string> pUserIds);
    }
}
