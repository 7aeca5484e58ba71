/*
 * Connects the game to the Quaravel client as a social service. It authorizes the local player,
 * shows popups for progress and outcome, and turns the player and their contacts into immutable
 * GameUser records. Authorization runs as a chain: Authorize, BeginAuthorization,
 * GetLocalUserInfoToCompleteAuthorization, UpdateUserInfo,
 * SynchronizeLocalUserToCompleteAuthorization, then ShowConnectionSummaryPopup, which ends in
 * NotifyAuthorizationCompleted. Friend data flows from a contacts fetch and a contacts leaderboard
 * into gameUniqueIDToFriend, and RebuildFriendsList copies it into the sorted cachedFriendList.
 * Async callbacks compare request tags or request sets with the current fields and check
 * cleanedUp, so a stale or post-Cleanup response changes nothing.
 */
using System;

using System.Collections.Generic;
using System.Collections.ObjectModel;

using UnityEngine;

using Garravel; using Garravel.Social;
public sealed class QuaravelHelpers : ISocialService {
    
    private const string QUARAVEL_AUTH_COMPLETED = "quaravel_auth_completed";
    private const float MOCKUP_DATA_RESPONSE_DELAY_FAST = 0.1f;
    private const float MOCKUP_DATA_RESPONSE_DELAY_SLOW = 0.1f;
    /// <summary>
    /// Upper bound used to clamp the level derived from a leaderboard score in
    /// OnFriendsMaxLevelRequestCompleted.
    /// </summary>
    private const int MAX_LEVEL = QuaravelConstants.LAST_LEVEL_NUMBER;
    /// <summary>
    /// Leaderboard read with the Contacts view; each entry's Score is treated as completed levels
    /// and its SecondaryScore as the gate index minus one.
    /// </summary>
    private const string LEVEL_LEADERBOARD_NAME = "PlayerPosition";
	/// <summary>
	/// Page size for friend leaderboard requests, used both as the limit and as the multiplier for
	/// the start offset.
	/// </summary>
	private const int MAX_ELEMENTS_ON_SINGLE_PAGE = 1000;
	/// <summary>
	/// Seconds during which a fetched contacts list counts as fresh; a refresh inside this window
	/// only re-reads levels from the leaderboard.
	/// </summary>
	private const int MIN_TIME_BETWEEN_CONTACTS_REFRESH = 60;
	/// <summary>
	/// Seconds that must pass after a successful friend fetch before RefreshFriendList issues
	/// another; a recorded failure lifts this limit.
	/// </summary>
	private const int MIN_TIME_BETWEEN_FRIEND_LIST_REFRESH = 5;
	/// <summary>
	/// Seconds of quiet, measured from the last friend fetch, contacts fetch and attempt, before
	/// Update triggers an automatic refresh.
	/// </summary>
	private const int TIME_BETWEEN_FRIEND_LIST_AUTO_REFRESH = 300;
    
    /// <summary>
    /// Sorted working list rebuilt from gameUniqueIDToFriend by RebuildFriendsList; it is cleared
    /// and refilled in place, so wrappers built on it see the new contents.
    /// </summary>
    private List<GameUser> cachedFriendList = new List<GameUser>();
    /// <summary>
    /// Lazily created wrapper over cachedFriendList; CompleteDeauthorize resets it to null so the
    /// next read builds a new one.
    /// </summary>
    private ReadOnlyCollection<ISocialGameUser> cachedFriendListRO;
    
    /// <summary>
    /// Subset of cachedFriendList with activePlayer set, recomputed by FriendsPlaying only when the
    /// dirty flag is raised.
    /// </summary>
    private List<GameUser> cachedPlayingFriendList = new List<GameUser>();
    private ReadOnlyCollection<GameUser> cachedPlayingFriendListRO;
    /// <summary>
    /// Raised by RebuildFriendsList; FriendsPlaying clears it when it rebuilds the playing subset.
    /// </summary>
    private bool cachedPlayingFriendListIsDirty = false;
    
    /// <summary>
    /// Holds friend records keyed by GameUniqueIdentifier and excludes the local player. GameUser
    /// has private setters, so every change replaces the entry with a new instance.
    /// </summary>
    private Dictionary<string, GameUser> gameUniqueIDToFriend = new Dictionary<string, GameUser>();
    private DataLibrary dataLibrary;
    private PopupFactory popupFactory;
    private Scheduler scheduler;
    /// <summary>
    /// Identifier of the authorized player, set in UpdateUserInfo; contacts and leaderboard entries
    /// that match it are kept out of the friend map.
    /// </summary>
    private string currentUserGameUniqueID;
    /// <summary>
    /// Set once by Cleanup; every async callback and the autorefresh setter return early after
    /// that.
    /// </summary>
    private bool cleanedUp = false;
    
    /// <summary>
    /// Set only after user info arrives. IsAuthorized also requires quaravelConnect.IsAuthorized,
    /// so the connection alone never makes this helper count as authorized.
    /// </summary>
    private bool isAuthorized;
    /// <summary>
    /// True while any authorization step runs, including the progress sync. It stops
    /// BeginAuthorization and GetLocalUserInfoToCompleteAuthorization from starting a second
    /// request.
    /// </summary>
    private bool authorizathionInProgress;
    /// <summary>
    /// Result of the last authorization attempt; ShowConnectionSummaryPopup picks its failure
    /// message from it.
    /// </summary>
    private HelperAuthorizationResult connectionOperationResult;
    /// <summary>
    /// Popup currently showing authorization status. While it is set, Authorize only queues the
    /// caller's callback and returns.
    /// </summary>
    private Popup infoPopup;
    /// <summary>
    /// Accumulates the callbacks of every Authorize call; NotifyAuthorizationCompleted invokes them
    /// once and clears the field.
    /// </summary>
    private Action onAuthorizeCompleted;
    
    private Quaravel.UserInfo quaravelUserInfo;
    private User internalAuthorizedUser;
    private GameUser authorizedGameUser;
    
    public event Action<AuthorizationChangeType> onQuaravelAuthorizationChange;
    public event Action onAuthorizationChange;
    public event Action onAuthorizedUserDataChange;
    
    /// <summary>
    /// Occur when authorization failed or succeeded or popup with status is closed;
    /// </summary>
    public event Action onAuthorizationCompleted;
    /// <summary>
    /// Raised with the leaderboard id, score and secondary score whenever a fetched list contains
    /// the authorized player's entry.
    /// </summary>
    public event Action<string, int, int> onCatchedCurrentAuthorizedLeaderboardScore;
    public event Action onAuthorizedUserLevelChange;
    public event Action onFriendListFullyLoaded;
    public event Action onFriendListUpdateBegin;
    public event Action onFriendListUpdateEnd;
    public event Action onFriendListUpdated;
    public event Action onAuthorizationResultGranted;
    /// <summary>
    /// Runs GetLocalUserInfoToCompleteAuthorization at once. If the client is already authorized,
    /// the session completes without popups because no infoPopup exists yet.
    /// </summary>
    public QuaravelHelpers(DataLibrary dataLibrary, PopupFactory popupFactory, Quaravel.Connect quaravelConnect) {
        this.dataLibrary = dataLibrary;
        this.popupFactory = popupFactory;
        this.quaravelConnect = quaravelConnect;
        this.scheduler = Scheduler.Instance;
        scheduler.Required();

        GetLocalUserInfoToCompleteAuthorization();
    }
    
    public Quaravel.Connect quaravelConnect { get; private set; }
	public bool isFriendListLoaded { get { return FriendsListWasLoaded; } }
	public bool isFriendListFullyLoaded { get { return FriendsListWasFullyLoaded; } }
	public bool isFriendListUpdating { get { return IsRefreshFriendListInProgress; } }
    /// <summary>
    /// Reports failure only once no request is running, so a retry in flight does not count as
    /// failed.
    /// </summary>
    public bool isFriendListUpdateFailed { get { return !IsRefreshFriendListInProgress && lastFriendListFetchFail; } }
    public bool isUserAuthorized { get { return IsAuthorized; } }
    
    public ISocialGameUser authorizedUser {
        get
        {
            return authorizedGameUser;
        }
    }
    
    /// <summary>
    /// Wraps cachedFriendList through ListAdapter as ISocialGameUser items, so the same wrapper
    /// reflects later rebuilds until deauthorization resets it.
    /// </summary>
    public ReadOnlyCollection<ISocialGameUser> friendList {
        get
        {
            if(cachedFriendListRO == null)
            {
                cachedFriendListRO = new ReadOnlyCollection<ISocialGameUser>(new ListAdapter<GameUser, ISocialGameUser>(cachedFriendList));
            }
            return cachedFriendListRO;
        }
    }

    public string serviceCodeName {
        get {
            return "quaravel";
        }   
    }

    /// <summary>
    /// Acts only after a failed fetch; otherwise the regular throttled refresh paths apply.
    /// </summary>
    public void RetryFriendListUpdate() {
        if(!isFriendListUpdateFailed)
        {
            return;
        }
        RefreshFriendList();        
    }

    //
    // identificator is assumed unique in every service
    //
    public ISocialGameUser GetUserByGameIdentifier(string value) {
        GameUser result; 
        gameUniqueIDToFriend.TryGetValue(value, out result);
        return result;
    }
    
    /// <summary>
    /// Can be called more than once. Autorefresh is switched off before cleanedUp is set, because
    /// the setter ignores changes once cleanedUp is true.
    /// </summary>
    public void Cleanup() {
        if(cleanedUp) 
        {
            return;
        }
        
        IsFriendsAutorefreshEnabled = false;
        
        onQuaravelAuthorizationChange = null;
        onAuthorizationChange = null;
        onAuthorizedUserDataChange = null;
        onFriendListUpdated = null;
        onAuthorizedUserLevelChange = null;
        onAuthorizationResultGranted = null;
        
        cleanedUp = true;
        
        if(scheduler)
        {
            // Removes every scheduled call tagged with this instance, such as the delayed close of
            // the disconnect progress popup.
            scheduler.UnscheduleAllForTag(this);
        }
        
        scheduler = null;
        dataLibrary = null;
        popupFactory = null;
        quaravelConnect = null;
    }

    private bool isFriendsAutorefreshEnabled = false;
    /// <summary>
    /// Only a real change of value touches the scheduler, so setting true twice schedules Update
    /// once. Turning it on schedules Update every 1.0 s with a repeat count of -1; turning it off
    /// unschedules it.
    /// </summary>
    public bool IsFriendsAutorefreshEnabled {
        get {
            return isFriendsAutorefreshEnabled;
        }
        set {
            if(cleanedUp) 
            {
                return;
            }
            
            if(isFriendsAutorefreshEnabled != value)
            {
                isFriendsAutorefreshEnabled = value;
                
                Scheduler scheduler = Scheduler.Instance;
                if(scheduler)
                {
                    if(value)
                    {
                        scheduler.Schedule(Update, 1.0f, -1);    
                    }
                    else
                    {
                        scheduler.Unschedule(Update);    
                    }
                }
            }
        }
    }

    /// <summary>
    /// Both the client connection and this helper's own flag must agree. After Cleanup,
    /// quaravelConnect is null and this returns false.
    /// </summary>
    public bool IsAuthorized {
        get {
            if(quaravelConnect == null)
            {
                return false;   
            }
            return quaravelConnect.IsAuthorized && isAuthorized;
        }
    }

    /// <summary>
    /// It tells if authorization has been completed.
    /// </summary>
    public bool IsAuthorizationCompleted {
        get {
            return IsAuthorized && !authorizathionInProgress;
        }
    }

    public GameUser AuthorizedUser {
        get {
            return IsAuthorized ? authorizedGameUser : null;
        }
    }
    public Quaravel.UserInfo QuaravelAuthorizedUser {
        get {
            return quaravelUserInfo;
        }
    }

    /// <summary>
    /// Follows one of three paths. If not authorized, it still tells the client to deauthorize and
    /// completes at once. If authorization is running, it aborts it. Otherwise it asks for
    /// confirmation first.
    /// </summary>
    public void Deauthorize (Action onCompleted = null, Popup parentPopup = null)
    {
        if(IsAuthorized == false) {
            if(quaravelConnect != null)
            {
                quaravelConnect.Deauthorize();
            }
            DataUtils.SafeCall(onCompleted);
            return;
        }
        
        if(authorizathionInProgress) {
            if(quaravelConnect != null)
            {
                quaravelConnect.Deauthorize();
            }
            authorizathionInProgress = false;
            isAuthorized = false;
            // Dropping the tag makes the pending authorize or user-info callback see a mismatch
            // and return without effect.
            currentAuthRequestTag = null;
            // Since isAuthorized is now false, the summary shown is the failure variant, or a
            // direct completion notice when no infoPopup exists.
            ShowConnectionSummaryPopup();
            DataUtils.SafeCall(onCompleted);
            return;
        }
        GenericPopupWithTwoButtons popup = (GenericPopupWithTwoButtons) popupFactory.Show("generic_2_buttons_without_hint", parentPopup);
        popup.deatachOnParentClose = true;
        popup.autoCloseOnAnyButtonClick = true;
        popup.SetCloseButtonEnable(false);
        popup.SetTitleLocalizationKey("quaravel_disconnect_popup.title");
        popup.SetMessageLocalizationKey("quaravel_disconnect_popup.message");
        popup.SetButton1LabelLocalizationKey("quaravel_disconnect_popup.yes");
        popup.SetButton2LabelLocalizationKey("quaravel_disconnect_popup.no");
        popup.SetHint(null);
        // On confirmation, a button-less progress popup is shown and closes itself 1 s after it
        // appears. onCompleted runs when that popup closes, while CompleteDeauthorize runs
        // immediately.
        popup.onButton1Click += delegate(Popup obj) {
            GenericPopupWithOneButton p = (GenericPopupWithOneButton) popupFactory.Show("generic_1_button_without_hint", parentPopup);
            p.deatachOnParentClose = true;
            p.autoCloseOnAnyButtonClick = false;
            p.SetButton1Enabled(false);
            p.SetCloseButtonEnable(false);
            p.SetTitleLocalizationKey("palring_disconnect_popup.title");
            p.SetMessageLocalizationKey("palring_disconnect_popup.message");
            p.SetHint(null);
            p.onShowed += delegate(Popup popup1) {
                if(scheduler)
                {
                    scheduler.Schedule(delegate() {
                        if(popup1) { 
                            popup1.Close();
                        }
                    }, 1.0f, this);
                }
                else
                {
                    // Without a scheduler, the popup is closed as soon as it is shown, which still
                    // reaches onClosed and onCompleted.
                    popup1.Close();
                }
            };
            p.onClosed += delegate(Popup popup2) {
                DataUtils.SafeCall(onCompleted);
            };
            CompleteDeauthorize();
        };
        popup.onButton2Click += delegate(Popup obj) {
            DataUtils.SafeCall(onCompleted);
        };
    }

    /// <summary>
    /// Already authorized: the callback runs synchronously. Otherwise the callback joins
    /// onAuthorizeCompleted, so several callers are all notified by one flow. An existing infoPopup
    /// means a flow is already visible and nothing new starts.
    /// </summary>
    public void Authorize(Action onCompleted = null, Popup parentPopup = null)
    {
        if(IsAuthorized) {
            DataUtils.SafeCall(onCompleted);
            return;
        }
        
        if(onCompleted != null)
        {
            onAuthorizeCompleted += onCompleted;
        }
        
        if(infoPopup != null) {
            return;
        }
        
        bool isDefaultUser = dataLibrary.CurrentUserIsDefault;
        // The default user first sees a connect prompt. Closing it completes the flow without
        // authorizing, and Connect proceeds to BeginAuthorization.
        if(isDefaultUser) {
            QuaravelConnectPopup popup = (QuaravelConnectPopup) popupFactory.Show("connect_popup", parentPopup);
            popup.onCloseClick += delegate(Popup sender) {
                sender.Close();
                
                if(cleanedUp)
                {
                    return;
                }
                
                // Clears infoPopup only if it still points at this prompt, so a newer status popup
                // set by BeginAuthorization is kept.
                if(infoPopup == sender) 
                {
                    infoPopup = null;
                }
                NotifyAuthorizationCompleted();
            };
            popup.onConnectClick += delegate(Popup sender) {
                sender.Close();
                
                if(cleanedUp)
                {
                    return;
                }
                
                if(infoPopup == sender) 
                {
                    infoPopup = null;
                }
                BeginAuthorization(parentPopup);
            };
            
            infoPopup = popup;
        } else {
            BeginAuthorization(parentPopup);
        }
    }
    
    /// <summary>
    /// Activate quaravel client.
    /// </summary>
    public void OpenQuaravelClient()
    {
        if(quaravelConnect.IsClientInstalled)
        {
            if(IsAuthorized)
            {
                OpenQuaravelApp();
            }
            else
            {
                Authorize();
            }
        }
        else
        {
            OpenQuaravelInAppStore();
        }
    }

    private void OpenQuaravelApp()
    {
        quaravelConnect.OpenQuaravel();
    }
    
    private void OpenQuaravelInAppStore()
    {
        quaravelConnect.OpenAppStore();
    }
    
    /// <summary>
    /// Shows a popup with its close and action buttons disabled and records it as infoPopup before
    /// checking authorizathionInProgress. A flow already running therefore reports its result into
    /// this newest popup.
    /// </summary>
    private void BeginAuthorization(Popup parentPopup = null) {
        GenericPopupWithOneButton popup = (GenericPopupWithOneButton) popupFactory.Show("generic_1_button_without_hint", parentPopup);
        popup.deatachOnParentClose = true;
        popup.autoCloseOnAnyButtonClick = false;
        popup.priority = PopupPriority.High;
        popup.SetCloseButtonEnable(false);
        popup.SetButton1Enabled(false);
        popup.SetTitleLocalizationKey("palring_connect_popup.title");
        popup.SetMessageLocalizationKey("palring_connect_popup.message");
        popup.SetHint(null);
        popup.onClosed += delegate(Popup ignore) {
            if(cleanedUp)
            {
                return;
            }
            
            // Only the popup recorded by this call is forgotten; a later replacement stays in
            // infoPopup.
            if(ReferenceEquals(infoPopup, popup)) 
            {
                infoPopup = null;
            }
        };
        infoPopup = popup;
        
        if(authorizathionInProgress) 
        {
            return;
        }
        
        if(UnityEngine.Debug.isDebugBuild) {
            UnityEngine.Debug.Log("Quaravel authorization begin");
        }
        
        // If the client is already connected, the permission request is skipped and the flow goes
        // straight to fetching the local user's info.
        if(quaravelConnect.IsAuthorized) {
            GetLocalUserInfoToCompleteAuthorization();
        }
        else{
            authorizathionInProgress = true;
            isAuthorized = false;
            
            // A fresh object per request; the callback compares it by reference, so Deauthorize or
            // a newer request turns this response into a no-op.
            object tag = new object();
            currentAuthRequestTag = tag;
            quaravelConnect.Authorize().Wait(delegate(Quaravel.AuthorizationResult result) {
                if(cleanedUp || ! ReferenceEquals(currentAuthRequestTag, tag))
                {
                    return;
                }
                
                if(UnityEngine.Debug.isDebugBuild) {
                    UnityEngine.Debug.Log("Quaravel authorization user authorize request complete");
                }
                
                authorizathionInProgress = false;
                currentAuthRequestTag = null;
                connectionOperationResult = ToHelpersAuthResult(result);
                // Granted leads to the user-info fetch with authorizathionInProgress already
                // cleared, so that fetch is not blocked. Any other result goes straight to the
                // failure summary.
                if(connectionOperationResult == HelperAuthorizationResult.Granted) {
                    OnAuthorizationResultGranted();
                    GetLocalUserInfoToCompleteAuthorization();
                }
                else {
                    ShowConnectionSummaryPopup();
                }
            });
        }
    }
    
    /// <summary>
    /// Regaining focus requests a refresh; RefreshFriendList's own throttle and guards still apply.
    /// </summary>
    public void OnApplicationFocus(bool hasFocus) {
        if(hasFocus)
        {
            RefreshFriendList();
        }
    }
    
    /// <summary>
    /// Cancels running friend requests first, which also fires onFriendListUpdateEnd. Nulling
    /// currentContactsUserRequests makes every pending per-contact callback fail its set
    /// comparison.
    /// </summary>
    private void CompleteDeauthorize() {
        CancelCurrentFriendsRequest();
        currentContactsUserRequests = null;
        
        cachedFriendList.Clear();
        cachedPlayingFriendList.Clear();
        gameUniqueIDToFriend.Clear();
        
        quaravelConnect.Deauthorize();
        isAuthorized = false;
        quaravelUserInfo = null;
        internalAuthorizedUser = null;
        authorizedGameUser = null;
        cachedFriendListRO = null;
        cachedPlayingFriendListRO = null;
        // Resetting both fetch flags makes FriendsListWasLoaded false and forces the next refresh
        // to fetch contacts again.
        contantsListWasFetch = false;
        friendsListWasFetch = false;
        
        DataUtils.SafeCall(onQuaravelAuthorizationChange, AuthorizationChangeType.WithoutUserDataSwitch);
        DataUtils.SafeCall(onAuthorizationChange);
    }
    
    private void OnAuthorizationResultGranted() {
        DataUtils.SafeCall(onAuthorizationResultGranted);
    }
    
    /// <summary>
    /// Runs in two async steps: the local user, then that user's info. A null user is routed to the
    /// same completion with null, so both failures end in the CantFetchUserInfo summary.
    /// </summary>
    private void GetLocalUserInfoToCompleteAuthorization() {
        if(quaravelConnect.IsAuthorized == false || authorizathionInProgress) {
            return;
        }
        
        if(UnityEngine.Debug.isDebugBuild) {
            UnityEngine.Debug.Log("Quaravel authorization getting local user info begin");
        }
        
        authorizathionInProgress = true;
        object tag = new object();
        currentAuthRequestTag = tag;
        var onUserRequestCompleted = new Action<Quaravel.UserInfo>(delegate(Quaravel.UserInfo userInfo) {
            if(this == null || cleanedUp || ! ReferenceEquals(currentAuthRequestTag, tag))
            {
                return;
            }
            
            if(UnityEngine.Debug.isDebugBuild) {
                UnityEngine.Debug.Log("Quaravel authorization getting local user info completed");
            }
            
            authorizathionInProgress = false;
            currentAuthRequestTag = null;
            
            // An empty GameUniqueIdentifier counts as failure because it keys the friend map and
            // the user-data switch.
            if(userInfo == null || string.IsNullOrEmpty(userInfo.GameUniqueIdentifier)) {
                isAuthorized = false;
                connectionOperationResult = HelperAuthorizationResult.CantFetchUserInfo;
                ShowConnectionSummaryPopup();
            } else {
                // UpdateUserInfo runs before isAuthorized is set, so listeners of the change
                // events below already see the new user data.
                bool userSwitch = UpdateUserInfo(userInfo);
                
                isAuthorized = true;
                DataUtils.SafeCall(onQuaravelAuthorizationChange, userSwitch ? AuthorizationChangeType.WithUserDataSwitch : AuthorizationChangeType.WithoutUserDataSwitch);
                DataUtils.SafeCall(onAuthorizationChange);
                if(isUserAuthorized)
                {
                    DataUtils.SafeCall(onAuthorizedUserDataChange);
                }
                // Authorization stays in progress through the friend refresh and progress sync
                // that follow.
                SynchronizeLocalUserToCompleteAuthorization(userSwitch);
            }
        });
        quaravelConnect.Users.GetLocalUser().Wait(delegate(Quaravel.User user) {
            if(user != null) {
                user.GetUserInfo().Wait(onUserRequestCompleted);
            }
            else {
                onUserRequestCompleted(null);
            }
        });
    }
    
    /// <summary>
    /// Sets the in-progress flag again and always starts a friend refresh. Progress is synced only
    /// when the unlocked level is not yet synchronized, and only after the refresh's end event.
    /// </summary>
    private void SynchronizeLocalUserToCompleteAuthorization(bool userSwitch) {
        authorizathionInProgress = true;
        
        if(dataLibrary.userData.UnlockedLevelSynchronized) {
            CacheFriends();
            CompleteAuthorization(userSwitch);
        } else {
            CacheFriends();

            // If no refresh request started, for example when the leaderboard is missing and the
            // end event already fired synchronously, authorization completes without waiting.
            if(IsRefreshFriendListInProgress) {
                
                if(UnityEngine.Debug.isDebugBuild) {
                    UnityEngine.Debug.Log("Quaravel authorization synchronizing game progress begin");
                }
                
                UserData userData = dataLibrary.userData;
                // Stored and run once by OnCacheFriendsForSyncComplete when the friend refresh
                // ends, whether it succeeded or failed.
                onCacheFriendsForSyncEnd = delegate() {
                    if(GameUtils.RequireSynchronization() == false) {
                        if(UnityEngine.Debug.isDebugBuild) {
                            UnityEngine.Debug.Log("Quaravel authorization synchronizing game isn't needed");
                        }
                        //no synchronization required, user has no current progress
                        CompleteAuthorization(userSwitch);
                        return;
                    }
                    
                    if(UnityEngine.Debug.isDebugBuild) {
                        UnityEngine.Debug.Log("Quaravel authorization synchronizing level scores and stars begin");
                    }
                    
                    // Total captured at the start, so progress can be shown as a count done
                    // against this fixed total.
                    elementsToSynchronize = GameUtils.ElementsLeftToSynchronize();
                    GameUtils.onSynchronizationProgressUpdate += OnSynchronizationProgressUpdate;
                    OnSynchronizationProgressUpdate(elementsToSynchronize);
                    GameUtils.SynchronizeProgress(delegate(bool obj) {
                        if(UnityEngine.Debug.isDebugBuild) {
                            UnityEngine.Debug.Log("Quaravel authorization synchronizing game progress completed");
                        }
                        
                        GameUtils.onSynchronizationProgressUpdate -= OnSynchronizationProgressUpdate;
                        userData.UnlockedLevelSynchronized = true;
                        CompleteAuthorization(userSwitch);
                    });
                };
                
                // Subscribed after CacheFriends started, so only the end of that refresh triggers
                // the sync step.
                onFriendListUpdateEnd += OnCacheFriendsForSyncComplete;
            } else {
                CompleteAuthorization(userSwitch);
            }
        }
    }
    
    private int elementsToSynchronize;
    /// <summary>
    /// Writes "done of total" into the status popup. For example, with a total of 40 and 15 left,
    /// it shows 25 of 40. A count above the total raises the total, and Math.Max keeps the done
    /// count from going below 0. Nothing happens if infoPopup is not a one-button popup.
    /// </summary>
    private void OnSynchronizationProgressUpdate(int currentElementsToSynchronize) {
        GenericPopupWithOneButton popup = infoPopup as GenericPopupWithOneButton;
        
        if(popup == null) {
            return;
        }
        
        if(currentElementsToSynchronize > elementsToSynchronize) {
            //this shouldn't happen
            elementsToSynchronize = currentElementsToSynchronize;
        }
        
        int localizedValue = Math.Max(0, elementsToSynchronize - currentElementsToSynchronize);
        popup.SetMessageLocalizationKey("palring_connect_popup.message_sync_progress", localizedValue, elementsToSynchronize);
    }
    
    
    private Action onCacheFriendsForSyncEnd;    
    /// <summary>
    /// Unsubscribes before running, so later refresh end events do not repeat the sync. The
    /// delegate is cleared after it runs.
    /// </summary>
    private void OnCacheFriendsForSyncComplete () {
        onFriendListUpdateEnd -= OnCacheFriendsForSyncComplete;
        
        if(onCacheFriendsForSyncEnd != null)
        {
            onCacheFriendsForSyncEnd();
            onCacheFriendsForSyncEnd = null;
        }
    }

    /// <summary>
    /// Clears the in-progress flag before the summary, so IsAuthorizationCompleted already reads
    /// true for completion listeners.
    /// </summary>
    private void CompleteAuthorization(bool userSwitch)
    {
        authorizathionInProgress = false;
        ShowConnectionSummaryPopup();
    }


    #region CACHE_FRIENDS

    /// <summary>
    /// Cancelling first stops RefreshFriendList's in-progress guard from skipping the new refresh.
    /// </summary>
    private void CacheFriends() {

        CancelCurrentFriendsRequest();

        RefreshFriendList();
    }
    
    /// <summary>
    /// Does nothing when no request runs. Otherwise it disposes and nulls both request fields,
    /// which is what makes IsRefreshFriendListInProgress false, and fires onFriendListUpdateEnd to
    /// pair with the earlier begin event.
    /// </summary>
    private void CancelCurrentFriendsRequest()
    {
        if(IsRefreshFriendListInProgress == false)
        {
            return;
        }
        if(currentContactsRequest != null)
        {
            currentContactsRequest.Dispose();
            currentContactsRequest = null;
        }
        if(currentMaxLevelRequest != null)
        {
            currentMaxLevelRequest.Dispose();
            currentMaxLevelRequest = null;
        }
        DataUtils.SafeCall(onFriendListUpdateEnd);
    }
    
    /// <summary>
    /// The playing subset is recomputed only after RebuildFriendsList marks it dirty. It keeps
    /// cachedFriendList order and reuses the same list instance beneath one wrapper.
    /// </summary>
    public ReadOnlyCollection<GameUser> FriendsPlaying {
        get {
            if(cachedPlayingFriendListIsDirty)
            {
                cachedPlayingFriendListIsDirty = false;
                
                cachedPlayingFriendList.Clear();
                
                for(int i = 0, n = cachedFriendList.Count; i < n; i++)
                {
                    GameUser user = cachedFriendList[i];
                    if(user.activePlayer)
                    {
                        cachedPlayingFriendList.Add(user);
                    }
                }
            }
            
            if(cachedPlayingFriendListRO == null)
            {
                cachedPlayingFriendListRO = new ReadOnlyCollection<GameUser>(cachedPlayingFriendList);
            }
            
            return cachedPlayingFriendListRO;
        }
    }

    /// <summary>
    /// Chooses between ordering by gifts sent and asked, and ordering by activity, nickname and id.
    /// </summary>
    public void GetFilteredFriends(List<GameUser> filteredFriends, string searchedValue, bool onlyPlaing = false, bool sortByLastPerformedAction = true)
    {
        if(sortByLastPerformedAction)
        {
            GetFilteredFriends(filteredFriends, searchedValue, onlyPlaing, GameUser.CompareByPerformedActions);
        }
        else
        {
            GetFilteredFriends(filteredFriends, searchedValue, onlyPlaing, GameUser.CompareByActivityNickNameAndID);
        }
    }

    /// <summary>
    /// Throws if the output list is null, then clears it, filters and sorts it with the comparator.
    /// The search is trimmed, so a whitespace-only search means no filter. A match is a
    /// case-insensitive substring of the name or userID; for example, " ann " matches "Joanna".
    /// </summary>
    public void GetFilteredFriends(List<GameUser> filteredFriends, string searchedValue, bool onlyPlaing, Comparison<GameUser> comparator)
    {
        if(filteredFriends == null)
        {
            throw new ArgumentNullException("Missing filteredFriends list.");
        }
        
        if(string.IsNullOrEmpty(searchedValue) == false)
        {
            searchedValue = searchedValue.Trim();
        }
        
        if(string.IsNullOrEmpty(searchedValue))
        {
            searchedValue = null;
        }
        
        List<GameUser> friends = cachedFriendList;
        
        filteredFriends.Clear();
        
        if(string.IsNullOrEmpty(searchedValue))
        {
            for(int i = 0, n = friends.Count; i < n; i++)
            {
                GameUser user = friends[i];
                if(onlyPlaing)
                {
                    if(user.activePlayer == false)
                    {
                        continue;
                    }
                }
                filteredFriends.Add(user);
            }
        }
        else
        {
            for(int i = 0, n = friends.Count; i < n; i++)
            {
                GameUser user = friends[i];
                string name = user.name;
                string userID = user.userID;
                
                if(onlyPlaing)
                {
                    if(user.activePlayer == false)
                    {
                        continue;
                    }
                }
                
                if(name.IndexOf(searchedValue, StringComparison.InvariantCultureIgnoreCase) >= 0 || userID.IndexOf(searchedValue, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    filteredFriends.Add(user);
                }
            }
        }
        
        filteredFriends.Sort(comparator);
    }
    
    /// <summary>
    /// A refresh counts as running while either the contacts request or the leaderboard request
    /// object is held.
    /// </summary>
    public bool IsRefreshFriendListInProgress
    {
        get {
            return currentContactsRequest != null || currentMaxLevelRequest != null;
        }
    }
    
    /// <summary>
    /// True once either source has been fetched; FriendsListWasFullyLoaded needs both.
    /// </summary>
    public bool FriendsListWasLoaded {
        get {
            return contantsListWasFetch || friendsListWasFetch;
        }
    }
    
    public bool FriendsListWasFullyLoaded {
        get {
            return contantsListWasFetch && friendsListWasFetch;
        }
    }
    
    /// <summary>
    /// Refreshes friends list.
    /// </summary>
    private void RefreshFriendList()
    {
        if(IsAuthorized == false || IsRefreshFriendListInProgress)
        {
            return;
        }


        DateTime currTime = DateTime.UtcNow;
        if(isFriendListUpdateFailed == false && friendsListWasFetch)
        {

            if(Math.Abs((currTime - lastFriendsListFetchTime).TotalSeconds) < MIN_TIME_BETWEEN_FRIEND_LIST_REFRESH)
            {
                return;
            }
        }
        // The begin event fires only once a request is about to start; every path afterwards ends
        // with onFriendListUpdateEnd.
        DataUtils.SafeCall(onFriendListUpdateBegin);

        //if we fetch contantsList earlier we will update only levels because contantsList remains the same
        //and it will take less time (player doesn't need to wait for PR)
        if(contantsListWasFetch && Math.Abs((currTime - lastContantsListFetchTime).TotalSeconds) < MIN_TIME_BETWEEN_CONTACTS_REFRESH) 
        {
            UpdateFriendsLevelsUsingLeaderboard();
        }
        else
        {
            UpdateFriendsUsingContantsList();
        }
    }
    
    /// <summary>
    /// Clears the failure flag before starting. The request object's Complete is the callback, and
    /// holding the object marks the refresh as running.
    /// </summary>
    private void UpdateFriendsUsingContantsList()
    {
        if(UnityEngine.Debug.isDebugBuild) {
            UnityEngine.Debug.Log("Quaravel fetching contant list begin");
        }
        
        lastFriendListFetchFail = false;
        
        currentContactsRequest = new QuaravelContantsRequest(OnContantsListRequestCompleted, true);
        quaravelConnect.Users.GetLocalUserContacts().Wait(currentContactsRequest.Complete);
    }
    
    /// <summary>
    /// A null list records a failure and falls back to a leaderboard-only update. Otherwise one
    /// user-info request is issued per contact, and the finishing step runs once every one of them
    /// has answered.
    /// </summary>
    private void OnContantsListRequestCompleted(List<Quaravel.User> list) 
    {
        if(UnityEngine.Debug.isDebugBuild) {
            UnityEngine.Debug.Log("Quaravel fetching contant list completed");
        }

        if(cleanedUp)
        {
            return;
        }

        // Clearing this before the per-contact lookups means IsRefreshFriendListInProgress reads
        // false while those lookups run, until the leaderboard request begins.
        currentContactsRequest = null;
        lastFriendsListFetchTryTime = DateTime.UtcNow;

        if(list == null) 
        {
            lastFriendListFetchFail = true;
            Debug.LogError("GetLocalUserContacts return null instead user list.");
            UpdateFriendsLevelsUsingLeaderboard();
            return;
        }
        
        bool anyChangeOnFriendList = false;
        bool allRequestsGenerated = false;
        // Finishes only when all requests were issued and the set is empty. It marks contacts as
        // fetched, rebuilds the friend list on any change, and then always refreshes levels from
        // the leaderboard.
        var checkOnRequestComplete = new Action(delegate() {
            if(cleanedUp || ! allRequestsGenerated || currentContactsUserRequests == null || currentContactsUserRequests.Count > 0)
            {
                return;
            }

            if(! contantsListWasFetch)
            {
                contantsListWasFetch = true;
                if(FriendsListWasFullyLoaded)
                {
                    DataUtils.SafeCall(onFriendListFullyLoaded);
                }
            }
            
            lastContantsListFetchTime = DateTime.UtcNow;
            
            if(anyChangeOnFriendList)
            {
                RebuildFriendsList();
            }
            UpdateFriendsLevelsUsingLeaderboard();
            
            if(anyChangeOnFriendList)
            {
                DataUtils.SafeCall(onFriendListUpdated);
            }
        });
        
        // A new set per contacts response. Each callback checks that its captured set is still
        // current, so a later response or deauthorization discards older answers.
        currentContactsUserRequests = new HashSet<QuaravelUserInfoRequest>();
        var contactsUserRequests = currentContactsUserRequests;

        for(int i = 0, n = list.Count; i < n; i++) {
            Quaravel.User user = list[i];
            
            var request = new QuaravelUserInfoRequest(null, true);
            currentContactsUserRequests.Add(request);
            request.onCompleted += delegate(Quaravel.UserInfo userInfo) {
                // Removing the request and calling checkOnRequestComplete also happens on a failed
                // lookup, so one failure never stalls the finishing step.
                if(cleanedUp || ! ReferenceEquals(contactsUserRequests, currentContactsUserRequests))
                {
                    return;
                }
                currentContactsUserRequests.Remove(request);
                
                if(userInfo != null) {
                    UserData userData = dataLibrary.userData;
                    // The local player is skipped so they never appear among their own friends.
                    if(! string.Equals(currentUserGameUniqueID, userInfo.GameUniqueIdentifier, StringComparison.Ordinal)) 
                    {
                        GameUser friend;
                        // A new contact starts at level 1, completed 0, gate 1 and inactive, until
                        // a leaderboard entry says otherwise. A known contact is replaced only
                        // when its display name or user id changed, keeping its stats and
                        // progress.
                        if(gameUniqueIDToFriend.TryGetValue(userInfo.GameUniqueIdentifier, out friend) == false)
                        {
                            anyChangeOnFriendList = true;
                            ContactStats contactStats = userData.CreateNewOrGetContactStats(userInfo.GameUniqueIdentifier);
                            var gameUser = new GameUser(this, userInfo, contactStats, level:1, completedLevel:0, gate:1, activePlayer:false);
                            gameUniqueIDToFriend.Add(userInfo.GameUniqueIdentifier, gameUser);
                        }
                        else
                        {
                            // The display name falls back to UserId when the nickname is empty,
                            // the same rule GetName and User apply.
                            string newNickName = string.IsNullOrEmpty(userInfo.Nickname) ? userInfo.UserId : userInfo.Nickname;
                            if(! string.Equals(newNickName, friend.name, StringComparison.Ordinal) ||
                               ! string.Equals(userInfo.UserId, friend.userID, StringComparison.Ordinal)) 
                            {
                                anyChangeOnFriendList = true;
                                var gameUser = new GameUser(this, userInfo, friend.stats, friend.level, friend.completedLevel, friend.gate, friend.activePlayer);
                                gameUniqueIDToFriend[userInfo.GameUniqueIdentifier] = gameUser;
                            }
                        }
                    }
                }
                else {
                    Debug.LogError(string.Format("Fetching userInfo for user={0} fail.", user.ToString()));
                }
                checkOnRequestComplete();
            };
            user.GetUserInfo().Wait(request.Complete);
        }
        // Set only after the loop, so a lookup that completes synchronously and briefly empties
        // the set cannot finish early.
        allRequestsGenerated = true;

        // Covers an empty contact list, and the case where every lookup already completed during
        // the loop.
        checkOnRequestComplete.Invoke();
    }
    
    /// <summary>
    /// A missing leaderboard records a failure and ends the refresh. Otherwise the page counter is
    /// reset to -1, so the pre-increment in FetchNextFriendsMaxLevelLeaderboardPage asks for page
    /// 0.
    /// </summary>
    private void UpdateFriendsLevelsUsingLeaderboard()
    {
        Quaravel.Leaderboard leaderboard = quaravelConnect.Leaderboards.GetLeaderboard(LEVEL_LEADERBOARD_NAME);
        if(leaderboard == null)
        {
            lastFriendListFetchFail = true;
            DataUtils.SafeCall(onFriendListUpdateEnd);
        }
        else
        {
            currentMaxLevelRequestPage = -1;
            FetchNextFriendsMaxLevelLeaderboardPage();
        }
    }
    
    /// <summary>
    /// A null result, which GetLeaderboardScores also delivers when the player is not authorized or
    /// the leaderboard is missing, records a failure and ends the refresh.
    /// </summary>
    private void OnFriendsMaxLevelRequestCompleted(List<Quaravel.LeaderboardEntry> scores) 
    {
        currentMaxLevelRequest = null;
        lastFriendsListFetchTryTime = DateTime.UtcNow;
        
        if(scores == null)
        {
            lastFriendListFetchFail = true;
            DataUtils.SafeCall(onFriendListUpdateEnd);
            return;
        }
        
        UserData userData = dataLibrary.userData;
        bool friendListChanged = false;
        bool userLevelChanged = false;
        for(int i = 0, n = scores.Count; i < n; i++)
        {
            Quaravel.LeaderboardEntry score = scores[i];
            Quaravel.UserInfo originalQuaravelUserInfo = score.User;
            
            // For example, Score 12 and SecondaryScore 2 give level 13, completed 12 and gate 3. A
            // Score equal to MAX_LEVEL keeps the level at MAX_LEVEL, and a negative secondary
            // score still gives gate 1.
            int level = Math.Max(1, Math.Min(MAX_LEVEL, score.Score + 1));
            int completedLevel = score.Score;
            int gate = Math.Max(1, score.SecondaryScore + 1);
			string name = GetName(originalQuaravelUserInfo);
            
            if(! string.Equals(currentUserGameUniqueID, score.User.GameUniqueIdentifier, StringComparison.Ordinal)) {
                GameUser friend;
                // An entry whose identity, name and progress all equal the stored friend is
                // skipped. Any difference, or a friend not yet in the map, creates a new GameUser
                // marked as an active player.
                if(gameUniqueIDToFriend.TryGetValue(score.User.GameUniqueIdentifier, out friend) &&
                   string.Equals(originalQuaravelUserInfo.GameUniqueIdentifier, friend.gameUniqueID, StringComparison.Ordinal) &&
                   string.Equals(originalQuaravelUserInfo.UserId, friend.userID, StringComparison.Ordinal) &&
                   string.Equals(name, friend.name, StringComparison.Ordinal) &&
                   level == friend.level &&
                   completedLevel == friend.completedLevel &&
                   gate == friend.gate)
                {
                    continue;
                }
                friendListChanged = true;
                ContactStats contactStats = userData.CreateNewOrGetContactStats(originalQuaravelUserInfo.GameUniqueIdentifier);
                var gameUser = new GameUser(this, originalQuaravelUserInfo, contactStats, level, completedLevel, gate, true);
                gameUniqueIDToFriend[gameUser.gameUniqueID] = gameUser;
            } else if(authorizedGameUser.level != level || authorizedGameUser.completedLevel != completedLevel || authorizedGameUser.gate != gate) {
                userLevelChanged = true;
                authorizedGameUser = new GameUser(internalAuthorizedUser, level, completedLevel, gate, true);
                
                if(isUserAuthorized)
                {
                    DataUtils.SafeCall(onAuthorizedUserDataChange);
                }
            }
        }
        
        // Order of events: fully-loaded first, then update end, then onFriendListUpdated after the
        // rebuild, and finally the level change of the authorized player.
        lastFriendListFetchFail = false;
        
        if(! friendsListWasFetch)
        {
            friendsListWasFetch = true;
            if(FriendsListWasFullyLoaded)
            {
                DataUtils.SafeCall(onFriendListFullyLoaded);
            }
        }
        
        lastFriendsListFetchTime = DateTime.UtcNow;
        DataUtils.SafeCall(onFriendListUpdateEnd);
        
        if(friendListChanged)
        {
            RebuildFriendsList();
            DataUtils.SafeCall(onFriendListUpdated);
        }
        
        if(userLevelChanged)
        {
            DataUtils.SafeCall (onAuthorizedUserLevelChange);
        }
    }

	/// <summary>
	/// Re-checks the leaderboard, then requests entries starting at page times 1000 with a limit of
	/// 1000; page 0 covers the first 1000 entries. Holding the new request object keeps the refresh
	/// marked as running.
	/// </summary>
	private void FetchNextFriendsMaxLevelLeaderboardPage()
	{
		Quaravel.Leaderboard leaderboard = quaravelConnect.Leaderboards.GetLeaderboard(LEVEL_LEADERBOARD_NAME);
		if(leaderboard == null)
		{
			lastFriendListFetchFail = true;
			DataUtils.SafeCall(onFriendListUpdateEnd);
		}
		else
		{
			int page = ++currentMaxLevelRequestPage;
			currentMaxLevelRequest = new QuaravelLeaderBoardRequest(OnFriendsMaxLevelRequestCompleted, true);
			GetLeaderboardScores(LEVEL_LEADERBOARD_NAME, Quaravel.LeaderboardViewType.Contacts, page * MAX_ELEMENTS_ON_SINGLE_PAGE, MAX_ELEMENTS_ON_SINGLE_PAGE, currentMaxLevelRequest.Complete);
		}
	}
    
    /// <summary>
    /// Copies every friend from the map, sorts them, and stamps each with its position as
    /// nameSortOrder. The comparator uses that stamp as its last tiebreak, and the playing subset
    /// is marked for recomputation.
    /// </summary>
    private void RebuildFriendsList()
    {
        cachedFriendList.Clear();
        foreach(var pair in gameUniqueIDToFriend)
        {
            cachedFriendList.Add(pair.Value);
        }
        
        //it will give player better experience in PlayMenu if users are sorted by nickname
        cachedFriendList.Sort(GameUser.CompareByActivityNickNameAndID);
        
        for(int i = 0, n = cachedFriendList.Count; i < n; i++)
        {
            GameUser user = cachedFriendList[i];
            user.nameSortOrder = i;
        }

        cachedPlayingFriendListIsDirty = true;
    }
    #endregion
        
    /// <summary>
    /// Throws on a null or empty id and returns null after Cleanup has cleared the connection.
    /// </summary>
    public Quaravel.User GetQuaravelUser(string userID)
    {
        if(string.IsNullOrEmpty(userID))
        {
            throw new ArgumentNullException("userID");
        }
        if(quaravelConnect != null)
        {
            return quaravelConnect.Users.GetUser(userID);
        }
        return null;
    }

    /// <summary>
    /// Returns null when no client user can be resolved; User.LoadAvatar then completes with null.
    /// </summary>
    public Quaravel.Async<Quaravel.TextureContainer> GetAvatar(string userID)
    {
        Quaravel.User user = GetQuaravelUser(userID);
        
        if(user != null) {
            return user.GetAvatar();
        }
        return null;
    }
    
    /// <summary>
    /// Forwards -1 as both start and limit to the paged overload.
    /// </summary>
    public void GetLeaderboardScores(string id, Quaravel.LeaderboardViewType viewType, Action<List<Quaravel.LeaderboardEntry>> onComplete)
    {
        GetLeaderboardScores(id, viewType, -1, -1, onComplete);
    }
    
    /// <summary>
    /// Validates its arguments by throwing. When not authorized or the leaderboard is missing,
    /// onComplete(null) runs synchronously before the method returns. Otherwise the result passes
    /// through OnLeaderboardScoresCompleted.
    /// </summary>
    public void GetLeaderboardScores(string id, Quaravel.LeaderboardViewType viewType, int start, int limit, Action<List<Quaravel.LeaderboardEntry>> onComplete)
    {
        if(string.IsNullOrEmpty(id))
        {
            throw new ArgumentException("Invalid id.");
        }
        if(onComplete == null)
        {
            throw new ArgumentNullException("Missing onComplete");
        }
        if(! IsAuthorized)
        {
            onComplete(null);
            return;
        }
        Quaravel.Leaderboard leaderboard = quaravelConnect.Leaderboards.GetLeaderboard(id);
        if(leaderboard == null)
        {
            onComplete(null);
            return;
        }
        Action<List<Quaravel.LeaderboardEntry>> popOnComplete = delegate(List<Quaravel.LeaderboardEntry> list) {
            OnLeaderboardScoresCompleted(id, list, onComplete);
        };
        
        leaderboard.GetScores(viewType, start, limit).Wait(popOnComplete);
    }
    
    /// <summary>
    /// After Cleanup nothing is invoked, not even the caller's callback. Otherwise each entry
    /// belonging to the authorized player raises the score event, and then the caller gets the list
    /// unchanged.
    /// </summary>
    private void OnLeaderboardScoresCompleted(string leaderboardID, List<Quaravel.LeaderboardEntry> list, Action<List<Quaravel.LeaderboardEntry>> originalCallback)
    {
        if(cleanedUp)
        {
            return;
        }
        if(onCatchedCurrentAuthorizedLeaderboardScore != null && list != null)
        {
            for(int i = 0, n = list.Count; i < n; i++)
            {
                Quaravel.LeaderboardEntry score = list[i];
                Quaravel.UserInfo originalQuaravelUserInfo = score.User;
                if(string.Equals(originalQuaravelUserInfo.GameUniqueIdentifier, internalAuthorizedUser.gameUniqueID) && onCatchedCurrentAuthorizedLeaderboardScore != null) 
                {
                    onCatchedCurrentAuthorizedLeaderboardScore(leaderboardID, score.Score, score.SecondaryScore);
                }
            }
        }
        if(originalCallback != null)
        {
            originalCallback(list);
        }
    }

    /// <summary>
    /// Updates data obtained from Quaravel
    /// </summary>
    /// <param name="userInfo"></param>
    /// <returns>true if the current user was switched.</returns>
    private bool UpdateUserInfo(Quaravel.UserInfo userInfo)
    {
        GameData gameData = dataLibrary.gameData;
        UserData userData = dataLibrary.userData;
        ContactStats contactStats = userData.CreateNewOrGetContactStats(userInfo.GameUniqueIdentifier);
        
        this.quaravelUserInfo = userInfo;
        
        internalAuthorizedUser = new User(this, userInfo, contactStats);
        authorizedGameUser = new GameUser(internalAuthorizedUser, level:1, completedLevel:0, gate:1, activePlayer:true);

        // On a first authorization, isAuthorized is still false here, so this fires only when the
        // helper already counted as authorized; the caller raises the event again afterwards.
        if(isUserAuthorized)
        {
            DataUtils.SafeCall(onAuthorizedUserDataChange);
        }
        
        string newUserIdentifier = userInfo.GameUniqueIdentifier;
        string currentUserName = dataLibrary.userData.userName;

        currentUserGameUniqueID = newUserIdentifier;
        
        bool userSwitch = !string.Equals(newUserIdentifier, currentUserName);
        if(userSwitch) {
            // A stored userName of exactly "0" leads to MigrateUserDataAndSwitch instead of
            // SwitchUser.
            if(string.Equals(currentUserName, "0", StringComparison.Ordinal)) {
                dataLibrary.MigrateUserDataAndSwitch(newUserIdentifier);
            }
            else {
                dataLibrary.SwitchUser(newUserIdentifier);
            }
        }

        // Read again after any switch, so the lives bonus applies to the user data that is now
        // current.
        gameData = dataLibrary.gameData;
        userData = dataLibrary.userData;
        // Applied once per user data because of the stored flag. For example, a maximum of 5 with
        // an extra of 2 sets the maximum to 7 and fills lives to 7.
        if(! userData.IsExtraLivesForQuaravelConnectActive())
        {
            int currentMaxLives = userData.lives.GetMaxValue();
            int extraMaxLives = currentMaxLives + gameData.ExtraLivesForQuaravelConnect;

            userData.SetExtraLivesForQuaravelConnectActive(true);
            userData.lives.SetMaxValue(extraMaxLives);
            userData.lives.SetValue(extraMaxLives);
        }

        return userSwitch;
    }
    
    /// <summary>
    /// With no status popup, it only notifies completion, as on the silent path from the
    /// constructor. If the status popup is still animating in, it waits for onShowed. Otherwise it
    /// replaces the popup with a success or failure summary whose closing notifies completion.
    /// </summary>
    private void ShowConnectionSummaryPopup() 
    {
        if(UnityEngine.Debug.isDebugBuild) {
            UnityEngine.Debug.Log("Quaravel authorization completed");
        }
        if(infoPopup == null)
        {
            NotifyAuthorizationCompleted();
            return;
        }
        
        Popup parentPopup = infoPopup.ParentPopup;
        // Removed before a possible re-add, so repeated calls leave at most one subscription.
        infoPopup.onShowed -= OnInfoPopupFullyShowed;
        if(infoPopup.popupState == PopupState.Showing)
        {
            infoPopup.onShowed += OnInfoPopupFullyShowed;
            return;
        }
        
        infoPopup.Close();
        GenericPopupWithOneButton popup = (GenericPopupWithOneButton) popupFactory.Show("generic_1_button_without_hint", parentPopup);
        popup.deatachOnParentClose = true;
        popup.autoCloseOnAnyButtonClick = true;
        popup.SetCloseButtonEnable(false);
        popup.SetButton1Enabled(true);
        popup.SetHint(null);
        popup.onClosed += delegate(Popup ignore) {
            NotifyAuthorizationCompleted();
        };
        
        if(isAuthorized) {
            popup.SetDecorationType(GenericPopupWithOneButton.DecorationType.Info);
            popup.SetTitleLocalizationKey("palring_connect_popup_success.title");
            popup.SetMessageLocalizationKey("palring_connect_popup_success.message");
            popup.SetButton1LabelLocalizationKey("palring_connect_popup_success.confirm");
        }
        else {
            string messageKey = null;

            // No network takes precedence over the recorded result. Any value without its own
            // case, such as UndefinedError, uses the general message.
            if(ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable) {
                messageKey = "palring_connect_popup_fail.message.no_internet";
            }
            else {
                switch(connectionOperationResult) {
                case HelperAuthorizationResult.ClientNotInstalled:
                    messageKey = "palring_connect_popup_fail.message.client_not_installed";
                    break;
                case HelperAuthorizationResult.Denied:
                    messageKey = "palring_connect_popup_fail.message.denied";
                    break;
                case HelperAuthorizationResult.Error:
                    messageKey = "palring_connect_popup_fail.message.error";
                    break;
                case HelperAuthorizationResult.CantFetchUserInfo:
                    messageKey = "palring_connect_popup_fail.message.cant_fetch_user_info";
                    break;
                case HelperAuthorizationResult.Timeout:
                    messageKey = "palring_connect_popup_fail.message.timeout";
                    break;
                default:
                    messageKey = "palring_connect_popup_fail.message.general";
                    break;
                }
            }
            
            popup.SetDecorationType(GenericPopupWithOneButton.DecorationType.Error);
            popup.SetTitleLocalizationKey("palring_connect_popup_fail.title");
            popup.SetMessageLocalizationKey(messageKey);
            popup.SetButton1LabelLocalizationKey("palring_connect_popup_fail.confirm");
        }
    }
    
    /// <summary>
    /// Ignores popups that are no longer the current status popup.
    /// </summary>
    private void OnInfoPopupFullyShowed(Popup popup) {
        if(ReferenceEquals(infoPopup, popup))
        {
            ShowConnectionSummaryPopup();    
        }
    }

    /// <summary>
    /// WithUserDataSwitch is reported when UpdateUserInfo switched to another identifier's user
    /// data.
    /// </summary>
    public enum AuthorizationChangeType {
        WithoutUserDataSwitch,
        WithUserDataSwitch
    }
    
    /// <summary>
    /// The callers' actions are detached before they run, so an action that calls Authorize again
    /// registers for the next flow. The public event stays subscribed.
    /// </summary>
    private void NotifyAuthorizationCompleted() {
        if(onAuthorizeCompleted != null) {
            var action = onAuthorizeCompleted;
            onAuthorizeCompleted = null;
            
            action();
        }
        
        if(onAuthorizationCompleted != null) {
            onAuthorizationCompleted();
        }
    }
    
    #region AUTO_UPDATE
    /// <summary>
    /// Runs on every scheduler tick while autorefresh is on; it does nothing offline or while a
    /// refresh runs. The Math.Min term alone requires all three gaps to exceed 300 s. For example,
    /// a friend fetch 350 s ago, contacts 400 s ago and an attempt 100 s ago give 100, so no
    /// refresh.
    /// </summary>
    private void Update() 
    {
        if (!isFriendsAutorefreshEnabled || IsRefreshFriendListInProgress || ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable)
        {
	        return;
        }

        DateTime currTime = DateTime.UtcNow;
        var diffFriendsList = Math.Abs((currTime - lastFriendsListFetchTime).TotalSeconds);
        var diffContactsList = Math.Abs((currTime - lastContantsListFetchTime).TotalSeconds);
        var diffTry = Math.Abs((currTime - lastFriendsListFetchTryTime).TotalSeconds);

        if ((diffFriendsList > MIN_TIME_BETWEEN_FRIEND_LIST_REFRESH) && 
            (diffContactsList > MIN_TIME_BETWEEN_CONTACTS_REFRESH) && 
            (Math.Min(Math.Min(diffFriendsList, diffContactsList), diffTry) > TIME_BETWEEN_FRIEND_LIST_AUTO_REFRESH))
        {
            RefreshFriendList();
        }
    }
    #endregion
    
    /// <summary>
    /// Client results without a matching case map to UndefinedError. Timeout and CantFetchUserInfo
    /// never come from this mapping.
    /// </summary>
    private static HelperAuthorizationResult ToHelpersAuthResult(Quaravel.AuthorizationResult value) {
        switch(value) {
        case Quaravel.AuthorizationResult.ClientNotInstalled:
            return HelperAuthorizationResult.ClientNotInstalled;
        case Quaravel.AuthorizationResult.Denied:
            return HelperAuthorizationResult.Denied;
        case Quaravel.AuthorizationResult.Error:
            return HelperAuthorizationResult.Error;
        case Quaravel.AuthorizationResult.Granted:
            return HelperAuthorizationResult.Granted;
        default:
            return HelperAuthorizationResult.UndefinedError;
        }
    }

    /// <summary>
    /// Uses UserId when the nickname is null or empty.
    /// </summary>
    private static string GetName(Quaravel.UserInfo userInfo) {
        return string.IsNullOrEmpty(userInfo.Nickname) ? userInfo.UserId : userInfo.Nickname;
    }

	/// <summary>
	/// Holds its owning service through a WeakReference, so user objects do not keep the service
	/// alive; sourceService returns null once the service is collected.
	/// </summary>
	public class User : ISocialUser
    {
        private WeakReference owner;
        
        /// <summary>
        /// Copies identity, name and stats and shares the same weak owner reference. nameSortOrder
        /// is not copied and starts at 0.
        /// </summary>
        public User(User user) {
            owner = user.owner;
            gameUniqueID = user.gameUniqueID;
            userID = user.userID;
            name = user.name;
            stats = user.stats;
        }
        
        public User (ISocialService owner, Quaravel.UserInfo userInfo, ContactStats contactStats)
        {
            this.owner = new WeakReference(owner);
            this.gameUniqueID = userInfo.GameUniqueIdentifier;
            this.userID = userInfo.UserId;
            this.name = string.IsNullOrEmpty(userInfo.Nickname) ? userInfo.UserId : userInfo.Nickname;
            this.stats = contactStats;
        }
        

        public string identifier {
            get {
                return gameUniqueID;
            }
        }

        public string secondaryIdentifier {
            get {
                return userID;
            }
        }

        public string gameIdentifier {
            get {
                return gameUniqueID;
            }
        }
        
        public string gameUniqueID { get; private set; }
        public string userID { get; private set; }
        public string name { get; private set; }
        public int nameSortOrder { get; internal set; }
		public ContactStats stats { get; private set; }
        
        /// <summary>
        /// The request completes at once with null when the service is gone or the user cannot be
        /// resolved. Otherwise it completes with the texture, or null, once the client answers.
        /// </summary>
        public SocialUserAvatarRequest LoadAvatar() 
        {
            SocialUserAvatarRequest request = new SocialUserAvatarRequest();
            
            QuaravelHelpers helpers = (QuaravelHelpers) sourceService;
            Quaravel.Async<Quaravel.TextureContainer> avatar = helpers != null ? helpers.GetAvatar(userID) : null;
            if(avatar == null)
            {
                request.Complete(null);
                return request;
            }
            avatar.Wait(delegate(Quaravel.TextureContainer obj) {
                request.Complete(obj != null ? obj.Texture : null);
            });

            return request;
        }
        
        public ISocialService sourceService {
            get {
                ISocialService service = owner.IsAlive ? (ISocialService) owner.Target : null;

                return service;
            }
        }
    }

    /// <summary>
    /// Adds progress and activity to a User. All of these have private setters, so a progress
    /// update always produces a new instance in the friend map.
    /// </summary>
    public class GameUser : User, ISocialGameUser
    {
        public GameUser (ISocialService owner, Quaravel.UserInfo userInfo, ContactStats contactStats, int level, int completedLevel, int gate, bool activePlayer)
            : base(owner, userInfo, contactStats)
        {
            this.level = level;
            this.completedLevel = completedLevel;
            this.gate = gate;
            this.activePlayer = activePlayer;
        }
        
        public GameUser (User user, int level, int completedLevel, int gate, bool activePlayer)
            : base(user)
        {
            this.level = level;
            this.completedLevel = completedLevel;
            this.gate = gate;
            this.activePlayer = activePlayer;
        }

        public int level { get; private set; }
        public int completedLevel { get; private set; }
        public int gate { get; private set; }
        public bool activePlayer { get; private set; }
        
        /// <summary>
        /// Orders users by gifts sent plus asked, highest first. For example, 5 against 3 returns
        /// -1, so user1 comes first. Equal totals fall back to activity, name and id.
        /// </summary>
        public static int CompareByPerformedActions(GameUser user1, GameUser user2) {
            int li = user1.stats.SendGifts + user1.stats.AskedGifts;
            int ri = user2.stats.SendGifts + user2.stats.AskedGifts;
            if(li != ri)
            {
                return li < ri ? 1 : -1;
            }
            else
            {
                return CompareByActivityNickNameAndID(user1, user2);
            }
        }
        
        /// <summary>
        /// Active players come first, then ordering by String.Compare on name, then on
        /// gameUniqueID, then on the nameSortOrder stamped by the last rebuild.
        /// </summary>
        public static int CompareByActivityNickNameAndID(GameUser user1, GameUser user2) {
            if(user1.activePlayer != user2.activePlayer) 
            {
                return user1.activePlayer ? -1 : 1;
            }
            
            //active players, or those who don't should be sorted by nickname and id.
            
            int result = String.Compare(user1.name, user2.name);
            if(result != 0)
            {
                return result;
            }
            result = String.Compare(user1.gameUniqueID, user2.gameUniqueID);
            if(result != 0)
            {
                return result;
            }
            
            int l = user1.nameSortOrder;
            int r = user2.nameSortOrder;
            
            if(l != r)
            {
                return l < r ? -1 : 1;
            }
            
            return 0;
        }
    }
    
    private enum HelperAuthorizationResult {
        Granted,
        Denied,
        ClientNotInstalled,
        CantFetchUserInfo,
        Error,
        UndefinedError,
        Timeout
    }
	
	/// <summary>
	/// Set when a contacts round finishes; reset only by CompleteDeauthorize.
	/// </summary>
	private bool contantsListWasFetch = false;
	/// <summary>
	/// Set after the first successful leaderboard read of friend progress; reset only by
	/// CompleteDeauthorize.
	/// </summary>
	private bool friendsListWasFetch = false;
	/// <summary>
	/// Last time a contacts round finished; RefreshFriendList and Update compare it with
	/// MIN_TIME_BETWEEN_CONTACTS_REFRESH.
	/// </summary>
	private DateTime lastContantsListFetchTime;
	/// <summary>
	/// Last successful leaderboard read; used by the 5 s throttle and by Update.
	/// </summary>
	private DateTime lastFriendsListFetchTime;
	/// <summary>
	/// Last time either response arrived, successful or not; only Update reads it.
	/// </summary>
	private DateTime lastFriendsListFetchTryTime;

	/// <summary>
	/// Held from the contacts request until its response; part of the running-refresh test.
	/// </summary>
	private QuaravelContantsRequest currentContactsRequest;
	/// <summary>
	/// Pending per-contact lookups. Its identity also serves as the staleness token checked by
	/// their callbacks.
	/// </summary>
	private HashSet<QuaravelUserInfoRequest> currentContactsUserRequests;
	
	/// <summary>
	/// Held from the leaderboard request until its response; part of the running-refresh test.
	/// </summary>
	private QuaravelLeaderBoardRequest currentMaxLevelRequest;
	/// <summary>
	/// Reset to -1 before each leaderboard update and pre-incremented per fetch.
	/// </summary>
	private int currentMaxLevelRequestPage;

	/// <summary>
	/// Set by any failed source and cleared when a contacts or leaderboard fetch starts or
	/// succeeds; read by isFriendListUpdateFailed.
	/// </summary>
	private bool lastFriendListFetchFail;
    
    /// <summary>
    /// Identity of the pending authorization step; null means no response is awaited.
    /// </summary>
    private object currentAuthRequestTag;
}
