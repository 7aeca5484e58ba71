/*
 * Shows the message-center friends tab: a searchable, paged list of social friends with gift
 * counters, a limit-reset timer and a restock entry. Awake prepares the grid and scroll observer,
 * OnPrepareToShow and OnShowed take a snapshot of the sendable gifts and request a friend-list
 * fetch, and OnEnable and OnDisable add and remove the event handlers as a pair. Social-service
 * and search events rebuild filteredFriends, then LoadPage lays out a window of pooled
 * MessageCenterFriendItem objects around currentPage, and scroll-edge hits move that window.
 * UpdateFriendsListState picks the visible status panel, and the gift counters add up the values
 * from both notifications controllers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Garravel;
using Garravel.Social;
using UnityEngine;

namespace CaldaDex.Popups
{
	public class MessageCenterFriendsPopup : MessageCenterBasePopup
	{
		/// <summary>
		/// Key passed to SetAutoRefreshEnabled on both notifications controllers, turned on in
		/// Awake and off in OnDestroy with the same name.
		/// </summary>
		private const string ENABLE_FLAG_NAME = "message_center_friends";

		private const float FRIEND_SHOW_ANIM_DURATION = 0.3f;
		private const float FRIEND_HIDE_ANIM_DURATION = 0.3f;
		/// <summary>
		/// Page size used both to count pages and to widen the loaded window by one page on each
		/// side of currentPage.
		/// </summary>
		private const int USERS_PER_PAGE = 10;

		public UnityEditorSpacer friends;
		[NotEmptyReference]
		public GameObject friendsRestockElements;
		[NotEmptyReference]
		public GameObject fetchingFriendsListNotification;
		[NotEmptyReference]
		public GameObject emptyFriendsListContainer;
		[NotEmptyReference]
		public GameObject friendsListContainer;
		[NotEmptyReference]
		public GameObject friendsListFetchFailNotification;
		[NotEmptyReference]
		public GameObject friendsListSearchDosntMatchAnyNotification;
		[NotEmptyReference]
		public Transform friendsContainer;
		[NotEmptyReference]
		public GameObject friendPrefab;
		[NotEmptyReference]
		public UIScrollView friendsScrollView;
		[NotEmptyReference]
		public UIButton restockButton;
		[NotEmptyReference]
		public UIButton retryFriendsFetch;
		[NotEmptyReference]
		public UILabel freeGiftsLeftCounterWithTimer;
		[NotEmptyReference]
		public UILabel freeGiftsLeftCounterAlone;
		[NotEmptyReference]
		public UILabel freeGiftsLeftTimer;
		[NotEmptyReference]
		public UIInviteButton inviteButton;

		public UnityEditorSpacer friendsSearchBar;
		[NotEmptyReference]
		public GameObject friendsSearchContainer;
		[NotEmptyReference]
		public UIInput friendsSearchInput;

		/// <summary>
		/// Cell size, arrangement and pivot here must match the layout in the scene, because
		/// LoadPage places items and shifts the container by hand from these values instead of
		/// using a grid component.
		/// </summary>
		public UnityEditorSpacer friendsGridSetup;
		public float friendsGridCellWidth;
		public float friendsGridCellHeight;
		public UIGrid.Arrangement friendsGridArrangement;
		public UIWidget.Pivot friendsGridPivot;

		/// <summary>
		/// Items currently on screen, in the order of the loaded window; LoadPage rebuilds it on
		/// every call and CleanPage returns all of them to the pool.
		/// </summary>
		private readonly List<MessageCenterFriendItem> friendItems = new List<MessageCenterFriendItem>();
		/// <summary>
		/// Snapshot of gameData.GetGiftsToSend taken in OnPrepareToShow; it is handed to every item
		/// and to the limit calculations, so it only changes when the popup is prepared again.
		/// </summary>
		private readonly List<GiftData> availableGiftsToSend = new List<GiftData>();
		/// <summary>
		/// Friends that match the search text, rebuilt by RebuildFilteredFriendsList; paging and
		/// the no-search-results notice read this list, not socialService.friendList.
		/// </summary>
		private readonly List<ISocialGameUser> filteredFriends = new List<ISocialGameUser>();

		private UIScrollViewObserver friendsScrollViewObserver;

		/// <summary>
		/// Container position recorded in Awake; every LoadPage computes the new container position
		/// from this origin, so repeated loads do not pile up shifts.
		/// </summary>
		private Vector3 friendGridInitialPosition;

		/// <summary>
		/// True while OnIsTimeToUpdateGiftsLimitTimer is scheduled, so it can be unscheduled before
		/// being scheduled again or when the popup is disabled.
		/// </summary>
		private bool friendRegisteredTimerUpdate;

		private bool isRestockEnabled;
		private bool isAnyElementToRestockAvailable;
		/// <summary>
		/// Forces the loading panel in UpdateFriendsListState between OnPrepareToShow and OnShowed.
		/// </summary>
		private bool showLoadingState;

		/// <summary>
		/// Page index for LoadPage; after clamping it is at least 1 whenever the list has any
		/// entries, and 0 only for an empty list.
		/// </summary>
		private int currentPage;

		protected override void Awake()
		{
			base.Awake();
			// The prefab is a hidden template; LoadPage activates each pooled instance itself.
			friendPrefab.SetActive(false);

			friendGridInitialPosition = friendsContainer.localPosition;

			// The observer raises onHitBegin and onHitEnd when the scroll view reaches an edge,
			// which drive paging; one is added if the scroll view has none.
			friendsScrollViewObserver = friendsScrollView.GetComponent<UIScrollViewObserver>();
			if (friendsScrollViewObserver == null)
			{
				friendsScrollViewObserver = friendsScrollView.gameObject.AddComponent<UIScrollViewObserver>();
			}

			friendsScrollViewObserver.continousCheck = true;

			if (inviteButton)
			{
				inviteButton.SetParentPopup(this);
			}

			if (notificationsController != null)
			{
				notificationsController.SetAutoRefreshEnabled(true, ENABLE_FLAG_NAME);
			}

			if (notificationsControllerForFacebook != null)
			{
				notificationsControllerForFacebook.SetAutoRefreshEnabled(true, ENABLE_FLAG_NAME);
			}
		}

		public override void OnPrepareToShow()
		{
			base.OnPrepareToShow();

			// Reset and sendable gifts are read before the first layout, so the counters and timer
			// are correct while the loading panel is still up.
			GameData gameData = dataLibrary.gameData;
			isRestockEnabled = gameData.GiftsRestockEnabled;
			showLoadingState = true;

			availableGiftsToSend.Clear();
			availableGiftsToSend.AddRange(gameData.GetGiftsToSend());

			UpdateFriendButtonsRestrictionsAndAvailableToSendGiftsCount();
			UpdateGiftsLimitTimer();
			UpdateRestockElementState();
		}

		public override void OnShowed()
		{
			base.OnShowed();
			showLoadingState = false;

			// Warms the pool for friendPrefab with 30 instances before the first page is laid out.
			objectPool.PreparePoolForPrefab(friendPrefab, 30);

			// Lays out whatever friend list is cached now, then asks the service for a fresh one;
			// the refreshed list comes back through onFriendListUpdated.
			OnFriendListUpdate();
			FetchFriendsList();

			UpdateFriendButtonsRestrictionsAndAvailableToSendGiftsCount();
			UpdateGiftsLimitTimer();
			UpdateRestockElementState();
		}

		protected override void Start()
		{
			base.Start();

			// Sets the status panels once at startup, before any social event has arrived.
			UpdateFriendsListState();
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			if (restockButton)
			{
				EventDelegate.Add(restockButton.onClick, OnRestockClick);
			}

			UpdateRestockElementState();

			if (retryFriendsFetch)
			{
				EventDelegate.Add(retryFriendsFetch.onClick, OnRetryFriendsListFetchClick);
			}

			if (friendsSearchInput)
			{
				EventDelegate.Add(friendsSearchInput.onSubmit, OnFriendsSearchInputSubmit);
				EventDelegate.Add(friendsSearchInput.onChange, OnFriendsSeatchInputChange);
			}

			// Friend-list begin and end events only refresh the status panels; the list itself is
			// rebuilt only on onFriendListUpdated.
			socialService.onAuthorizationChange += OnSocialAuthChange;
			socialService.onFriendListUpdateBegin += UpdateFriendsListState;
			socialService.onFriendListUpdateEnd += UpdateFriendsListState;
			socialService.onFriendListUpdated += OnFriendListUpdate;

			friendsScrollView.onDragStarted += OnDragStarted;
			friendsScrollView.onDragFinished += OnDragFinished;

			notificationsController.onGiftsRestrictionsChange += OnFriendGiftsRestrictionChange;
			notificationsControllerForFacebook.onGiftsRestrictionsChange += OnFriendGiftsRestrictionChange;

			friendsScrollViewObserver.onHitBegin += OnScrollHitBegin;
			friendsScrollViewObserver.onHitEnd += OnScrollHitEnd;

			// Notifications loading animation
			UIPanel panel = NGUITools.FindInParents<UIPanel>(friendsContainer.gameObject);
			// Starts the friends panel fully transparent and eases it back to alpha 1 each time
			// the popup is enabled.
			panel.alpha = 0.0f;
			EaseExponentialOut.Give(FadeUIPanelTo.Give(1.0f, 0.5f)).Start(panel.gameObject);
		}

		protected override void OnDisable()
		{
			Scheduler scheduler = Scheduler.Instance;
			// Only unscheduled when a timer callback is known to be pending; the flag is cleared
			// at the end so the next enable starts without a pending timer.
			if (scheduler && friendRegisteredTimerUpdate)
			{
				scheduler.Unschedule(OnIsTimeToUpdateGiftsLimitTimer);
			}

			if (restockButton)
			{
				EventDelegate.Remove(restockButton.onClick, OnRestockClick);
			}

			if (retryFriendsFetch)
			{
				EventDelegate.Remove(retryFriendsFetch.onClick, OnRetryFriendsListFetchClick);
			}
		
			if (friendsSearchInput)
			{
				EventDelegate.Remove(friendsSearchInput.onSubmit, OnFriendsSearchInputSubmit);
				EventDelegate.Remove(friendsSearchInput.onChange, OnFriendsSeatchInputChange);
			}

			// Each removal is guarded because the referenced objects can already be destroyed
			// while the popup is disabled; a destroyed Unity object tests as false.
			if (socialService != null)
			{
				socialService.onAuthorizationChange -= OnSocialAuthChange;
				socialService.onFriendListUpdateBegin -= UpdateFriendsListState;
				socialService.onFriendListUpdateEnd -= UpdateFriendsListState;
				socialService.onFriendListUpdated -= OnFriendListUpdate;
			}

			if (friendsScrollView)
			{
				friendsScrollView.onDragStarted -= OnDragStarted;
				friendsScrollView.onDragFinished -= OnDragFinished;
			}

			if (notificationsController)
			{
				notificationsController.onGiftsRestrictionsChange -= OnFriendGiftsRestrictionChange;
			}

			if (notificationsControllerForFacebook)
			{
				notificationsControllerForFacebook.onGiftsRestrictionsChange -= OnFriendGiftsRestrictionChange;
			}

			if (friendsScrollViewObserver)
			{
				friendsScrollViewObserver.onHitBegin -= OnScrollHitBegin;
				friendsScrollViewObserver.onHitEnd -= OnScrollHitEnd;
			}

			friendRegisteredTimerUpdate = false;
			base.OnDisable();
		}

		protected override void OnInternetReachabilityChange(NetworkReachability status)
		{
			base.OnInternetReachabilityChange(status);

			// Once connectivity returns, each source whose friend list did not fully load is asked
			// to retry; the panels are refreshed whether or not the connection is back.
			if (internetConnectionAvailable)
			{
				if (!quaravelHelpers.FriendsListWasFullyLoaded)
				{
					quaravelHelpers.RetryFriendListUpdate();
				}

				if (!facebookService.isFriendListFullyLoaded)
				{
					facebookService.RetryFriendListUpdate();
				}
			}

			UpdateFriendsListState();
		}

		/// <summary>
		/// Submitting and editing the search text both filter again and reload the page at the
		/// current index, which LoadPage clamps if the filtered list shrank.
		/// </summary>
		private void OnFriendsSearchInputSubmit()
		{
			RebuildFilteredFriendsList();
			ReloadCurrentPage();
		}

		private void OnFriendsSeatchInputChange()
		{
			RebuildFilteredFriendsList();
			ReloadCurrentPage();
		}

		protected override void OnDestroy()
		{
			if (notificationsController != null)
			{
				notificationsController.SetAutoRefreshEnabled(false, ENABLE_FLAG_NAME);
			}

			if (notificationsControllerForFacebook != null)
			{
				notificationsControllerForFacebook.SetAutoRefreshEnabled(false, ENABLE_FLAG_NAME);
			}

			if (inviteButton)
			{
				inviteButton.SetParentPopup(null);
			}

			// Returns the shown items to the pool before the popup is destroyed.
			CleanPage();

			base.OnDestroy();
		}

		private void OnDragStarted()
		{

		}

		private void OnDragFinished()
		{

		}

		private void OnScrollHitBegin()
		{
			// Scrolling up stops at page 1; with 10 users per page that window already starts at
			// index 0, so earlier pages hold nothing new.
			if (currentPage <= 1)
			{
				return;
			}

			LoadPage(--currentPage);
		}

		private void OnScrollHitEnd()
		{
			List<ISocialGameUser> list = filteredFriends;
			int count = list.Count;
			// DivideCeil rounds up, so 35 filtered friends give 4 pages (0 to 3); with currentPage
			// 2 the next hit loads page 3, and at page 3 the check 4 >= 4 stops further paging.
			int pages = MathUtils.DivideCeil(count, USERS_PER_PAGE);

			if (currentPage + 1 >= pages)
			{
				return;
			}

			LoadPage(++currentPage);
		}

		private void OnRestockClick()
		{
			popupFactory.Show("purchaseRestock", this);
		}

		private void OnRetryFriendsListFetchClick()
		{
			FetchFriendsList();
		}

		private void OnSocialAuthChange()
		{
			UpdateRestockElementState();
			UpdateFriendsListState();
		}

		private void OnFriendGiftsRestrictionChange()
		{
			UpdateFriendButtonsRestrictionsAndAvailableToSendGiftsCount();
			UpdateGiftsLimitTimer();
		}

		private void UpdateRestockElementState()
		{
			if (friendsRestockElements)
			{
				// Restock is only offered when game data enables it, at least one service has a
				// positive gift limit, and the user is signed in to the social service.
				friendsRestockElements.SetActive (isRestockEnabled && isAnyElementToRestockAvailable && socialService.isUserAuthorized);
			}
		}

		private void UpdateFriendButtonsRestrictionsAndAvailableToSendGiftsCount()
		{
			// Each visible item refreshes its own gift buttons first; the totals below are then
			// worked out for the whole tab.
			foreach (MessageCenterFriendItem item in friendItems)
			{
				item.UpdateGiftsRestrictions();
			}

			int quaravelFriendGiftsSentDuringCurrentTimeLapse;
			int quaravelFriendGiftsMaxLimitPerTimeLapse;
			GameUtils.CountLimitsForNotificationsController(quaravelHelpers, notificationsController, availableGiftsToSend, out quaravelFriendGiftsSentDuringCurrentTimeLapse, out quaravelFriendGiftsMaxLimitPerTimeLapse);

			int facebookFriendGiftsSentDuringCurrentTimeLapse;
			int facebookFriendGiftsMaxLimitPerTimeLapse;
			GameUtils.CountLimitsForNotificationsController(facebookService, notificationsControllerForFacebook, availableGiftsToSend, out facebookFriendGiftsSentDuringCurrentTimeLapse, out facebookFriendGiftsMaxLimitPerTimeLapse);

			// Counts from both services are added together, e.g. 2 of 5 sent on one and 1 of 5 on
			// the other show as 3 of 10.
			int friendGiftsSentDuringCurrentTimeLapse = quaravelFriendGiftsSentDuringCurrentTimeLapse + facebookFriendGiftsSentDuringCurrentTimeLapse;
			int friendGiftsMaxLimitPerTimeLapse = quaravelFriendGiftsMaxLimitPerTimeLapse + facebookFriendGiftsMaxLimitPerTimeLapse;

			// A total limit of 0 means no service allows free gifts, which hides the restock
			// elements through UpdateRestockElementState.
			isAnyElementToRestockAvailable = friendGiftsMaxLimitPerTimeLapse > 0;

			UpdateRestockElementState();

			if (freeGiftsLeftCounterWithTimer)
			{
				freeGiftsLeftCounterWithTimer.SetLocalizationKey("message_center.friends.free_gift_left_counter", friendGiftsSentDuringCurrentTimeLapse, friendGiftsMaxLimitPerTimeLapse);
			}

			if (freeGiftsLeftCounterAlone)
			{
				freeGiftsLeftCounterAlone.SetLocalizationKey("message_center.friends.free_gift_left_counter", friendGiftsSentDuringCurrentTimeLapse, friendGiftsMaxLimitPerTimeLapse);
			}

			if (restockButton)
			{
				restockButton.isEnabled = friendGiftsSentDuringCurrentTimeLapse == 0 && friendGiftsSentDuringCurrentTimeLapse < friendGiftsMaxLimitPerTimeLapse;
			}
		}

		private void UpdateGiftsLimitTimer()
		{
			Scheduler scheduler = Scheduler.Instance;
			// Removes any pending callback first, so only one refresh callback is ever queued.
			if (friendRegisteredTimerUpdate)
			{
				scheduler.Unschedule(OnIsTimeToUpdateGiftsLimitTimer);
			}

			bool quaravelResetRequired;
			bool facebookResetRequired;
			int quaravelResetTimeSeconds;
			int facebookResetTimeSeconds;

			GameUtils.CheckNotificationsControllerLimitResetTime(quaravelHelpers, notificationsController, availableGiftsToSend, out quaravelResetRequired, out quaravelResetTimeSeconds);
			GameUtils.CheckNotificationsControllerLimitResetTime(facebookService, notificationsControllerForFacebook, availableGiftsToSend, out facebookResetRequired, out facebookResetTimeSeconds);

			bool showTimer = quaravelResetRequired || facebookResetRequired;

			long timerShortestTimeRemainingLeft;
			// When both services are waiting for a reset, the sooner one is shown, e.g. 3600 and
			// 900 seconds show 900 seconds split into hours and minutes.
			if (quaravelResetRequired && facebookResetRequired)
			{
				timerShortestTimeRemainingLeft = Math.Min(quaravelResetTimeSeconds, facebookResetTimeSeconds);
			}
			else if (quaravelResetRequired)
			{
				timerShortestTimeRemainingLeft = quaravelResetTimeSeconds;
			}
			else if (facebookResetRequired)
			{
				timerShortestTimeRemainingLeft = facebookResetTimeSeconds;
			}
			else
			{
				timerShortestTimeRemainingLeft = 0;
			}

			if (freeGiftsLeftTimer)
			{
				freeGiftsLeftTimer.gameObject.SetActive(showTimer);

				if (showTimer)
				{
					friendRegisteredTimerUpdate = true;
					// The callback clears the flag and calls this method again, which schedules
					// itself again while a reset is pending, so the label refreshes about every 5
					// seconds until neither service needs a reset.
					scheduler.Schedule(OnIsTimeToUpdateGiftsLimitTimer, 5.0f);

					long hour;
					long min;
					TimeUtils.SplitTotalSecondsToHoursAndMinutes(timerShortestTimeRemainingLeft, out hour, out min);

					freeGiftsLeftTimer.SetLocalizationKey("message_center.friends.free_gift_left_timer_hm", hour, min);
				}
			}

			// Exactly one of the two counter labels is visible: the one next to the timer while a
			// reset is pending, the standalone one otherwise.
			if (freeGiftsLeftCounterWithTimer)
			{
				freeGiftsLeftCounterWithTimer.gameObject.SetActive(showTimer);
			}

			if (freeGiftsLeftCounterAlone)
			{
				freeGiftsLeftCounterAlone.gameObject.SetActive(!showTimer);
			}
		}

		private void OnIsTimeToUpdateGiftsLimitTimer()
		{
			friendRegisteredTimerUpdate = false;
			UpdateGiftsLimitTimer();
		}

		private void OnFriendListUpdate()
		{
			// Runs on every list update, including the one from OnShowed with the cached list.
			CheckAchievements();
			RebuildFilteredFriendsList();
			ReloadCurrentPage();
			UpdateFriendButtonsRestrictionsAndAvailableToSendGiftsCount();
			UpdateGiftsLimitTimer();
		}

		private void CheckAchievements()
		{
			ReadOnlyCollection<ISocialGameUser> friendList = socialService.friendList;

			if(achievementsController != null && friendList != null)
			{
				int friendCount = friendList.Count;

				if(friendCount >= 1)
				{
					// Awarded as soon as there is one friend in the full list, whatever the search
					// filter holds.
					achievementsController.AwardAchievement(QuaravelConstants.ACHIEVEMENT_NEVER_ALONE);
				}

				// count friends currently played the game during last week
				int activePlayerCount = 0;

				for (int i=0; i < friendCount; ++i)
				{
					var friend = friendList[i];

					if (friend.activePlayer)
					{
						activePlayerCount ++;
					}
				}

				// Needs at least 50 friends flagged activePlayer in the full, unfiltered friend
				// list.
				if (activePlayerCount >= 50)
				{
					achievementsController.AwardAchievement(QuaravelConstants.ACHIEVEMENT_SOCIALBEE);
				}
			}
		}

		private void LoadPage(int page)
		{
			List<ISocialGameUser> list = filteredFriends;
			int count = list.Count;
			// Works out the window of friends for a page; e.g. 35 friends give 4 pages, and page 2
			// starts at index 10 with room for 11 + 10 + 10 = 31 entries, so the last index 40 is
			// cut to 34.
			int pages = MathUtils.DivideCeil(count, USERS_PER_PAGE);

			if (page < 1)
			{
				page = 1;
			}

			// With an empty list pages is 0, so page 1 drops to -1 and then to 0 below; this makes
			// lastIndex -1 and the loop adds nothing.
			if (page > pages)
			{
				page = pages - 1;
			}

			if (page < 0)
			{
				page = 0;
			}

			currentPage = page;

			int startIndex = page * USERS_PER_PAGE;
			// The window holds 11 entries of the current page and adds one full page before it
			// when page > 0 and one after it when a later page exists.
			int totalNumberOfFriendsPerScreen = 11;

			if (page > 0)
			{
				startIndex -= USERS_PER_PAGE;
				totalNumberOfFriendsPerScreen += USERS_PER_PAGE;
			}

			if (page < pages - 1)
			{
				totalNumberOfFriendsPerScreen += USERS_PER_PAGE;
			}

			int lastIndex = startIndex + totalNumberOfFriendsPerScreen - 1;

			if (startIndex >= count)
			{
				startIndex = count - 1;
			}

			if (startIndex < 0)
			{
				startIndex = 0;
			}

			if (lastIndex >= count)
			{
				lastIndex = count - 1;
			}

			// The old items are kept aside and reused one by one for the new window; any left over
			// are returned to the pool after the loop.
			var previousFriendItems = friendItems.Copy();

			friendItems.Clear();

			Vector3 delta = new Vector3(friendsGridCellWidth, -friendsGridCellHeight, 0.0f);
			// Horizontal steps only along x and vertical only down along y; any other arrangement
			// steps both ways, giving a diagonal layout.
			if (friendsGridArrangement == UIGrid.Arrangement.Horizontal)
			{
				delta.y = 0;
			}
			else if (friendsGridArrangement == UIGrid.Arrangement.Vertical)
			{
				delta.x = 0;
			}

			for (int i = startIndex; i <= lastIndex; ++i)
			{
				var friend = list[i];
				// Each item is placed by its index within the window. The container is moved
				// back by startIndex cells further down, so the window lines up with the
				// scroll position.
				Vector3 putPos = delta * (i - startIndex);

				MessageCenterFriendItem item = null;
				// Entries that test as false (destroyed objects) are skipped so that only live
				// items are reused.
				while (item == null && previousFriendItems.Count > 0)
				{
					item = previousFriendItems.Pop();
				}

				if (item == null)
				{
					// no item could be reused
					item = CreateFriendItem(friend);
				}
				else
				{
					// item found, reuse it
					ReuseFriendItem(item, friend);
				}

				friendItems.Add(item);

				Transform trans = item.transform;
				// Reparenting keeps the local transform, so the localPosition set right after is
				// the only placement the item gets.
				trans.SetParentWithoutLoosingLocalTransforms(friendsContainer);
				trans.localPosition = putPos;
				item.gameObject.SetActive(true);
			}

			foreach (var item in previousFriendItems)
			{
				if (item)
				{
					item.ReturnToPool();
				}
			}

			Vector3 newFriendsPosition = friendGridInitialPosition;
			UIWidget.Pivot friendsPivot = friendsGridPivot;
			// With cell height 100 and startIndex 10 the container moves 1000 units up for top
			// pivots, down for bottom pivots, and for centered pivots it also moves back by half
			// the window height.
			if (friendsGridArrangement == UIGrid.Arrangement.Vertical)
			{
				Vector3 gridMovement = new Vector3(0.0f, friendsGridCellHeight * startIndex, 0.0f);
				switch (friendsPivot)
				{
					case UIWidget.Pivot.TopLeft:
					case UIWidget.Pivot.Top:
					case UIWidget.Pivot.TopRight:
						newFriendsPosition -= gridMovement;
						break;
					case UIWidget.Pivot.BottomLeft:
					case UIWidget.Pivot.Bottom:
					case UIWidget.Pivot.BottomRight:
						newFriendsPosition += gridMovement;
						break;
					default:
						// A centered pivot keeps the window centered on the origin, so half of the
						// shown items' total length is subtracted.
						float gridHeight = friendItems.Count * friendsGridCellHeight;
						Vector3 gridOffsetToCenter = new Vector3(0.0f, gridHeight * 0.5f, 0.0f);
						newFriendsPosition += gridMovement - gridOffsetToCenter;
						break;

				}
			}
			else
			{
				Vector3 gridMovement = new Vector3(friendsGridCellWidth * startIndex, 0.0f, 0.0f);
				switch (friendsPivot)
				{
					case UIWidget.Pivot.TopLeft:
					case UIWidget.Pivot.Left:
					case UIWidget.Pivot.BottomLeft:
						newFriendsPosition += gridMovement;
						break;
					case UIWidget.Pivot.TopRight:
					case UIWidget.Pivot.Right:
					case UIWidget.Pivot.BottomRight:
						newFriendsPosition -= gridMovement;
						break;
					default:
						float gridHeight = friendItems.Count * friendsGridCellWidth;
						Vector3 gridOffsetToCenter = new Vector3(gridHeight * 0.5f, 0.0f, 0.0f);
						newFriendsPosition += gridMovement - gridOffsetToCenter;
						break;
				}
			}

			friendsContainer.localPosition = newFriendsPosition;
			// Bounds are recalculated after the container moved, then the view is pulled back
			// inside them, so the scroll position stays valid after a jump in the window.
			friendsScrollView.InvalidateBounds();
			friendsScrollView.RestrictWithinBounds(true);

			var panel = friendsScrollView.GetPanelSafe();
			if (panel)
			{
				panel.Refresh();
			}

			// The shown or hidden search-result notice depends on filteredFriends, so the panels
			// are refreshed after every layout.
			UpdateFriendsListState();

		}

		private void CleanPage()
		{
			foreach (var item in friendItems)
			{
				if (item)
				{
					item.ReturnToPool();
				}
			}
			friendItems.Clear();
		}

		private MessageCenterFriendItem CreateFriendItem(ISocialGameUser friend)
		{
			GameObject itemGO = objectPool.GetInstance(friendPrefab);
			MessageCenterFriendItem item = itemGO.GetComponent<MessageCenterFriendItem>();
			item.PostCreate();
			// New items get the same setup as reused ones; the send-gift handler is only hooked up
			// here.
			ReuseFriendItem(item, friend); // setup the first time

			item.onSendGiftClick += OnSendGiftClick;

			return item;
		}

		private void ReuseFriendItem(MessageCenterFriendItem item, ISocialGameUser friend)
		{
			var applicationManager = ApplicationManager.instance;

			// Each friend is tied to the notifications controller of its own source service, which
			// OnSendGiftClick later uses through the item.
			NotificationsController relatedNotificationsController = applicationManager.GetNotificationsControllerForSocialService(friend.sourceService);

			// setup the item info
			item.Setup(relatedNotificationsController, friend, friend.identifier, friend.gameIdentifier, friend.name, friend.activePlayer, friend.level, availableGiftsToSend, false);	
		}
		
		private void UpdateFriendItem(MessageCenterFriendItem item, ISocialGameUser friend)
		{
			var applicationManager = ApplicationManager.instance;

			NotificationsController relatedNotificationsController = applicationManager.GetNotificationsControllerForSocialService(friend.sourceService);

			item.Setup(relatedNotificationsController, friend, friend.identifier, friend.gameIdentifier, friend.name, friend.activePlayer, friend.level, availableGiftsToSend, false);
		}

		private void UpdateFriendsListState()
		{
			if (socialService == null)
			{
				return;
			}

			var friendList = socialService.friendList;
			int count = friendList.Count;
			bool isAnyServiceAuthenticated = socialService.isUserAuthorized;
			// The list counts as loading only while it updates with no earlier result, so a
			// refresh over an already loaded list keeps the friends shown.
			bool isLoading = (!socialService.isFriendListLoaded && socialService.isFriendListUpdating) || showLoadingState;
			bool fetchFailed = socialService.isFriendListUpdateFailed;
			bool hasNoFriends = count <= 0;
			bool friendListMatchFilter = !hasNoFriends && filteredFriends.Count > 0;

			// The four main states are exclusive, checked in order: loading, fetch failure, no
			// friends, friends; with no connection or no signed-in user none of them shows.
			bool showLoading = internetConnectionAvailable && isAnyServiceAuthenticated && isLoading;
			bool showFetchFailure = internetConnectionAvailable && isAnyServiceAuthenticated && !isLoading && fetchFailed;
			bool showNoFriends = internetConnectionAvailable && isAnyServiceAuthenticated && !isLoading && !fetchFailed && hasNoFriends;
			bool showFriends = internetConnectionAvailable && isAnyServiceAuthenticated && !isLoading && !fetchFailed && !hasNoFriends;
			bool showSearchInput = showFriends;
			// Friends exist but none match the search text; the list and search field stay visible
			// next to the no-match notice.
			bool showFriendsSearchNoResults = showFriends && !friendListMatchFilter;

			fetchingFriendsListNotification.SetActive(showLoading);
			friendsListFetchFailNotification.SetActive(showFetchFailure);
			emptyFriendsListContainer.SetActive(showNoFriends);
			friendsListContainer.SetActive(showFriends);
			friendsSearchContainer.SetActive (showSearchInput);
			friendsListSearchDosntMatchAnyNotification.SetActive(showFriendsSearchNoResults);
		}

		private void OnSendGiftClick(MessageCenterFriendItem item, long giftID)
		{
			// Sends through the controller stored on the item, so a gift goes through the service
			// the friend came from.
			item.notificationsController.SendGift(giftID, item.gameUniqueID);
		}

		private void FetchFriendsList()
		{
			// Panels are refreshed right away so the loading state shows while the request runs.
			socialService.RetryFriendListUpdate();

			UpdateFriendsListState();
		}

		private void ReloadCurrentPage()
		{
			LoadPage(currentPage);
		}

		private void RebuildFilteredFriendsList()
		{
			// Filters the service's friends by the current search text into filteredFriends,
			// replacing what the list held before.
			SocialUtils.GetFilteredFriendList(socialService, filteredFriends, friendsSearchInput.value, true, true, SocialUtils.CompareBySocialService);
		}
	}
}
