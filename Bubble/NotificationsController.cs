/*
 * Owns a NotificationsModel and drives its backend traffic from Update. While a user is set and
 * the network is up, at most one command is in flight. It is picked in this order: restock, then
 * the next pending send, then the next pending accept, then an inbox read. Commands report back
 * through Run, which clears the in-flight slot and hands the result to the model. Model events are
 * re-raised as this component's events, and public members forward to the model, so Initialize
 * must run before them and Cleanup ends all work.
 */
using System;
using System.Collections.Generic;
using Garravel;
using NotificationsControllerInternals;
using UnityEngine;

/// <summary>
/// The gift inbox and outbox of one social service, kept in a NotificationsModel and synchronized
/// with the backend: gifts sent and accepted in the game go to the backend one at a time (a failed
/// one is tried again a minute later), and the inbox is read when the user changes, when a challenge
/// ended, and every minute while auto refresh is asked for.
/// </summary>
[RequireComponent(typeof(BackendController))]
[RequireComponent(typeof(ChallengesController))]
[RequireComponent(typeof(GiftsController))]
public class NotificationsController : MonoBehaviour
{
	/// <summary>
	/// Seconds between inbox reads while auto refresh is on, measured on Time.realtimeSinceStartup.
	/// </summary>
	private const float INBOX_REFRESH_DELAY = 60f;

	public event Action<NotificationData> onGiftAccepted;
	public event Action<long> onGiftSended;
	public event Action<long> onRequestSended;
	public event Action<long> onRequestAccepted;
	public event Action onGiftsRestrictionsChange;
	public event Action<bool> onRestockCompleted;
	public event Action<NotificationData> onNotificationAdded;
	public event Action<NotificationData> onNotificationRemoved;
	public event Action<NotificationData> onNotificationUpdated;

	private NotificationsModel model;
	private BackendController backend;
	private DataLibrary dataLibrary;
	/// <summary>
	/// Names of callers that want auto refresh; being a set, enabling the same name twice needs
	/// only one disable.
	/// </summary>
	private readonly HashSet<string> autoRefreshFlags = new HashSet<string>();
	/// <summary>
	/// The command in flight, or null; Update starts nothing while it is set.
	/// </summary>
	private BaseCommandWithAuth command;
	private bool inboxUpdateRequired;
	/// <summary>
	/// Value of Time.realtimeSinceStartup at which the next automatic inbox read is due.
	/// </summary>
	private float nextInboxRefresh;

	#region Lifecycle
	public void Initialize(DataLibrary dataLibrary, string dataStorePrefix)
	{
		this.dataLibrary = dataLibrary;
		backend = GetComponent<BackendController>();
		GiftsController gifts = GetComponent<GiftsController>();
		// The token callback reads model.UserID each time it is called, so a later change of user
		// gets that user's token.
		model = new NotificationsModel(() => backend.GetToken(model.UserID), gifts.AwardGift, backend, GetComponent<ChallengesController>(), dataLibrary, dataStorePrefix);
		model.onNotificationAdded += data => DataUtils.SafeCall(onNotificationAdded, data);
		model.onNotificationRemoved += data => DataUtils.SafeCall(onNotificationRemoved, data);
		model.onNotificationUpdated += data => DataUtils.SafeCall(onNotificationUpdated, data);
		model.onGiftsRestrictionsChange += () => DataUtils.SafeCall(onGiftsRestrictionsChange);
		model.onRestockCompleted += success => DataUtils.SafeCall(onRestockCompleted, success);
		model.onNotificationSend += OnNotificationSend;
		model.onNotificationAccepted += OnNotificationAccepted;
		model.onUserIDWasChanged += RequireInboxUpdate;
		model.onUserWasSwitch += RequireInboxUpdate;
		model.onAnyChallengeCompleted += RequireInboxUpdate;
		// Makes the first Update with a user read the inbox.
		inboxUpdateRequired = true;
	}

	public void Cleanup()
	{
		// Cancelled before the model is dropped; handlers that still arrive find model null in Run
		// and do nothing.
		CancelCommand();
		if (model != null)
			model.Cleanup();
		model = null;
		backend = null;
		dataLibrary = null;
		// Subscribers are released so none is called after Cleanup.
		onGiftAccepted = null;
		onGiftSended = null;
		onRequestSended = null;
		onRequestAccepted = null;
		onGiftsRestrictionsChange = null;
		onRestockCompleted = null;
		onNotificationAdded = null;
		onNotificationRemoved = null;
		onNotificationUpdated = null;
	}

	private void OnDestroy()
	{
		Cleanup();
	}
	#endregion

	#region Inbox and limits
	public string UserID
	{
		get { return model.UserID; }
		set { model.UserID = value; }
	}

	/// <summary>
	/// Auto refresh is on while any flag asks for it.
	/// </summary>
	public void SetAutoRefreshEnabled(bool enabled, string flagName)
	{
		if (enabled)
			autoRefreshFlags.Add(flagName);
		else
			autoRefreshFlags.Remove(flagName);
		// Example: with flags map and shop both on, disabling map keeps auto refresh on until shop
		// is disabled too.
		model.autoRefreshEnabled = autoRefreshFlags.Count > 0;
		// Turning it on makes the read due on the next Update instead of up to a minute later.
		if (enabled)
			nextInboxRefresh = 0;
	}

	public List<NotificationData> GetAllActiveNotifications()
	{
		List<NotificationData> result = new List<NotificationData>();
		foreach (Notification notification in model.notificationsByID.Values)
		{
			if (notification.IsActive())
				result.Add(notification.data);
		}
		return result;
	}

	public bool AnyGiftSendingConstrainExists
	{
		get { return model.AnyGiftSendingConstrainExists; }
	}

	public float SecondsToReleaseClosestGiftSendingConstrain
	{
		get { return (float)model.SecondsToReleaseClosestGiftSendingConstrain; }
	}

	public int ActiveSendLimitForGift(GiftData gift)
	{
		return model.ActiveSendLimitForGift(gift);
	}

	public bool AnySendLimitExistsForGift(GiftData gift)
	{
		return model.AnySendLimitExistsForGift(gift);
	}

	public double SecondsToReleaseSendLimitForGift(GiftData gift)
	{
		return model.SecondsToReleaseSendLimitForGift(gift);
	}

	public bool GiftWasSend(long giftID, string targetUserID)
	{
		return model.WasGiftSend(giftID, targetUserID);
	}

	public bool CanSendGift(long giftID)
	{
		return model.CanSendGift(giftID);
	}

	public bool CanSendGiftToUser(long giftID, string targetUserID)
	{
		return model.CanSendGiftToUser(giftID, targetUserID);
	}

	public bool SendGift(long giftID, string receiverUserID)
	{
		return model.SendGift(giftID, receiverUserID);
	}

	public bool CanAcceptConcreteGift(long notificationID)
	{
		return model.CanAcceptConcreteGift(notificationID);
	}

	public bool AcceptGift(long notificationID)
	{
		Notification notification;
		// The notification is looked up before accepting so its data is at hand for the event.
		if (!model.notificationsByID.TryGetValue(notificationID, out notification) || !model.AcceptGift(notificationID))
			return false;
		// Only gifts raise onGiftAccepted here; requests are reported through
		// OnNotificationAccepted.
		if (!notification.data.IsRequest)
			DataUtils.SafeCall(onGiftAccepted, notification.data);
		return true;
	}

	/// <summary>
	/// Clears the sending limits for the restock cost, once the backend agrees.
	/// </summary>
	public void Restock()
	{
		model.Restock();
	}
	#endregion

	#region Synchronization
	private void Update()
	{
		// Nothing starts while a command runs, before Initialize or after Cleanup, without a user,
		// or without network.
		if (model == null || command != null || string.IsNullOrEmpty(model.UserID)
			|| ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable)
			return;

		// Starts the time check without returning, so another command can still start in the same
		// frame.
		if (model.LastKnownServerTimeMustBeRefreshed && !backend.IsTimeCheckInProgress)
			backend.CheckServerTime(true);

		// Restock comes first; a failed command reports false to the model.
		if (model.restockRequired)
		{
			Run(new RestockCommand(model.UserID, model.GetToken(), dataLibrary, backend), c => model.RestockCompleted(((RestockCommand)c).success), c => model.RestockCompleted(false));
			return;
		}

		NotificationToSend toSend = model.GetNextNotificationToSend();
		if (toSend != null)
		{
			// The try count and time are recorded before the request, so a failing try still
			// counts.
			toSend.tries++;
			toSend.lastTryTime = TimeUtils.CurrentFrameTime;
			Run(new SendNotificationCommand(toSend.senderUserID, toSend.receiverUserID, toSend.giftID, model.GetToken(), backend, dataLibrary),
				c => OnSent(toSend, (SendNotificationCommand)c), c => OnSendFailed(toSend, (SendNotificationCommand)c));
			return;
		}

		Notification toAccept = model.GetNextNotificationToAccept();
		if (toAccept != null)
		{
			toAccept.tries++;
			toAccept.lastTryTime = TimeUtils.CurrentFrameTime;
			// The id and gift id are captured as values for the callbacks.
			long id = toAccept.data.id;
			long giftID = toAccept.data.giftID;
			Run(new AcceptNotificationCommand(id, model.UserID, model.GetToken(), backend, dataLibrary),
				c => OnAccepted(id, giftID, (AcceptNotificationCommand)c), c => OnAcceptFailed(id, (AcceptNotificationCommand)c));
			return;
		}

		float now = Time.realtimeSinceStartup;
		// Flags are reset and the next automatic read scheduled before the request. A failed read
		// is not redone until a trigger sets a flag again, or until the minute passes with auto
		// refresh on.
		if (inboxUpdateRequired || model.notificationsListRequireUpdate_someChallengeWasEnded || (model.autoRefreshEnabled && now >= nextInboxRefresh))
		{
			inboxUpdateRequired = false;
			model.notificationsListRequireUpdate_someChallengeWasEnded = false;
			nextInboxRefresh = now + INBOX_REFRESH_DELAY;
			Run(new GetNotificationsListCommand(model.UserID, model.GetToken(), backend, dataLibrary),
				c => model.UpdateNotifications(((GetNotificationsListCommand)c).notoficationsList), c => { });
		}
	}

	private void Run(BaseCommandWithAuth next, Action<Command> onSuccess, Action<Command> onFail)
	{
		// Set before Execute, so a command that finishes inside Execute clears the slot after it
		// was set and not before.
		command = next;
		// The model check skips handlers that arrive after Cleanup.
		next.onCommandSuccess += c => { command = null; if (model != null) onSuccess(c); };
		next.onCommandFail += c => { command = null; if (model != null) onFail(c); };
		next.Execute();
	}

	private void CancelCommand()
	{
		if (command != null)
			command.Cancel();
		command = null;
	}

	private void OnSent(NotificationToSend sent, SendNotificationCommand finished)
	{
		// Also used for a refused send, taking the backend's sendTime as the last send time.
		model.NotificationSendedOnServerSide(sent.giftID, sent.receiverUserID);
		model.SetLastSendGiftTime(sent.giftID, sent.receiverUserID, finished.sendTime);
	}

	/// <summary>
	/// A gift the backend refuses for its limits is dropped, with the limit's time taken over.
	/// </summary>
	private void OnSendFailed(NotificationToSend sent, SendNotificationCommand finished)
	{
		// Other errors change nothing here.
		if (finished.errorCode == ChallengeControllerInternals.CommandErrorCode.USerReachGlobalSendingLimit
			|| finished.errorCode == ChallengeControllerInternals.CommandErrorCode.UserAlreadySendGiftToFriend)
		{
			OnSent(sent, finished);
		}
	}

	private void OnAccepted(long notificationID, long giftID, AcceptNotificationCommand finished)
	{
		// The backend's acceptTime is stored for the gift before the notification is marked
		// accepted.
		model.SetLastAcceptGiftTime(giftID, notificationID, finished.acceptTime);
		model.NotificationAcceptedOnServerSide(notificationID);
	}

	private void OnAcceptFailed(long notificationID, AcceptNotificationCommand finished)
	{
		// Already accepted or no longer found means the backend holds nothing to accept, so the
		// notification is marked accepted as on success; other errors change nothing.
		if (finished.errorCode == ChallengeControllerInternals.CommandErrorCode.GiftAlreadyAccepted
			|| finished.errorCode == ChallengeControllerInternals.CommandErrorCode.NotificationNotFound)
		{
			model.NotificationAcceptedOnServerSide(notificationID);
		}
	}

	private void RequireInboxUpdate()
	{
		inboxUpdateRequired = true;
	}

	private void OnNotificationSend(string receiverUserID, long giftID, bool isRequest)
	{
		// Stores the current timestamp in whole seconds as the last action on the receiver, then
		// raises the request or gift event with the gift id.
		model.SetLastPerformedActionOnUser(receiverUserID, (long)TimeUtils.GetTimestampInSeconds());
		DataUtils.SafeCall(isRequest ? onRequestSended : onGiftSended, giftID);
	}

	private void OnNotificationAccepted(string senderUserID, long giftID, bool isRequest)
	{
		if (isRequest)
			DataUtils.SafeCall(onRequestAccepted, giftID);
	}
	#endregion
}
