/*
 * Holds per-user notification state: LimitData groups per-gift send and receive limits with their
 * first timestamps, Notification wraps received data with an accepted flag and retry fields, and
 * NotificationToSend is an outgoing gift notification that serializes to a three-key dictionary
 * and can be rebuilt from one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Garravel;
using CodeStage.AntiCheat.ObscuredTypes;

namespace NotificationsControllerInternals
{
	public class LimitData
	{
		public long giftID;
		public int sendLimitLeft;
		public int receivingLimitLeft;
		public ServerDateTime firstSentTimestamp;
		public ServerDateTime firstAcceptTimestamp;
	}

	public class Notification
	{
		public NotificationData data { get; private set; }
		public bool accepted;
		public int tries;
		public System.DateTime lastTryTime;

		public Notification(NotificationData data)
		{
			this.data = data;
		}

		public void UpdateData(NotificationData value)
		{
			data = value;
		}

		public void Cleanup()
		{
			data = null;
		}

		/// <summary>
		/// A notification stays active until its data is truly expired or it has been accepted.
		/// </summary>
		public bool IsActive()
		{
			return !(data.IsTrulyExpired() || accepted);
		}
	}

	public class NotificationToSend : ISerializable
	{
		private const string KEY_SENDER_USER_ID = "sender_user_id";
		private const string KEY_RECEIVER_USER_ID = "receiver_user_id";
		private const string KEY_GIFT_ID = "gift_id";

		public readonly string senderUserID;
		public readonly string receiverUserID;
		public readonly long giftID;
		public int tries;
		public System.DateTime lastTryTime;

		public NotificationToSend(string senderUserID, string receiverUserID, long giftID)
		{
			this.senderUserID = senderUserID;
			this.receiverUserID = receiverUserID;
			this.giftID = giftID;
		}

		/// <summary>
		/// Throws InvalidCastException if the input is not an IDictionary, and InvalidDataException
		/// if either user id is empty or the gift id is missing or negative.
		/// </summary>
		public NotificationToSend(object serializedData)
		{
			var obj = (IDictionary)serializedData;
			this.senderUserID = obj.SafeGetString(KEY_SENDER_USER_ID);
			this.receiverUserID = obj.SafeGetString(KEY_RECEIVER_USER_ID);
			this.giftID = obj.SafeGetLong(KEY_GIFT_ID, -1);

			if(string.IsNullOrEmpty(this.senderUserID) || string.IsNullOrEmpty(this.receiverUserID) || this.giftID < 0) throw new InvalidDataException("Missing IDs");
		}

		/// <summary>
		/// Only the three ids are written, so a rebuilt notification starts with zero tries and a
		/// default lastTryTime.
		/// </summary>
		public object Serialize()
		{
			var obj = new System.Collections.Generic.Dictionary<string, object>();

			obj[KEY_SENDER_USER_ID] = this.senderUserID;
			obj[KEY_RECEIVER_USER_ID] = this.receiverUserID;
			obj[KEY_GIFT_ID] = this.giftID;

			return obj;
		}
	}
}
