/*
 * Caches user profiles and avatars by id and resolves the signed-in user lazily. GetLocalUser asks
 * the user backend about the current token, records whose it is, and tells Connect to switch to
 * that user's data. Contact and info lookups then fill the same profile cache. User objects are
 * light handles made fresh on every request, holding this manager and an id. ClearLocalUser
 * forgets only who is signed in, while Clear also drops every cached profile and avatar.
 */
using System.Collections.Generic;
using Quaravel.JSON;
using Quaravel.Marketing;

namespace Quaravel
{
    /// <summary>
    /// The users of the service: the signed-in (local) user and any other by id. Profiles and
    /// avatars are kept once fetched; the local user is known once the service has said whose
    /// token it is, and the SDK then switches to that user's data.
    /// </summary>
    public class UserManager
    {
        private Connect _connect;
        private IUserBackend _userBackend;
        private MarketingEventDispatcher _dispatcher;

        private string _localUserId;
        private Dictionary<string, UserInfo> _userInfos = new Dictionary<string, UserInfo>();
        private Dictionary<string, TextureContainer> _avatars = new Dictionary<string, TextureContainer>();

        internal UserManager(Connect pConnect, IUserBackend pUserBackend, ISimpleSignupUpgrade pSimpleSignupUpgrade, MarketingEventDispatcher pDispatcher)
        {
            _connect = pConnect;
            _userBackend = pUserBackend;
            _dispatcher = pDispatcher;
        }

        public IUserBackend UserBackend { get { return _userBackend; } }

        /// <summary>
        /// True only once a local lookup has succeeded and until ClearLocalUser runs, and only
        /// while that profile is still cached.
        /// </summary>
        public bool HasLocalUserInfo { get { return _localUserId != null && _userInfos.ContainsKey(_localUserId); } }

        public User GetUser(string pUserId)
        {
            return new User(this, pUserId);
        }

        /// <summary>
        /// Null when no one is signed in or the service does not know the token.
        /// </summary>
        public Async<User> GetLocalUser()
        {
            // Authorization is checked first, so a signed-out session never reaches the backend
            // even while a local id is still remembered.
            if (!_connect.IsAuthorized)
                return Async<User>.MakePrecompleted(null);

            if (HasLocalUserInfo)
                return Async<User>.MakePrecompleted(GetUser(_localUserId));

            // The lookup is keyed by the token string rather than an id, and the reply says whose
            // token it is.
            return _userBackend.FetchUserInformation(_connect.AccessToken.TokenString).Then(pInfo =>
            {
                if (pInfo == null || pInfo.UserId == null)
                    return null;

                _userInfos[pInfo.UserId] = pInfo;
                _localUserId = pInfo.UserId;
                // The switch happens only on a lookup that reaches the backend; later calls return
                // from the cache without switching again.
                _connect.SwitchUserData(pInfo.GameUniqueIdentifier);
                return GetUser(pInfo.UserId);
            });
        }

        public Async<List<User>> GetLocalUserContacts()
        {
            // Resolves the local user first, so the contacts request uses an id that is already
            // set. No local user gives null without a request.
            return GetLocalUser().Then(pLocalUser => pLocalUser == null ? Async<List<User>>.MakePrecompleted(null) : GetUserContacts(_localUserId));
        }

        /// <summary>
        /// Null when the service gives no list.
        /// </summary>
        public Async<List<User>> GetUserContacts(string pUserId)
        {
            return _userBackend.FetchUserContacts(pUserId).Then(pInfos =>
            {
                if (pInfos == null)
                    return null;

                var users = new List<User>();
                foreach (UserInfo info in pInfos)
                {
                    // Contacts without an id are left out of the result rather than cached, since
                    // a Dictionary rejects a null key.
                    if (info.UserId == null)
                        continue;
                    _userInfos[info.UserId] = info;
                    users.Add(GetUser(info.UserId));
                }
                return users;
            });
        }

        public Async<UserInfo> GetUserInfo(string pUserId)
        {
            UserInfo info;
            // A cached profile is returned without a request, while a failed fetch is not cached,
            // so the next call asks again.
            if (_userInfos.TryGetValue(pUserId, out info))
                return Async<UserInfo>.MakePrecompleted(info);

            return _userBackend.FetchUserInformation(pUserId).Then(pInfo =>
            {
                if (pInfo != null)
                    _userInfos[pUserId] = pInfo;
                return pInfo;
            });
        }

        /// <summary>
        /// Null when the user has no avatar.
        /// </summary>
        public Async<TextureContainer> GetUserAvatar(string pUserId)
        {
            TextureContainer avatar;
            if (_avatars.TryGetValue(pUserId, out avatar))
                return Async<TextureContainer>.MakePrecompleted(avatar);

            // Only a real avatar is cached, so a user without one is asked about again on every
            // call.
            return _userBackend.FetchUserAvatar(pUserId).Then(pAvatar =>
            {
                if (pAvatar != null)
                    _avatars[pUserId] = pAvatar;
                return pAvatar;
            });
        }

        public Async<bool> SendContactRequest(string pUserId)
        {
            return _userBackend.SubmitContactRequests(new List<string> { pUserId });
        }

        /// <summary>
        /// Reports a user's conduct (in a group) to the service's moderators.
        /// </summary>
        public Async<bool> ReportUser(string pUserId, string pMessageBody, string pGroupId)
        {
            var payload = new JValue(new Dictionary<string, JValue>
            {
                { "subscriberId", new JValue(pUserId) },
                { "message", new JValue(pMessageBody) },
                { "groupId", new JValue(pGroupId) }
            });
            // Goes through Connect's remote and its subscriber path rather than through the user
            // backend.
            string path = _connect.BackendApiHost.PathConfiguration.SubscriberPathV2 + "/report";

            return _connect.Remote.SubmitAuthenticated(path, payload).Then((RemoteResponse pResponse) =>
            {
                // The UserReported marketing event fires only after a successful submit, with no
                // details.
                if (pResponse.IsSuccessful)
                    _dispatcher.Dispatch(MarketingEventType.UserReported, null);
                return pResponse.IsSuccessful;
            });
        }

        /// <summary>
        /// Leaves the profile cache untouched, so the next GetLocalUser asks the backend again and
        /// may switch user data.
        /// </summary>
        internal void ClearLocalUser()
        {
            _localUserId = null;
        }

        internal void Clear()
        {
            ClearLocalUser();
            _userInfos.Clear();
            _avatars.Clear();
        }
    }
}
