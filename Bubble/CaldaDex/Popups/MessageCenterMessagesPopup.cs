/*
 * Builds one list of gift notifications from two notification controllers and serves it to a
 * UIScrollList as its item source. The list holds notificationsController's entries first, then
 * notificationsControllerForFacebook's, and keeps only notifications whose gift ID resolves to
 * GiftData. The scroll list calls Show and Hide to take pooled rows from objectPool and give them
 * back. visibleItems tracks the rows currently handed out so that updates can set them up again.
 * While enabled, the popup listens to add, remove and update events from both controllers, changes
 * the list, and tells registered observers the affected index; Awake and OnDestroy switch both
 * controllers' auto refresh on and off under one flag name.
 */
using UnityEngine;
using Garravel;
using System.Collections.Generic;
using System;

namespace CaldaDex.Popups {

public class MessageCenterMessagesPopup : MessageCenterBasePopup, IScrollListItemSource
{
	/// <summary>
	/// Pairs a notification with the controller it came from and the gift data resolved when it was
	/// appended. Lookups match controller and id together, so the same id from the two controllers
	/// stays as two separate entries.
	/// </summary>
	class NotificationDataBind {

		public GiftData										giftData = null;
		public NotificationsControllerInternals.NotificationData		data = null;
		public NotificationsController						notificationsController = null;

	}

	private const int		MAX_NOTIFICATIONS_ON_PAGE				= 10;
	private const float		NOTIFICATION_SHOW_ANIM_DURATION			= 0.30f;
	private const float		NOTIFICATION_HIDE_ANIM_DURATION			= 0.30f;
	private const string	ENABLE_FLAG_NAME						= "message_center_messages";

	public UnityEditorSpacer									messages = null;

	[NotEmptyReference]
	public GameObject											emptyMessagesListContainer = null;

	[NotEmptyReference]
	public GameObject											messagesListContainer = null;

	[NotEmptyReference]
	public GameObject											messagePrefab = null;

	[NotEmptyReference]
	public GameObject											systemMessagePrefab = null;

	[NotEmptyReference]
	public UIScrollView											messagesScrollView = null;

	[NotEmptyReference]
	public UIScrollList											messagesScrollList = null;

	[NotEmptyReference]
	public UIButton												openFriendListButton = null;

	/// <summary>
	/// Order is the scroll list's index order: a rebuild puts the first controller's entries before
	/// the second's, and later additions go at the end.
	/// </summary>
	private List<NotificationDataBind>							notifications = new List<NotificationDataBind>();
	/// <summary>
	/// Listeners told the index of each added or removed entry so they can shift their rows.
	/// </summary>
	private List<IScrollListItemSourceObserver>					messageItemSourceObserver = new List<IScrollListItemSourceObserver>();
	/// <summary>
	/// Rows created by Show and not yet passed back through Hide; OnNotificationUpdated searches it
	/// to refresh rows already on screen.
	/// </summary>
	private List<MessageCenterMessageItem>						visibleItems = new List<MessageCenterMessageItem>();
	
	public void	RegisterObserver(IScrollListItemSourceObserver observer)
	{
		messageItemSourceObserver.Add(observer);
	}
	
	public void	UnregisterObserver(IScrollListItemSourceObserver observer)
	{
		messageItemSourceObserver.Remove(observer);
	}

	/// <summary>
	/// Called by the scroll list with an index into notifications, so the index must lie in
	/// 0..Count-1 or the list indexer throws. The gift is looked up again from the current game
	/// data rather than taken from the bind.
	/// </summary>
	public GameObject	Show(int index)
	{
		NotificationDataBind			item = notifications[index];
		NotificationsControllerInternals.NotificationData	data = item.data;
		GameData				gameData = dataLibrary.gameData;
		GiftData				giftData = gameData.GetGiftByID(data.giftID);
		
		return CreateMessageItem(giftData, item);
	}

	/// <summary>
	/// A null row is ignored; otherwise the row goes back to the pool.
	/// </summary>
	public void			Hide(GameObject item)
	{
		if (item == null) {
			return;
		}
		
		DestroyMessageItem(item);
	}

	public int			Count { get { return notifications.Count; } }

	/// <summary>
	/// The prefabs are deactivated so the templates never show themselves, and the pools are
	/// prefilled with 30 normal and 3 system rows. Auto refresh is enabled under ENABLE_FLAG_NAME,
	/// and OnDestroy disables it under the same name, so the two calls must stay paired.
	/// </summary>
	protected override void	Awake()
	{
		base.Awake();

		messagePrefab.SetActive(false);
		systemMessagePrefab.SetActive(false);
		objectPool.PreparePoolForPrefab(messagePrefab, 30);
		objectPool.PreparePoolForPrefab(systemMessagePrefab, 3);

		if (notificationsController != null) {
			notificationsController.SetAutoRefreshEnabled(true, ENABLE_FLAG_NAME);
		}

		if (notificationsControllerForFacebook != null) {
			notificationsControllerForFacebook.SetAutoRefreshEnabled(true, ENABLE_FLAG_NAME);
		}
	}

	public override void	OnPrepareToShow()
	{
		base.OnPrepareToShow();
	}

	protected override void	Start()
	{
		base.Start();
	}

	protected override void	OnEnable()
	{
		base.OnEnable();

		// The list is rebuilt before the events are subscribed and before the scroll list gets
		// this source, so its first load sees current data.
		RebuildNotificationsList();
		notificationsController.onNotificationAdded += OnQuaravelNotificationAdded;
		notificationsController.onNotificationRemoved += OnQuaravelNotificationRemoved;
		notificationsController.onNotificationUpdated += OnQuaravelNotificationUpdated;
		notificationsControllerForFacebook.onNotificationAdded += OnFacebookNotificationAdded;
		notificationsControllerForFacebook.onNotificationRemoved += OnFacebookNotificationRemoved;
		notificationsControllerForFacebook.onNotificationUpdated += OnFacebookNotificationUpdated;

		if (openFriendListButton) {
			EventDelegate.Add(openFriendListButton.onClick, OnOpenFriendListClick);
		}

		if (messagesScrollList) {
			messagesScrollList.ItemSource = this;
		}

		// Runs after ItemSource is set so that scroll bounds and container visibility reflect the
		// rebuilt list.
		ConstrainMessagesPosition();
		UpdateMessagesListState();
	}

	protected override void	OnDisable()
	{
		// Runs while this is still the ItemSource, so the Reload it triggers reaches this source
		// with an empty list before the source is detached.
		RemoveAllNotifications();

		if (openFriendListButton) {
			EventDelegate.Remove(openFriendListButton.onClick, OnOpenFriendListClick);
		}

		if (messagesScrollList) {
			messagesScrollList.ItemSource = null;
		}

		if (notificationsController != null) {
			notificationsController.onNotificationAdded -= OnQuaravelNotificationAdded;
			notificationsController.onNotificationRemoved -= OnQuaravelNotificationRemoved;
			notificationsController.onNotificationUpdated -= OnQuaravelNotificationUpdated;
		}

		if (notificationsControllerForFacebook != null) {
			notificationsControllerForFacebook.onNotificationAdded -= OnFacebookNotificationAdded;
			notificationsControllerForFacebook.onNotificationRemoved -= OnFacebookNotificationRemoved;
			notificationsControllerForFacebook.onNotificationUpdated -= OnFacebookNotificationUpdated;
		}

		base.OnDisable();
	}

	protected override void	OnDestroy()
	{
		if (notificationsController != null) {
			notificationsController.SetAutoRefreshEnabled(false, ENABLE_FLAG_NAME);
		}

		if (notificationsControllerForFacebook != null) {
			notificationsControllerForFacebook.SetAutoRefreshEnabled(false, ENABLE_FLAG_NAME);
		}

		base.OnDestroy();
	}

	/// <summary>
	/// Reachability is one input of UpdateMessagesListState, so the containers are switched again
	/// when it changes.
	/// </summary>
	protected override void		OnInternetReachabilityChange(NetworkReachability status)
	{
		base.OnInternetReachabilityChange(status);
		
		UpdateMessagesListState();
	}

	protected override void	CacheReferences()
	{
		base.CacheReferences();
	}

	protected override void	CleanReferences()
	{
		base.CleanReferences();
	}

	private void	OnQuaravelNotificationAdded(NotificationsControllerInternals.NotificationData notification)
	{
		OnNotificationAdded(notificationsController, notification);
	}

	private void	OnQuaravelNotificationRemoved(NotificationsControllerInternals.NotificationData notification)
	{
		OnNotificationRemoved(notificationsController, notification);
	}

	private void	OnQuaravelNotificationUpdated(NotificationsControllerInternals.NotificationData notification)
	{
		OnNotificationUpdated(notificationsController, notification);
	}

	private void	OnFacebookNotificationAdded(NotificationsControllerInternals.NotificationData notification)
	{
		OnNotificationAdded(notificationsControllerForFacebook, notification);
	}

	private void	OnFacebookNotificationRemoved(NotificationsControllerInternals.NotificationData notification)
	{
		OnNotificationRemoved(notificationsControllerForFacebook, notification);
	}

	private void	OnFacebookNotificationUpdated(NotificationsControllerInternals.NotificationData notification)
	{
		OnNotificationUpdated(notificationsControllerForFacebook, notification);
	}

	/// <summary>
	/// The new entry is appended, so observers are told index Count - 1, the last position.
	/// </summary>
	private void	OnNotificationAdded(NotificationsController controller, NotificationsControllerInternals.NotificationData notification)
	{
		AppendNotification(controller, notification);

		UpdateMessagesListState();
		NotifyNewMessage(notifications.Count - 1);
	}

	/// <summary>
	/// An id the list does not hold is ignored. Observers get the index the entry had before
	/// removal, so they can drop that row and shift the ones after it.
	/// </summary>
	private void	OnNotificationRemoved(NotificationsController controller, NotificationsControllerInternals.NotificationData notification)
	{
		int		itemIndex = FindNotificationByControllerAndID(controller, notification.id);
		if (itemIndex >= 0) {
			notifications.RemoveAt(itemIndex);
			UpdateMessagesListState();
			NotifyRemovedMessage(itemIndex);
		}
	}

	/// <summary>
	/// Replaces the bind's data and controller and sets up again every visible row with the same
	/// controller and id. If the gift ID no longer resolves, the whole update is skipped and the
	/// bind keeps its old data.
	/// </summary>
	private void	OnNotificationUpdated(NotificationsController controller, NotificationsControllerInternals.NotificationData notification)
	{
		int		itemIndex = FindNotificationByControllerAndID(controller, notification.id);
		if (itemIndex >= 0) {
			GameData				gameData = dataLibrary.gameData;
			NotificationDataBind			notificationDataBind = notifications[itemIndex];

			GiftData				giftData = gameData.GetGiftByID(notification.giftID);
			if (giftData != null) {
				notificationDataBind.notificationsController = controller;
				notificationDataBind.data = notification;

				long							id = notification.id;
				for (int i = 0, count = visibleItems.Count; i < count; ++i) {
					MessageCenterMessageItem	item = visibleItems[i];
					// Destroyed Unity objects compare equal to null, so such entries are skipped
					// rather than set up.
					if (item == null) {
						continue;
					}

					if (item.notificationsController == controller && item.notificationData.id == id) {
						item.Setup(giftData, dataLibrary, item.notificationsController, serverTimeManager, notification);
					}
				}
			}
		}
	}

	private void	OnOpenFriendListClick()
	{
		// Does nothing while input is ignored or when there is no factory to open the friends
		// popup.
		if (ignoreInput || popupFactory == null) {
			return;
		}
		popupFactory.Show("message_center_friends", this);
	}

	/// <summary>
	/// Linear search over notifications that matches both controller and id; it returns -1 when no
	/// entry matches.
	/// </summary>
	private int		FindNotificationByControllerAndID(NotificationsController controller, long id)
	{
		for (int i = 0, count = notifications.Count; i < count; ++i) {
			NotificationDataBind           item = notifications[i];
			if (item.notificationsController == controller && item.data.id == id) {
				return i;
			}
		}

		return -1;
	}

	private void	RebuildNotificationsList()
	{
		notifications.Clear();
		AppendNotificationsFromController(notificationsController);
		AppendNotificationsFromController(notificationsControllerForFacebook);
	}
	
	private void	AppendNotificationsFromController(NotificationsController controller)
	{
		var								notificationsList = controller.GetAllActiveNotifications();

		GameData				gameData = dataLibrary.gameData;
		for (int i = 0, count = notificationsList.Count; i < count; ++i) {
			NotificationsControllerInternals.NotificationData	notification = notificationsList[i];
			AppendNotification(gameData, controller, notification);
		}
	}

	private void	AppendNotification(NotificationsController controller, NotificationsControllerInternals.NotificationData notification)
	{
		GameData				gameData = dataLibrary.gameData;
		AppendNotification(gameData, controller, notification);
	}

	/// <summary>
	/// A notification whose giftID has no GiftData is dropped without notice, so Count can be lower
	/// than the controllers' active totals.
	/// </summary>
	private void		AppendNotification(GameData gameData, NotificationsController controller, NotificationsControllerInternals.NotificationData notification)
	{
		GiftData				giftData = gameData.GetGiftByID(notification.giftID);
		if (giftData != null) {
			NotificationDataBind          item = new NotificationDataBind();
			item.giftData = giftData;
			item.data = notification;
			item.notificationsController = controller;
			notifications.Add(item);
		}
	}

	/// <summary>
	/// Empties the list and reloads the scroll list so that rows on screen are released, then shows
	/// or hides the containers for the empty state.
	/// </summary>
	private void		RemoveAllNotifications()
	{
		notifications.Clear();

		if (messagesScrollList) {
			messagesScrollList.Reload();
		}

		UpdateMessagesListState();
	}

	/// <summary>
	/// System messages use systemMessagePrefab and all others use messagePrefab. The row is named
	/// after the notification id, and its accept or send click is routed to OnMessageAcceptClick;
	/// the row's Cleanup sets that event to null. Tweens are disabled on the pooled instance before
	/// it is returned to the scroll list.
	/// </summary>
	private GameObject			CreateMessageItem(GiftData giftData, NotificationDataBind notificationBind)
	{
		NotificationsControllerInternals.NotificationData	notificationData = notificationBind.data;

		GameObject										prefab = notificationData.isSystemMessage ? systemMessagePrefab : messagePrefab;
		GameObject										instanceGO = objectPool.GetInstance(prefab);
		MessageCenterMessageItem			instance = instanceGO.GetComponent<MessageCenterMessageItem>();

		instanceGO.name = notificationData.id.ToString();
		instance.onAcceptOrSendClick += OnMessageAcceptClick;
		instance.Setup(giftData, dataLibrary, notificationBind.notificationsController, serverTimeManager, notificationData);
		nGUIGameObjectHelpers.DisableUITweens(instanceGO, true);
		visibleItems.Add(instance);

		return instanceGO;
	}

	/// <summary>
	/// A row that has a MessageCenterMessageItem leaves visibleItems and returns to the pool. Any
	/// other object is destroyed outright.
	/// </summary>
	private void	DestroyMessageItem(GameObject itemGO)
	{
		if (itemGO == null) {
			return;
		}
		
		MessageCenterMessageItem			item = itemGO.GetComponent<MessageCenterMessageItem>();
		if (item != null) {
			visibleItems.Remove(item);
			item.ReturnToPool();
		} else {
			Destroy(itemGO);
		}
	}

	/// <summary>
	/// Accepts through the row's own controller, which is the controller the notification came
	/// from.
	/// </summary>
	private void	OnMessageAcceptClick(MessageCenterMessageItem item)
	{
		item.notificationsController.AcceptGift(item.notificationData.id);
	}

	/// <summary>
	/// RestrictWithinBounds with false pulls the content back inside the scroll bounds with an
	/// animation rather than at once.
	/// </summary>
	private void	ConstrainMessagesPosition()
	{
		if (messagesScrollView) {
			messagesScrollView.RestrictWithinBounds(false);
		}
	}

	/// <summary>
	/// Both containers stay hidden when offline or not logged in. When online and logged in, the
	/// empty container shows for zero notifications and the list container for one or more; for
	/// example, online, authorized and 0 entries gives empty shown and list hidden.
	/// </summary>
	private void	UpdateMessagesListState()
	{
		bool	isUserLoggedIn		= (socialService != null) ? socialService.isUserAuthorized : false;
		bool	hasNoMessages		= notifications.Count < 1;
		bool	showEmptyMessageList	= internetConnectionAvailable && isUserLoggedIn && hasNoMessages;
		bool	showMessageList		= internetConnectionAvailable && isUserLoggedIn && !hasNoMessages;

		if (emptyMessagesListContainer) {
			emptyMessagesListContainer.SetActive(showEmptyMessageList);
		}

		if (messagesListContainer) {
			messagesListContainer.SetActive(showMessageList);
		}
	}

	/// <summary>
	/// Each registered observer receives the same index, in registration order.
	/// </summary>
	private void	NotifyNewMessage(int index)
	{
		for (int i = 0, count = messageItemSourceObserver.Count; i < count; i++) {
			IScrollListItemSourceObserver		observer = messageItemSourceObserver[i];
			observer.OnItemAdded(index);
		}
	}

	private void	NotifyRemovedMessage(int index)
	{
		for (int i = 0, count = messageItemSourceObserver.Count; i < count; i++) {
			IScrollListItemSourceObserver		observer = messageItemSourceObserver[i];
			observer.OnItemRemoved(index);
		}
	}

}

}
