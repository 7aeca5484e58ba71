/*
 * Keeps named local notifications on top of a LocalNotificationsManager by mapping each name to
 * the integer ID that manager returned, and back again, and stores the name-to-ID pairs in
 * PlayerPrefs so they survive restarts. The constructor loads the saved pairs and then subscribes
 * OnNotificationFired for every loaded ID. Scheduling, unscheduling and firing edit both maps and
 * mark the list dirty, and only Synchronize or Cleanup write it back. Per-name callbacks live in
 * their own map and are invoked with the name when the matching ID fires. After Cleanup, Check,
 * Synchronize and Cleanup return quietly, while every other public call throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// It is wrapper around Local notificiation manager which serializes IDs with given name.
	/// </summary>
	public class NamedLocalNotificationsManager
	{
		#region CONSTANTS

		/// <summary>
		/// PlayerPrefs key for the pairs, stored as "name:id" joined by ";", for example
		/// "daily:3;bonus:1".
		/// </summary>
		private const string KEY_NOTIFICATIONS = "gf_named_notifications";
		private const string KEY_VALUE_SEPARATOR = ":";
		private const string PAIR_SEPARATOR = ";";

		#endregion CONSTANTS

		#region FIELDS

		private LocalNotificationsManager localNotificationsManager = null;

		/// <summary>
		/// Forward and reverse views of the same scheduled notifications; each method that edits
		/// one edits the other in the same step.
		/// </summary>
		private readonly Dictionary<string, int> notificationNameToNotificationID =
			new Dictionary<string, int>();

		private readonly Dictionary<int, string> notificationIDToNotificationName =
			new Dictionary<int, string>();

		/// <summary>
		/// Callbacks are keyed by name, not ID, so they stay registered across reschedules and
		/// after the notification fires.
		/// </summary>
		private readonly Dictionary<string, Action<string>> notificationNameToCallback =
			new Dictionary<string, Action<string>>();

		private bool cleanedUp = false;
		/// <summary>
		/// Set by any change to the maps and cleared by Load and Save; Save writes nothing while it
		/// is false.
		/// </summary>
		private bool listIsDirty = false;
		/// <summary>
		/// True from the constructor until Cleanup; while it is true, every tracked ID has
		/// OnNotificationFired registered on the wrapped manager.
		/// </summary>
		private bool registeredForAll = false;

		#endregion FIELDS

		#region PUBLIC

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="localNotificationsManager">Manager that schedules the notifications.</param>
		public NamedLocalNotificationsManager(LocalNotificationsManager localNotificationsManager)
		{
			if (localNotificationsManager == null)
			{
				throw new ArgumentNullException("Invalid local notifications manager reference.");
			}

			this.localNotificationsManager = localNotificationsManager;
			// Load must run before RegisterForAll, which subscribes only the IDs already present
			// in the reverse map.
			Load();
			RegisterForAll();
		}

		/// <summary>
		/// Checks if there is new notification issued in native code.
		/// </summary>
		public void Check()
		{
			if (cleanedUp)
			{
				return;
			}

			InternalTest();
			localNotificationsManager.Check();
		}

		/// <summary>
		/// Sends all native settings in the managed code.
		/// </summary>
		public void Synchronize()
		{
			if (cleanedUp)
			{
				return;
			}

			InternalTest();
			// Writes only if something changed since the last Load or Save.
			Save();
		}

		/// <summary>
		/// Cleans up and removes all data from both native and managed code.
		/// </summary>
		public void Cleanup()
		{
			if (cleanedUp)
			{
				return;
			}

			InternalTest();

			// The flag is set first so a second Cleanup returns at once; UnregisterForAll still
			// needs the manager reference, so that reference is cleared last.
			cleanedUp = true;

			Save();
			UnregisterForAll();
			// Only this reference is dropped; the wrapped manager's own Cleanup is not called
			// here.
			localNotificationsManager = null;
		}

		/// <summary>
		/// Schedules the notification under the given name.
		/// </summary>
		/// <param name="notificationName">Notification name.</param>
		/// <param name="title">Notification title.</param>
		/// <param name="message">Notification message.</param>
		/// <param name="action">Notification action description that is shown
		/// if drop down panel contains multiple actions, like in example of email.</param>
		/// <param name="secondsFromNow">Seconds from now.</param>
		/// <param name="options">Dictionary of custom options.</param>
		public void ScheduleNotification(string notificationName, string title, string message,
					  						string action, float secondsFromNow,
					  						System.Collections.Generic.Dictionary<string, object> options = null)
		{
			InternalTest();
			// Cancelling whatever is already under this name keeps one ID per name, so
			// rescheduling "daily" replaces its old ID instead of adding a second one.
			UnscheduleNotification(notificationName);
			int notificationID = localNotificationsManager.ScheduleNotification(title, message,
				action, secondsFromNow, options);
			// A newly returned ID needs its own fire subscription, because RegisterForAll covered
			// only the IDs known at construction.
			if (registeredForAll)
			{
				localNotificationsManager.RegisterForNotificationFired(notificationID, OnNotificationFired);
			}

			notificationNameToNotificationID[notificationName] = notificationID;
			notificationIDToNotificationName[notificationID] = notificationName;
			listIsDirty = true;
		}

		/// <summary>
		/// Cancels notification with specified name.
		/// </summary>
		/// <param name="notificationName">Notification name.</param>
		public void UnscheduleNotification(string notificationName)
		{
			InternalTest();

			int notificationID;
			// An unknown name changes nothing and marks nothing dirty.
			if (notificationNameToNotificationID.TryGetValue(notificationName, out notificationID) == true)
			{
				if (registeredForAll)
				{
					localNotificationsManager.UnregisterForNotificationFired(notificationID, OnNotificationFired);
				}

				localNotificationsManager.CancelNotification(notificationID);
				notificationNameToNotificationID.Remove(notificationName);
				notificationIDToNotificationName.Remove(notificationID);
				listIsDirty = true;
			}
		}

		/// <summary>
		/// Cancels scheduled all local notifications.
		/// </summary>
		public void UnscheduleAllNotifications()
		{
			InternalTest();
			// Each tracked ID is cancelled one by one, and then the wrapped manager is asked to
			// cancel all of its notifications, not only the ones named here.
			foreach (KeyValuePair<string, int> pair in notificationNameToNotificationID)
			{
				int notificationID = pair.Value;
				localNotificationsManager.CancelNotification(notificationID);
			}

			notificationNameToNotificationID.Clear();
			notificationIDToNotificationName.Clear();
			listIsDirty = true;

			localNotificationsManager.CancelAllNotifications();
		}

		/// <summary>
		/// Registers for receiving callback when notification is shown.
		/// </summary>
		/// <param name="notificationName">Notification name.</param>
		/// <param name="callback">Callback that is invoked.</param>
		public void RegisterForNotificationFired(string notificationName, Action<string> callback)
		{
			InternalTest();
			Action<string> currentCallback = null;
			// Registering is allowed for a name with nothing scheduled; the callback runs once a
			// notification under that name fires.
			bool contains = notificationNameToCallback.TryGetValue(notificationName, out currentCallback);
			if (contains)
			{
				// += builds a multicast delegate, so registering the same callback twice makes it
				// run twice per fire.
				currentCallback += callback;
			}
			else
			{
				currentCallback = callback;
			}

			notificationNameToCallback[notificationName] = currentCallback;
		}

		/// <summary>
		/// Unregisters for receiving callback when notification is shown.
		/// </summary>
		/// <param name="notificationName">Notification name.</param>
		/// <param name="callback">Callback that is invoked.</param>
		public void UnregisterForNotificationFired(string notificationName, Action<string> callback)
		{
			InternalTest();
			Action<string> currentCallback = null;
			bool contains = notificationNameToCallback.TryGetValue(notificationName, out currentCallback);
			if (contains)
			{
				// -= removes the last matching occurrence; when the chain becomes empty the result
				// is null and the name's entry is deleted.
				currentCallback -= callback;
				if (currentCallback != null)
				{
					notificationNameToCallback[notificationName] = currentCallback;
				}
				else
				{
					notificationNameToCallback.Remove(notificationName);
				}
			}
		}

		#endregion PUBLIC

		#region PRIVATE

		/// <summary>
		/// The flag makes a second call a no-op, so no ID is subscribed twice.
		/// </summary>
		private void RegisterForAll()
		{
			if (registeredForAll)
			{
				return;
			}

			registeredForAll = true;

			foreach (KeyValuePair<int, string> pair in notificationIDToNotificationName)
			{
				int notificationID = pair.Key;
				localNotificationsManager.RegisterForNotificationFired(notificationID, OnNotificationFired);
			}
		}

		private void UnregisterForAll()
		{
			if (!registeredForAll)
			{
				return;
			}

			registeredForAll = false;

			foreach (KeyValuePair<int, string> pair in notificationIDToNotificationName)
			{
				int notificationID = pair.Key;
				localNotificationsManager.UnregisterForNotificationFired(notificationID, OnNotificationFired);
			}
		}

		private void Load()
		{
			// Load replaces the in-memory maps with what is stored and counts as clean, so a Save
			// right after it writes nothing.
			listIsDirty = false;
			notificationNameToNotificationID.Clear();
			notificationIDToNotificationName.Clear();

			string storedPairs = PlayerPrefs.GetString(KEY_NOTIFICATIONS);

			// A missing key makes PlayerPrefs.GetString return an empty string, which leaves both
			// maps empty.
			if (string.IsNullOrEmpty(storedPairs))
			{
				return;
			}

			string[] parsedPairs = storedPairs.Split(new string[]{PAIR_SEPARATOR}, StringSplitOptions.RemoveEmptyEntries);
			if (parsedPairs != null && parsedPairs.Length > 0)
			{
				string[] separator = new string[]{KEY_VALUE_SEPARATOR};
				foreach (string pair in parsedPairs)
				{
					// Pairs that lack either part, or whose ID is not numeric, are skipped
					// silently; a name containing ':' is split apart, so "a:b:2" yields "b" as the
					// ID text and the pair is dropped.
					string[] keyValue = pair.Split(separator, StringSplitOptions.RemoveEmptyEntries);
					if (keyValue.Length >= 2)
					{
						int notificationID;

						if (int.TryParse(keyValue[1], out notificationID))
						{
							string notificationName = keyValue[0];
							// Don't call schedule internal, We don't want this to be saved.
							notificationNameToNotificationID[notificationName] = notificationID;
							notificationIDToNotificationName[notificationID] = notificationName;
						}
					}
				}
			}
		}

		private void Save()
		{
			if (!listIsDirty)
			{
				return;
			}

			listIsDirty = false;

			StringBuilder builder = new StringBuilder();
			string separator = string.Empty;

			foreach (KeyValuePair<string, int> pair in notificationNameToNotificationID)
			{
				string notificationName = pair.Key;
				int notificationID = pair.Value;

				builder.Append(separator);
				builder.Append(notificationName);
				builder.Append(KEY_VALUE_SEPARATOR);
				builder.Append(notificationID);
				separator = PAIR_SEPARATOR;
			}

			// An empty map writes an empty string, which Load reads back as no entries.
			string storedPairs = builder.ToString();

			PlayerPrefs.SetString(KEY_NOTIFICATIONS, storedPairs);
			// PlayerPrefs.Save writes the preferences to disk now instead of waiting for the
			// application to quit.
			PlayerPrefs.Save();
		}

		private void InternalTest()
		{
			// After Cleanup this throws InvalidOperationException; the constructor rejects null,
			// so the second check covers a reference lost any other way.
			if (cleanedUp == true)
			{
				throw new InvalidOperationException("Manager was cleaned up.");
			}

			if (localNotificationsManager == null)
			{
				throw new NullReferenceException("Missing local notifications manager.");
			}
		}

		/// <summary>
		/// IDs this wrapper does not track are ignored. Both mappings are removed before the
		/// callbacks run, so a callback can schedule the same name again without
		/// UnscheduleNotification cancelling anything; the removal is stored only on the next
		/// Synchronize or Cleanup.
		/// </summary>
		private void OnNotificationFired(int notificationID)
		{
			string notificationName;
			if (notificationIDToNotificationName.TryGetValue(notificationID, out notificationName) == true)
			{
				notificationIDToNotificationName.Remove(notificationID);
				notificationNameToNotificationID.Remove(notificationName);
				listIsDirty = true;

				Action<string> nitificationCallback;

				if (notificationNameToCallback.TryGetValue(notificationName, out nitificationCallback) == true)
				{
					nitificationCallback(notificationName);
				}
			}
		}

		#endregion PRIVATE
	}
}
