/*
 * Connects the game to Facebook and to Parse, which together act as a social service. Startup
 * initializes the Facebook SDK and resumes any stored session. Authorize logs in with read
 * permissions, fetches the profile, then logs in to or links a Parse user and checks that the
 * account matches the one stored in the save. After a successful login the Graph friend list is
 * fetched, matched to Parse users by their stored Facebook id, and given levels read page by page
 * from Parse leaderboards. Scores, likes and levels are kept as FacebookScore rows per player and
 * leaderboard; scores posted without a Parse user wait in the save until the next login. Invites,
 * likes and level-complete shares go through Graph calls while a popup shows progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Facebook.Unity;
using Quaravel.Localisation;
using Parse;
using UnityEngine;

namespace Garravel.Social
{
    /// <summary>
    /// Implements ISocialService. An instance owns its friend caches, popups and pending callbacks
    /// until Cleanup. After that, Authorize, Deauthorize and RetryFriendListUpdate return at once
    /// through the cleanedUp flag.
    /// </summary>
    public class FacebookService : ISocialService
    {
        private const string APP_ID = "YOUR_FACEBOOK_APP_ID";
        /// <summary>
        /// UpdateAuthorizationStatus sets isAuthorized only when the current access token grants
        /// all of these. OnLoginResult asks a second time for whichever ones were declined.
        /// </summary>
        private static readonly List<string> READ_PERMISSIONS = new List<string>() { "public_profile", "email", "user_friends" };
        /// <summary>
        /// Publish permission is requested through ExtendPermissions only when Like or
        /// ShareLevelCompleted needs it, not during the normal login.
        /// </summary>
        private static readonly List<string> WRITE_PERMISSIONS = new List<string>() { "publish_actions" };
        /// <summary>
        /// Save keys for the id, name and email of the first Facebook account connected to this
        /// save. Authorize uses the stored id to choose the first-connect popup, and
        /// CheckPreviousFacebookLogin uses all three to reject or describe a different account.
        /// </summary>
        private const string KEY_PREVIOUS_LOGGED_IN_FB_USER = "fbUserIdentifier";
        private const string KEY_PREVIOUS_LOGGED_IN_FB_USER_NAME = "fbUserName";
        private const string KEY_PREVIOUS_LOGGED_IN_FB_EMAIL = "fbUserEmail";


        /// <summary>
        /// One leaderboard row, built by GetParseScoreBoard from a FacebookScore and the Parse user
        /// it includes. value is the stored score, and time is the row's update time, or its
        /// creation time when that is missing.
        /// </summary>
        public class ScoreEntry
        {
            public readonly string userName;
            public readonly string facebookId;
            public readonly string avatarURL;
            public readonly int value;
            public readonly DateTime time;
            /// <summary>
            /// Held weakly, so entries kept by callers do not keep the service reachable.
            /// </summary>
            private WeakReference owner;

            public ScoreEntry(FacebookService owner, string userName, string facebookId, string avatarURL, int value, DateTime time)
            {
                this.owner = new WeakReference(owner);
                this.userName = userName;
                this.facebookId = facebookId;
                this.avatarURL = avatarURL;
                this.value = value;
                this.time = time;
            }

            /// <summary>
            /// Loads through the owning service's avatar cache, which is keyed by this entry's
            /// Facebook id and avatar URL.
            /// </summary>
            public SocialUserAvatarRequest LoadAvatar()
            {
                FacebookService owner = (FacebookService)this.owner.Target;
                return owner.LoadAvatar(this);
            }
        }

        /// <summary>
        /// The logged-in player or one friend, built by ParseUserObject from Graph JSON. The
        /// setters are internal: OnFriendsLevels changes level and completedLevel, and
        /// OnUserSwitched replaces stats.
        /// </summary>
        private class GameUser : ISocialGameUser
        {
            private WeakReference owner;

            public GameUser(ISocialService owner)
            {
                this.owner = new WeakReference(owner);
            }

            public SocialUserAvatarRequest LoadAvatar()
            {
                FacebookService owner = (FacebookService)this.owner.Target;
                return owner.LoadAvatar(this);
            }

            public string identifier { get; internal set; }

            public string secondaryIdentifier { get; internal set; }

            public string gameIdentifier { get; internal set; }

            public string name { get; internal set; }

            public ContactStats stats { get; internal set; }

            /// <summary>
            /// Returns null once the owning service has been collected, so readers must handle a
            /// missing source.
            /// </summary>
            public ISocialService sourceService
            {
                get
                {
                    return owner.IsAlive ? (ISocialService)owner.Target : null;
                }
            }

            public int level { get; internal set; }

            public int completedLevel { get; internal set; }

            public int gate { get; internal set; }

            public bool activePlayer { get; internal set; }

            public string avatarURL { get; internal set; }
        }


        /// <summary>
        /// Filled only by OnGraphFriendList. The two maps below index the same GameUser objects,
        /// one by the padded game id and one by the Facebook id.
        /// </summary>
        private readonly List<GameUser> friends = new List<GameUser>();
        private readonly Dictionary<string, GameUser> friendsByGameId = new Dictionary<string, GameUser>();
        private readonly Dictionary<string, GameUser> friendsByFBId = new Dictionary<string, GameUser>();
        /// <summary>
        /// Parse users found by the fbId field on their user record. GetMissingParseFriends queries
        /// only ids that are absent here, and GetScores uses all its values as the friends filter.
        /// </summary>
        private readonly Dictionary<string, ParseUser> parseFriendsByFBId = new Dictionary<string, ParseUser>();
        /// <summary>
        /// Created on the first read of friendList, through ListAdapter over the friends list, and
        /// reused afterwards.
        /// </summary>
        private ReadOnlyCollection<ISocialGameUser> friendsRO;

        private DataLibrary dataLibrary;
        private PopupFactory popupFactory;

        /// <summary>
        /// Multicast callbacks that wait for SDK init and for the end of an authorize attempt.
        /// NotifyInitCompleted and NotifyAuthorizeCompleted take each one, clear it and invoke it.
        /// </summary>
        private Action onInitCompleted;
        private Action onAuthorizeCompleted;

        /// <summary>
        /// initInProgress guards the SDK init call. authInProgress guards the login dialog, the
        /// permission retry and the profile fetch, so only one of them runs at a time.
        /// </summary>
        private bool initInProgress;
        private bool authInProgress;
        private bool userInfoInProgress;

        /// <summary>
        /// isAuthorized means the SDK is logged in with all read permissions. hasUserInfo means the
        /// profile was parsed into internalAuthorizedUser. isFacebookAuthorized needs both to be
        /// true.
        /// </summary>
        private bool isAuthorized;
        private bool hasUserInfo;

        /// <summary>
        /// friendListUpdating covers the Graph fetch and also each leaderboard page request.
        /// friendListUpdateScheduled tracks whether InternalUpdateFriendList is registered with the
        /// Scheduler, so repeated schedule calls can be skipped.
        /// </summary>
        private bool friendListUpdating;
        private bool friendListWasFullyLoaded;
        private bool lastFriendListUpdateFailed;
        private bool friendListAutoUpdateEnabled;
        private bool friendListUpdateScheduled;

        private bool cleanedUp;
        private bool isAvardForInviteAssigned;

        /// <summary>
        /// UTC time of the last successful friend fetch. It stays at the default until the first
        /// success and is reset on deauthorize, so a refresh scheduled from it is due at once.
        /// </summary>
        private DateTime lastFriendListUpdate;
        private GameUser internalAuthorizedUser;

        /// <summary>
        /// Popups owned by the service. Each field is nulled when its popup is closed, so the Show
        /// helpers can use a null check to reuse or recreate them.
        /// </summary>
        private Popup connectInProgressPopup;
        private Popup connectInfoPopup;
        private Popup invitingPopup;
        /// <summary>
        /// Set while a Parse login or link task runs, so UpdateParseLogin does not start a second
        /// one. OnParseLoggedIn and HandleParseLoginError clear it.
        /// </summary>
        private bool parseLoginInProgress;
        private readonly FacebookAvatars avatars = new FacebookAvatars();
        private bool parseFriendListInProgress;
        /// <summary>
        /// Cached FacebookScore row per leaderboard for the current Parse user. It is only read or
        /// written under lock(scores). OnParseLoggedIn empties it, and GetParseScoreBoard and
        /// SendParseScore fill it.
        /// </summary>
        private readonly Dictionary<string, FacebookScore> scores = new Dictionary<string, FacebookScore>();

        bool inviteInProgress;
        /// <summary>
        /// Callbacks of the single like in flight. Either one being non-null blocks new likes until
        /// OnLikeGraphResult clears both.
        /// </summary>
        private Action onLikeSuccess;
        private Action onLikeFail;
        private bool friendListLevelsUpdateFailed;
        private bool parseUserIsConnectedWithFacebook;
        /// <summary>
        /// Zero-based page of the level leaderboard being read. Page n starts at offset 200 * n.
        /// </summary>
        private int friendsLevelPage;

        /// <summary>
        /// Kept from InviteFriends so OnInviteDone can report the same source to metrics once the
        /// dialog returns.
        /// </summary>
        DeltaDNAMetricsParameters.InviteSource inviteSource;

        /// <summary>
        /// Save key for the flag that records the invite gold as granted. The constructor and
        /// OnUserSwitched read it back.
        /// </summary>
        private const string KEY_INVITE_AWARD = "fbInviteAward";
        /// <summary>
        /// Field names on the Parse user record. Friend lookups match on fbId, and leaderboard rows
        /// read all three to label entries. KEY_FB_USER_NAME has the same text as a save key above,
        /// but it names a Parse field.
        /// </summary>
        private const string KEY_FB_USER_NAME = "fbUserName";
        private const string KEY_FB_ID = "fbId";
        private const string KEY_FB_AVATAR_URL = "fbAvatar";
        private const string EVENT_INVITE_CANCELED = "invite_canceled";
        private const string EVENT_INVITE_ERROR = "invite_error";
        private const string EVENT_INVITE_SEND = "invite_send";

        private const string LOC_KEY_ERROR_NO_INTERNET = "facebook.connect.error.message.no_internet_connection";
        /// <summary>
        /// 1800 seconds, so automatic refreshes come 30 minutes after the last success.
        /// </summary>
        private const int SECONDS_BETWEEN_FRIEND_LIST_UPDATES = 1800;
        /// <summary>
        /// Size of a page of level reads and of a batch of Parse friend ids. GetParseFriends splits
        /// longer id lists into batches of SINGLE_REQUEST_LIMIT.
        /// </summary>
        private const int FRIENDS_LEVEL_UPDATE_AT_ONCE = 200;
        private const int SINGLE_REQUEST_LIMIT = 200;
        /// <summary>
        /// Static, so FacebookScore registration with Parse happens once per process, however many
        /// services are built.
        /// </summary>
        private static bool parseInitialized = false;

        /// <summary>
        /// Save keys for two dictionaries keyed by leaderboard name. One holds the best value not
        /// yet posted; the other records whether a bigger value is better for that leaderboard.
        /// </summary>
        private const string KEY_ALL_UNSYNC_SCORES = "fbUnsyncScore";
        private const string KEY_ALL_UNSYNC_SCORES_TYPE = "fbUnsyncScoreType";
        /// <summary>
        /// Deferred GetScores calls per leaderboard. An entry exists while a post for that
        /// leaderboard runs. FinalizePostScoreSyncCallbackList removes the entry and replays the
        /// queued calls.
        /// </summary>
        private readonly Dictionary<string, List<Action>> scorePostSyncCallbacks = new Dictionary<string, List<Action>>();

        /// <summary>
        /// Throws on a null dataLibrary before any other work; popupFactory is not checked. The
        /// constructor then registers FacebookScore, reads the invite flag, subscribes to user
        /// switches and starts SDK init. If a session already exists, init can lead straight into
        /// the profile fetch and the Parse login.
        /// </summary>
        public FacebookService(DataLibrary dataLibrary, PopupFactory popupFactory)
        {
            if (dataLibrary == null) throw new ArgumentNullException("dataLibrary");
            InitializeParse();

            this.dataLibrary = dataLibrary;
            this.popupFactory = popupFactory;
            this.isAvardForInviteAssigned = DataUtils.SafeToBoolean(dataLibrary.userData.GetCustomData(KEY_INVITE_AWARD), false);

            dataLibrary.onUserWasSwitched += OnUserSwitched;

            InternalInit();
        }

        /// <summary>
        /// Does nothing on a second call. It closes the owned popups, unsubscribes from the data
        /// library and drops the scheduled refresh, then empties the friend caches and the avatar
        /// cache before releasing dataLibrary.
        /// </summary>
        public void Cleanup()
        {
            if (cleanedUp) return;
            CloseConnectInfoPopup();
            CloseConnectInProgressPopup();
            CloseInviteInProgressPopup();
            if (dataLibrary != null)
            {
                dataLibrary.onUserWasSwitched -= OnUserSwitched;
            }
            // The scheduled update is removed before the cleanedUp flag is set, because
            // ScheduleFriendListUpdate returns early once the flag is set.
            ScheduleFriendListUpdate(false);
            cleanedUp = true;
            friends.Clear();
            friendsByGameId.Clear();
            friendsByFBId.Clear();
            avatars.Cleanup();
            dataLibrary = null;
        }

        public void OnApplicationFocus(bool focus)
        {
            // nothing to do
        }

        /// <summary>
        /// Turning this on or off changes the Scheduler only when the user is fully authorized and
        /// no update runs. OnGraphFriendList reads the flag when it reschedules.
        /// </summary>
        public bool FriendListAutoUpdateEnabled
        {
            get
            {
                return friendListAutoUpdateEnabled;
            }

            set
            {
                if (friendListAutoUpdateEnabled == value) return;
                friendListAutoUpdateEnabled = value;
                // The schedule changes only when the user is logged in and no update is running.
                // Otherwise the next update's result applies the new setting.
                if (isUserAuthorized && !this.friendListUpdating) ScheduleFriendListUpdate(value);
            }
        }

        public bool IsAwardForInviteAssigned
        {
            get
            {
                return isAvardForInviteAssigned;
            }
        }

        public event Action onAuthorizedUserLevelChange;
        public event Action onAssignedRewardChange;
        public event Action onFriendListFullyLoaded;
        public event Action onFriendListUpdateBegin;
        public event Action onFriendListUpdateEnd;
        public event Action onFriendListUpdated;
        public event Action onAuthorizationChange;
        public event Action onAuthorizedUserDataChange;

        /// <summary>
        /// After the cleanup check, onCompleted is added to onAuthorizeCompleted, so one attempt's
        /// end releases every caller who asked during it. A call made while login runs only reopens
        /// the progress popup.
        /// </summary>
        public void Authorize(Action onCompleted = null, Popup parentPopup = null)
        {
            if (cleanedUp) return;
            if (onCompleted != null) this.onAuthorizeCompleted += onCompleted;

            if (authInProgress)
            {
                ShowConnectInProgressPopup(parentPopup);
                return;
            }

            // A first-connect popup is already open, so this call only adds its callback.
            if (connectInfoPopup != null) return;
            // A missing or empty stored id marks a save that has never completed a connect.
            string prevFBId = DataUtils.SafeToString(dataLibrary.userData.GetCustomData(KEY_PREVIOUS_LOGGED_IN_FB_USER), null);
            // Only a save that has never connected sees the explanatory popup. Returning users go
            // straight to login.
            bool isFirstConnect = string.IsNullOrEmpty(prevFBId);
            if (isFirstConnect)
            {
                // The factory result is cast to FacebookConnectPopup, so the name passed must
                // produce that type.
                FacebookConnectPopup popup = (FacebookConnectPopup)popupFactory.Show("FacebookConnectPopup", parentPopup);
                connectInfoPopup = popup;
                // Each handler closes its own popup first and then stops if Cleanup ran in the
                // meantime, because the service state may already be cleared.
                popup.onCloseClick += x =>
                {
                    x.Close();
                    if (cleanedUp) return;
                    if (connectInfoPopup == x) connectInfoPopup = null;
                    // Closing the popup without connecting still runs UpdateParseLogin, which
                    // releases pending authorize callbacks.
                    UpdateParseLogin();
                };
                // Connect joins the path a returning user takes: the progress popup first, then
                // InternalAuthorize.
                popup.onConnectClick += x =>
                {
                    x.Close();
                    if (cleanedUp) return;
                    if (connectInfoPopup == x) connectInfoPopup = null;
                    ShowConnectInProgressPopup(parentPopup);
                    InternalAuthorize();
                };
            }
            else
            {
                ShowConnectInProgressPopup(parentPopup);
                InternalAuthorize();
            }
        }

        /// <summary>
        /// Popups are closed before logging out, so none outlive the session. onAuthorizationChange
        /// fires only if the user was fully authorized, which is measured before
        /// InternalDeauthorize clears the state. onCompleted runs in either case.
        /// </summary>
        public void Deauthorize(Action onCompleted = null)
        {
            if (cleanedUp) return;
            CloseConnectInfoPopup();
            CloseConnectInProgressPopup();
            CloseInviteInProgressPopup();

            bool wasAuthorized = isUserAuthorized;

            InternalDeauthorize();

            if (wasAuthorized && onAuthorizationChange != null) onAuthorizationChange();
            if (onCompleted != null) onCompleted();
        }

        /// <summary>
        /// Resets the Facebook and Parse sessions and every friend cache tied to them, and raises
        /// no events itself. SetHasUserInfo(false) also drops internalAuthorizedUser when
        /// hasUserInfo was set.
        /// </summary>
        private void InternalDeauthorize()
        {
            FB.LogOut();

            SetHasUserInfo(false);
            UpdateAuthorizationStatus();

            friends.Clear();
            friendsByGameId.Clear();
            friendsByFBId.Clear();
            friendListWasFullyLoaded = false;
            parseUserIsConnectedWithFacebook = false;

            ParseUser user = ParseUser.CurrentUser;
            if (user != null && user.IsAuthenticated)
            {
                ParseUser.LogOut();
            }

            // The default timestamp makes the next scheduled refresh due as soon as it is
            // registered after a new login.
            lastFriendListUpdate = default(DateTime);
        }

        /// <summary>
        /// Null until a profile fetch succeeds. It is cleared again when hasUserInfo changes from
        /// true to false or when the account check rejects the user.
        /// </summary>
        public ISocialGameUser authorizedUser
        {
            get
            {
                return internalAuthorizedUser;
            }
        }

        /// <summary>
        /// Returns without a dialog unless the user is fully authorized. The SDK request dialog's
        /// result comes back in OnInviteDone, which clears inviteInProgress and closes the popup.
        /// </summary>
        public void InviteFriends(DeltaDNAMetricsParameters.InviteSource inviteSource, Popup parentPopup = null)
        {
            if (!isUserAuthorized) return;

            ShowInviteInProgressPopup(parentPopup);

            // The progress popup is shown even for a repeated call, but a second request is not
            // sent.
            if (inviteInProgress) return;
            inviteInProgress = true;
            this.inviteSource = inviteSource;

            string message = "facebook.invite.message".LocalizeNotForRendering();
            string title = "facebook.invite.title".LocalizeNotForRendering();
            List<object> filter = new List<object>(1);
            filter.Add("app_non_users");
            // The request is limited to friends who do not yet use the app.
            FB.AppRequest(message, null, filter, null, null, string.Empty, title, OnInviteDone);
        }

        /// <summary>
        /// Retries only the stage that failed. A failed Graph fetch restarts the whole update. A
        /// failed level read looks up unmatched friend ids in Parse again and then reads levels
        /// from page 0.
        /// </summary>
        public void RetryFriendListUpdate()
        {
            if (cleanedUp || friendListUpdating) return;
            if (!isUserAuthorized) return;
            if (!lastFriendListUpdateFailed && !friendListLevelsUpdateFailed) return;
            if (lastFriendListUpdateFailed) InternalUpdateFriendList();
            else GetMissingParseFriends(StartUpdateFriendsLevel, OnFriendLevelUpdateError);
        }

        /// <summary>
        /// Reads the shared userLevel leaderboard. friendsOnly filters to matched Parse friends and
        /// onlyCurrentPlayer adds the current Parse user. Both together give friends plus self;
        /// neither queries all players.
        /// </summary>
        public void GetUserLevels(int limit, int offset, Action<List<ScoreEntry>> onCompleted, bool friendsOnly = false, bool onlyCurrentPlayer = false)
        {
            GetScores("userLevel", limit, offset, onCompleted, friendsOnly, onlyCurrentPlayer);
        }

        /// <summary>
        /// Never posts below the level already known; with level 7 known, passing 5 posts 7.
        /// SendParseScore uses bigger-is-better, so only a higher value raises the stored row.
        /// </summary>
        public void UpdateUserLevel(int value)
        {
            if (authorizedUser != null)
            {
                value = Math.Max(value, authorizedUser.level);
            }
            SendParseScore("userLevel", value, true);
        }

        /// <summary>
        /// Each level has its own leaderboard, named lvl followed by the number; level 12 uses
        /// lvl12.
        /// </summary>
        public void GetLevelScores(int levelNumber, int limit, int offset, Action<List<ScoreEntry>> onCompleted, bool friendsOnly = false, bool onlyCurrentPlayer = false)
        {
            string leaderboardName = GetLeaderboardName(levelNumber);
            GetScores(leaderboardName, limit, offset, onCompleted, friendsOnly, onlyCurrentPlayer);
        }

        public void SendLevelScore(int levelNumber, int value)
        {
            string leaderboardName = GetLeaderboardName(levelNumber);
            SendParseScore(leaderboardName, value, true);
        }

        /// <summary>
        /// Reads only the current player's row on the like leaderboard. A null result counts as
        /// failure. An empty list or a value of 0 means not liked. Both callbacks must be non-null.
        /// </summary>
        public void WasLiked(string resourceId, Action<bool> onSuccess, Action onFail)
        {
            GetScores(GetLikeLeaderboardName(resourceId), 1, 0, scores => {
                if (scores == null) {
                    onFail();
                } else {
                    onSuccess(scores.Count > 0 && scores[0].value > 0);
                }
            }, false, true);
        }

        public void Like(string resourceId, Action onSuccess, Action onFail, Popup parentPopup = null)
        {
            // Only one like can be in flight. The like fields are cleared only by the Graph result
            // handler.
            if (onLikeSuccess != null || onLikeFail != null)
            {
                Debug.LogError("Facebook: previous like request wasn't completed, please wait to previous request end.");
                onFail();
                return;
            }
            // The popup has no button key, so it shows no buttons and stays open until the
            // finalizer closes it.
            Popup processingPopup = ShowInfoPopup("facebook.like.processing.title", "facebook.like.processing.message", null, parentPopup);
            // The processing popup is closed whichever callback runs.
            Action finalizacion = delegate
            {
                if (processingPopup)
                {
                    processingPopup.Close();
                }
            };
            // With +=, the caller's callback runs first and the finalizer second. A null callback
            // leaves only the finalizer.
            onSuccess += finalizacion;
            onFail += finalizacion;
            // Publish permission is checked first and requested if missing. InternalLike runs only
            // in the granted path; the refused path shows the error popup and fails.
            ExtendPermissions(WRITE_PERMISSIONS, true, delegate
            {
                // Unity objects compare equal to null after they are destroyed. This check stops
                // callbacks from touching a torn-down service.
                if (this == null) return;
                InternalLike(resourceId, onSuccess, onFail);
            }, delegate
            {
                if (this == null) return;
                ShowErrorPopup("facebook.like.missing_permissions.title",
                    InternetConnectionIsAvailable ? "facebook.like.missing_permissions.message" : LOC_KEY_ERROR_NO_INTERNET,
                    "facebook.like.missing_permissions.button", parentPopup);
                onFail();
            });
        }

        /// <summary>
        /// Both properties report the same flag. It is set when a level pass runs past the last
        /// page and cleared on deauthorize.
        /// </summary>
        public bool isFriendListLoaded { get { return friendListWasFullyLoaded; } }
        public bool isFriendListFullyLoaded { get { return friendListWasFullyLoaded; } }
        public bool isFriendListUpdating { get { return friendListUpdating; } }
        /// <summary>
        /// True when either the Graph fetch or the level read failed last; RetryFriendListUpdate
        /// uses the same two flags to choose what to redo.
        /// </summary>
        public bool isFriendListUpdateFailed { get { return lastFriendListUpdateFailed || friendListLevelsUpdateFailed; } }

        public bool isUserAuthorized
        {
            get
            {
                // Authorization requires the Facebook login, all read permissions, the fetched
                // profile and a Parse session linked to that profile.
                return isFacebookAuthorized && ParseUser.CurrentUser != null && ParseUser.CurrentUser.IsAuthenticated && parseUserIsConnectedWithFacebook;
            }
        }
        /// <summary>
        /// Covers the Facebook side only: the SDK is initialized and logged in, the read
        /// permissions are granted and the profile is parsed. UpdateParseLogin needs this before it
        /// contacts Parse.
        /// </summary>
        private bool isFacebookAuthorized
        {
            get
            {
                return FB.IsInitialized && FB.IsLoggedIn && isAuthorized && hasUserInfo;
            }
        }

        /// <summary>
        /// Read-only view over the friends list. It is empty until a friend fetch succeeds and is
        /// cleared by deauthorize and Cleanup.
        /// </summary>
        public ReadOnlyCollection<ISocialGameUser> friendList
        {
            get
            {
                if (friendsRO == null)
                {
                    friendsRO = new ReadOnlyCollection<ISocialGameUser>(new ListAdapter<GameUser, ISocialGameUser>(friends));
                }
                return friendsRO;
            }
        }

        public string serviceCodeName { get { return "facebook"; } }

        /// <summary>
        /// Looks up the padded game id built in ParseUserObject and returns null when there is no
        /// match. A null argument makes Dictionary.TryGetValue throw.
        /// </summary>
        public ISocialGameUser GetUserByGameIdentifier(string value)
        {
            GameUser user;
            friendsByGameId.TryGetValue(value, out user);
            return user;
        }

        /// <summary>
        /// If the SDK is already initialized, PostInitCheck runs straight away and onInitCompleted
        /// is not invoked. Otherwise FB.Init starts, and OnInitCompleted later runs both.
        /// </summary>
        private void InternalInit()
        {
            if (initInProgress) return;
            if (FB.IsInitialized)
            {
                PostInitCheck();
            }
            else
            {
                initInProgress = true;
                FB.Init(OnInitCompleted);
            }
        }

        /// <summary>
        /// Takes the shortest route from the current state: done already, logged in but without a
        /// profile, or a fresh read-permission login dialog.
        /// </summary>
        private void InternalAuthorize()
        {
            if (authInProgress) return;

            if (initInProgress || !FB.IsInitialized)
            {
                // Authorization waits for SDK init and resumes once through NotifyInitCompleted.
                onInitCompleted += InternalAuthorize;
                InternalInit();
                return;
            }

            UpdateAuthorizationStatus();
            if (isUserAuthorized)
            {
                NotifyAuthorizeCompleted();
            }
            else if (isAuthorized)
            {
                GetUserInfo();
            }
            else
            {
                authInProgress = true;
                FB.LogInWithReadPermissions(READ_PERMISSIONS, OnLoginResult);
            }
        }

        /// <summary>
        /// The init flag is cleared before the queued callbacks run, so InternalAuthorize queued on
        /// onInitCompleted sees the SDK as ready and does not queue itself again.
        /// </summary>
        private void OnInitCompleted()
        {
            this.initInProgress = false;

            FB.ActivateApp();

            PostInitCheck();
            NotifyInitCompleted();
        }

        /// <summary>
        /// Same branches as InternalAuthorize but without the login dialog, so startup resumes a
        /// stored session without prompting.
        /// </summary>
        private void PostInitCheck()
        {
            UpdateAuthorizationStatus();
            if (isUserAuthorized)
            {
                NotifyAuthorizeCompleted();
            }
            else if (isAuthorized)
            {
                GetUserInfo();
            }
        }

        /// <summary>
        /// The login result itself is not inspected; OnPermissionsResult recomputes the state from
        /// the SDK. A logged-in user who declined some read permissions is asked once more, for the
        /// missing ones only. That second answer goes straight to OnPermissionsResult, so no third
        /// prompt follows.
        /// </summary>
        private void OnLoginResult(ILoginResult loginResult)
        {
            if (this == null) return;
            this.authInProgress = false;

            // Check that essential seriveces are initiated. This fix issue with random app leave.
            if (FB.IsInitialized && FB.IsLoggedIn && !HasAllRequiredPermissions(READ_PERMISSIONS))
            {
                authInProgress = true;
                FB.LogInWithReadPermissions(GetMissingPermissions(READ_PERMISSIONS), OnPermissionsResult);
                return;
            }

            OnPermissionsResult(loginResult);
        }

        /// <summary>
        /// onSuccess runs synchronously when nothing is missing. Otherwise the publish or read
        /// login is called with the full required list, and the result fails on an error, on a
        /// cancel, or when any required permission is still missing afterwards.
        /// </summary>
        private void ExtendPermissions(List<string> requiredPermissions, bool publishPermissions, Action onSuccess, Action onFail)
        {
            List<string> missingPermissions = GetMissingPermissions(requiredPermissions);
            // Permissions that are already granted skip the login dialog. A missing token counts
            // as every permission missing.
            if (missingPermissions == null || missingPermissions.Count < 1)
            {
                onSuccess();
                return;
            }
            FacebookDelegate<ILoginResult> onResult = delegate(ILoginResult result) {
                if (!string.IsNullOrEmpty(result.Error)) {
                    Debug.LogError("Facebook: extending permission fail with error: " + result.Error);
                    onFail();
                } else if (result.Cancelled || !HasAllRequiredPermissions(requiredPermissions)) {
                    onFail();
                } else {
                    onSuccess();
                }
            };
            if (publishPermissions) FB.LogInWithPublishPermissions(requiredPermissions, onResult);
            else FB.LogInWithReadPermissions(requiredPermissions, onResult);
        }

        /// <summary>
        /// On failure, the error popup appears only while a connect progress popup exists, under
        /// that popup's parent. The SDK is then logged out, and UpdateParseLogin, unless a Parse
        /// login is already running, finds no session and releases the waiting callers.
        /// </summary>
        private void OnPermissionsResult(ILoginResult loginResult)
        {
            if (this == null) return;
            this.authInProgress = false;

            UpdateAuthorizationStatus();
            if (isAuthorized)
            {
                GetUserInfo();
            }
            else
            {
                if (this.connectInProgressPopup != null)
                {
                    ShowErrorPopup("facebook.connect.error.title", InternetConnectionIsAvailable ? "facebook.connect.error.message.unauthorized" : LOC_KEY_ERROR_NO_INTERNET,
                        "facebook.connect.error.button", connectInProgressPopup.ParentPopup);
                }
                FB.LogOut();
                UpdateParseLogin();
            }
        }

        /// <summary>
        /// Recomputes isAuthorized from the SDK each time, with permissions read from the current
        /// access token.
        /// </summary>
        private void UpdateAuthorizationStatus()
        {
            bool initialized = FB.IsInitialized;
            bool loggedIn = FB.IsLoggedIn;
            bool hasAllRequiredPermissions = HasAllRequiredPermissions(READ_PERMISSIONS);

            bool authorized = initialized && loggedIn && hasAllRequiredPermissions;

            SetIsAuthorized(authorized);
        }

        /// <summary>
        /// Shares authInProgress with the login steps, so it does nothing while a login or another
        /// profile fetch runs. The Graph call asks for the id, the name and the picture.
        /// </summary>
        private void GetUserInfo()
        {
            if (authInProgress) return;
            authInProgress = true;

            IDictionary<string, string> parameters = null;
            FB.API("me?fields=id,name,picture", HttpMethod.GET, OnGraphGetUserInfo, parameters);
        }

        /// <summary>
        /// All three branches end in UpdateParseLogin. After a failure it finds no Facebook session
        /// and releases the authorize callbacks; after success it starts the Parse step.
        /// </summary>
        private void OnGraphGetUserInfo(IGraphResult result)
        {
            if (this == null) return;
            this.authInProgress = false;
            if (!string.IsNullOrEmpty(result.Error))
            {
                Debug.LogError("Facebook: can't fetch user info. Operation fail with error: " + result.Error);
                SetHasUserInfo(false);
                if (connectInProgressPopup != null)
                {
                    ShowErrorPopup("facebook.connect.error.title", InternetConnectionIsAvailable ? "facebook.connect.error.message.cant_fetch_user_info" : LOC_KEY_ERROR_NO_INTERNET,
                        "facebook.connect.error.button", connectInProgressPopup.ParentPopup);
                }
                Debug.LogWarning("Facebook: can't fetch user info so I force logout.");
                FB.LogOut();
                UpdateParseLogin();
            }
            else if (result.Cancelled)
            {
                Debug.LogWarning("Facebook: can't fetch user info. Operation canceled.");
                SetHasUserInfo(false);
                if (connectInProgressPopup != null)
                {
                    ShowErrorPopup("facebook.connect.error.title", InternetConnectionIsAvailable ? "facebook.connect.error.message.canceled" : LOC_KEY_ERROR_NO_INTERNET,
                        "facebook.connect.error.button", connectInProgressPopup.ParentPopup);
                }
                UpdateParseLogin();
            }
            else
            {
                // CheckPreviousFacebookLogin(false) runs before hasUserInfo is set. On an account
                // mismatch it logs out and nulls the user, so SetHasUserInfo receives false and
                // UpdateParseLogin treats the session as gone.
                string json = result.RawResult;
                IDictionary data = JSON.Decode(json) as IDictionary;
                internalAuthorizedUser = ParseUserObject(data);
                CheckPreviousFacebookLogin(false);
                SetHasUserInfo(internalAuthorizedUser != null);
                UpdateParseLogin();
            }
        }

        /// <summary>
        /// The guard is repeated because a permission prompt can come between Like and this call,
        /// during which another like may have taken the slot.
        /// </summary>
        private void InternalLike(string resourceId, Action onSuccess, Action onFail)
        {
            if (onLikeSuccess != null || onLikeFail != null)
            {
                Debug.LogError("Facebook: previous like request wasn't completed, please wait to previous request end.");
                onFail();
                return;
            }
            // These fields hold the single like slot. OnLikeGraphResult nulls one of them and
            // clears the other with SafeCallOnce, which frees the slot.
            onLikeSuccess = onSuccess;
            onLikeFail = onFail;
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            parameters["object"] = resourceId;
            FB.API("me/og.likes", HttpMethod.POST, OnLikeGraphResult, parameters);
            // The like leaderboard is updated straight away, before the Graph result arrives.
            SendParseScore(GetLikeLeaderboardName(resourceId), 1, true);
        }

        /// <summary>
        /// For each result exactly one of the two stored callbacks runs, and both fields end up
        /// null.
        /// </summary>
        private void OnLikeGraphResult(IGraphResult result)
        {
            if (this == null) return;
            int errorCode = result.ErrorCode();
            // Error 3501 means the like already exists, so it counts as success.
            if (errorCode == 3501) // 3501 = Duplicate stories are not allowed.
            {
                Debug.LogWarning("Facebook: like performed in past.");
                onLikeFail = null;
                SafeCallOnce(ref onLikeSuccess);
            }
            else if (!string.IsNullOrEmpty(result.Error))
            {
                Debug.LogError("Facebook: like fail with error: " + result.Error);
                onLikeSuccess = null;
                SafeCallOnce(ref onLikeFail);
            }
            else if (result.Cancelled)
            {
                Debug.LogWarning("Facebook: like cancelled.");
                onLikeSuccess = null;
                SafeCallOnce(ref onLikeFail);
            }
            else
            {
                // Success needs a non-empty id string in the result dictionary; a missing or
                // non-string id counts as failure.
                object opIdObj;
                result.ResultDictionary.TryGetValue("id", out opIdObj);
                string id = opIdObj as string;
                if (!string.IsNullOrEmpty(id))
                {
                    onLikeFail = null;
                    SafeCallOnce(ref onLikeSuccess);
                }
                else
                {
                    Debug.LogError("Facebook: invalid server response missing operation id.");
                    onLikeSuccess = null;
                    SafeCallOnce(ref onLikeFail);
                }
            }
        }

        private void SetIsAuthorized(bool value)
        {
            if (isAuthorized == value) return;
            isAuthorized = value;
        }

        /// <summary>
        /// A change from true to false also drops the cached profile. A call with the current value
        /// changes nothing, so it does not clear internalAuthorizedUser either.
        /// </summary>
        private void SetHasUserInfo(bool value)
        {
            if (hasUserInfo == value) return;
            if (!value) internalAuthorizedUser = null;
            hasUserInfo = value;
        }

        private void NotifyInitCompleted()
        {
            if (onInitCompleted != null)
            {
                // The callback field is cleared before invoking, so callbacks can register again
                // without being called twice.
                Action callback = onInitCompleted;
                onInitCompleted = null;
                callback();
            }
        }

        /// <summary>
        /// Closes the progress popup, then takes and clears the callbacks before invoking them.
        /// Callbacks get no result argument, so the outcome must be read from isUserAuthorized.
        /// </summary>
        private void NotifyAuthorizeCompleted()
        {
            CloseConnectInProgressPopup();

            if (onAuthorizeCompleted != null)
            {
                Action callback = onAuthorizeCompleted;
                onAuthorizeCompleted = null;
                callback();
            }
        }

        /// <summary>
        /// Removes any scheduled refresh while the fetch runs; OnGraphFriendList schedules again
        /// according to friendListAutoUpdateEnabled. The begin event fires here, and the end event
        /// fires once the fetch or the level pass stops.
        /// </summary>
        private void InternalUpdateFriendList()
        {
            if (friendListUpdating) return;
            friendListUpdating = true;

            ScheduleFriendListUpdate(false);
            if (onFriendListUpdateBegin != null) onFriendListUpdateBegin();

            IDictionary<string, string> parameters = null;
            FB.API("me/friends?fields=id,name,picture", HttpMethod.GET, OnGraphFriendList, parameters);
        }

        private void OnGraphFriendList(IGraphResult result)
        {
            // A late or duplicate result is ignored once the update flag is cleared. The failed
            // flag is set pessimistically here and cleared only after a successful parse.
            if (!friendListUpdating) return;
            friendListUpdating = false;
            lastFriendListUpdateFailed = true;

            // On a Graph error or a cancel, the previous friend list and maps stay as they were;
            // only the failed flag and the schedule change.
            if (!string.IsNullOrEmpty(result.Error))
            {
                Debug.LogError("Facebook: fetching friends list fail with error: " + result.Error);
                ScheduleFriendListUpdate(friendListAutoUpdateEnabled);
                NotifyFriendListUpdateEnd();
            }
            else if (result.Cancelled)
            {
                Debug.LogWarning("Facebook: fetching friends list canceled.");
                ScheduleFriendListUpdate(friendListAutoUpdateEnabled);
                NotifyFriendListUpdateEnd();
            }
            else
            {
                // The maps are rebuilt from scratch. Duplicate ids overwrite earlier entries in
                // the maps but stay in the list.
                friends.Clear();
                friendsByGameId.Clear();
                friendsByFBId.Clear();

                string json = result.RawResult;
                IDictionary data = JSON.Decode(json) as IDictionary;
                IList dataElement = DataUtils.TryGetDictionaryElement<IList>(data, "data");
                if (dataElement != null)
                {
                    // Entries that are not JSON objects or have no id are skipped, so the list can
                    // be shorter than the data array.
                    for (int i = 0, count = dataElement.Count; i < count; i++)
                    {
                        IDictionary friendData = dataElement[i] as IDictionary;
                        if (friendData == null) continue;
                        GameUser friend = ParseUserObject(friendData);
                        if (friend != null)
                        {
                            friends.Add(friend);
                            friendsByGameId[friend.gameIdentifier] = friend;
                            friendsByFBId[friend.identifier] = friend;
                        }
                    }
                }
                // Cleared only here, after a complete parse, so a throw while parsing leaves the
                // failed flag set.
                lastFriendListUpdateFailed = false;
                lastFriendListUpdate = DateTime.UtcNow;

                ScheduleFriendListUpdate(friendListAutoUpdateEnabled);

                // The update is not over yet. Parse matching and the level pages follow, and one
                // of them fires the end event.
                GetMissingParseFriends(StartUpdateFriendsLevel, OnFriendLevelUpdateError);
            }
        }

        /// <summary>
        /// Marks only the level stage as failed. The friends fetched stay, and
        /// RetryFriendListUpdate redoes just the matching and the level pages.
        /// </summary>
        private void OnFriendLevelUpdateError()
        {
            friendListLevelsUpdateFailed = true;
            NotifyFriendListUpdateEnd();
        }

        /// <summary>
        /// Collects friend ids with no Parse match yet, so ids matched in an earlier update are not
        /// queried again. With nothing missing, onComplete runs synchronously.
        /// </summary>
        private void GetMissingParseFriends(Action onComplete, Action onError)
        {
            List<GameUser> fr = friends;
            List<string> missingFriends = null;
            for (int i = 0, count = fr.Count; i < count; i++)
            {
                GameUser friend = fr[i];
                if (!parseFriendsByFBId.ContainsKey(friend.identifier))
                {
                    if (missingFriends == null) missingFriends = new List<string>();
                    missingFriends.Add(friend.identifier);
                }
            }

            if (missingFriends != null)
            {
                GetParseFriends(missingFriends, onComplete, onError);
            }
            else
            {
                onComplete();
            }
        }

        /// <summary>
        /// Batches run one after another: each starts from the previous batch's onComplete. An
        /// error in any batch calls onError and stops the chain.
        /// </summary>
        private void GetParseFriends(List<string> friendIds, Action onComplete, Action onError)
        {
            if (friendIds.Count <= SINGLE_REQUEST_LIMIT)
            {
                GetParseFriendsPart(friendIds, onComplete, onError);
            }
            else
            {
                // loadNextPage runs only from the previous batch's completion, so clearing the
                // reused buffer never overlaps a running query.
                List<string> part = new List<string>(SINGLE_REQUEST_LIMIT);
                int offset = 0;
                int friendsCount = friendIds.Count;
                Action loadNextPage = null;
                loadNextPage = delegate
                {
                    if (offset < friendsCount)
                    {
                        part.Clear();
                        // This copies the next slice of up to 200 ids into a reused buffer. With
                        // 450 ids, the slices are 0-199, 200-399 and 400-449.
                        for (int i = 0; i < SINGLE_REQUEST_LIMIT && offset + i < friendsCount; i++) part.Add(friendIds[offset + i]);
                        offset += SINGLE_REQUEST_LIMIT;
                        GetParseFriendsPart(part, loadNextPage, onError);
                    }
                    else
                    {
                        onComplete();
                    }
                };
                loadNextPage();
            }
        }

        /// <summary>
        /// Finds Parse users whose stored fbId is in the batch and records each under that id. Ids
        /// with no Parse user stay absent and are queried again on the next update.
        /// </summary>
        private void GetParseFriendsPart(List<string> friendIds, Action onComplete, Action onError)
        {
            ParseQuery<ParseUser> query = new ParseQuery<ParseUser>();
            query = query.WhereContainedIn(KEY_FB_ID, friendIds);
            query = query.Limit(SINGLE_REQUEST_LIMIT);
            query.FindAsync().ContinueWith(task => {
                // The result is read on the worker thread only when the task succeeded, because
                // Task.Result throws for a faulted or canceled task.
                IEnumerable<ParseUser> taskResult = task.IsCanceled || task.IsFaulted ? null : task.Result;
                Loom.QueueOnMainThread(() => {
                    if (task.IsCanceled || task.IsFaulted)
                    {
                        Debug.LogError("Facebook: friends query fail with error: " + task.Exception);
                        onError();
                    }
                    else
                    {
                        foreach (ParseUser user in taskResult)
                        {
                            string fbId;
                            user.TryGetValue<string>(FacebookService.KEY_FB_ID, out fbId);
                            if (!string.IsNullOrEmpty(fbId)) parseFriendsByFBId[fbId] = user;
                        }
                        onComplete();
                    }
                });
            });
        }

        /// <summary>
        /// Every level pass starts from page 0, whether it follows a fresh friend fetch or a retry.
        /// </summary>
        private void StartUpdateFriendsLevel()
        {
            friendsLevelPage = 0;
            UpdateFriendsLevel();
        }

        /// <summary>
        /// peopleCount counts the friends plus the current Parse user. With 450 friends and a
        /// logged-in player, pages start at 0, 200 and 400, and page 3 (offset 600 against 451
        /// people) ends the pass. With no friends and no Parse user it ends at once.
        /// </summary>
        private void UpdateFriendsLevel()
        {
            bool includeCurrentPlayer = ParseUser.CurrentUser != null;
            int offset = FRIENDS_LEVEL_UPDATE_AT_ONCE * friendsLevelPage;
            int peopleCount = friends.Count + (includeCurrentPlayer ? 1 : 0);
            // Setting this flag again keeps RetryFriendListUpdate and the auto-update from
            // starting while level pages load.
            if (peopleCount > 0 && offset < peopleCount)
            {
                friendListUpdating = true;
                GetUserLevels(FRIENDS_LEVEL_UPDATE_AT_ONCE, offset, OnFriendsLevels, true, true);
            }
            else
            {
                friendListLevelsUpdateFailed = false;
                if (!friendListWasFullyLoaded)
                {
                    friendListWasFullyLoaded = true;
                    if (onFriendListFullyLoaded != null) onFriendListFullyLoaded();
                }
                NotifyFriendListUpdateEnd();
            }
        }

        /// <summary>
        /// Rows are matched by Facebook id. A row that is neither a known friend nor the player is
        /// ignored. A null list means a failed read and stops the pass at the current page.
        /// </summary>
        private void OnFriendsLevels(List<ScoreEntry> scores)
        {
            friendListUpdating = false;
            if (scores != null)
            {
                bool updateFriends = false;
                // Levels read from the leaderboard are clamped. completedLevel falls in the range
                // 0..192 and level in the range 1..192. For example, a value of 0 gives
                // completedLevel 0 and level 1.
                int maxLevel = QuaravelConstants.LAST_LEVEL_NUMBER;
                GameUser user;
                GameUser me = this.internalAuthorizedUser;
                for (int i = 0, count = scores.Count; i < count; i++)
                {
                    ScoreEntry score = scores[i];
                    int value = score.value;
                    int completedLevel = Math.Max(0, Math.Min(value, maxLevel));
                    int level = Math.Max(1, Math.Min(value, maxLevel));
                    friendsByFBId.TryGetValue(score.facebookId, out user);
                    if (user != null)
                    {
                        // onFriendListUpdated fires at most once per page, and only if some
                        // friend's values actually changed.
                        if (user.level != level || user.completedLevel != completedLevel)
                        {
                            updateFriends = true;
                            user.completedLevel = completedLevel;
                            user.level = level;
                        }
                    }
                    else if (me != null && String.Equals(me.identifier, score.facebookId))
                    {
                        // The player's own level only ever rises from server data. Friends' levels
                        // follow the server in both directions.
                        if (me.completedLevel < completedLevel || me.level < level)
                        {
                            me.completedLevel = completedLevel;
                            me.level = level;
                            DataUtils.SafeCall(onAuthorizedUserDataChange);
                            DataUtils.SafeCall(onAuthorizedUserLevelChange);
                        }
                    }
                }
                if (updateFriends && onFriendListUpdated != null) onFriendListUpdated();

                // Pages have 200 entries each. Paging continues until the offset passes friends +
                // 1, where the extra one is the current player.
                friendsLevelPage++;
                UpdateFriendsLevel();
            }
            else
            {
                friendListLevelsUpdateFailed = true;
                Debug.LogWarning(string.Format("Facebook: friend levels update failed. Can't fetch completed levels leaderboard. Page={0}.", friendsLevelPage));
                NotifyFriendListUpdateEnd();
            }
        }

        private void NotifyFriendListUpdateEnd()
        {
            if (onFriendListUpdateEnd != null) onFriendListUpdateEnd();
        }

        /// <summary>
        /// True when GetMissingPermissions returns an empty list. Without a token the full required
        /// list comes back, so the result is false.
        /// </summary>
        private bool HasAllRequiredPermissions(List<string> permissions)
        {
            return GetMissingPermissions(permissions).Count <= 0;
        }

        /// <summary>
        /// When there is no token or no permission set, the caller's own list is returned, not a
        /// copy. Otherwise the required names missing from the granted set are returned in order;
        /// with public_profile and email granted, the read list yields just user_friends.
        /// </summary>
        private List<string> GetMissingPermissions(List<string> permissions)
        {
            AccessToken accessToken = AccessToken.CurrentAccessToken;
            if (accessToken == null) return permissions;
            IEnumerable<string> currentPermissions = accessToken.Permissions;
            if (currentPermissions == null) return permissions;
            List<string> missingPermissions = new List<string>();
            HashSet<string> permissionsIndex = new HashSet<string>();
            foreach (string permission in currentPermissions)
            {
                permissionsIndex.Add(permission);
            }
            foreach (string requiredPermission in permissions)
            {
                if (!permissionsIndex.Contains(requiredPermission)) missingPermissions.Add(requiredPermission);
            }
            return missingPermissions;
        }

        /// <summary>
        /// Returns null when there is no id. Otherwise the name falls back to the id when blank,
        /// the avatar comes from picture.data.url, and level starts at 1 with no completed levels
        /// until leaderboard data arrives.
        /// </summary>
        private GameUser ParseUserObject(IDictionary data)
        {
            if (data == null) return null;

            string fbId = DataUtils.SafeGetString(data, "id", null);

            string name = (DataUtils.SafeGetString(data, "name", null) ?? string.Empty).Trim();

            IDictionary pictureData = DataUtils.TryGetDictionaryElement<IDictionary>(data, "picture");
            IDictionary pictureDataData = DataUtils.TryGetDictionaryElement<IDictionary>(pictureData, "data");
            string avatarUrl = DataUtils.SafeGetString(pictureDataData, "url", null);

            string email = (DataUtils.SafeGetString(data, "email", null) ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(fbId)) return null;

            GameUser gameUser = new GameUser(this);
            gameUser.identifier = fbId;
            gameUser.secondaryIdentifier = email;
            // This builds a fixed-width game id. For example, fbId "123" gives "__fb__123" padded
            // with '_' to 32 characters. Longer ids are not truncated.
            gameUser.gameIdentifier = ("__fb__" + fbId).PadRight(32, '_');
            gameUser.name = !string.IsNullOrEmpty(name) ? name : fbId;
            gameUser.avatarURL = avatarUrl;
            gameUser.level = 1;
            gameUser.activePlayer = true;
            gameUser.completedLevel = 0;
            // Stats are created or fetched from the save under the game id, so a friend's stats
            // survive later friend list rebuilds.
            gameUser.stats = dataLibrary.userData.CreateNewOrGetContactStats(gameUser.gameIdentifier);
            return gameUser;
        }

        /// <summary>
        /// Keeps the Scheduler registration in step with friendListUpdateScheduled, which lets
        /// repeated false calls skip PreciseUnschedule. After Cleanup it does nothing.
        /// </summary>
        private void ScheduleFriendListUpdate(bool schedule)
        {
            if (cleanedUp) return;
            // Repeated calls with the same value make no change to the scheduler.
            if (friendListUpdateScheduled == schedule) return;
            friendListUpdateScheduled = schedule;
            Scheduler scheduler = Scheduler.Instance;
            if (schedule)
            {
                // The next refresh is due 30 minutes after the last success. Because
                // lastFriendListUpdate is the default value, the first refresh fires immediately.
                scheduler.PreciseSchedule(InternalUpdateFriendList, lastFriendListUpdate + TimeSpan.FromSeconds(SECONDS_BETWEEN_FRIEND_LIST_UPDATES));
            }
            else
            {
                scheduler.PreciseUnschedule(InternalUpdateFriendList);
            }
        }

        /// <summary>
        /// After the save switches to another user, each friend's stats are rebound to that save's
        /// records and the invite flag is read again; the friend list itself is kept.
        /// </summary>
        private void OnUserSwitched()
        {
            UserData userData = dataLibrary.userData;
            foreach (GameUser friend in this.friends)
            {
                friend.stats = userData.CreateNewOrGetContactStats(friend.gameIdentifier);
            }
            isAvardForInviteAssigned = DataUtils.SafeToBoolean(userData.GetCustomData(KEY_INVITE_AWARD), false);
        }

        /// <summary>
        /// Closes the first-connect popup, whose handlers then see a null connectInfoPopup and
        /// leave the field alone.
        /// </summary>
        private void CloseConnectInfoPopup()
        {
            if (connectInfoPopup != null)
            {
                connectInfoPopup.Close();
                connectInfoPopup = null;
            }
        }

        /// <summary>
        /// The connected flag is cleared first. It is set again only after a Parse login or link
        /// succeeds and passes CheckPreviousFacebookLogin.
        /// </summary>
        private void UpdateParseLogin()
        {
            // A call while a Parse login runs returns without touching the connected flag; the
            // running login settles it.
            if (parseLoginInProgress) return;

            parseUserIsConnectedWithFacebook = false;

            try
            {
                AccessToken token = AccessToken.CurrentAccessToken;
                // The token's user id, token string and expiry are handed to Parse as read at this
                // moment.
                if (isFacebookAuthorized && token != null)
                {
                    string fbUserId = token.UserId;
                    string authToken = token.TokenString;
                    DateTime expirationDate = token.ExpirationTime;

                    parseLoginInProgress = true;
                    // Every outcome is handed to the main thread through Loom. A fault is also
                    // logged there, with each inner exception, before OnParseLogginFail runs.
                    Action<Task> callback = delegate(Task t) {
                        if (this == null) return;
                        if (t.IsFaulted)
                        {
                            Loom.QueueOnMainThread(() =>
                            {
                                Debug.LogError("Parse login fail with excetpion: " + t.Exception);
                                AggregateException exta = t.Exception;
                                if (exta != null)
                                {
                                    foreach (Exception ex in exta.InnerExceptions) Debug.LogException(ex);
                                }
                            });
                            Loom.QueueOnMainThread(OnParseLogginFail);
                        }
                        else if (t.IsCanceled)
                        {
                            Loom.QueueOnMainThread(OnParseLoginCanceled);
                        }
                        else
                        {
                            Loom.QueueOnMainThread(OnParseLoggedIn);
                        }
                    };
                    ParseUser user = ParseUser.CurrentUser;
                    // An existing Parse session is linked to Facebook instead of being replaced,
                    // so data from that session is kept.
                    if (user != null && user.IsAuthenticated)
                    {
                        ParseFacebookUtils.LinkAsync(user, fbUserId, authToken, expirationDate).ContinueWith(callback);
                    }
                    else
                    {
                        ParseFacebookUtils.LogInAsync(fbUserId, authToken, expirationDate).ContinueWith(callback);
                    }
                }
                else
                {
                    // When there is no usable Facebook session, waiting callers are still
                    // released.
                    NotifyAuthorizeCompleted();
                }
            }
            catch (AggregateException ex)
            {
                // Only an AggregateException thrown while starting the Parse call is caught here;
                // it is logged together with each inner exception.
                Debug.LogException(ex);
                foreach (Exception x in ex.InnerExceptions) Debug.LogException(x);
            }
        }

        /// <summary>
        /// Needs both a parsed profile and an authenticated Parse user, otherwise
        /// HandleParseLoginError deauthorizes and releases callers. On success it checks the
        /// account, copies changed profile fields onto the Parse user, resends offline scores and
        /// starts a friend refresh.
        /// </summary>
        private void OnParseLoggedIn()
        {
            if (this == null) return;
            parseLoginInProgress = false;
            // Cached score rows belong to the previous Parse user, so they are discarded on login.
            lock (scores)
            {
                scores.Clear();
            }
            ISocialGameUser authorizedUser = this.authorizedUser;
            ParseUser parseUser = ParseUser.CurrentUser;
            if (authorizedUser != null && parseUser != null && parseUser.IsAuthenticated)
            {
                if (CheckPreviousFacebookLogin(true))
                {
                    parseUserIsConnectedWithFacebook = true;

                    string prevUserName;
                    parseUser.TryGetValue<string>(KEY_FB_USER_NAME, out prevUserName);

                    string prevUserId;
                    parseUser.TryGetValue<string>(KEY_FB_ID, out prevUserId);

                    string prevAvatarUrl;
                    parseUser.TryGetValue<string>(KEY_FB_AVATAR_URL, out prevAvatarUrl);

                    GameUser gameUser = (GameUser)authorizedUser;
                    
                    string userName = gameUser.name;
                    string userId = gameUser.identifier;
                    string avatarUrl = gameUser.avatarURL;

                    // Fields are compared ordinally, and one SaveAsync covers all changes, only
                    // when at least one field differs. The save is not awaited.
                    bool saveParseUser = false;
                    if (!System.String.Equals(userName, prevUserName, StringComparison.Ordinal))
                    {
                        saveParseUser = true;
                        parseUser[KEY_FB_USER_NAME] = userName;
                    }
                    if (!System.String.Equals(userId, prevUserId, StringComparison.Ordinal))
                    {
                        saveParseUser = true;
                        parseUser[KEY_FB_ID] = userId;
                    }
                    if (!System.String.Equals(avatarUrl, prevAvatarUrl, StringComparison.Ordinal))
                    {
                        saveParseUser = true;
                        parseUser[KEY_FB_AVATAR_URL] = avatarUrl;
                    }

                    if (saveParseUser)
                    {
                        parseUser.SaveAsync();
                    }

                    // Offline scores are resent only after the account check passed, so they are
                    // posted as this Parse user.
                    SendUnsynchronizedScore();
                }
                else
                {
                    InternalDeauthorize();
                }
            }
            else
            {
                if (parseUser == null)
                {
                    HandleParseLoginError("facebook.connect.error.message.parse_user_is_null", "Parse user is null.");
                }
                else
                {
                    HandleParseLoginError("facebook.connect.error.message.parse_user_is_not_authenticated", "Parse user is not authenticated.");
                }
                return;
            }

            // Completion is signalled even when the account check failed. In that case the user is
            // already deauthorized, so no change events follow.
            NotifyAuthorizeCompleted();

            if (this.isUserAuthorized)
            {
                DataUtils.SafeCall(onAuthorizationChange);
                DataUtils.SafeCall(onAuthorizedUserDataChange);
                InternalUpdateFriendList();
            }
        }

        private void OnParseLogginFail()
        {
            if (this == null) return;
            HandleParseLoginError("facebook.connect.error.message.cant_connect_with_parse", "Login fail.");
        }

        private void OnParseLoginCanceled()
        {
            if (this == null) return;
            HandleParseLoginError("facebook.connect.error.message.parse_connect_canceled", "Login canceled.");
        }

        /// <summary>
        /// The error popup appears only while a connect progress popup exists.
        /// NotifyAuthorizeCompleted then closes the progress popup, leaving the error showing.
        /// </summary>
        private void HandleParseLoginError(string messageKey, string errorMessage)
        {
            if (this.connectInProgressPopup != null)
                ShowErrorPopup("facebook.connect.error.title", messageKey, "facebook.connect.error.button", connectInProgressPopup.ParentPopup);

            parseLoginInProgress = false;
            parseUserIsConnectedWithFacebook = false;
            InternalDeauthorize();

            Debug.LogError("Facebook: Parse: " + errorMessage);

            NotifyAuthorizeCompleted();
        }

        /// <summary>
        /// Returns true for the account stored in the save, or when none is stored yet; false when
        /// no profile is loaded or the account differs. With updatePreviousFacebookLogin it also
        /// stores the identity and may grant the connect gold.
        /// </summary>
        private bool CheckPreviousFacebookLogin(bool updatePreviousFacebookLogin)
        {
            if (internalAuthorizedUser != null)
            {
                string userId = internalAuthorizedUser.identifier;
                string userName = internalAuthorizedUser.name ?? string.Empty;
                string userEmail = internalAuthorizedUser.secondaryIdentifier ?? string.Empty;
                GameData gameData = dataLibrary.gameData;
                UserData userData = dataLibrary.userData;
                // Name and email are read only to fill the changed-user message and to skip
                // unchanged writes.
                string prevUserId = DataUtils.SafeToString(userData.GetCustomData(KEY_PREVIOUS_LOGGED_IN_FB_USER), null);
                string prevUserName = DataUtils.SafeToString(userData.GetCustomData(KEY_PREVIOUS_LOGGED_IN_FB_USER_NAME), null);
                string prevUserEmail = DataUtils.SafeToString(userData.GetCustomData(KEY_PREVIOUS_LOGGED_IN_FB_EMAIL), null);

                bool isFirstLogin = string.IsNullOrEmpty(prevUserId);
                // A different account than the one that first connected on this save is rejected.
                // The user is logged out and shown both identities.
                if (!isFirstLogin && !string.Equals(userId, prevUserId))
                {
                    internalAuthorizedUser = null;
                    FB.LogOut();
                    SetHasUserInfo(false);
                    if (connectInProgressPopup != null)
                    {
                        GenericPopupWithOneButton dialog = ShowErrorPopup("facebook.connect.error.title", "facebook.connect.error.message.changed_user", 
                            "facebook.connect.error.button", connectInProgressPopup.ParentPopup);
                        dialog.SetMessageLocalizationKey("facebook.connect.error.message.changed_user", prevUserName, prevUserEmail, userName, userEmail);
                    }
                }
                else
                {
                    if (updatePreviousFacebookLogin)
                    {
                        ParseUser parseUser = ParseUser.CurrentUser;
                        DateTime? createdAt = parseUser.CreatedAt;
                        DateTime? updatedAt = parseUser.UpdatedAt;              
                        // A Parse user updated more than 60 seconds after it was created is
                        // treated as existing. That stops the connect gold from being granted
                        // again.
                        double timeDiff = createdAt.HasValue && updatedAt.HasValue ? Math.Abs((updatedAt.Value - createdAt.Value).TotalSeconds) : 0;
                        // Created and updated 300 seconds apart clears isFirstLogin; 10 seconds
                        // apart leaves it as the save decided.
                        if (timeDiff > 60)
                        {
                            isFirstLogin = false;
                        }

                        // Each stored field is written only when it differs, so an unchanged login
                        // makes no save writes.
                        if (!string.Equals(prevUserId, userId))
                        {
                            userData.SetCustomData(KEY_PREVIOUS_LOGGED_IN_FB_USER, userId);
                        }
                        if (!string.Equals(prevUserName, userName))
                        {
                            userData.SetCustomData(KEY_PREVIOUS_LOGGED_IN_FB_USER_NAME, userName);
                        }
                        if (!string.Equals(prevUserEmail, userEmail))
                        {
                            userData.SetCustomData(KEY_PREVIOUS_LOGGED_IN_FB_EMAIL, userEmail);
                        }
                        // The connect gold is added only on the first login on both the device and
                        // the server.
                        if (isFirstLogin)
                        {
                            // The gold amount comes from game data, not from a constant in this
                            // class.
                            userData.gold.Add(gameData.ExtraGoldForFacebookConnect);
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only one progress popup exists at a time; later calls keep the first one and its parent.
        /// </summary>
        private void ShowConnectInProgressPopup(Popup parentPopup = null)
        {
            if (connectInProgressPopup != null) return;
            connectInProgressPopup = ShowInfoPopup("facebook.connecting.title", "facebook.connecting.message", null, parentPopup);
        }

        /// <summary>
        /// The field is cleared even when it was already null, so later Show calls create a new
        /// popup.
        /// </summary>
        private void CloseConnectInProgressPopup()
        {
            if (connectInProgressPopup != null)
            {
                connectInProgressPopup.Close();
            }
            connectInProgressPopup = null;
        }

        private void ShowInviteInProgressPopup(Popup parentPopup = null)
        {
            if (invitingPopup != null) return;
            invitingPopup = ShowInfoPopup("facebook.inviting.title", "facebook.inviting.message", null, parentPopup);
        }

        private void CloseInviteInProgressPopup()
        {
            if (invitingPopup != null)
            {
                invitingPopup.Close();
            }
            invitingPopup = null;
        }

        /// <summary>
        /// Error and info popups differ only in their decoration type.
        /// </summary>
        private GenericPopupWithOneButton ShowErrorPopup(string title, string message, string button, Popup parentPopup = null)
        {
            return ShowGenericPopupWithOneButton(title, message, button, GenericPopupWithOneButton.DecorationType.Error, parentPopup);
        }

        private GenericPopupWithOneButton ShowInfoPopup(string title, string message, string button, Popup parentPopup = null)
        {
            return ShowGenericPopupWithOneButton(title, message, button, GenericPopupWithOneButton.DecorationType.Info, parentPopup);
        }

        /// <summary>
        /// Creates the popup at critical priority and detaches it when its parent closes. A null or
        /// empty button key disables both the button and the close button, so such popups, like the
        /// progress popups, stay until code closes them.
        /// </summary>
        private GenericPopupWithOneButton ShowGenericPopupWithOneButton(string title, string message, string button, GenericPopupWithOneButton.DecorationType decorationType, Popup parentPopup = null)
        {
            bool showButton = !string.IsNullOrEmpty(button);
            GenericPopupWithOneButton popupInstance = (GenericPopupWithOneButton)popupFactory.Create("generic_1_button_without_hint");
            popupInstance.priority = PopupPriority.Critical;
            popupInstance.deatachOnParentClose = true;
            popupInstance.SetTitleLocalizationKey(title);
            popupInstance.SetMessageLocalizationKey(message);
            popupInstance.SetDecorationType(decorationType);
            popupInstance.Show(popupFactory.popupManager, parentPopup);
            if (showButton) popupInstance.SetButton1LabelLocalizationKey(button);
            popupInstance.SetButton1Enabled(showButton);
            popupInstance.SetCloseButtonEnable(showButton);
            return popupInstance;
        }

        private static void InitializeParse()
        {
            // The FacebookScore subclass is registered once per process, shared by all instances.
            if (parseInitialized) return;
            parseInitialized = true;
            ParseObject.RegisterSubclass<FacebookScore>();
        }

        private void UpdateParseFriendList()
        {
            ParseUser user = ParseUser.CurrentUser;
            if (parseFriendListInProgress || !parseInitialized || user == null || !ParseUser.CurrentUser.IsAuthenticated || !ParseUser.CurrentUser.IsDataAvailable) return;
            parseFriendListInProgress = true;
        }

        /// <summary>
        /// Clears the in-flight flag first, then reports the outcome to metrics and the SDK event
        /// log. The inviting popup is closed last on every path.
        /// </summary>
        private void OnInviteDone(IAppRequestResult result)
        {
            inviteInProgress = false;
            if (result.Cancelled)
            {
                MetricsBroker.FacebookInvite(false, inviteSource);
                FB.LogAppEvent(EVENT_INVITE_CANCELED);
                Debug.LogWarning("Facebook: invite canceled.");
            }
            else if (!string.IsNullOrEmpty(result.Error))
            {
                MetricsBroker.FacebookInvite(false, inviteSource);
                FB.LogAppEvent(EVENT_INVITE_ERROR);
                Debug.LogError("Facebook: invite failed with error: " + result.Error);
            }
            else
            {
                // The count starts at zero, so an empty or unreadable response takes the
                // zero-recipient path.
                int targetsCount = 0;
                string json = result.RawResult;
                if (!string.IsNullOrEmpty(json))
                {
                    IDictionary response = JSON.Decode(json) as IDictionary;
                    IList tolist = DataUtils.TryGetDictionaryElement<IList>(response, "to");
                    if (tolist != null)
                    {
                        targetsCount = tolist.Count;
                    }
                    else
                    {
                        // Some platforms return the recipients as one string. The count is the
                        // number of alphanumeric runs in it.
                        string togroup = DataUtils.TryGetDictionaryElement<string>(response, "to");
                        if (!string.IsNullOrEmpty(togroup))
                        {
                            // Runs of non-alphanumeric characters act as separators; "111,222,333"
                            // splits into three parts, which counts as three recipients.
                            Regex splitter = new Regex(@"[^0-9a-zA-Z]+");
                            string[] splitted = splitter.Split(togroup);
                            targetsCount = splitted.Length;
                        }
                    }
                }
                // Zero recipients is reported as a cancel, and no reward is given.
                if (targetsCount > 0)
                {
                    // The reward is attempted before metrics are sent; TryAssignInviteReward does
                    // nothing when it was already granted.
                    TryAssignInviteReward();
                    Dictionary<string, object> eventData = new Dictionary<string, object>();
                    eventData.Add("targets_count", targetsCount);
                    MetricsBroker.FacebookInvite(true, inviteSource);
                    FB.LogAppEvent(EVENT_INVITE_SEND, parameters: eventData);
                }
                else
                {
                    MetricsBroker.FacebookInvite(false, inviteSource);
                    FB.LogAppEvent(EVENT_INVITE_CANCELED);
                }
            }
            CloseInviteInProgressPopup();
        }

        /// <summary>
        /// Both overloads key the avatar cache by Facebook id and pass the URL to fetch.
        /// </summary>
        private SocialUserAvatarRequest LoadAvatar(ScoreEntry score)
        {
            return avatars.Load(score.facebookId, score.avatarURL);
        }

        private SocialUserAvatarRequest LoadAvatar(GameUser user)
        {
            return avatars.Load(user.identifier, user.avatarURL);
        }

        private string GetLeaderboardName(int levelNumber)
        {
            return string.Format("lvl{0}", levelNumber);
        }

        /// <summary>
        /// Builds the user filter, then runs the paged Parse read. With neither flag set, the
        /// filter stays null and all players' rows count. A friends-only read with no matched
        /// friends and no Parse user returns an empty list at once.
        /// </summary>
        private void GetScores(string leaderboardName, int limit, int offset, Action<List<ScoreEntry>> onCompleted, bool forFriends = false, bool forCurrentPlayer = false)
        {
            // A score post for this leaderboard is still in progress. The read is deferred until
            // the post finishes so that it sees the new value.
            List<Action> callbackList;
            scorePostSyncCallbacks.TryGetValue(leaderboardName, out callbackList);
            if (callbackList != null)
            {
                callbackList.Add(delegate() {
                    GetScores(leaderboardName, limit, offset, onCompleted, forFriends, forCurrentPlayer);
                });
                return;
            }

            // The list is copied from the friend map, so sorting and adding the current user do
            // not change the cache.
            List<ParseUser> users = null;
            if (forFriends)
            {
                users = new List<ParseUser>(parseFriendsByFBId.Values);
            }
            if (forCurrentPlayer && ParseUser.CurrentUser != null)
            {
                if (users == null) users = new List<ParseUser>(1);
                users.Add(ParseUser.CurrentUser);
            }
            // The users are sorted by ObjectId so that the same set of users always builds the
            // same query.
            if (users != null && users.Count > 1) users.Sort((x,y)=>string.Compare(x.ObjectId, y.ObjectId));
            GetParseScoreBoard(users, leaderboardName, true, limit, offset, onCompleted);
        }

        /// <summary>
        /// Collects up to limit distinct entries, one per Facebook id. More pages are read when
        /// rows were skipped. While scanning, it also brings the current player's cached row up to
        /// date.
        /// </summary>
        private void GetParseScoreBoard(List<ParseUser> friends, string leaderboardName, bool biggerIsBetter, int limit, int offset, Action<List<ScoreEntry>> onCompleted)
        {
            if (onCompleted == null) throw new ArgumentNullException("onCompleted");
            // An empty (non-null) user list returns an empty result without a query. A null list
            // means there is no user filter.
            if (friends != null && friends.Count <= 0)
            {
                onCompleted(new List<ScoreEntry>());
                return;
            }
            // Shared by all pages of this read through the closure and decremented once per page.
            int pagesFetchLimit = 4;
            // Facebook ids already added. A second row for the same id is skipped and counted as
            // invalid, which is one condition for reading another page.
            HashSet<string> userIDsOnList = new HashSet<string>();
            List<ScoreEntry> finalScoreList = null;
            Action<Task<IEnumerable<FacebookScore>>> responseHandler = null;
            // The Parse continuation runs off the main thread. All state and callbacks are moved
            // to the main thread through Loom.
            responseHandler = delegate(Task<IEnumerable<FacebookScore>> task) {
                if (task.IsCanceled || task.IsFaulted)
                {
                    if (task.IsFaulted) Debug.LogError("Facebook: leaderboard query fail with error: " + task.Exception);
                    Loom.QueueOnMainThread(delegate() {
                        // On failure, any pages already collected are returned sorted. If nothing
                        // was collected, onCompleted receives null, and callers read null as
                        // failure.
                        if (finalScoreList != null)
                        {
                            if (biggerIsBetter)
                            {
                                finalScoreList.Sort(CompareScoreByValueDescending);
                            }
                            else
                            {
                                finalScoreList.Sort(CompareScoreByValueAscending);
                            }
                        }
                        onCompleted(finalScoreList);
                    });
                    return;
                }
                Loom.QueueOnMainThread(delegate() {
                    if (finalScoreList == null) finalScoreList = new List<ScoreEntry>();
                    int resultsCount = 0;
                    int invalidFriends = 0;
                    try
                    {
                        ParseUser currentUser = ParseUser.CurrentUser;
                        IEnumerable<FacebookScore> taskResult = task.Result;
                        if (taskResult != null)
                        {
                            foreach (FacebookScore score in taskResult)
                            {
                                resultsCount++;
                                ParseUser friend = score.User;
                                if (friend != null)
                                {
                                    // Rows beyond limit are not added but are still scanned, so
                                    // the current player's row can update the cache from a full
                                    // page.
                                    if (finalScoreList.Count < limit)
                                    {
                                        string fbId;
                                        string avatarURL;
                                        string userName;
                                        friend.TryGetValue<string>(FacebookService.KEY_FB_ID, out fbId);
                                        friend.TryGetValue<string>(FacebookService.KEY_FB_AVATAR_URL, out avatarURL);
                                        friend.TryGetValue<string>(FacebookService.KEY_FB_USER_NAME, out userName);
                                        if (!string.IsNullOrEmpty(fbId) && userIDsOnList.Add(fbId))
                                        {
                                            // The entry time is the update time, else the creation
                                            // time, else DateTime's default, which sorts earliest
                                            // when values tie.
                                            DateTime time = default(DateTime);
                                            DateTime? updatedAt = score.UpdatedAt;
                                            if (updatedAt != null)
                                            {
                                                time = updatedAt.Value;
                                            }
                                            else
                                            {
                                                DateTime? createdAt = score.CreatedAt;
                                                if (createdAt != null)
                                                {
                                                    time = createdAt.Value;
                                                }
                                            }
                                            // A missing name falls back to the Facebook id, as
                                            // ParseUserObject does for friends.
                                            finalScoreList.Add(new ScoreEntry(this, userName ?? fbId, fbId, avatarURL, score.Value, time));
                                        }
                                        else
                                        {
                                            invalidFriends++;
                                        }
                                    }
                                    // Only the current player's rows reach the cache merge;
                                    // ObjectIds are compared ordinally.
                                    if (currentUser != null && string.Equals(friend.ObjectId, currentUser.ObjectId, StringComparison.Ordinal))
                                    {
                                        lock (scores)
                                        {
                                            FacebookScore oldScore;
                                            if (scores.TryGetValue(leaderboardName, out oldScore))
                                            {
                                                if (string.Equals(oldScore.ObjectId, score.ObjectId))
                                                {
                                                    scores[leaderboardName] = score;
                                                }
                                                else
                                                {
                                                    // Two score rows exist for the current player on
                                                    // this leaderboard. The older row is kept and given
                                                    // the better value, and the newer row is deleted.
                                                    // The result is at most one row per player per
                                                    // leaderboard.
                                                    FacebookScore withBetter = oldScore.Value > score.Value ? oldScore : score;
                                                    FacebookScore oldest, second;
                                                    // The row that CompareByCreationDate orders first
                                                    // becomes the oldest; on a tie the cached row counts
                                                    // as oldest.
                                                    if (FacebookScore.CompareByCreationDate(oldScore, score) <= 0)
                                                    {
                                                        oldest = oldScore;
                                                        second = score;
                                                    }
                                                    else
                                                    {
                                                        oldest = score;
                                                        second = oldScore;
                                                    }
                                                    if (oldest != withBetter)
                                                    {
                                                        oldest.Value = withBetter.Value;
                                                        oldest.SaveAsync();
                                                    }
                                                    scores[leaderboardName] = oldest;
                                                    second.DeleteAsync();
                                                }
                                            }
                                            else
                                            {
                                                scores[leaderboardName] = score;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                    finally
                    {
                        // Fetch another page only when all of these hold: fetches remain (at most
                        // 4 in total), the list is still short, some rows were skipped as invalid
                        // or duplicate, and the page came back full. The next page starts at
                        // offset + limit and asks for at least 30 rows.
                        if (--pagesFetchLimit > 0 && finalScoreList.Count < limit && invalidFriends > 0 && resultsCount >= limit)
                        {
                            // With limit 10 and offset 0, a full page that contained a duplicate
                            // leads to a read of 30 rows from offset 10.
                            GetParseScoreBoardHelper(friends, leaderboardName, biggerIsBetter, Math.Max(30, limit), offset + limit, responseHandler);
                        }
                        else
                        {
                            if (finalScoreList != null)
                            {
                                if (biggerIsBetter)
                                {
                                    finalScoreList.Sort(CompareScoreByValueDescending);
                                }
                                else
                                {
                                    finalScoreList.Sort(CompareScoreByValueAscending);
                                }
                            }
                            onCompleted(finalScoreList);
                        }
                    }
                });
            };
            GetParseScoreBoardHelper(friends, leaderboardName, biggerIsBetter, limit, offset, responseHandler);
        }

        /// <summary>
        /// Higher values come first. For 5 and 8, 8 comes first; for two 8s, the earlier time comes
        /// first, then string.Compare on the Facebook id.
        /// </summary>
        private static int CompareScoreByValueDescending(ScoreEntry a, ScoreEntry b)
        {
            int A = a.value;
            int B = b.value;
            if (A != B)
            {
                return A < B ? 1 : -1;
            }
            return CompareScoreByTime(a, b);
        }

        /// <summary>
        /// Lower values come first, with the same tie-breaking by time and then Facebook id as the
        /// descending order.
        /// </summary>
        private static int CompareScoreByValueAscending(ScoreEntry a, ScoreEntry b)
        {
            int A = a.value;
            int B = b.value;
            if (A != B)
            {
                return A < B ? -1 : 1;
            }
            return CompareScoreByTime(a, b);
        }

        /// <summary>
        /// Earlier times sort first; equal times fall back to string.Compare on the Facebook id, so
        /// equal entries still get a fixed order.
        /// </summary>
        private static int CompareScoreByTime(ScoreEntry a, ScoreEntry b)
        {
            int a_vs_b = DateTime.Compare(a.time, b.time);
            if (a_vs_b != 0) return a_vs_b;
            return string.Compare(a.facebookId, b.facebookId);
        }

        /// <summary>
        /// One page query: rows of this leaderboard, limited to the given users when a list is
        /// passed, ordered by value, with limit and skip applied. The user object is included so
        /// its fb fields can be read from the row.
        /// </summary>
        private void GetParseScoreBoardHelper(List<ParseUser> friends, string leaderboardName, bool biggerIsBetter, int limit, int offset, Action<Task<IEnumerable<FacebookScore>>> callback)
        {
            // A limit below 1 is rejected before any query is built.
            if (limit < 1) throw new ArgumentOutOfRangeException("limit", "< 1");
            ParseQuery<FacebookScore> query = new ParseQuery<FacebookScore>();
            query = query.WhereEqualTo("leaderboardName", leaderboardName);
            if (friends != null)
            {
                query = query.WhereContainedIn("user", friends);
            }
            if (biggerIsBetter)
            {
                query = query.OrderByDescending("value");
            }
            else
            {
                query = query.OrderBy("value");
            }
            query = query.Limit(limit);
            query = query.Skip(offset);
            query = query.Include("user");
            query.FindAsync().ContinueWith(callback);
        }

        /// <summary>
        /// Posts a value to the player's single row on a leaderboard. A cached row for the same
        /// Parse user is updated only when the new value is better. Without a cache entry it
        /// queries the player's rows, keeps the earliest, deletes the rest and raises the kept
        /// value.
        /// </summary>
        private void SendParseScore(string leaderboardName, int value, bool biggerIsBetter)
        {
            ParseUser currentUser = ParseUser.CurrentUser;
            lock (scores)
            {
                FacebookScore bestUserScore;
                if (scores.TryGetValue(leaderboardName, out bestUserScore))
                {
                    string bestScoreUserId = bestUserScore.User != null ? bestUserScore.User.ObjectId : null;
                    string currentUserId = currentUser != null ? currentUser.ObjectId : null;
                    // The cached row can be reused only if it belongs to the user who is logged in
                    // now. Otherwise it is dropped and the server is queried again.
                    if (bestScoreUserId == currentUserId || string.Equals(bestScoreUserId, currentUserId))
                    {
                        int cachedValue = bestUserScore.Value;
                        // If the cached value is already at least as good, nothing is posted. With
                        // biggerIsBetter, a cached 12 and a new value of 10 make no request.
                        if (biggerIsBetter && cachedValue < value || !biggerIsBetter && cachedValue > value)
                        {
                            bestUserScore.Value = value;
                            bestUserScore.SaveAsync();
                        }
                        return;
                    }
                    else
                    {
                        scores.Remove(leaderboardName);
                    }
                }
            }

            // Without a Parse user, the best value waits in the save until SendUnsynchronizedScore
            // runs after the next login.
            if (currentUser == null)
            {
                SaveUnsynchronizedScore(leaderboardName, value, biggerIsBetter);
                return;
            }

            // This opens the deferred-read list before the async query starts. GetScores calls
            // made before FinalizePostScoreSyncCallbackList runs are queued and replayed
            // afterwards.
            PreparePostScoreSyncCallbackList(leaderboardName);

            ParseQuery<FacebookScore> query = new ParseQuery<FacebookScore>()
                .WhereEqualTo("user", currentUser)
                .WhereEqualTo("leaderboardName", leaderboardName);
            query.FindAsync().ContinueWith(delegate(Task<IEnumerable<FacebookScore>> task) {
                Loom.QueueOnMainThread(delegate() {
                    if (task.IsCanceled || task.IsFaulted)
                    {
                        // The existing rows could not be read, so a new row is created instead.
                        // This can leave duplicate rows, which later reads merge.
                        SaveScore(leaderboardName, value); // too bad
                        return;
                    }

                    // scoreToFutureUsage is the earliest row found so far, and earlyDate is its
                    // creation time. Rows without a creation time never replace it once one is
                    // chosen.
                    FacebookScore scoreToFutureUsage = null;
                    DateTime earlyDate = default(DateTime);
                    int newBestValue = value;
                    IEnumerable<FacebookScore> taskResult = task.Result;
                    List<FacebookScore> scoreToRemove = null;
                    if (taskResult != null)
                    {
                        foreach (FacebookScore score in taskResult)
                        {
                            // With bigger-is-better, posting 5 against rows holding 3 and 9 leaves
                            // newBestValue at 9.
                            int processedValue = score.Value;
                            DateTime? creationDate = score.CreatedAt;
                            if (biggerIsBetter && newBestValue < processedValue || !biggerIsBetter && newBestValue > processedValue)
                            {
                                newBestValue = processedValue;
                            }
                            // Among all of the player's rows for this leaderboard, keep the one
                            // created earliest and queue every other row for deletion.
                            // newBestValue collects the best value across all rows, including the
                            // one being posted.
                            if (scoreToFutureUsage == null || (creationDate != null && earlyDate > creationDate.Value))
                            {
                                if (scoreToFutureUsage != null)
                                {
                                    if (scoreToRemove == null) scoreToRemove = new List<FacebookScore>();
                                    scoreToRemove.Add(scoreToFutureUsage);
                                }
                                scoreToFutureUsage = score;
                                if (creationDate != null)
                                {
                                    earlyDate = creationDate.Value;
                                }
                            }
                            else
                            {
                                if (scoreToRemove == null) scoreToRemove = new List<FacebookScore>();
                                scoreToRemove.Add(score);
                            }
                        }
                    }
                    // The counter starts at 1 for the direct call below, and each delete adds one.
                    // The body runs only after the last delete has continued and the direct call
                    // has been made.
                    int actionsToFinalize = 1;
                    Action<Task> finalization = delegate(Task a) {
                        if (--actionsToFinalize > 0) return;
                        // With no existing row a new one is created. SaveScore reuses the list
                        // already opened, so queued reads still wait for that save.
                        if (scoreToFutureUsage != null)
                        {
                            lock (scores)
                            {
                                // The kept row becomes the cache entry before its value is raised,
                                // so a later SendParseScore compares against it without querying.
                                scores[leaderboardName] = scoreToFutureUsage;
                            }
                            if (scoreToFutureUsage.Value < newBestValue)
                            {
                                scoreToFutureUsage.Value = newBestValue;
                                scoreToFutureUsage.SaveAsync().ContinueWith(delegate(Task b) {
                                    Loom.QueueOnMainThread(() => FinalizePostScoreSyncCallbackList(leaderboardName));
                                });
                            }
                            else
                            {
                                FinalizePostScoreSyncCallbackList(leaderboardName);
                            }
                        }
                        else
                        {
                            SaveScore(leaderboardName, value);
                        }
                    };
                    if (scoreToRemove != null)
                    {
                        foreach (FacebookScore item in scoreToRemove)
                        {
                            ++actionsToFinalize;
                            item.DeleteAsync().ContinueWith(delegate(Task deleted) {
                                Loom.QueueOnMainThread(() => finalization(deleted));
                            });
                        }
                    }
                    // This is the call counted by the initial 1. With nothing to delete, the body
                    // runs at once.
                    finalization(null);
                });
            });
        }

        /// <summary>
        /// Creates a new row for the current Parse user with its ACL set up. Deferred reads are
        /// released when the save task ends, whether or not it succeeded.
        /// </summary>
        private void SaveScore(string leaderboardName, int value)
        {
            PreparePostScoreSyncCallbackList(leaderboardName);
            FacebookScore score = new FacebookScore();
            score.User = ParseUser.CurrentUser;
            score.LeaderboardName = leaderboardName;
            score.Value = value;
            score.SetupACL();
            score.SaveAsync().ContinueWith(delegate(Task task) {
                Loom.QueueOnMainThread(() => FinalizePostScoreSyncCallbackList(leaderboardName));
            });
        }

        /// <summary>
        /// Creates the list once. A list that is already open is kept, so overlapping posts to the
        /// same leaderboard share it.
        /// </summary>
        private void PreparePostScoreSyncCallbackList(string leaderboardName)
        {
            List<Action> actions;
            scorePostSyncCallbacks.TryGetValue(leaderboardName, out actions);
            if (actions == null)
            {
                scorePostSyncCallbacks[leaderboardName] = actions = new List<Action>();
            }
        }

        /// <summary>
        /// The entry is removed before replaying, so a replayed GetScores runs its query instead of
        /// queuing itself again. The replay count is fixed before the loop starts.
        /// </summary>
        private void FinalizePostScoreSyncCallbackList(string leaderboardName)
        {
            List<Action> actions;
            scorePostSyncCallbacks.TryGetValue(leaderboardName, out actions);
            if (actions != null)
            {
                scorePostSyncCallbacks.Remove(leaderboardName);
                for (int iter = 0, count = actions.Count; iter < count; iter++)
                {
                    Action callback = actions[iter];
                    if (callback != null) callback();
                }
            }
        }

        /// <summary>
        /// Keeps only the best offline value per leaderboard. With bigger-is-better, 8 then 5
        /// leaves 8, and 8 then 12 leaves 12. The ordering flag is stored alongside for the resend.
        /// </summary>
        private void SaveUnsynchronizedScore(string leaderboardName, int value, bool biggerIsBetter)
        {
            UserData userData = dataLibrary.userData;
            IDictionary allUnsyncScores = userData.GetCustomData(KEY_ALL_UNSYNC_SCORES) as IDictionary;
            // The missing-value default is the worst possible value for the ordering, so the first
            // value saved always wins.
            int currentSavedScore = DataUtils.SafeGetInt(allUnsyncScores, leaderboardName, biggerIsBetter ? int.MinValue : int.MaxValue);
            if (biggerIsBetter && currentSavedScore < value || !biggerIsBetter && currentSavedScore > value)
            {
                if (allUnsyncScores == null) allUnsyncScores = new Dictionary<string, object>();

                IDictionary allUnsyncScoresType = userData.GetCustomData(KEY_ALL_UNSYNC_SCORES_TYPE) as IDictionary;
                if (allUnsyncScoresType == null) allUnsyncScoresType = new Dictionary<string, object>();

                allUnsyncScores[leaderboardName] = value;
                allUnsyncScoresType[leaderboardName] = biggerIsBetter;

                userData.SetCustomData(KEY_ALL_UNSYNC_SCORES, allUnsyncScores);
                userData.SetCustomData(KEY_ALL_UNSYNC_SCORES_TYPE, allUnsyncScoresType);
            }
        }

        /// <summary>
        /// The stored entries are removed before resending. Scores that fail again are kept only if
        /// SendParseScore stores them again.
        /// </summary>
        private void SendUnsynchronizedScore()
        {
            UserData userData = dataLibrary.userData;
            IDictionary allUnsyncScores = userData.GetCustomData(KEY_ALL_UNSYNC_SCORES) as IDictionary;
            IDictionary allUnsyncScoresType = userData.GetCustomData(KEY_ALL_UNSYNC_SCORES_TYPE) as IDictionary;
            // Removing the entries before the loop means a nested SaveUnsynchronizedScore call
            // starts from an empty store.
            userData.RemoveCustomData(KEY_ALL_UNSYNC_SCORES);
            userData.RemoveCustomData(KEY_ALL_UNSYNC_SCORES_TYPE);
            if (allUnsyncScores != null && allUnsyncScoresType != null)
            {
                // Each stored value is posted with its stored ordering flag; a missing flag reads
                // as false, and a value that cannot be read becomes 0.
                foreach (DictionaryEntry e in allUnsyncScores)
                {
                    string leaderboardName = DataUtils.SafeToString(e.Key, null);
                    int value = DataUtils.SafeToInt(e.Value, 0);
                    bool biggerIsBetter = DataUtils.SafeGetBoolean(allUnsyncScoresType, leaderboardName, false);
                    SendParseScore(leaderboardName, value, biggerIsBetter);
                }
            }
        }

        /// <summary>
        /// Adds the invite gold, sets the save flag and synchronizes the save before showing the
        /// popup, then notifies listeners.
        /// </summary>
        private void TryAssignInviteReward()
        {
            // The invite reward is granted once per save, and the flag is persisted with the gold.
            if (IsAwardForInviteAssigned) return;

            GameData gameData = dataLibrary.gameData;
            UserData userData = dataLibrary.userData;

            int extraGold = gameData.ExtraGoldForFacebookInvite;
            userData.gold.Add(extraGold);
            userData.SetCustomData(KEY_INVITE_AWARD, true);
            isAvardForInviteAssigned = true;
            dataLibrary.Synchronize(true);
            // The reward popup is placed under the inviting popup's parent when one is open,
            // otherwise at top level.
            GenericPopupWithOneButton dialog = ShowInfoPopup("facebook.inviting_reward.title", "facebook.inviting_reward.message", "facebook.inviting_reward.ok_button",
                invitingPopup != null ? invitingPopup.ParentPopup : null);
            dialog.SetMessageLocalizationKey("facebook.inviting_reward.message", extraGold);
            DataUtils.SafeCall(onAssignedRewardChange);
        }

        /// <summary>
        /// The field is nulled before invoking, so the action runs at most once.
        /// </summary>
        private static void SafeCallOnce(ref Action action)
        {
            Action callback = action;
            if (callback != null)
            {
                action = null;
                callback();
            }
        }

        /// <summary>
        /// Resource id abc gives like_abc. The current player's row holds 1 once a like was sent.
        /// </summary>
        private static string GetLikeLeaderboardName(string resourceId)
        {
            return string.Format("like_{0}", resourceId);
        }

        /// <summary>
        /// Only chooses the error message text; it does not stop any request.
        /// </summary>
        private static bool InternetConnectionIsAvailable { get { return ApplicationUtils.NetworkReachability != NetworkReachability.NotReachable; } }

        #region - SHARE -

        /// <summary>
        /// Keys shared by shareData and by the Graph parameters sent with the share.
        /// </summary>
        private const string KEY_SHARE_LC_LEVEL_NUMBER = "level_number";
        private const string KEY_SHARE_LC_SCORE = "score";
        private const string KEY_SHARE_LC_STARS = "stars";

        /// <summary>
        /// Non-null while a share is pending. It acts as the single-share lock and is cleared in
        /// FinalizeShareLevelCompletedWithSuccess.
        /// </summary>
        private Dictionary<string, object> shareData;
        private Action onShareSuccess;
        private Action onShareFail;
        private Popup shareParentPopup;

        private Popup ShowShareProcessingPopup(Popup parentPopup)
        {
            return ShowInfoPopup("facebook.share.processing.title", "facebook.share.processing.message", null, parentPopup);
        }

        private Popup ShowShareErrorPopup(Popup parentPopup)
        {
            return ShowErrorPopup("facebook.share.missing_permissions.title", "facebook.share.missing_permissions.message", "facebook.share.missing_permissions.button", parentPopup);
        }

        /// <summary>
        /// Stores the share values and callbacks and shows a processing popup that both callbacks
        /// close. It then checks for publish permission; the Graph post happens only when
        /// permission is granted.
        /// </summary>
        public void ShareLevelCompleted(int level, LevelData levelData, int score, int stars, Action onSuccess, Action onFail, Popup parentPopup = null)
        {
            // Only one share can be pending, and a second request is dropped without calling its
            // callbacks.
            if (shareData != null)
            {
                Debug.LogError("Other share in progress.");
                return;
            }
            Popup processingPopup = ShowShareProcessingPopup(parentPopup);
            Action finalization = delegate
            {
                if (processingPopup)
                {
                    processingPopup.Close();
                }
            };
            onSuccess += finalization;
            onFail += finalization;

            onShareSuccess = onSuccess;
            onShareFail = onFail;
            shareParentPopup = parentPopup;
            shareData = new Dictionary<string, object>();
            shareData[KEY_SHARE_LC_LEVEL_NUMBER] = level;
            shareData[KEY_SHARE_LC_SCORE] = score;
            shareData[KEY_SHARE_LC_STARS] = stars;

            ExtendPermissions(WRITE_PERMISSIONS, true, HasRequiredPermissionForShareLevelCompleted, HasNotRequiredPermissionsForShareLevelCompleted);
        }

        /// <summary>
        /// Missing permission shows the share error popup and ends the pending share as failed,
        /// which releases the lock.
        /// </summary>
        private void HasNotRequiredPermissionsForShareLevelCompleted()
        {
            if (this == null) return;
            ShowShareErrorPopup(shareParentPopup);
            FinalizeShareLevelCompletedWithSuccess(false);
        }

        /// <summary>
        /// Each of the url, image and description is added only when its localization key exists
        /// and its text is non-empty. Title, type and app id are always set.
        /// </summary>
        private void HasRequiredPermissionForShareLevelCompleted()
        {
            if (this == null) return;
            string url = null, img = null, description = null;
            int level = DataUtils.SafeToInt(shareData[KEY_SHARE_LC_LEVEL_NUMBER], 0);
            LocalisationManager loc = LocalisationManager.Instance;
            if (loc.HasTextValue("share.level_completed.url"))
            {
                url = "share.level_completed.url".LocalizeNotForRendering(level);
            }
            if (loc.HasTextValue("share.level_completed.image_url"))
            {
                img = "share.level_completed.image_url".LocalizeNotForRendering(level);
            }
            if (loc.HasTextValue("share.level_completed.description"))
            {
                description = "share.level_completed.description".LocalizeNotForRendering(level);
            }
            Dictionary<string, object> levelInfo = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(url))
            {
                levelInfo["og:url"] = url;
            }
            if (!string.IsNullOrEmpty(img))
            {
                levelInfo["og:image"] = img;
            }
            if (!string.IsNullOrEmpty(description))
            {
                levelInfo["og:description"] = description;
            }
            // The level number is used as the object title.
            levelInfo["og:title"] = DataUtils.SafeToString(shareData[KEY_SHARE_LC_LEVEL_NUMBER], null);
            levelInfo["og:type"] = "balloonylandgame:level";
            levelInfo["fb:app_id"] = FB.AppId;
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            parameters[KEY_SHARE_LC_LEVEL_NUMBER] = DataUtils.SafeToString(shareData[KEY_SHARE_LC_LEVEL_NUMBER], null);
            parameters[KEY_SHARE_LC_SCORE] = DataUtils.SafeToString(shareData[KEY_SHARE_LC_SCORE], null);
            parameters[KEY_SHARE_LC_STARS] = DataUtils.SafeToString(shareData[KEY_SHARE_LC_STARS], null);
            // The Open Graph object is sent JSON-encoded in the level parameter, next to the raw
            // level, score and stars as strings.
            parameters["level"] = JSON.Encode(levelInfo, false, false, int.MaxValue);
            parameters["fb:explicitly_shared"] = "true";
            FB.API("me/balloonylandgame:complete", HttpMethod.POST, OnPostiActionForShareLevelCompleted, parameters);
        }

        /// <summary>
        /// Only a Graph error shows the error popup; a cancel ends as failed without one. Success
        /// needs a non-empty story id.
        /// </summary>
        private void OnPostiActionForShareLevelCompleted(IGraphResult result)
        {
            if (this == null) return;
            if (!string.IsNullOrEmpty(result.Error))
            {
                Debug.LogError("Facebook: share fail with error: " + result.Error);
                ShowShareErrorPopup(shareParentPopup);
                FinalizeShareLevelCompletedWithSuccess(false);
            }
            else if (result.Cancelled)
            {
                Debug.LogWarning("Facebook: share cancelled.");
                FinalizeShareLevelCompletedWithSuccess(false);
            }
            else
            {
                object opIdObj;
                result.ResultDictionary.TryGetValue("id", out opIdObj);
                string id = opIdObj as string;
                if (!string.IsNullOrEmpty(id))
                {
                    Debug.Log(string.Format("Facebook: share success. Story id is '{0}'.", id));
                    FinalizeShareLevelCompletedWithSuccess(true);
                }
                else
                {
                    Debug.LogError("Facebook: invalid server response missing operation id.");
                    FinalizeShareLevelCompletedWithSuccess(false);
                }
            }
        }

        /// <summary>
        /// Ends the pending share and runs only the callback that matches the outcome, if one was
        /// set.
        /// </summary>
        private void FinalizeShareLevelCompletedWithSuccess(bool success)
        {
            // All share state is reset before the callback, so the callback can start a new share.
            Action action = success ? onShareSuccess : onShareFail;
            onShareSuccess = null;
            onShareFail = null;
            shareData = null;
            shareParentPopup = null;
            if (action != null) action();
        }

        #endregion
    }
}
