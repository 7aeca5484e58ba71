/*
 * Shows a paged, searchable list of friends who can be asked for one gift type, and switches
 * between that list and notices for no connection, not authorised, fetching, an empty list and a
 * failed fetch. OnEnable subscribes to reachability, authorisation, friend-list, gift-restriction,
 * scroll and search events, and OnDisable removes the same handlers. Friend-list and search
 * changes rebuild filteredFriends and call LoadPage. LoadPage fills a window of pooled
 * AskForGitItem rows around currentPage and ends with UpdateState. Scrolling to either edge moves
 * currentPage by one and loads again, and a row's button sends the request through the
 * notifications controller.
 */
using System;
using System.Collections.Generic;

using Garravel;
using Quaravel.Localisation;

using UnityEngine;

using NetworkReachability = UnityEngine.NetworkReachability;

public class AskForGiftPopup : Match3Popup
{
    /// <summary>
    /// Page size for the scroll window. LoadPage shows up to three pages plus one extra row, so at
    /// most 31 rows exist at once.
    /// </summary>
    private const int USERS_PER_PAGE = 10;

    /// <summary>
    /// Rows currently placed in the grid, in the order LoadPage added them. CleanPage and LoadPage
    /// return rows from here to the pool.
    /// </summary>
    private readonly List<AskForGitItem> items = new List<AskForGitItem>();
    /// <summary>
    /// Friends that match the current search text, refilled in place by RebuildFilteredFriendsList.
    /// Paging and the "no match" notice both read its count.
    /// </summary>
    private readonly List<QuaravelHelpers.GameUser> filteredFriends = new List<QuaravelHelpers.GameUser>();

    public UnityEditorSpacer containers;
    [NotEmptyReference]
    public GameObject listContainer;
    [NotEmptyReference]
    public GameObject searchBarContainer;
    [NotEmptyReference]
    public GameObject noInternetConnectionNotification;
    [NotEmptyReference]
    public GameObject notAuthorizedNotification;
    [NotEmptyReference]
    public GameObject emptyListNotification;
    [NotEmptyReference]
    public GameObject fetchingNotification;
    [NotEmptyReference]
    public GameObject fetchingListFailNotification;
    [NotEmptyReference]
    public GameObject listSearchDosntMatchAnyNotification;
    [NotEmptyReference]
    public UIScrollView scrollView;
    [NotEmptyReference]
    public UIGrid itemsContainer;

    public UnityEditorSpacer activeElements;
    [NotEmptyReference]
    public UIButton closeButton;
    [NotEmptyReference]
    public UIButton connectButton;
    [NotEmptyReference]
    public UIButton retryButton;
    [NotEmptyReference]
    public UIInput friendsSearchInput;

    public UnityEditorSpacer prefabs;
    [NotEmptyReference]
    public GameObject itemPrefab;

    public UnityEditorSpacer setup;
    [NotEmptyReference]
    public UISpriteDictionarySerializableObject giftIconsDictionary;
    [NotEmptyReference]
    public UISpriteDictionarySerializableObject giftIconsDisabledDictionary;
    public GiftType giftType;

    private GameObjectPool objectPool;
    private QuaravelHelpers quaravelHelpers;
    private UIScrollViewObserver friendsScrollViewObserver;
    private NotificationsController notificationsController;
    private GiftData gift;
    private UIAtlas giftIconAtlasEnabled;
    private UIAtlas giftIconAtlasDisabled;
    private string giftIconSpriteNameEnabled;
    private string giftIconSpriteNameDisabled;

    /// <summary>
    /// Page index that the last LoadPage call settled on after clamping. It is 0 only when
    /// filteredFriends is empty, and 1 or more otherwise.
    /// </summary>
    private int currentPage;

    /// <summary>
    /// Grid position taken before any paging. LoadPage computes every later grid offset from this
    /// value, not from the current position.
    /// </summary>
    private Vector3 gridInitialPosition;

    private UserSwitchDetector userSwitchDetector;

    public event PopupAction onCompleted;

    protected override void Awake()
    {
        base.Awake();

        // The template row stays inactive so it never shows itself. ReuseItem activates each
        // pooled instance.
        itemPrefab.SetActive(false);

        var applicationManager = ApplicationManager.instance;
        var dataLibrary = applicationManager.dataLibrary;
        var gameData = dataLibrary.gameData;
        // Looks up the gift this popup requests, restricted to request-only use. Its id is used
        // for every send and limit check.
        gift = gameData.GetGiftByType(giftType, GiftUseType.RequestOnly);
                
        // Both sprite dictionaries are keyed by the GiftType name. The enabled and disabled icons
        // are looked up once here and passed to every row.
        var key = giftType.ToString();
        giftIconsDictionary.dictionary.GetAtlasAndSpriteName(key, out giftIconAtlasEnabled, out giftIconSpriteNameEnabled);
        giftIconsDisabledDictionary.dictionary.GetAtlasAndSpriteName(key, out giftIconAtlasDisabled, out giftIconSpriteNameDisabled);

        gridInitialPosition = itemsContainer.transform.localPosition;

        // Creates a dedicated pool object, parented under the popup, that hands out row instances
        // for AddUser.
        var poolObject = new GameObject("Pool", typeof(GameObjectPool));
        objectPool = poolObject.GetComponent<GameObjectPool>();
        objectPool.transform.SetParentWithoutLoosingLocalTransforms(transform);

        // Reuses an observer already on the scroll view, or adds one. OnEnable subscribes to its
        // edge-hit events.
        friendsScrollViewObserver = scrollView.GetComponent<UIScrollViewObserver>();
        if (friendsScrollViewObserver == null)
        {
            friendsScrollViewObserver = scrollView.gameObject.AddComponent<UIScrollViewObserver>();
        }

        friendsScrollViewObserver.continousCheck = true;

        // Created once in Awake and released in OnDestroy. Other code only reads UserWasChanged
        // and subscribes to onUserSwitched.
        userSwitchDetector = new UserSwitchDetector(dataLibrary);
    }

    protected override void OnDestroy()
    {
        userSwitchDetector.Cleanup();
        userSwitchDetector = null;

        // Unsubscribes every row and returns it to the pool before the popup goes away.
        CleanPage();

        onCompleted = null;

        base.OnDestroy();
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // If the signed-in user changed while the popup was disabled, it closes at once and
        // subscribes to nothing.
        if (userSwitchDetector.UserWasChanged)
        {
            Close();
            return;
        }   

        userSwitchDetector.onUserSwitched += OnUserSwitched;

        if (closeButton)
        {
            EventDelegate.Add(closeButton.onClick, OnCloseClick);
        }

        if (connectButton)
        {
            EventDelegate.Add(connectButton.onClick, OnConnectClick);
        }

        if (retryButton)
        {
            EventDelegate.Add(retryButton.onClick, OnRetryClick);
        }

        // Initialize runs before the reachability handler is added, so UpdateState reads
        // ApplicationUtils.NetworkReachability after setup.
        ApplicationUtils.Initialize();
        ApplicationUtils.onInternetReachabilityChange += OnInternetReachabilityChange;

        var applicationManager = ApplicationManager.instance;
        quaravelHelpers = applicationManager.quaravelHelpers;
        if (quaravelHelpers != null)
        {
            quaravelHelpers.onQuaravelAuthorizationChange += OnAuthorizationChange;
            quaravelHelpers.onFriendListUpdateBegin += OnFriendListRefreshBegin;
            quaravelHelpers.onFriendListUpdateEnd += OnFriendListRefreshEnd;
            quaravelHelpers.onFriendListUpdated += OnFriendListUpdated;
        }

        notificationsController = applicationManager.notificationsController;
        if (notificationsController)
        {
            notificationsController.onGiftsRestrictionsChange += OnGiftsRestrictionsChange;
        }

        if (friendsScrollViewObserver)
        {
            friendsScrollViewObserver.onHitBegin += OnScrollHitBegin;
            friendsScrollViewObserver.onHitEnd += OnScrollHitEnd;
        }

        if (friendsSearchInput)
        {
            EventDelegate.Add(friendsSearchInput.onSubmit, OnFriendsSearchInputSubmit);
            EventDelegate.Add(friendsSearchInput.onChange, OnFriendsSeatchInputChange);
        }
        
        // The filter is rebuilt before loading so that the first page reflects the current search
        // text. A fetch is then requested, and its results arrive through the friend-list events.
        RebuildFilteredFriendsList();
        LoadPage(currentPage);

        FetchFriends();
    }
    
    protected override void OnDisable()
    {
        if (closeButton)
        {
            EventDelegate.Remove(closeButton.onClick, OnCloseClick);
        }

        if (connectButton)
        {
            EventDelegate.Remove(connectButton.onClick, OnConnectClick);
        }

        if (retryButton)
        {
            EventDelegate.Remove(retryButton.onClick, OnRetryClick);
        }

        // Each subscription from OnEnable has a matching removal here, so a disabled popup
        // receives no callbacks.
        ApplicationUtils.onInternetReachabilityChange -= OnInternetReachabilityChange;
        if (quaravelHelpers != null)
        {
            quaravelHelpers.onQuaravelAuthorizationChange -= OnAuthorizationChange;
            quaravelHelpers.onFriendListUpdateBegin -= OnFriendListRefreshBegin;
            quaravelHelpers.onFriendListUpdateEnd -= OnFriendListRefreshEnd;
            quaravelHelpers.onFriendListUpdated -= OnFriendListUpdated;
        }

        if (notificationsController != null)
        {
            notificationsController.onGiftsRestrictionsChange -= OnGiftsRestrictionsChange;
        }

        if (friendsScrollViewObserver != null)
        {
            friendsScrollViewObserver.onHitBegin -= OnScrollHitBegin;
            friendsScrollViewObserver.onHitEnd -= OnScrollHitEnd;
        }

        if (friendsSearchInput)
        {
            EventDelegate.Remove(friendsSearchInput.onSubmit, OnFriendsSearchInputSubmit);
            EventDelegate.Remove(friendsSearchInput.onChange, OnFriendsSeatchInputChange);
        }

        userSwitchDetector.onUserSwitched -= OnUserSwitched;
        
        base.OnDisable();
    }

    #region Lifecycle

    public override void OnPrepareToShow()
    {
        base.OnPrepareToShow();

        // UpdateState is called only on an active popup, because it reads quaravelHelpers, which
        // is assigned in OnEnable.
        if (isActiveAndEnabled)
        {
            UpdateState();
        }
    }

    public override void OnPrepareToHide()
    {
        base.OnPrepareToHide();
    }

    protected override void OnEscapeButton()
    {
        OnCloseClick();
    }

    private void OnUserSwitched()
    {
        Close();
    }

    #endregion

    #region User Interface

    private void OnCloseClick()
    {
        if (ignoreInput)
        {
            return;
        }

        Close();
    }

    private void OnConnectClick()
    {
        if (ignoreInput)
        {
            return;
        }

        // Starts authorisation with this popup as the second argument. The result is handled by
        // OnAuthorizationChange through UpdateState.
        ApplicationManager.instance.quaravelHelpers.Authorize(null, this);
    }
    
    private void OnRetryClick()
    {
        if (ignoreInput)
        {
            return;
        }

        FetchFriends();
    }

    /// <summary>
    /// Called by a row's onSendRequest. The row's look is not changed here. Rows are refreshed only
    /// in OnGiftsRestrictionsChange.
    /// </summary>
    private void OnRequestClick(AskForGitItem item)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        notificationsController.SendGift(gift.id, item.user.gameUniqueID);
    }

    #endregion

    #region Event Handlers

    private void OnAuthorizationChange(QuaravelHelpers.AuthorizationChangeType changeType)
    {
        UpdateState();
    }

    private void OnFriendListRefreshBegin()
    {
        UpdateState();
    }

    private void OnFriendListRefreshEnd()
    {
        UpdateState();
    }
    
    private void OnFriendsSearchInputSubmit()
    {
        RebuildFilteredFriendsList();
        LoadPage(currentPage);
    }
    
    private void OnFriendsSeatchInputChange()
    {
        RebuildFilteredFriendsList();
        LoadPage(currentPage);
    }

    private void OnFriendListUpdated()
    {
        RebuildFilteredFriendsList();
        LoadPage(currentPage);
    }

    /// <summary>
    /// Recomputes the sent-state and limit for every visible row. It skips entries that Unity
    /// reports as destroyed.
    /// </summary>
    private void OnGiftsRestrictionsChange()
    {
        if (!isActiveAndEnabled)
        {
            return;
        }
        
        for (int i = 0, count = items.Count; i < count; ++i)
        {
            var item = items[i];
            if (item)
            {
                UpdateUserLimits(item.user, item);
            }
        }

        // Flags the grid so it lays out the rows again.
        itemsContainer.repositionNow = true;
    }

    /// <summary>
    /// The upper edge loads the previous page. It stops at page 1, since LoadPage never lets a
    /// non-empty list rest on page 0.
    /// </summary>
    private void OnScrollHitBegin()
    {
        if (currentPage <= 1)
        {
            return;
        }

        LoadPage(--currentPage);
    }

    /// <summary>
    /// The lower edge loads the next page only while currentPage + 1 is below the page count. For
    /// example, with 35 friends there are 4 pages, so paging stops once currentPage reaches 3.
    /// </summary>
    private void OnScrollHitEnd()
    {
        var friendsCount = filteredFriends.Count;
        var pageCount = MathUtils.DivideCeil(friendsCount, USERS_PER_PAGE);
        if ((currentPage + 1) >= pageCount)
        {
            return;
        }

        LoadPage(++currentPage);
    }

    private void OnInternetReachabilityChange(NetworkReachability status)
    {
        UpdateState();
    }
    
    #endregion
    
    /// <summary>
    /// Derives one exclusive state from reachability, authorisation and the friend-list status,
    /// then toggles each panel to match. Checks run in priority order: no internet, then not
    /// authorised, then fetching, then an empty list, then the list itself.
    /// </summary>
    private void UpdateState()
    {
        var hasInternet = ApplicationUtils.NetworkReachability != NetworkReachability.NotReachable;
        // Only this line checks quaravelHelpers for null. The lines after it read it directly.
        var isAuthorized = quaravelHelpers != null ? quaravelHelpers.IsAuthorized : false;
        // A refresh counts as in progress only while the list is not yet fully loaded, so a fully
        // loaded list stays visible during a refresh.
        var friendsRefreshInProgress = quaravelHelpers.IsRefreshFriendListInProgress && !quaravelHelpers.FriendsListWasFullyLoaded;
        // An empty unfiltered friend list is treated as a failed or empty fetch, whatever the
        // search text is.
        var gettingListFailed = (quaravelHelpers.friendList.Count <= 0);

        // True when no refresh is running and the list never fully loaded. It separates a failed
        // fetch from a real empty friend list.
        var currentFriendsListStateNoFriends = (!friendsRefreshInProgress && !quaravelHelpers.FriendsListWasFullyLoaded);

        var currentListSearchDosntMatchAny = (!gettingListFailed && filteredFriends.Count <= 0);

        var noInternet = !hasInternet;
        var noAuthorized = hasInternet && !isAuthorized;
        var fetching = hasInternet && isAuthorized && friendsRefreshInProgress;
        // Empty list, loaded fully, and no refresh running: the player has no friends to ask.
        var noFriends = hasInternet && isAuthorized && !friendsRefreshInProgress && gettingListFailed && !currentFriendsListStateNoFriends;
        // Empty list and never fully loaded: the fetch failed, which shows the notice with the
        // retry button.
        var couldntFetch = hasInternet && isAuthorized && !friendsRefreshInProgress && gettingListFailed && currentFriendsListStateNoFriends;
        var showList = hasInternet && isAuthorized && !friendsRefreshInProgress && !gettingListFailed;
        
        // The no-match notice shows only on top of the list, when friends exist but the search
        // filters them all out.
        var showListSearchDoesntMatchAnyNotivication = showList && currentListSearchDosntMatchAny;

        if (listContainer)
        {
            listContainer.SetActive(showList);
        }

        if (searchBarContainer)
        {
            searchBarContainer.SetActive(showList);
        }

        if (noInternetConnectionNotification)
        {
            noInternetConnectionNotification.SetActive(noInternet);
        }
        
        if (notAuthorizedNotification)
        {
            notAuthorizedNotification.SetActive(noAuthorized);
        }
        
        if (emptyListNotification)
        {
            emptyListNotification.SetActive(noFriends);
        }
        
        if (fetchingNotification)
        {
            fetchingNotification.SetActive(fetching);
        }
        
        if (fetchingListFailNotification)
        {
            fetchingListFailNotification.SetActive(couldntFetch);
        }
                
        if (listSearchDosntMatchAnyNotification)
        {
            listSearchDosntMatchAnyNotification.SetActive(showListSearchDoesntMatchAnyNotivication);
        }
    }

    #region Logic

    private void FetchFriends()
    {
        quaravelHelpers.RetryFriendListUpdate();
    }

    /// <summary>
    /// Clamps the requested page, then places the rows for the previous, current and next pages
    /// plus one more, reusing rows from the last call. It shifts the grid so that these rows appear
    /// at their absolute list positions. Ends with UpdateState, so every reload also refreshes the
    /// panels.
    /// </summary>
    private void LoadPage(int page)
    {
        var loadedUsers = filteredFriends;
        var loadedUsersCount = loadedUsers.Count;
        var maxPages = MathUtils.DivideCeil(loadedUsersCount, USERS_PER_PAGE);

        // Clamping example: 35 friends give maxPages 4. A request for 0 becomes 1, and a request
        // for 9 becomes 3. With 0 friends, maxPages is 0, so 1 becomes -1 and then 0.
        if (page < 1)
        {
            page = 1;
        }

        if (page > maxPages)
        {
            page = maxPages - 1;
        }

        if (page < 0)
        {
            page = 0;
        }

        currentPage = page;

        // The window starts one page before the current one. For example, with 35 friends and page
        // 2, firstIndex is 20 - 10 = 10 and offset is 11 + 10 + 10 = 31. lastIndex is then 40,
        // which is clamped to 34, so rows 10 to 34 are shown.
        var firstIndex = page * USERS_PER_PAGE;
        int offset = USERS_PER_PAGE + 1;
        
        if (page > 0)
        {
            firstIndex -= USERS_PER_PAGE;
            offset += USERS_PER_PAGE;
        }

        if (page < maxPages - 1)
        {
            offset += USERS_PER_PAGE;
        }

        var lastIndex = firstIndex + offset - 1;
        // These clamps keep both indices inside filteredFriends. With an empty list they give
        // first 0 and last -1, so the loop below adds no rows.
        if (firstIndex >= loadedUsersCount)
        {
            firstIndex = loadedUsersCount - 1;
        }

        if (firstIndex < 0)
        {
            firstIndex = 0;
        }

        if (lastIndex >= loadedUsersCount)
        {
            lastIndex = loadedUsersCount - 1;
        }

        // Rows from the last call are taken from oldItems before any new rows come from the pool.
        var oldItems = items.Copy();
        items.Clear();

        var grid = itemsContainer;
        // The axis the grid does not arrange along is zeroed, so each row's position is its
        // absolute list index times one cell along the layout axis.
        var cellSize = new Vector3(grid.cellWidth, grid.cellHeight, 0f);

        var arrangement = grid.arrangement;
        if (arrangement == UIGrid.Arrangement.Horizontal)
        {
            cellSize.y = 0f;
        }
        else if (arrangement == UIGrid.Arrangement.Vertical)
        {
            cellSize.x = 0f;
        }

        for (int i = firstIndex; i <= lastIndex; ++i)
        {
            var user = loadedUsers[i];
            var position = cellSize * i;

            AskForGitItem item = null;

            // Discards entries that Unity reports as destroyed until a live row is found or none
            // remain.
            while (item == null && oldItems.Count > 0)
            {
                item = oldItems.Pop();
            }
                
            // Only new rows subscribe to onSendRequest, in AddUser. Reused rows keep their
            // existing handler, so none is added twice.
            if (item == null)
            {
                item = AddUser(user);
            }
            else
            {
                ReuseItem(item, user);
            }
                
            item.transform.localPosition = position;
            items.Add(item);
        }

        // Rows not needed for this window are unsubscribed and returned to the pool.
        for (int i = 0, count = oldItems.Count; i < count; ++i)
        {
            var item = oldItems[i];
            if (item)
            {
                item.onSendRequest -= OnRequestClick;
                item.ReturnToPool();
            }
        }

        // Moves the grid by firstIndex cells, so a window that starts deep in the list lines up
        // with the scroll position. For example, firstIndex 10 with cellHeight 80 gives an 800
        // unit shift. Its sign follows the pivot, and centred pivots subtract half the window's
        // size.
        var offsetPosition = gridInitialPosition;
        var pivot = grid.pivot;
        if (arrangement == UIGrid.Arrangement.Vertical)
        {
            var addPosition = new Vector3(0f, grid.cellHeight * firstIndex, 0f);
            if (pivot == UIWidget.Pivot.TopLeft || pivot == UIWidget.Pivot.Top || pivot == UIWidget.Pivot.TopRight)
            {
                offsetPosition -= addPosition;
            }
            else if (pivot == UIWidget.Pivot.BottomLeft || pivot == UIWidget.Pivot.Bottom || pivot == UIWidget.Pivot.BottomRight)
            {
                offsetPosition += addPosition;
            }
            else
            {
                var gridHeight = items.Count * grid.cellHeight;
                offsetPosition += addPosition - new Vector3(0f, gridHeight * 0.5f, 0f);
            }
        }
        else
        {
            var addPosition = new Vector3(grid.cellWidth * firstIndex, 0f, 0f);
            if (pivot == UIWidget.Pivot.TopLeft || pivot == UIWidget.Pivot.Left || pivot == UIWidget.Pivot.BottomLeft)
            {
                offsetPosition += addPosition;
            }
            else if (pivot == UIWidget.Pivot.TopRight || pivot == UIWidget.Pivot.Right || pivot == UIWidget.Pivot.BottomRight)
            {
                offsetPosition -= addPosition;
            }
            else
            {
                var gridWidth = items.Count * grid.cellWidth;
                offsetPosition += addPosition - new Vector3(gridWidth * 0.5f, 0f, 0f);
            }
        }

        grid.transform.localPosition = offsetPosition;

        // After the grid moves and relays, the scroll view bounds are rebuilt and clamped, and the
        // panel is refreshed, so the new rows draw at once.
        grid.repositionNow = true;
        grid.Reposition();
        scrollView.InvalidateBounds();
        scrollView.RestrictWithinBounds(true);

        var panel = scrollView.GetPanelSafe();
        if (panel != null)
        {
            panel.Refresh();
        }
        
        UpdateState();
    }

    /// <summary>
    /// Unsubscribes and pools every visible row, then empties items. Used only on destroy.
    /// </summary>
    private void CleanPage()
    {
        for (int i = 0, count = items.Count; i < count; ++i)
        {
            var item = items[i];
            if (item)
            {
                item.onSendRequest -= OnRequestClick;
                item.ReturnToPool();
            }
        }

        items.Clear();
    }

    /// <summary>
    /// Takes a row from the pool, fills it for the user and subscribes the popup to its send
    /// button. Throws if the instance lacks an AskForGitItem.
    /// </summary>
    private AskForGitItem AddUser(QuaravelHelpers.GameUser user)
    {
        var poolObject = objectPool.GetInstance(itemPrefab);
        var item = poolObject.GetComponent<AskForGitItem>();

        if (poolObject == null || item == null)
        {
            throw new NullReferenceException("Problem with item prefab.");
        }

        ReuseItem(item, user);
        item.onSendRequest += OnRequestClick;
        return item;
    }

    private void ReuseItem(AskForGitItem item, QuaravelHelpers.GameUser user)
    {
        // Reads whether this user already got the request and whether the gift's send limit is
        // reached. Setup turns both flags into the button and notice states.
        var requestCompleted = notificationsController.GiftWasSend(gift.id, user.gameUniqueID);
        var limitReached = !notificationsController.CanSendGift(gift.id);

        item.Setup(giftIconAtlasEnabled, giftIconSpriteNameEnabled,
            giftIconAtlasDisabled, giftIconSpriteNameDisabled,
            user, limitReached, requestCompleted);

        // Moves the row under the grid, keeping its local transform, and activates it.
        item.transform.SetParentWithoutLoosingLocalTransforms(itemsContainer.transform);
        item.gameObject.SetActive(true);
    }

    /// <summary>
    /// Refreshes only the row's flags without touching its avatar. It also renames the object with
    /// an "a_" or "b_" prefix by the user's active flag.
    /// </summary>
    private void UpdateUserLimits(QuaravelHelpers.GameUser user, AskForGitItem item)
    {
        var requestCompleted = notificationsController.GiftWasSend(gift.id, user.gameUniqueID);
        var limitReached = !notificationsController.CanSendGift(gift.id);

        item.gameObject.name = (user.activePlayer ? "a_" : "b_") + user.name;

        item.UpdateNotifications(limitReached, requestCompleted);
    }

    /// <summary>
    /// Refills filteredFriends from the helper's friend list using the search box text.
    /// </summary>
    private void RebuildFilteredFriendsList()
    {
        quaravelHelpers.GetFilteredFriends(filteredFriends, friendsSearchInput.value, false, true);
    }

    #endregion
}
