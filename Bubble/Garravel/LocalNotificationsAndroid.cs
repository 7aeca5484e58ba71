#if !UNITY_IPHONE || UNITY_EDITOR
#	if UNITY_ANDROID
#		define USE_ANDROID_LOCAL_NOTIFICATIONS
#	endif
#endif

#if USE_ANDROID_LOCAL_NOTIFICATIONS
using System;
using System.Collections;
using System.Collections.Generic;
using Prime31;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Garravel
{
	public class LocalNotificationsAndroid : ILocalNotifications
	{
		private class AndroidNotification : ISerializable
		{
			private const string KEY_ID = "id";
			private const string KEY_TOKEN = "t";
			private const string KEY_TITLE = "ti";
			private const string KEY_MESSAGE = "m";
			private const string KEY_FIRE_TIMESTAMP = "ts";

			public int notificationID;
			public readonly int token;
			public readonly string title;
			public readonly string message;
			public readonly long fireTimestamp;

			public AndroidNotification(int notificationID, int token, string title, string message, long fireTimestamp)
			{
				this.notificationID = notificationID;
				this.token = token;
				this.title = title;
				this.message = message;
				this.fireTimestamp = fireTimestamp;
			}

			public AndroidNotification(object serializedData)
			{
				IDictionary dictionary = (IDictionary)serializedData;
				notificationID = DataUtils.SafeToInt(dictionary[KEY_ID], 0);
				token = DataUtils.SafeToInt(dictionary[KEY_TOKEN], 0);
				title = DataUtils.SafeToString(dictionary[KEY_TITLE]);
				message = DataUtils.SafeToString(dictionary[KEY_MESSAGE]);
				fireTimestamp = DataUtils.SafeToLong(dictionary[KEY_FIRE_TIMESTAMP], 0);
			}

			public object Serialize()
			{
				Dictionary<string, object> result = new Dictionary<string, object>();
				result[KEY_ID] = notificationID;
				result[KEY_TOKEN] = token;
				result[KEY_TITLE] = title;
				result[KEY_MESSAGE] = message;
				result[KEY_FIRE_TIMESTAMP] = fireTimestamp;
				return result;
			}
		}

		private const string DEFAULT_LARGE_ICON = "app_icon";
		private const string DEFAULT_SMALL_ICON = "app_icon";
		private const string KEY_NOTIFICATIONS = "gf_local_notifications";

		private bool listAreDirty;
		private bool checkingOldNotificationsInProgress;
		private bool scheduledNotificationsRemove;

		private readonly Dictionary<int, AndroidNotification> tokenToNotification = new Dictionary<int, AndroidNotification>();
		private readonly Dictionary<int, AndroidNotification> notificationIDToNotification = new Dictionary<int, AndroidNotification>();
		private readonly Dictionary<int, Action<int>> notificationIDToCallback = new Dictionary<int, Action<int>>();

		#region ILocalNotifications implementation

		public LocalNotificationsAndroid()
		{
			Load();
			EtceteraAndroidManager.notificationReceivedEvent += OnNotificationReceivedEvent;
		}

		public void Check()
		{
			EtceteraAndroid.checkForNotifications();
			CheckOldDatedNotifications();
		}

		public void Synchronize()
		{
			Save();
		}

		public void Cleanup()
		{
			tokenToNotification.Clear();
			notificationIDToNotification.Clear();
			EtceteraAndroidManager.notificationReceivedEvent -= OnNotificationReceivedEvent;
		}

		public int ScheduleNotification(string title, string message, string action, float secondsFromNow, Dictionary<string, object> options)
		{
			int token = GenerateUniqueToken();
			int notificationId = DataUtils.SafeGetInt(options, "custom_id", token);
			string largeIcon = DataUtils.SafeGetString(options, "large_icon", DEFAULT_LARGE_ICON);
			string smallIcon = DataUtils.SafeGetString(options, "small_icon", DEFAULT_SMALL_ICON);

			AndroidNotificationConfiguration configuration = new AndroidNotificationConfiguration((long)secondsFromNow, title, message, title);
			configuration.extraData = token.ToString();
			configuration.smallIcon = smallIcon;
			configuration.largeIcon = largeIcon;
			configuration.requestCode = notificationId;

			int internalID = EtceteraAndroid.scheduleNotification(configuration);
			AndroidNotification notification = new AndroidNotification(internalID, token, title, message, (long)(TimeUtils.DateTimeToTimestampInSeconds(DateTime.UtcNow) + secondsFromNow));
			tokenToNotification[token] = notification;
			notificationIDToNotification[internalID] = notification;

			listAreDirty = true;
			return internalID;
		}

		public void CancelNotification(int id)
		{
			AndroidNotification notification;
			if (notificationIDToNotification.TryGetValue(id, out notification))
			{
				tokenToNotification.Remove(notification.token);
				notificationIDToNotification.Remove(id);

				listAreDirty = true;

				EtceteraAndroid.cancelNotification(id);
			}
		}

		public void CancelAllNotifications()
		{
			if (notificationIDToNotification.Count > 0)
			{
				foreach (var pair in notificationIDToNotification)
				{
					var notificationId = pair.Key;
					EtceteraAndroid.cancelNotification(notificationId);
				}

				tokenToNotification.Clear();
				notificationIDToNotification.Clear();

				listAreDirty = true;
			}

			EtceteraAndroid.cancelAllNotifications();

			for (int notificationId = 0; notificationId < 10; notificationId++)
			{
				EtceteraAndroid.cancelNotification(notificationId);
			}
		}

		public void RegisterForNotificationFired(int id, Action<int> callback)
		{
			Action<int> action;
			if (notificationIDToCallback.TryGetValue(id, out action))
			{
				action += callback;
			}
			else
			{
				action = callback;
			}

			notificationIDToCallback[id] = action;
		}

		public void UnregisterForNotificationFired(int id, Action<int> callback)
		{
			Action<int> action;
			if (notificationIDToCallback.TryGetValue(id, out action))
			{
				action -= callback;
				if (action != null)
				{
					notificationIDToCallback[id] = action;
				}
				else
				{
					notificationIDToCallback.Remove(id);
				}
			}
		}
		#endregion


		#region Implementation

		private void Load()
		{
			listAreDirty = false;

			tokenToNotification.Clear();
			notificationIDToNotification.Clear();

			IDictionary dictionary = JSON.Decode(PlayerPrefs.GetString(KEY_NOTIFICATIONS, null)) as IDictionary;
			if (dictionary == null) return;

			foreach (DictionaryEntry entry in dictionary)
			{
				try
				{
					int internalID = DataUtils.SafeToInt(entry.Key, 0);
					AndroidNotification notification = new AndroidNotification(entry.Value);
					if (notification.notificationID == internalID)
					{
						tokenToNotification[notification.token] = notification;
						notificationIDToNotification[internalID] = notification;
					}
				}
				catch (Exception)
				{
					listAreDirty = true;
				}
			}

			if (listAreDirty)
			{
				Debug.LogWarning("Some info about scheduled local notifications stored in player prefs was corrupted. Storage format was changed?");
			}
		}


		private void Save()
		{
			if (listAreDirty)
			{
				listAreDirty = false;

				string data = JSON.Encode(notificationIDToNotification);
				PlayerPrefs.SetString(KEY_NOTIFICATIONS, data);
				PlayerPrefs.Save();
			}
		}

		private void CheckOldDatedNotifications()
		{
			if (checkingOldNotificationsInProgress) return;
			try
			{
				checkingOldNotificationsInProgress = true;

				if (notificationIDToNotification.Count > 0)
				{
					long timestamp = (long) TimeUtils.GetTimestampInSeconds();

					List<AndroidNotification> notificationsToFire = null;
					foreach (var pair in notificationIDToNotification)
					{
						AndroidNotification notification = pair.Value;
						if (notification.fireTimestamp <= timestamp)
						{
							if (notificationsToFire == null)
								notificationsToFire = new List<AndroidNotification>();
							notificationsToFire.Add(notification);
						}
					}

					if (notificationsToFire != null)
					{
						foreach (AndroidNotification notification in notificationsToFire)
						{
							HandleFiredNotification(notification.token);
						}
					}
				}
			}
			finally
			{
				checkingOldNotificationsInProgress = false;
			}
		}

		private void OnNotificationReceivedEvent(string extraData)
		{
			int token;
			if (int.TryParse(extraData, out token))
				HandleFiredNotification(token);
		}

		private void HandleFiredNotification(int token)
		{
			AndroidNotification notification;
			if (tokenToNotification.TryGetValue(token, out notification))
			{
				var internalID = notification.notificationID;

				tokenToNotification.Remove(token);
				notificationIDToNotification.Remove(internalID);

				listAreDirty = true;

				EtceteraAndroid.cancelNotification(internalID);

				try
				{
					Action<int> callback;
					if (notificationIDToCallback.TryGetValue(internalID, out callback))
					{
						if (callback != null)
						{
							callback(internalID);
						}
					}
				}
				catch (Exception exc)
				{
					Debug.LogException(exc);
				}
			}
		}

		private int GenerateUniqueToken()
		{
			int token = 0;
			while (tokenToNotification.ContainsKey(token))
			{
				token++;
			}
			return token;
		}
		#endregion

	}
}
#endif
