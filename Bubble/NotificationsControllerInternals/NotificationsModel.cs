/*
 * Tracks one user's incoming gift notifications, outgoing gift sends waiting for the server, and
 * 24-hour histories of confirmed sends and receipts that cap how many gifts move in a rolling day.
 * Server lists come in through UpdateNotifications, which adds, updates or removes Notification
 * entries and then has UpdateTimers reschedule the expiry and limit-release callbacks on the
 * Scheduler. Local actions (SendGift, AcceptGift) queue work or mark notifications accepted, and
 * server confirmations then move those items out of the queues and into the date histories. Five
 * collections persist in user custom data under prefixed keys, each with a dirty flag so Save
 * writes only what changed. Save runs before data library synchronization and before a user
 * switch, and Load runs after the switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Garravel;

namespace NotificationsControllerInternals
{
	public class NotificationsModel
	{
		#region [Definition]
		/// <summary>
		/// Each key is prefixed with dataStorePrefix by GenerateStoreKey, so models built with
		/// different prefixes keep separate entries in the same user custom data.
		/// </summary>
		private const string KEY_ACCEPTED_NOTIFICATIONS = "accepted_notifications";
		private const string KEY_NOTIFICATIONS_TO_SEND = "notifications_to_send";
		private const string KEY_SENDED_GIFT_DATES = "sended_notifications";
		private const string KEY_RECEIVED_GIFT_DATES = "received_notifications";
		private const string KEY_LAST_PERFORMED_ACTION_ON_USER = "notifications_last_performed_action_on_user";
		#endregion // Definition

		#region [Variables]
		/// <summary>
		/// An entry stays here after AcceptGift marks it accepted, until the server confirms the
		/// accept and NotificationAcceptedOnServerSide removes it. AnyNotificationWaitsForAccept
		/// and GetNextNotificationToAccept find pending work through that accepted flag.
		/// </summary>
		public readonly Dictionary<long, Notification> notificationsByID = new Dictionary<long, Notification>();
		/// <summary>
		/// Gifts sent locally but not yet confirmed. They count against send limits and block a
		/// second send of the same gift to the same receiver until NotificationSendedOnServerSide
		/// removes them.
		/// </summary>
		public readonly List<NotificationToSend> notificationsToSend = new List<NotificationToSend>();

		/// <summary>
		/// Gift id, then the other user's id (the targetUserID that WasGiftSend and
		/// CanSendGiftToUser look up), then the server timestamp in seconds of the confirmed send.
		/// UpdateTimers prunes entries older than a day but leaves emptied inner dictionaries in
		/// place.
		/// </summary>
		public readonly Dictionary<long, Dictionary<string, double>> sendGiftsToUsersDates = new Dictionary<long, Dictionary<string, double>>();
		/// <summary>
		/// Gift id, then notification id, then the server timestamp in seconds of the confirmed
		/// receipt. ActiveReceiveLimitForGift counts these.
		/// </summary>
		public readonly Dictionary<long, Dictionary<long, double>> getGiftsPerNotificationDates = new Dictionary<long, Dictionary<long, double>>();
		public readonly Dictionary<string, long> lastPerformedActionOnUser = new Dictionary<string, long>();

		/// <summary>
		/// Only OnChallengeAwaitsConfirmation sets this, and this class never resets it.
		/// </summary>
		public bool notificationsListRequireUpdate_someChallengeWasEnded = false;
		/// <summary>
		/// Set by Restock and cleared by RestockCompleted. While it is true, WasGiftSend and
		/// CanSendGift return false for every gift.
		/// </summary>
		public bool restockRequired;

		private bool _autoRefreshEnabled;

		private ChallengesController challengesController;
		private DataLibrary dataLibrary;
		private Func<string> tokenProvider;
		private Action<long, int> giftsHandler;
		private BackendController backendController;
		private string userID;
		private string dataStorePrefix;
		/// <summary>
		/// One flag per persisted collection. Mutations set it, and the matching Load or Save
		/// clears it, so Save skips collections that have not changed.
		/// </summary>
		private bool acceptedNotificationsAreDirty;
		private bool notificationsToSendAreDirty;
		private bool sendGiftsToUsersDatesAreDirty;
		private bool getGiftsPerNotificationDatesAreDirty;
		private bool lastPerformedActionOnUserIsDirty;

		/// <summary>
		/// Ids accepted locally, persisted across sessions. The set outlives removal from
		/// notificationsByID, so a notification the server delivers again comes back already marked
		/// accepted, and CanAcceptConcreteGift refuses a second accept.
		/// </summary>
		private readonly HashSet<long> acceptedNotifications = new HashSet<long>();
		/// <summary>
		/// Ids the server confirmed as accepted. The set is not persisted and Load clears it. It
		/// stops UpdateNotificationsWithList from re-adding a notification that the server still
		/// lists.
		/// </summary>
		private readonly HashSet<long> acceptedNotificationsOnServerSide = new HashSet<long>();
		/// <summary>
		/// Reusable scratch collections. Removals are collected here and applied only after
		/// enumeration of notificationsByID ends, because removing inside that foreach would throw.
		/// </summary>
		private readonly Dictionary<long, NotificationData> tmpNotificationDataByID = new Dictionary<long, NotificationData>();
		private readonly HashSet<long> tmpNotificationsIDsToRemove = new HashSet<long>();

		private bool lastKnownServerTimeMustBeRefreshed;
		#endregion // Variables

		#region [Public Methods]
		/// <summary>
		/// The constructor subscribes before calling Load. During construction no one can yet be
		/// subscribed to this new instance's events, so the onAnyNotificationAwaitingSend raised
		/// inside Load reaches nobody.
		/// </summary>
		public NotificationsModel(Func<string> tokenProvider, Action<long, int> giftsHandler, BackendController backendController, ChallengesController challengesController, DataLibrary dataLibrary, string dataStorePrefix)
		{
			this.challengesController = challengesController;
			this.dataLibrary = dataLibrary;
			this.tokenProvider = tokenProvider;
			this.giftsHandler = giftsHandler;
			this.backendController = backendController;
			this.dataStorePrefix = dataStorePrefix;

			challengesController.onChallengeAwaitsConfirmation += OnChallengeAwaitsConfirmation;
			// Dirty collections are written into user custom data right before the data library
			// synchronizes.
			dataLibrary.onSynchronizationWillBePerformed += Save;
			dataLibrary.onUserWillSwitch += OnUserWillSwitch;
			dataLibrary.onUserWasSwitched += OnUserWasSwitched;
			backendController.RegisterForLastKnownServerTimeChange(OnLastKnownServerTimeUpdate);

			Load();
		}

		public event Action<NotificationData> onNotificationAdded;
		public event Action<NotificationData> onNotificationRemoved;
		public event Action<NotificationData> onNotificationUpdated;
		public event Action onGiftsRestrictionsChange;
		public event Action<bool> onRestockCompleted;
		public event Action onLastKnownServerTimeMustBeRefreshedChange;
		public event Action onUserIDWasChanged;
		public event Action onAnyNotificationAwaitingAccept;
		public event Action onAnyNotificationAwaitingSend;
		public event Action onUserWillSwitch;
		public event Action onUserWasSwitch;
		public event Action onAnyChallengeCompleted;
		public event Action onRestockRequired;
		public event Action onAutoRefreshChange;
		public event Action<string, long, bool> onNotificationSend;
		public event Action<string, long, bool> onNotificationAccepted;

		public DateTime? timeToUpdateExpiredItems { get; private set; }
		public DateTime? timeToUpdateLimits { get; private set; }

		public bool autoRefreshEnabled
		{
			get
			{
				return _autoRefreshEnabled;
			}
			set
			{
				// The change event is raised only when the value actually changes, so repeated
				// assignments of the same value are silent.
				if (_autoRefreshEnabled != value)
				{
					_autoRefreshEnabled = value;
					if (onAutoRefreshChange != null) onAutoRefreshChange();
				}
			}
		}

		/// <summary>
		/// Unhooks the five outside subscriptions and cancels both scheduled callbacks. It then
		/// calls Cleanup on each cached Notification and drops the references to the data library,
		/// token provider and backend.
		/// </summary>
		public void Cleanup()
		{
			if (challengesController != null) challengesController.onChallengeAwaitsConfirmation -= OnChallengeAwaitsConfirmation;
			if (dataLibrary != null)
			{
				dataLibrary.onSynchronizationWillBePerformed -= Save;
				dataLibrary.onUserWillSwitch -= OnUserWillSwitch;
				dataLibrary.onUserWasSwitched -= OnUserWasSwitched;
			}
			if (backendController != null)
			{
				backendController.UnregisterForLastKnownServerTimeChange(OnLastKnownServerTimeUpdate);
			}
			var scheduler = Scheduler.Instance;
			// UnityEngine.Object's truthiness: the check also fails for a destroyed scheduler, not
			// only for null.
			if (scheduler)
			{
				scheduler.PreciseUnschedule(OnUpdateTimerExpired);
				scheduler.PreciseUnschedule(OnLocalLockUpdateStateUpdateRequired);
			}
			CleanNotificationsCache();

			dataLibrary = null;
			tokenProvider = null;
			backendController = null;

			onNotificationAdded = null;
			onNotificationRemoved = null;
			onNotificationUpdated = null;
			onUserIDWasChanged = null;
			onGiftsRestrictionsChange = null;
			onNotificationSend = null;
			onNotificationAccepted = null;
		}

		/// <summary>
		/// OnLocalLockUpdateStateUpdateRequired sets this to true when the limit-release timer
		/// fires, and OnLastKnownServerTimeUpdate sets it back to false when a new server time
		/// arrives. Listeners hear only real changes.
		/// </summary>
		public bool LastKnownServerTimeMustBeRefreshed
		{
			get
			{
				return lastKnownServerTimeMustBeRefreshed;
			}
			private set
			{
				if (lastKnownServerTimeMustBeRefreshed != value)
				{
					lastKnownServerTimeMustBeRefreshed = value;
					DataUtils.SafeCall(onLastKnownServerTimeMustBeRefreshedChange);
				}
			}
		}

		public bool AnyNotificationWaitsForSynchronization()
		{
			return AnyNotificationWaitsForSend() || AnyNotificationWaitsForAccept();
		}

		public bool AnyNotificationWaitsForSend()
		{
			return notificationsToSend.Count > 0;
		}

		/// <summary>
		/// True when any notification was accepted locally but the server has not yet confirmed it.
		/// </summary>
		public bool AnyNotificationWaitsForAccept()
		{
			foreach (var pair in notificationsByID)
			{
				if (pair.Value.accepted) return true;
			}
			return false;
		}

		public string GetToken()
		{
			return tokenProvider();
		}

		public BackendController GetBackendController()
		{
			return backendController;
		}

		public DataLibrary GetDataLibrary()
		{
			return dataLibrary;
		}

		public string UserID
		{
			get
			{
				return userID;
			}
			set
			{
				if (!string.Equals(userID, value))
				{
					userID = value;
					DataUtils.SafeCall(onUserIDWasChanged);
				}
			}
		}

		/// <summary>
		/// Ignores the age of the history entries: a stale entry counts until UpdateTimers prunes
		/// it. This is why each inner dictionary's Count is checked and not just the outer one.
		/// </summary>
		public bool AnyGiftSendingConstrainExists
		{
			get
			{
				if (notificationsToSend.Count > 0) return true;
				if (sendGiftsToUsersDates.Count > 0)
				{
					foreach (var pair in sendGiftsToUsersDates)
					{
						if (pair.Value.Count > 0) return true;
					}
				}
				return false;
			}
		}

		public bool AnySendingWaitsForSend
		{
			get
			{
				return notificationsToSend.Count > 0;
			}
		}

		/// <summary>
		/// The loop keeps the largest timestamp across all send histories. The result is that time
		/// converted to local, plus one day, minus now, clamped at zero. Example: latest entry at
		/// local 1000 s, now 50000 s gives 1000 + 86400 − 50000 = 37400. With no history but queued
		/// sends, it returns a full day.
		/// </summary>
		public double SecondsToReleaseClosestGiftSendingConstrain
		{
			get
			{
				var closestDate = 0.0;
				foreach (var pair in sendGiftsToUsersDates)
				{
					if (pair.Value.Count > 0)
					{
						foreach (var innerPair in pair.Value)
						{
							if (closestDate < innerPair.Value) closestDate = innerPair.Value;
						}
					}
				}
				if (closestDate <= 0.0 && notificationsToSend.Count > 0)
				{
					return TimeUtils.SECONDS_IN_DAY;
				}
				return Math.Max(0d, TimeUtils.TimestampInSecondsServerToLocal(backendController, closestDate) + TimeUtils.SECONDS_IN_DAY - TimeUtils.CurrentFrameTimestampInSeconds);
			}
		}

		/// <summary>
		/// Sums used sending slots over Default and RequestOnly gifts, which is a count of sends
		/// made and not the allowed maximum.
		/// </summary>
		public int ActiveSendLimit
		{
			get
			{
				var gifts = dataLibrary.gameData.GetGifts();
				int result = 0;
				for (int i = 0, max = gifts.Count; i < max; i++)
				{
					var gift = gifts[i];
					if (gift.useType != GiftUseType.Default && gift.useType != GiftUseType.RequestOnly) continue;
					result += ActiveSendLimitForGift(gift);
				}
				return result;
			}
		}

		public int ActiveSendLimitForGift(long giftID)
		{
			var gift = dataLibrary.gameData.GetGiftByID(giftID);
			if (gift == null) return 0;
			return ActiveSendLimitForGift(gift);
		}

		/// <summary>
		/// Counts history entries no older than a day before the last known server time (the
		/// boundary is inclusive), plus queued sends of this gift. Example: server time T, entries
		/// at T−3600 and T−90000, and one queued send give 1 + 1 = 2. Gifts with unlimited sending
		/// report 0.
		/// </summary>
		public int ActiveSendLimitForGift(GiftData gift)
		{
			if (gift.UnlimitedSending) return 0;
			var result = 0;
			var giftID = gift.id;
			Dictionary<string, double> innerDict;
			if (sendGiftsToUsersDates.TryGetValue(giftID, out innerDict))
			{
				var limit = TimeUtils.DateTimeToTimestampInSeconds(backendController.LastKnownServerTime) - TimeUtils.SECONDS_IN_DAY;
				foreach (var pair in innerDict)
				{
					if (pair.Value >= limit) result++;
				}
			}
			for (int i = 0, max = notificationsToSend.Count; i < max; i++)
			{
				var notificationToSend = notificationsToSend[i];
				if (notificationToSend.giftID == giftID) result++;
			}
			return result;
		}

		/// <summary>
		/// Sums received-gift counts over Default and RequestOnly gifts in the same way
		/// ActiveSendLimit sums sends.
		/// </summary>
		public int ActiveReceiveLimit
		{
			get
			{
				var gifts = dataLibrary.gameData.GetGifts();
				int result = 0;
				for (int i = 0, max = gifts.Count; i < max; i++)
				{
					var gift = gifts[i];
					if (gift.useType != GiftUseType.Default && gift.useType != GiftUseType.RequestOnly) continue;
					result += ActiveReceiveLimitForGift(gift);
				}
				return result;
			}
		}

		public int ActiveReceiveLimitForGift(long giftID)
		{
			var gift = dataLibrary.gameData.GetGiftByID(giftID);
			if (gift == null) return 0;
			return ActiveReceiveLimitForGift(gift);
		}

		/// <summary>
		/// The second loop also counts accepted-but-unconfirmed notifications of this gift, so
		/// pending accepts count against the limit.
		/// </summary>
		public int ActiveReceiveLimitForGift(GiftData gift)
		{
			if (gift.UnlimitedReceiving) return 0;
			var result = 0;
			var giftID = gift.id;
			Dictionary<long, double> innerDict;
			if (getGiftsPerNotificationDates.TryGetValue(giftID, out innerDict))
			{
				var limit = TimeUtils.DateTimeToTimestampInSeconds(backendController.LastKnownServerTime) - TimeUtils.SECONDS_IN_DAY;
				foreach (var pair in innerDict)
				{
					// The boundary is exclusive here, so a receipt exactly 86400 s older than
					// server time no longer counts.
					if (pair.Value > limit) result++;
				}
			}
			foreach (var pair in notificationsByID)
			{
				if (pair.Value.accepted && pair.Value.data.giftID == giftID)
				{
					result++;
				}
			}
			return result;
		}

		/// <summary>
		/// True for any queued send of the gift or any non-empty history, whatever the entries'
		/// age.
		/// </summary>
		public bool AnySendLimitExistsForGift(GiftData gift)
		{
			var giftID = gift.id;
			for (int i = 0, max = notificationsToSend.Count; i < max; i++)
			{
				var notificationToSend = notificationsToSend[i];
				if (notificationToSend.giftID != giftID) continue;
				return true;
			}
			Dictionary<string, double> innerDict;
			return sendGiftsToUsersDates.TryGetValue(giftID, out innerDict) && innerDict.Count > 0;
		}

		/// <summary>
		/// Takes the earliest history entry, because releasing that one frees a slot. If any
		/// history exists it takes precedence over the queue. Example: earliest entry at local
		/// 10000 s, now 40000 s gives 10000 + 86400 − 40000 = 56400. With only queued sends it
		/// returns a full day, and with neither it returns 0.
		/// </summary>
		public double SecondsToReleaseSendLimitForGift(GiftData gift)
		{
			var giftID = gift.id;
			var closestDate = double.MaxValue;
			Dictionary<string, double> innerDict;
			if (sendGiftsToUsersDates.TryGetValue(giftID, out innerDict) && innerDict.Count > 0)
			{
				foreach (var pair in innerDict)
				{
					if (closestDate > pair.Value) closestDate = pair.Value;
				}
				return Math.Max(0d, TimeUtils.TimestampInSecondsServerToLocal(backendController, closestDate) + TimeUtils.SECONDS_IN_DAY - TimeUtils.CurrentFrameTimestampInSeconds);
			}
			for (int i = 0, max = notificationsToSend.Count; i < max; i++)
			{
				var notificationToSend = notificationsToSend[i];
				if (notificationToSend.giftID != giftID) continue;
				return TimeUtils.SECONDS_IN_DAY;
			}
			return 0d;
		}

		/// <summary>
		/// True when the gift is queued for this user, or was confirmed to them within the last day
		/// (boundary inclusive). Only Default and RequestOnly gifts can report true.
		/// </summary>
		public bool WasGiftSend(long giftID, string targetUserID)
		{
			if (restockRequired) return false;
			var gift = dataLibrary.gameData.GetGiftByID(giftID);
			if (gift == null || (gift.useType != GiftUseType.Default && gift.useType != GiftUseType.RequestOnly)) return false;
			for (int i = 0, max = notificationsToSend.Count; i < max; i++)
			{
				var notificationToSend = notificationsToSend[i];
				if (notificationToSend.giftID == giftID &&
					string.Equals(notificationToSend.receiverUserID, targetUserID, StringComparison.Ordinal))
				{
					return true;
				}
			}
			Dictionary<string, double> innerDict;
			if (!sendGiftsToUsersDates.TryGetValue(giftID, out innerDict)) return false;
			double date;
			if (innerDict.TryGetValue(targetUserID, out date))
			{
				var limit = TimeUtils.DateTimeToTimestampInSeconds(backendController.LastKnownServerTime) - TimeUtils.SECONDS_IN_DAY;
				if (date >= limit) return true;
			}
			return false;
		}

		/// <summary>
		/// Checks run in this order: restock pending, gift kind, then server time confidence, since
		/// limits are measured against server time. Unlimited gifts pass next, and the remaining
		/// gifts need used slots below sendingLimit. Example: sendingLimit 5 with 4 used gives
		/// true, and with 5 used gives false.
		/// </summary>
		public bool CanSendGift(long giftID)
		{
			if (restockRequired) return false;
			var gift = dataLibrary.gameData.GetGiftByID(giftID);
			if (gift == null || (gift.useType != GiftUseType.Default && gift.useType != GiftUseType.RequestOnly)) return false;
			if (!backendController.IsLastKnownServerTimeConfident) return false;
			if (gift.UnlimitedSending) return true;
			var current = ActiveSendLimitForGift(giftID);
			return current < gift.sendingLimit;
		}

		public bool CanSendGiftToUser(long giftID, string targetUserID)
		{
			// Rejects a missing own id, a missing target, and sending to oneself.
			if (string.IsNullOrEmpty(userID) ||
				string.IsNullOrEmpty(targetUserID) ||
				string.Equals(userID, targetUserID, StringComparison.Ordinal))
			{
				return false;
			}
			if (!CanSendGift(giftID)) return false;
			// CanSendGift already returned false for an unknown gift id, so the gift is non-null
			// here.
			var gift = dataLibrary.gameData.GetGiftByID(giftID);
			if (gift.useType != GiftUseType.Default && gift.useType != GiftUseType.RequestOnly) return false;
			Dictionary<string, double> innerDict;
			double date;
			if (sendGiftsToUsersDates.TryGetValue(giftID, out innerDict) && innerDict.TryGetValue(targetUserID, out date))
			{
				if (!backendController.IsLastKnownServerTimeConfident) return false;
				var limit = TimeUtils.DateTimeToTimestampInSeconds(backendController.LastKnownServerTime) - TimeUtils.SECONDS_IN_DAY;
				// The limit is strict here: an earlier send dated exactly at the limit no longer
				// blocks this user.
				if (date > limit) return false;
			}
			for (int i = 0, max = notificationsToSend.Count; i < max; i++)
			{
				var notificationToSend = notificationsToSend[i];
				if (notificationToSend.giftID == giftID &&
					string.Equals(notificationToSend.receiverUserID, targetUserID, StringComparison.Ordinal))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Only queues the send. Callers of GetNextNotificationToSend drain the queue, and
		/// NotificationSendedOnServerSide removes the entry. The last event argument tells
		/// listeners whether the gift is RequestOnly.
		/// </summary>
		public bool SendGift(long giftID, string receiverUserID)
		{
			if (!CanSendGiftToUser(giftID, receiverUserID)) return false;
			var notificationToSend = new NotificationToSend(userID, receiverUserID, giftID);
			var gift = dataLibrary.gameData.GetGiftByID(giftID);
			notificationsToSend.Add(notificationToSend);
			notificationsToSendAreDirty = true;
			DataUtils.SafeCall(onNotificationSend, receiverUserID, giftID, gift.useType == GiftUseType.RequestOnly);
			DataUtils.SafeCall(onAnyNotificationAwaitingSend);
			DataUtils.SafeCall(onGiftsRestrictionsChange);
			return true;
		}

		public bool CanAcceptGift(long giftID)
		{
			var gift = dataLibrary.gameData.GetGiftByID(giftID);
			if (gift == null) return false;
			// ChallengeOnly and RequestOnly gifts bypass the receive limit entirely. Other gifts
			// need a count below receivingLimit, and pending local accepts already count toward
			// it.
			if (gift.useType == GiftUseType.ChallengeOnly || gift.useType == GiftUseType.RequestOnly) return true;
			if (gift.UnlimitedReceiving) return true;
			var current = ActiveReceiveLimitForGift(gift);
			return current < gift.receivingLimit;
		}

		/// <summary>
		/// Rejects ids already accepted, unknown or inactive. Requests are always acceptable, and
		/// request responses only when the gift is RequestOnly. Plain gifts go through
		/// CanAcceptGift's receive limit.
		/// </summary>
		public bool CanAcceptConcreteGift(long notificationID)
		{
			if (acceptedNotifications.Contains(notificationID)) return false;
			Notification notification;
			if (!notificationsByID.TryGetValue(notificationID, out notification) || notification == null) return false;
			if (!notification.IsActive()) return false;
			var gift = dataLibrary.gameData.GetGiftByID(notification.data.giftID);
			if (gift == null) return false;
			if (notification.data.IsRequest)
			{
				return true;
			}
			else if (notification.data.IsRequestResponse)
			{
				if (gift.useType != GiftUseType.RequestOnly) return false;
			}
			else if (!CanAcceptGift(notification.data.giftID))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The gift is granted through giftsHandler immediately, unless the notification is a
		/// request. onNotificationRemoved lets listeners drop the notification, although it stays
		/// in notificationsByID marked accepted until the server confirms.
		/// </summary>
		public bool AcceptGift(long notificationID)
		{
			if (!CanAcceptConcreteGift(notificationID)) return false;
			acceptedNotificationsAreDirty = true;
			acceptedNotifications.Add(notificationID);
			var notification = notificationsByID[notificationID];
			notification.accepted = true;
			if (!notification.data.IsRequest)
			{
				DataUtils.SafeCall(giftsHandler, notification.data.giftID, notification.data.quantity);
			}
			onNotificationAccepted(notification.data.senderID, notification.data.giftID, notification.data.IsRequest);
			DataUtils.SafeCall(onNotificationRemoved, notification.data);
			DataUtils.SafeCall(onAnyNotificationAwaitingAccept);
			DataUtils.SafeCall(onGiftsRestrictionsChange);
			return true;
		}

		public void SetLastPerformedActionOnUser(string userID, long time)
		{
			// Overwrites any earlier time for the same user and marks the map for the next Save.
			lastPerformedActionOnUser[userID] = time;
			lastPerformedActionOnUserIsDirty = true;
		}

		public bool TryGetLastPerformedActionOnUser(string userID, out long time)
		{
			return lastPerformedActionOnUser.TryGetValue(userID, out time);
		}

		/// <summary>
		/// Records a confirmed receipt in server seconds. Recording the same notification id again
		/// overwrites its time and does not add a second entry.
		/// </summary>
		public void SetLastAcceptGiftTime(long giftID, long notificationID, ServerDateTime time)
		{
			Dictionary<long, double> innerDict;
			if (!getGiftsPerNotificationDates.TryGetValue(giftID, out innerDict))
			{
				innerDict = new Dictionary<long, double>();
				getGiftsPerNotificationDates[giftID] = innerDict;
			}
			innerDict[notificationID] = TimeUtils.DateTimeToTimestampInSeconds(time.serverTime);
			getGiftsPerNotificationDatesAreDirty = true;
			DataUtils.SafeCall(onGiftsRestrictionsChange);
		}

		/// <summary>
		/// The inner key is the user id passed here. WasGiftSend and CanSendGiftToUser look it up
		/// with the target user's id.
		/// </summary>
		public void SetLastSendGiftTime(long giftID, string senderID, ServerDateTime time)
		{
			Dictionary<string, double> innerDict;
			if (!sendGiftsToUsersDates.TryGetValue(giftID, out innerDict))
			{
				innerDict = new Dictionary<string, double>();
				sendGiftsToUsersDates[giftID] = innerDict;
			}
			innerDict[senderID] = TimeUtils.DateTimeToTimestampInSeconds(time.serverTime);
			sendGiftsToUsersDatesAreDirty = true;
			DataUtils.SafeCall(onGiftsRestrictionsChange);
		}

		/// <summary>
		/// Unknown ids are ignored. The id is recorded as confirmed before removal, so a later
		/// server list that still contains it will not re-add it.
		/// </summary>
		public void NotificationAcceptedOnServerSide(long requestID)
		{
			Notification notification;
			if (!notificationsByID.TryGetValue(requestID, out notification)) return;
			acceptedNotificationsOnServerSide.Add(requestID);
			InternalRemoveNotification(requestID);
			DataUtils.SafeCall(onGiftsRestrictionsChange);
		}

		/// <summary>
		/// Removes only the first matching entry. The break also keeps the loop from running on
		/// with a stale max after RemoveAt.
		/// </summary>
		public void NotificationSendedOnServerSide(long giftID, string receiverUserID)
		{
			for (int i = 0, max = notificationsToSend.Count; i < max; i++)
			{
				var entry = notificationsToSend[i];
				if (entry.giftID == giftID && string.Equals(entry.receiverUserID, receiverUserID))
				{
					notificationsToSendAreDirty = true;
					notificationsToSend.RemoveAt(i);
					DataUtils.SafeCall(onGiftsRestrictionsChange);
					break;
				}
			}
		}

		/// <summary>
		/// Without a list, only expired notifications are swept. With a list, the local state is
		/// reconciled to it. Timers are rebuilt in both cases.
		/// </summary>
		public void UpdateNotifications(List<NotificationData> dataList=null)
		{
			if (dataList == null)
			{
				CheckForOutdatedNotificatins();
			}
			else
			{
				UpdateNotificationsWithList(dataList);
			}
			UpdateTimers();
		}

		/// <summary>
		/// Picks the accepted notification with the fewest tries. One tried before is eligible only
		/// 60 s after its last try. Example: A with 0 tries beats B with 2 tries. If only B exists
		/// and was tried 30 s ago, the result is null.
		/// </summary>
		public Notification GetNextNotificationToAccept()
		{
			var time = TimeUtils.CurrentFrameTime;
			Notification result = null;
			foreach (var pair in notificationsByID)
			{
				Notification notification = pair.Value;
				if (!notification.accepted) continue;
				if (result == null || notification.tries < result.tries)
				{
					if (notification.tries == 0 || Math.Abs((time - notification.lastTryTime).TotalSeconds) >= 60f)
						result = notification;
				}
			}
			return result;
		}

		/// <summary>
		/// Same selection as GetNextNotificationToAccept, applied to the queued sends.
		/// </summary>
		public NotificationToSend GetNextNotificationToSend()
		{
			var time = TimeUtils.CurrentFrameTime;
			NotificationToSend result = null;
			for (int i = 0, max = notificationsToSend.Count; i < max; i++)
			{
				var entry = notificationsToSend[i];
				if (result == null || entry.tries < result.tries)
				{
					if (entry.tries == 0 || Math.Abs((time - entry.lastTryTime).TotalSeconds) >= 60f)
						result = entry;
				}
			}
			return result;
		}

		/// <summary>
		/// Only flags the restock and notifies listeners. The outcome arrives later through
		/// RestockCompleted.
		/// </summary>
		public void Restock()
		{
			restockRequired = true;
			DataUtils.SafeCall(onGiftsRestrictionsChange);
			DataUtils.SafeCall(onRestockRequired);
		}

		public void RestockCompleted(bool success)
		{
			// The flag is cleared before the outcome is checked, so sending is unblocked whether
			// the restock succeeded or not.
			restockRequired = false;
			if (success)
			{
				var game = dataLibrary.gameData;
				var user = dataLibrary.userData;
				var diamondCost = Math.Abs(game.RestockCost);
				var gold = user.gold;
				// Without enough gold, nothing is removed or charged, and listeners get
				// onRestockCompleted(false).
				if (gold.CanSubstract(diamondCost))
				{
					for (int i = 0, max = notificationsToSend.Count; i < max; i++)
					{
						var entry = notificationsToSend[i];
						var giftID = entry.giftID;
						var gift = game.GetGiftByID(giftID);
						if (gift == null || gift.useType != GiftUseType.Default) continue;
						// Stepping i back and shrinking max keeps the index and the bound in step
						// after each removal. Only Default gifts are dropped, so queued
						// RequestOnly sends remain.
						notificationsToSend.RemoveAt(i--);
						--max;
					}
					notificationsToSendAreDirty = true;
					// Gift ids are gathered first, because removing from sendGiftsToUsersDates
					// while enumerating it would throw.
					var removals = new List<long>();
					foreach (var pair in sendGiftsToUsersDates)
					{
						var giftID = pair.Key;
						var gift = game.GetGiftByID(giftID);
						if (gift == null || gift.useType != GiftUseType.Default) continue;
						removals.Add(giftID);
					}
					foreach (var giftID in removals)
					{
						sendGiftsToUsersDates.Remove(giftID);
					}
					sendGiftsToUsersDatesAreDirty = true;
					gold.Substract(diamondCost);
					// Both dirty flags are set before synchronizing, so the cleared collections
					// get written on the next Save.
					dataLibrary.Synchronize(false);
					DataUtils.SafeCall(onRestockCompleted, true);
					DataUtils.SafeCall(onGiftsRestrictionsChange);
					return;
				}
			}
			DataUtils.SafeCall(onRestockCompleted, false);
		}
		#endregion // Public Methods

		#region [Private Methods]
		/// <summary>
		/// Expired ids are collected, then removed after the enumeration finishes.
		/// </summary>
		private void CheckForOutdatedNotificatins()
		{
			tmpNotificationsIDsToRemove.Clear();
			foreach (var pair in notificationsByID)
			{
				Notification notification = pair.Value;
				if (notification.data.IsTrulyExpired())
				{
					tmpNotificationsIDsToRemove.Add(pair.Key);
				}
			}
			InternalRemoveNotifications(tmpNotificationsIDsToRemove);
			tmpNotificationsIDsToRemove.Clear();
		}

		/// <summary>
		/// Treats the list as complete. A local notification missing from it is removed, and one
		/// that is present but expired or accepted on the server is removed too. Others get the new
		/// data. With duplicate ids in the list, the last entry wins in the lookup map.
		/// </summary>
		private void UpdateNotificationsWithList(List<NotificationData> dataList)
		{
			tmpNotificationDataByID.Clear();
			tmpNotificationsIDsToRemove.Clear();
			for (int i = 0, max = dataList.Count; i < max; i++)
			{
				var entry = dataList[i];
				tmpNotificationDataByID[entry.id] = entry;
			}
			foreach (var pair in notificationsByID)
			{
				Notification notification = pair.Value;
				long id = notification.data.id;
				NotificationData updatedData;
				if (tmpNotificationDataByID.TryGetValue(id, out updatedData))
				{
					if (updatedData.IsTrulyExpired() || updatedData.WasAccepted())
					{
						tmpNotificationsIDsToRemove.Add(id);
					}
					else
					{
						UpdateNotification(notification, updatedData);
					}
				}
				else
				{
					tmpNotificationsIDsToRemove.Add(id);
				}
			}

			for (int i = 0, max = dataList.Count; i < max; i++)
			{
				var data = dataList[i];
				// Notifications queued for removal are still in notificationsByID at this point,
				// so ContainsKey keeps them from being re-added.
				if (data.IsTrullyActual() && !data.WasAccepted() &&
					!notificationsByID.ContainsKey(data.id) &&
					!acceptedNotificationsOnServerSide.Contains(data.id))
				{
					// add new notifications
					AddNotification(data);
				}
			}

			InternalRemoveNotifications(tmpNotificationsIDsToRemove);
			tmpNotificationDataByID.Clear();
			tmpNotificationsIDsToRemove.Clear();
		}

		/// <summary>
		/// A notification with an unknown gift is logged and dropped. An active one is announced
		/// with onNotificationAdded. Otherwise, if it was accepted locally,
		/// onAnyNotificationAwaitingAccept tells listeners an accept is pending.
		/// </summary>
		private void AddNotification(NotificationData data)
		{
			var gift = dataLibrary.gameData.GetGiftByID(data.giftID);
			if (gift == null)
			{
				UnityEngine.Debug.LogError(string.Format("Invalid gift ID '{0}' used in notification with ID {1}.", data.giftID, data.id));
				return;
			}
			var notification = new Notification(data);
			notification.accepted = acceptedNotifications.Contains(data.id);
			notificationsByID.Add(data.id, notification);
			if (notification.IsActive())
			{
				DataUtils.SafeCall(onNotificationAdded, data);
			}
			else if (notification.accepted)
			{
				DataUtils.SafeCall(onAnyNotificationAwaitingAccept);
			}
		}

		private void UpdateNotification(Notification notification, NotificationData newData)
		{
			// Reference equality: the same data object passed again causes no update and no event.
			if (notification.data == newData) return;
			notification.UpdateData(newData);
			if (notification.IsActive()) DataUtils.SafeCall(onNotificationUpdated, notification.data);
		}

		private void InternalRemoveNotifications(ICollection<long> ids)
		{
			foreach (var id in ids)
			{
				InternalRemoveNotification(id);
			}
		}

		/// <summary>
		/// The indexer throws for a missing id, so callers pass only ids taken from
		/// notificationsByID or checked against it. Accepted notifications skip
		/// onNotificationRemoved because AcceptGift already raised it.
		/// </summary>
		private void InternalRemoveNotification(long id)
		{
			Notification notification = notificationsByID[id];
			notificationsByID.Remove(id);
			if (!notification.accepted)
			{
				DataUtils.SafeCall(onNotificationRemoved, notification.data);
			}
			notification.Cleanup();
		}

		/// <summary>
		/// Rebuilds both scheduled callbacks from scratch. The expiry timer fires at the earliest
		/// local expirationDate. Histories are pruned against server time minus a day, and the
		/// earliest surviving date sets the limit timer. Example: earliest surviving entry at
		/// server second S gives a timer at local time of S + 86400.
		/// </summary>
		private void UpdateTimers()
		{
			var hasLimitsChanges = false;
			var scheduler = Scheduler.Instance;
			scheduler.PreciseUnschedule(OnUpdateTimerExpired);
			scheduler.PreciseUnschedule(OnLocalLockUpdateStateUpdateRequired);
			timeToUpdateLimits = null;
			timeToUpdateExpiredItems = null;

			if (notificationsByID.Count > 0)
			{
				DateTime? closestNotificationTime = null;
				foreach (var entry in notificationsByID)
				{
					var time = entry.Value.data.expirationDate.localTime;
					if (!closestNotificationTime.HasValue || time < closestNotificationTime.Value)
					{
						closestNotificationTime = time;
					}
				}
				timeToUpdateExpiredItems = closestNotificationTime;
				scheduler.PreciseSchedule(OnUpdateTimerExpired, closestNotificationTime.Value);
			}

			double? updatingHistoryLimits = null;
			if (sendGiftsToUsersDates.Count > 0)
			{
				// One removals list is shared across gifts and cleared after each gift's removals
				// are applied.
				List<string> removals = null;
				var limit = TimeUtils.DateTimeToTimestampInSeconds(backendController.LastKnownServerTime) - TimeUtils.SECONDS_IN_DAY;
				foreach (var pair in sendGiftsToUsersDates)
				{
					var userDatesDict = pair.Value;
					foreach (var innerPair in userDatesDict)
					{
						var userID = innerPair.Key;
						var date = innerPair.Value;
						// Entries are collected for removal instead of removed inline, because
						// changing the inner dictionary during its enumeration would throw.
						if (date < limit)
						{
							if (removals == null) removals = new List<string>();
							removals.Add(userID);
						}
						else if (!updatingHistoryLimits.HasValue || updatingHistoryLimits.Value > date)
						{
							updatingHistoryLimits = date;
						}
					}
					if (removals != null && removals.Count > 0)
					{
						hasLimitsChanges = true;
						for (int i = 0, max = removals.Count; i < max; i++)
						{
							var removal = removals[i];
							userDatesDict.Remove(removal);
						}
						removals.Clear();
					}
				}
			}
			if (getGiftsPerNotificationDates.Count > 0)
			{
				var limit = TimeUtils.DateTimeToTimestampInSeconds(backendController.LastKnownServerTime) - TimeUtils.SECONDS_IN_DAY;
				foreach (var pair in getGiftsPerNotificationDates)
				{
					var notificationsDict = pair.Value;
					List<long> removals = null;
					foreach (var innerPair in notificationsDict)
					{
						var notificationID = innerPair.Key;
						var date = innerPair.Value;
						if (date < limit)
						{
							if (removals == null) removals = new List<long>();
							removals.Add(notificationID);
						}
						else if (!updatingHistoryLimits.HasValue || updatingHistoryLimits.Value > date)
						{
							updatingHistoryLimits = date;
						}
					}
					if (removals != null && removals.Count > 0)
					{
						hasLimitsChanges = true;
						for (int i = 0, max = removals.Count; i < max; i++)
						{
							var removal = removals[i];
							notificationsDict.Remove(removal);
						}
						removals.Clear();
					}
				}
			}
			if (updatingHistoryLimits.HasValue)
			{
				// Fires when the earliest recorded date plus 24 h is reached, which asks
				// for a server time refresh. That refresh triggers OnLastKnownServerTimeUpdate,
				// which calls UpdateNotifications and re-runs this pruning.
				timeToUpdateLimits = backendController.TimeServerToLocal(TimeUtils.DateTimeFromTimestampInSeconds(updatingHistoryLimits.Value + TimeUtils.SECONDS_IN_DAY));
				var updateTime = backendController.TimeServerToLocal(TimeUtils.DateTimeFromTimestampInSeconds(updatingHistoryLimits.Value + TimeUtils.SECONDS_IN_DAY));
				scheduler.PreciseSchedule(OnLocalLockUpdateStateUpdateRequired, updateTime);
			}

			// Listeners hear about restriction changes only when pruning actually removed
			// something.
			if (hasLimitsChanges) DataUtils.SafeCall(onGiftsRestrictionsChange);
		}

#region [Local Data Loading]
		private void Load()
		{
			// Server-side confirmations apply only to the current session and user, so they are
			// dropped on every load.
			acceptedNotificationsOnServerSide.Clear();
			LoadAcceptedNotifications();
			LoadNotificationsToSend();
			LoadSendGiftDates();
			LoadGetGiftDates();
			LoadLastPerformedActionOnUser();
		}

		/// <summary>
		/// Writes each dirty collection, then pushes the user's custom data, including any
		/// unchanged values.
		/// </summary>
		private void Save()
		{
			SaveAcceptedNotifications();
			SaveNotificationsToSend();
			SaveSendGiftDates();
			SaveGetGiftDates();
			SaveLastPerformedActionOnUser();
			dataLibrary.userData.SynchronizeCustomData();
		}

		private void LoadAcceptedNotifications()
		{
			acceptedNotificationsAreDirty = false;
			acceptedNotifications.Clear();
			// Each stored entry is converted with SafeToLong, with 0 as the fallback.
			var container = dataLibrary.userData.GetCustomData(GenerateStoreKey(KEY_ACCEPTED_NOTIFICATIONS)) as IEnumerable;
			if (container == null) return;
			foreach (var entry in container)
			{
				acceptedNotifications.Add(DataUtils.SafeToLong(entry, 0L));
			}
		}

		private void SaveAcceptedNotifications()
		{
			if (!acceptedNotificationsAreDirty) return;
			acceptedNotificationsAreDirty = false;
			dataLibrary.userData.SetCustomData(GenerateStoreKey(KEY_ACCEPTED_NOTIFICATIONS), acceptedNotifications);
		}

		private void LoadNotificationsToSend()
		{
			notificationsToSendAreDirty = false;
			notificationsToSend.Clear();
			var container = dataLibrary.userData.GetCustomData(GenerateStoreKey(KEY_NOTIFICATIONS_TO_SEND)) as IEnumerable;
			if (container == null) return;
			foreach (var entry in container)
			{
				try
				{
					// A record the constructor rejects is skipped, so one bad entry does not stop
					// the rest from loading.
					notificationsToSend.Add(new NotificationToSend(entry));
				}
				catch (Exception)
				{
				}
			}
			if (notificationsToSend.Count > 0) DataUtils.SafeCall(onAnyNotificationAwaitingSend);
		}

		private void SaveNotificationsToSend()
		{
			if (!notificationsToSendAreDirty) return;
			notificationsToSendAreDirty = false;
			dataLibrary.userData.SetCustomData(GenerateStoreKey(KEY_NOTIFICATIONS_TO_SEND), notificationsToSend);
		}

		private void LoadSendGiftDates()
		{
			sendGiftsToUsersDatesAreDirty = false;
			LoadGiftUserDatesDictionary(sendGiftsToUsersDates, GenerateStoreKey(KEY_SENDED_GIFT_DATES));
		}

		private void SaveSendGiftDates()
		{
			if (!sendGiftsToUsersDatesAreDirty) return;
			sendGiftsToUsersDatesAreDirty = false;
			dataLibrary.userData.SetCustomData(GenerateStoreKey(KEY_SENDED_GIFT_DATES), sendGiftsToUsersDates);
		}

		private void LoadGetGiftDates()
		{
			getGiftsPerNotificationDatesAreDirty = false;
			LoadGiftUserDatesDictionary(getGiftsPerNotificationDates, GenerateStoreKey(KEY_RECEIVED_GIFT_DATES));
		}

		private void SaveGetGiftDates()
		{
			if (!getGiftsPerNotificationDatesAreDirty) return;
			getGiftsPerNotificationDatesAreDirty = false;
			dataLibrary.userData.SetCustomData(GenerateStoreKey(KEY_RECEIVED_GIFT_DATES), getGiftsPerNotificationDates);
		}

		/// <summary>
		/// Gift ids that convert to a negative number, including the −1 fallback, are skipped.
		/// Empty user ids and non-positive dates are dropped. A gift whose stored map is empty
		/// still gets an empty inner dictionary here.
		/// </summary>
		private void LoadGiftUserDatesDictionary(Dictionary<long, Dictionary<string, double>> dict, string key)
		{
			dict.Clear();
			var container = dataLibrary.userData.GetCustomData(key) as IDictionary;
			if (container == null) return;
			foreach (DictionaryEntry entry in container)
			{
				long id = DataUtils.SafeToLong(entry.Key, -1L);
				var innerDict = entry.Value as IDictionary;
				if (id >= 0 && innerDict != null)
				{
					var innerCache = new Dictionary<string, double>();
					dict[id] = innerCache;
					foreach (DictionaryEntry innerEntry in innerDict)
					{
						var userID = DataUtils.SafeToString(innerEntry.Key);
						var date = DataUtils.SafeToDouble(innerEntry.Value, 0d);
						if (!string.IsNullOrEmpty(userID) && date > 0d)
							innerCache[userID] = date;
					}
				}
			}
		}

		/// <summary>
		/// Unlike the string-keyed overload, gifts with an empty stored map get no inner
		/// dictionary. Notification ids fall back to 0.
		/// </summary>
		private void LoadGiftUserDatesDictionary(Dictionary<long, Dictionary<long, double>> dict, string key)
		{
			dict.Clear();
			var container = dataLibrary.userData.GetCustomData(key) as IDictionary;
			if (container == null) return;
			foreach (DictionaryEntry entry in container)
			{
				long id = DataUtils.SafeToLong(entry.Key, -1L);
				var innerDict = entry.Value as IDictionary;
				if (id >= 0 && innerDict != null)
				{
					if (innerDict.Count > 0)
					{
						var innerCache = new Dictionary<long, double>();
						dict[id] = innerCache;
						foreach (DictionaryEntry innerEntry in innerDict)
						{
							var notificationID = DataUtils.SafeToLong(innerEntry.Key, 0L);
							var date = DataUtils.SafeToDouble(innerEntry.Value, 0d);
							if (date > 0d)
								innerCache[notificationID] = date;
						}
					}
				}
			}
		}

		private void LoadLastPerformedActionOnUser()
		{
			lastPerformedActionOnUserIsDirty = false;
			lastPerformedActionOnUser.Clear();
			var container = dataLibrary.userData.GetCustomData(GenerateStoreKey(KEY_LAST_PERFORMED_ACTION_ON_USER)) as IDictionary;
			if (container != null)
			{
				foreach (DictionaryEntry entry in container)
				{
					var userID = DataUtils.SafeToString(entry.Key);
					var time = DataUtils.SafeToLong(entry.Value, 0L);
					// Empty user ids and non-positive times are dropped.
					if (!string.IsNullOrEmpty(userID) && time > 0L)
						lastPerformedActionOnUser[userID] = time;
				}
			}
		}

		private void SaveLastPerformedActionOnUser()
		{
			if (!lastPerformedActionOnUserIsDirty) return;
			lastPerformedActionOnUserIsDirty = false;
			dataLibrary.userData.SetCustomData(GenerateStoreKey(KEY_LAST_PERFORMED_ACTION_ON_USER), lastPerformedActionOnUser);
		}
#endregion // Local Data Loading

		/// <summary>
		/// Notifications are discarded without raising onNotificationRemoved.
		/// </summary>
		private void CleanNotificationsCache()
		{
			foreach (var pair in notificationsByID)
			{
				pair.Value.Cleanup();
			}
			notificationsByID.Clear();
			tmpNotificationDataByID.Clear();
		}

		private string GenerateStoreKey(string key)
		{
			return dataStorePrefix + key;
		}
#endregion // Private Methods

		#region [Callbacks]
		private void OnUpdateTimerExpired()
		{
			UpdateNotifications();
		}

		/// <summary>
		/// Only flags that a refresh is needed. Pruning waits until a new server time arrives
		/// through OnLastKnownServerTimeUpdate.
		/// </summary>
		private void OnLocalLockUpdateStateUpdateRequired()
		{
			LastKnownServerTimeMustBeRefreshed = true;
		}

		private void OnUserWillSwitch()
		{
			// Saving before the switch keeps the outgoing user's changes under that user's data.
			Save();
			DataUtils.SafeCall(onUserWillSwitch);
		}

		private void OnUserWasSwitched()
		{
			// Reloads every persisted collection from the new user's data, then tells listeners
			// that the restrictions may differ.
			Load();
			DataUtils.SafeCall(onUserWasSwitch);
			DataUtils.SafeCall(onGiftsRestrictionsChange);
		}

		private void OnLastKnownServerTimeUpdate(DateTime serverTime)
		{
			// Clears the refresh flag, then re-sweeps expiry and re-prunes histories against the
			// new server time.
			LastKnownServerTimeMustBeRefreshed = false;
			UpdateNotifications();
		}

		private void OnChallengeAwaitsConfirmation(ChallengeControllerInternals.ReadOnlyChallenge challengeData)
		{
			notificationsListRequireUpdate_someChallengeWasEnded = true;
			DataUtils.SafeCall(onAnyChallengeCompleted);
		}
#endregion // Callbacks
	}
}
