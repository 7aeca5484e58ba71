/*
 * Shows one pooled message-center row for a gift notification: a description, an expiration text,
 * the quantity, an icon chosen by gift type, and either a send or an accept button. Setup fills
 * the row and, while the component is enabled, subscribes it to the controller's restriction
 * changes, data-library and lives events, a scheduler countdown and server time changes. OnEnable
 * and OnDisable add and remove these subscriptions, and the registered and scheduled flags keep
 * them from being added twice. Challenges show a localised or raw gift name and a fixed expiration
 * text with no timer. Other notifications show the sender's name and a countdown that ticks more
 * often as expiry nears, and the accept button is re-evaluated whenever lives, game data, the user
 * or the gift restrictions change.
 */
using System;
using UnityEngine;
using Garravel;
using Garravel.Social;
using Quaravel.Localisation;

public class MessageCenterMessageItem : PoolElement
{
	[NotEmptyReference]
	public UIButton							acceptButton = null;

	[NotEmptyReference]
	public UIButton							sendButton = null;

	[OptionalReference]
	public UILabel							descriptionLabel = null;

	[OptionalReference]
	public DynamicFont						descriptionLabelDynamic = null;

	public GameObject						loadingDescriptionLabel = null;

	[NotEmptyReference]
	public UILabel							expirationLabel = null;

	[NotEmptyReference]
	public UILabel							quantityLabel = null;

	[NotEmptyReference]
	public UISprite							icon = null;

	[NotEmptyReference]
	public UISpriteDictionarySerializableObject		iconDictionary = null;

	/// <summary>
	/// Raised by both the send and the accept button; Cleanup sets it to null so a reused row drops
	/// the handler of its previous owner.
	/// </summary>
	public event Action<MessageCenterMessageItem>	onAcceptOrSendClick = null;

	private DataLibrary					dataLibrary = null;
	private IServerTimeManager			serverTimeManager = null;
	/// <summary>
	/// True while Register's handlers are attached. Setup and OnEnable both call Register, and this
	/// flag stops the handlers being added twice.
	/// </summary>
	private bool						registered = false;
	/// <summary>
	/// True while OnTimerTick is scheduled, so RegisterOrUpdateTimer unschedules the old tick
	/// before it schedules a new one.
	/// </summary>
	private bool						scheduled = false;

	public GiftData		giftData { get; private set; }
	public NotificationsControllerInternals.NotificationData		notificationData { get; private set; }
	public NotificationsController	notificationsController { get; private set; }

	public virtual void		Setup(GiftData giftData, DataLibrary dataLibrary, NotificationsController notificationsController, IServerTimeManager serverTimeManager,
				NotificationsControllerInternals.NotificationData notification)
	{
		LocalisationManager	localisationManager = LocalisationManager.Instance;
		// Unsubscribes from server time before serverTimeManager is replaced, so the old manager
		// stops calling this row.
		UnregisterFromServerTimeManager();
		this.dataLibrary = dataLibrary;
		this.notificationsController = notificationsController;
		this.serverTimeManager = serverTimeManager;
		this.giftData = giftData;
		this.notificationData = notification;
		
		if (notification.isChallenge) {
			expirationLabel.SetLocalizationKey("message_center.messages.challenge_expiration");
			string		additionalText = notification.giftName;
			// For example, a giftName of abc gives the key gift_name.abc. If no such translation
			// exists, the raw name is shown instead.
			string textKey = "gift_name." + additionalText;
			bool hasCustomTranslationKey = localisationManager.HasTextValue(textKey);
	
			if (descriptionLabel) {
				if (hasCustomTranslationKey) {
					descriptionLabel.SetLocalizationKey(textKey);
				} else {
					descriptionLabel.SetText(additionalText);
				}
				descriptionLabel.gameObject.SetActive(true);
			}
	
			if (descriptionLabelDynamic) {
				descriptionLabelDynamic.gameObject.SetActive(true);
				if (hasCustomTranslationKey) {
					descriptionLabelDynamic.Localise(textKey);
				} else {
					descriptionLabelDynamic.TextToRender = additionalText;
				}
			}
	
			if (loadingDescriptionLabel) {
				loadingDescriptionLabel.SetActive(false);
			}
		}
		else {
			// Description labels stay hidden and the loading placeholder stays shown until
			// UpdateFriendName can reach the social service and fill them in.
			if (descriptionLabel) {
				descriptionLabel.gameObject.SetActive(false);
			}
	
			if (descriptionLabelDynamic) {
				descriptionLabelDynamic.gameObject.SetActive(false);
			}
	
			if (loadingDescriptionLabel) {
				loadingDescriptionLabel.SetActive(true);
			}
			
			UpdateFriendName();
			UpdateExpirationDate();
		}
		
		// Requests show only the send button, and all other notifications show only the accept
		// button.
		bool	isRequest = notification.IsRequest;

		if (sendButton) {
			sendButton.gameObject.SetActive(isRequest);
		}

		if (acceptButton) {
			acceptButton.gameObject.SetActive(!isRequest);
		}

		quantityLabel.SetLocalizationKey("message_center.gift_quantity", notification.quantity);

		UIAtlas	iconAtlas;
		string	iconSpriteName;
		// The icon atlas and sprite are looked up by the gift type's name.
		iconDictionary.dictionary.GetAtlasAndSpriteName(giftData.type.ToString(), out iconAtlas, out iconSpriteName);

		icon.atlas = iconAtlas;
		icon.spriteName = iconSpriteName;
		icon.MakePixelPerfect();

		// Runs after all fields are assigned, because Register, UpdateInternalState and the timer
		// read the controller, the data library and the notification.
		Register();
		UpdateInternalState();
		RegisterOrUpdateTimer();
		RegisterToServerTimeManager();
	}

	/// <summary>
	/// Detaches every subscription and drops every reference, so the row holds nothing of its last
	/// notification. Unregister skips members that are already null.
	/// </summary>
	public virtual void		Cleanup()
	{
		Unregister();
		UnregisterTimer();
		UnregisterFromServerTimeManager();
		onAcceptOrSendClick = null;
		giftData = null;
		notificationData = null;
		notificationsController = null;
		dataLibrary = null;
		serverTimeManager = null;
	}

	protected override void	OnDestroy()
	{
		Cleanup();

		base.OnDestroy();
	}

	/// <summary>
	/// Resets the transform, disables tweens and restores full alpha before Cleanup, so a row taken
	/// again starts from a neutral state.
	/// </summary>
	private void	Reuse()
	{
		Transform	tr = transform;
		tr.localPosition = Vector3.zero;
		tr.localScale = Vector3.one;
		tr.localRotation = Quaternion.identity;

		GameObject	go = this.gameObject;
		nGUIGameObjectHelpers.DisableUITweens(go, true);
		nGUIGameObjectHelpers.SetUIAlpha(go, 1.0f);
		
		Cleanup();
	}

	/// <summary>
	/// Before Setup has run, the null checks inside Register, the timer, the server time
	/// registration and UpdateFriendName make those calls do nothing.
	/// </summary>
	private void	OnEnable()
	{
		ApplicationManager	applicationManager = ApplicationManager.instance;
		if (applicationManager != null && applicationManager.quaravelHelpers != null) {
			applicationManager.quaravelHelpers.onFriendListUpdated += OnFriendListUpdated;
		}

		if (acceptButton) {
			EventDelegate.Add(acceptButton.onClick, OnAcceptOrSendClick);
		}

		if (sendButton) {
			EventDelegate.Add(sendButton.onClick, OnAcceptOrSendClick);
		}

		Register();
		RegisterOrUpdateTimer();
		RegisterToServerTimeManager();
		UpdateFriendName();
	}

	private void	OnDisable()
	{
		ApplicationManager	applicationManager = ApplicationManager.instance;
		if (applicationManager != null && applicationManager.quaravelHelpers != null) {
			applicationManager.quaravelHelpers.onFriendListUpdated -= OnFriendListUpdated;
		}

		if (acceptButton) {
			EventDelegate.Remove(acceptButton.onClick, OnAcceptOrSendClick);
		}

		if (sendButton) {
			EventDelegate.Remove(sendButton.onClick, OnAcceptOrSendClick);
		}

		Unregister();
		UnregisterTimer();
		UnregisterFromServerTimeManager();
	}

	private void	OnAcceptOrSendClick()
	{
		DataUtils.SafeCall(onAcceptOrSendClick, this);
	}

	private void	OnGiftsRestrictionsChange()
	{
		UpdateInternalState();
	}

	/// <summary>
	/// The accept button is enabled only when the controller allows this gift and the gift is not a
	/// heart response while lives are full. For example, a heart gift that is not a request with
	/// lives at maximum is disabled even if the controller allows it.
	/// </summary>
	private void	UpdateInternalState()
	{
		bool	isHeartGift = (giftData.type == GiftType.Heart);
		bool	isResponse = !notificationData.IsRequest;
		bool	canAcceptGift = notificationsController.CanAcceptConcreteGift(notificationData.id) && !(isResponse && isHeartGift && dataLibrary.userData.lives.IsMax());
		acceptButton.isEnabled = canAcceptGift;
	}

	private void	UpdateFriendName()
	{
		// The this == null test catches a destroyed Unity object whose callbacks still arrive.
		if (this == null || notificationData == null || notificationData.isChallenge) {
			return;
		}

		ApplicationManager	applicationManager = ApplicationManager.instance;
		if (applicationManager == null || applicationManager.socialService == null) {
			return;
		}

		// The sender is looked up by senderID; when no user is found, the unknown-friend text is
		// used.
		ISocialGameUser		friendGameProfile = applicationManager.socialService.GetUserByGameIdentifier(notificationData.senderID);

		if (loadingDescriptionLabel) {
			loadingDescriptionLabel.SetActive(false);
		}

		if (notificationData.IsRequest) {
			if (descriptionLabel) {
				descriptionLabel.gameObject.SetActive(true);
				if (friendGameProfile == null) {
					descriptionLabel.SetLocalizationKey("message_center.gift_request_from_unknown_friend");
				} else {
					descriptionLabel.SetLocalizationKey("message_center.gift_request_from_friend", friendGameProfile.name);
				}
			}
	
			if (descriptionLabelDynamic) {
				GameObject go = descriptionLabelDynamic.gameObject;
				go.SetActive(false);
				go.SetActive(true);
				if (friendGameProfile == null) {
					descriptionLabelDynamic.Localise("message_center.gift_request_from_unknown_friend");
				} else {
					descriptionLabelDynamic.Localise("message_center.gift_request_from_friend", friendGameProfile.name);
				}
			}
		} else {
			if (descriptionLabel) {
				descriptionLabel.gameObject.SetActive(true);
				if (friendGameProfile == null) {
					descriptionLabel.SetLocalizationKey("message_center.gift_from_unknown_friend");
				} else {
					descriptionLabel.SetLocalizationKey("message_center.gift_from_friend", friendGameProfile.name);
				}
			}
	
			if (descriptionLabelDynamic) {
				GameObject go = descriptionLabelDynamic.gameObject;
				go.SetActive(false);
				go.SetActive(true);
				if (friendGameProfile == null) {
					descriptionLabelDynamic.Localise("message_center.gift_from_unknown_friend");
				} else {
					descriptionLabelDynamic.Localise("message_center.gift_from_friend", friendGameProfile.name);
				}
			}
		}
	}

	/// <summary>
	/// Remaining seconds are split into parts. One or more hours, or any whole day, shows days and
	/// hours. For example, 93784 s gives 1 d 2 h 3 m 4 s and uses the days/hours text.
	/// </summary>
	protected virtual void			UpdateExpirationDate()
	{
		long	days;
		long	hours;
		long	minutes;
		long	seconds;
		TimeUtils.SplitToalSecondsToDaysHoursMinutesAndSeconds((long)notificationData.SecondsToExpire(), out days, out hours, out minutes, out seconds);

		if (days > 0 || hours > 0) {
			expirationLabel.SetLocalizationKey("message_center.expiration_days_hours", days, hours);
		}
		else {
			string	translationKey = null;
			// Under an hour, more than ten whole minutes selects the less-than-an-hour text, and
			// anything else the few-minutes text. For example, 660 s gives 11 minutes and the
			// first text, while 600 s gives 10 minutes and the second.
			if (hours > 1 || minutes > 10) {
				translationKey = "message_center.expiration_less_than_hour";
			} else {
				translationKey = "message_center.expiration_few_minutes";
			}
			expirationLabel.SetLocalizationKey(translationKey);
		}
	}

	/// <summary>
	/// Subscribes only once, only while the component is enabled, and only after Setup has supplied
	/// a controller. The lives handler is bound to the current user's lives, and the user-switch
	/// handlers move it to the new user.
	/// </summary>
	private void	Register()
	{
		if (registered) {
			return;
		}

		if (notificationsController == null || !this.enabled) {
			return;
		}

		registered = true;
		notificationsController.onGiftsRestrictionsChange += OnGiftsRestrictionsChange;
		dataLibrary.onGameDataWasChanged += OnGameDataWasChanged;
		dataLibrary.onUserWillSwitch += OnUserWillSwitch;
		dataLibrary.onUserWasSwitched += OnUserWasSwitched;
		dataLibrary.userData.lives.onChange += OnLivesChange;
	}

	/// <summary>
	/// Null checks let Cleanup run from OnDestroy even when the references are already gone.
	/// </summary>
	private void	Unregister()
	{
		if (!registered) {
			return;
		}

		registered = false;
		if (notificationsController != null) {
			notificationsController.onGiftsRestrictionsChange -= OnGiftsRestrictionsChange;
		}

		if (dataLibrary != null) {
			dataLibrary.onGameDataWasChanged -= OnGameDataWasChanged;
			dataLibrary.onUserWillSwitch -= OnUserWillSwitch;
			dataLibrary.onUserWasSwitched -= OnUserWasSwitched;
			if (dataLibrary.userData != null) {
				dataLibrary.userData.lives.onChange -= OnLivesChange;
			}
		}
	}

	/// <summary>
	/// Chooses the tick period from the time left: two hours or more ticks every hour, two minutes
	/// or more every minute, and anything less every second. Each tick calls this method again, so
	/// the period shrinks as expiry approaches; challenges are never scheduled.
	/// </summary>
	private void	RegisterOrUpdateTimer()
	{
		Scheduler	scheduler = Scheduler.Instance;
		if (scheduler == null || !this.enabled || notificationData == null) {
			return;
		}

		if (scheduled) {
			scheduler.Unschedule(OnTimerTick);
			scheduled = false;
		}

		if (notificationData == null || notificationData.isChallenge) {
			return;
		}

		int		remainingTimeInSeconds = notificationData.SecondsToExpire();

		int		timerPeriodInSeconds = 1;
		
		
		if (remainingTimeInSeconds >= TimeUtils.SECONDS_IN_DAY || remainingTimeInSeconds >= 2 * TimeUtils.SECONDS_IN_HOUR) {
			timerPeriodInSeconds = TimeUtils.SECONDS_IN_HOUR;
		} else if (remainingTimeInSeconds >= 2 * TimeUtils.SECONDS_IN_MINUTE){
			timerPeriodInSeconds = TimeUtils.SECONDS_IN_MINUTE;
		}
		
		scheduled = true;
		scheduler.Schedule(OnTimerTick, (float)timerPeriodInSeconds);
	}

	/// <summary>
	/// Clears the flag and unschedules without checking it, so calling this twice does no harm.
	/// </summary>
	private void	UnregisterTimer()
	{
		Scheduler	scheduler = Scheduler.Instance;
		if (scheduler != null) {
			scheduled = false;
			scheduler.Unschedule(OnTimerTick);
		}
	}

	/// <summary>
	/// Only enabled, non-challenge rows follow server time, because only they show a countdown.
	/// </summary>
	private void	RegisterToServerTimeManager()
	{
		if (serverTimeManager != null && this.enabled && notificationData != null && !notificationData.isChallenge) {
			serverTimeManager.RegisterForLastKnownServerTimeChange(OnLastKnownServerTimeChange);
		}
	}

	private void	UnregisterFromServerTimeManager()
	{
		if (serverTimeManager != null) {
			serverTimeManager.UnregisterForLastKnownServerTimeChange(OnLastKnownServerTimeChange);
		}
	}

	/// <summary>
	/// Reschedules before updating the label, so the period matches the time that remains now.
	/// </summary>
	private void	OnTimerTick()
	{
		if ((this == null) || (notificationData == null) || notificationData.isChallenge) {
			return;
		}

		RegisterOrUpdateTimer();
		UpdateExpirationDate();
	}

	/// <summary>
	/// The remaining time depends on the server time, so a server time change resets the timer
	/// period and the label.
	/// </summary>
	private void	OnLastKnownServerTimeChange(DateTime lastKnownServerTime)
	{
		if ((this == null) || (notificationData == null) || notificationData.isChallenge) {
			return;
		}

		RegisterOrUpdateTimer();
		UpdateExpirationDate();
	}

	private void	OnGameDataWasChanged()
	{
		UpdateInternalState();
	}

	/// <summary>
	/// Moves the lives handler from the outgoing user's lives to the incoming user's lives, so it
	/// always follows the active user.
	/// </summary>
	private void	OnUserWillSwitch()
	{
		if (registered && dataLibrary != null) {
			dataLibrary.userData.lives.onChange -= OnLivesChange;
		}
	}

	private void	OnUserWasSwitched()
	{
		if (registered && dataLibrary != null) {
			dataLibrary.userData.lives.onChange += OnLivesChange;
		}

		UpdateInternalState();
	}

	private void	OnLivesChange(int oldValue, int newValue, int diff)
	{
		UpdateInternalState();
	}

	/// <summary>
	/// A new friend list can resolve a sender who was unknown before, so the name text is rebuilt.
	/// </summary>
	private void	OnFriendListUpdated()
	{
		if (this == null) {
			return;
		}
		
		UpdateFriendName();
	}
}
