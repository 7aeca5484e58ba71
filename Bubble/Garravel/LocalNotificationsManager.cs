using System;
using System.Collections.Generic;

namespace Garravel
{
	/// <summary>
	/// Wraps an access to local notification methods from managed code.
	/// </summary>
	public sealed class LocalNotificationsManager
	{
		#region FIELDS

		/// <summary>
		/// Backend instance that communicates to native part.
		/// </summary>
		private ILocalNotifications backend = null;

		/// <summary>
		/// Flag is set if manager has been initialized.
		/// </summary>
		private bool initialized = false;

		/// <summary>
		/// Flag is set when plugin cleanup method was called.
		/// </summary>
		private bool cleanedup = false;

		#endregion FIELDS

		#region PUBLIC

		/// <summary>
		/// Default constructor.
		/// </summary>
		public LocalNotificationsManager()
		{
			// The backend is created once here, so every later call sees either a live backend or,
			// after Cleanup, a null one.
			TryInitialize();
		}

		/// <summary>
		/// Checks if there is new notification issued in native code.
		/// </summary>
		public void Check()
		{
			InternalCheck();
			backend.Check();
		}

		/// <summary>
		/// Sends all native settings in the managed code.
		/// </summary>
		public void Synchronize()
		{
			InternalCheck();
			backend.Synchronize();
		}

		/// <summary>
		/// Cleans up and removes all data from both native and managed code.
		/// </summary>
		public void Cleanup()
		{
			// Cleanup may run more than once; the null check makes the second call only reset the
			// flags.
			if (backend != null)
			{
				// Synchronize runs before Cleanup so native settings reach managed code before the
				// backend drops its data.
				backend.Synchronize();
				backend.Cleanup();
			}

			// Setting the flag makes every later public call throw in InternalCheck instead of
			// reaching a null backend.
			cleanedup = true;
			backend = null;
		}

		/// <summary>
		/// Schedules the notification.
		/// </summary>
		/// <returns>Unique notification id that is used for other methods.</returns>
		/// <param name="title">Notification title.</param>
		/// <param name="message">Notification message.</param>
		/// <param name="action">Notification action description that is shown
		/// if drop down panel contains multiple actions, like in example of email.</param>
		/// <param name="secondsFromNow">Seconds from now.</param>
		/// <param name="options">Dictionary of custom options.</param>
		public int ScheduleNotification(string title, string message,
					  						string action, float secondsFromNow,
					  						System.Collections.Generic.Dictionary<string, object> options = null)
		{
			InternalCheck();
			return backend.ScheduleNotification(title, message, action, secondsFromNow, options);
		}

		/// <summary>
		/// Cancels notification with specified id.
		/// </summary>
		/// <param name="id">Notification unique id.</param>
		public void CancelNotification(int id)
		{
			InternalCheck();
			backend.CancelNotification(id);
		}

		/// <summary>
		/// Cancels scheduled all local notifications.
		/// </summary>
		public void CancelAllNotifications()
		{
			InternalCheck();
			backend.CancelAllNotifications();
		}

		/// <summary>
		/// Registers for receiving callback when notification is shown.
		/// </summary>
		/// <param name="id">Notification unique id.</param>
		/// <param name="callback">Callback that is invoked.</param>
		public void RegisterForNotificationFired(int id, Action<int> callback)
		{
			InternalCheck();
			backend.RegisterForNotificationFired(id, callback);
		}

		/// <summary>
		/// Unregisters for receiving callback when notification is shown.
		/// </summary>
		/// <param name="id">Notification unique id.</param>
		/// <param name="callback">Callback that is invoked.</param>
		public void UnregisterForNotificationFired(int id, Action<int> callback)
		{
			InternalCheck();
			backend.UnregisterForNotificationFired(id, callback);
		}

		#endregion PUBLIC

		#region PRIVATE

		private void TryInitialize()
		{
			if (initialized)
			{
				return;
			}

			initialized = true;

			backend = new LocalNotificationsAndroid();
		}

		/// <summary>
		/// Guards every public call except Cleanup. A cleaned-up manager reports that state first,
		/// even though its backend is also null.
		/// </summary>
		private void InternalCheck()
		{
			if (cleanedup)
			{
				throw new Exception("Local notifications manager was cleaned up.");
			}

			if (backend == null)
			{
				throw new Exception("Local notifications manager is not initalized.");
			}
		}

		#endregion PRIVATE
	}

	/// <summary>
	/// Managed implementation of local notifications that fires callbacks through the scheduler.
	/// </summary>
	public class LocalNotificationsStube : ILocalNotifications
	{
		private readonly System.Collections.Generic.Dictionary<int, Action> allDefinedNotifications =
			new System.Collections.Generic.Dictionary<int, Action>();

		private readonly System.Collections.Generic.Dictionary<int, Action<int>> notificationIDToCallback =
			new System.Collections.Generic.Dictionary<int, Action<int>>();

		/// <summary>
		/// Default constructor.
		/// </summary>
		public LocalNotificationsStube()
		{
		}

		/// <summary>
		/// Checks if there is new notification issued in native code.
		/// </summary>
		public void Check()
		{
		}

		/// <summary>
		/// Sends all native settings in the managed code.
		/// </summary>
		public void Synchronize()
		{
		}

		/// <summary>
		/// Cleans up and removes all data from both native and managed code.
		/// </summary>
		public void Cleanup()
		{
			CancelAllNotifications();
		}

		/// <summary>
		/// Schedules the notification.
		/// </summary>
		/// <returns>Unique notification id that is used for other methods.</returns>
		/// <param name="title">Notification title.</param>
		/// <param name="message">Notification message.</param>
		/// <param name="action">Notification action description that is shown
		/// if drop down panel contains multiple actions, like in example of email.</param>
		/// <param name="secondsFromNow">Seconds from now.</param>
		/// <param name="options">Dictionary of custom options.</param>
		public int ScheduleNotification(string title, string message,
					  						string action, float secondsFromNow,
					  						Dictionary<string, object> options)
		{
			// The lambda captures the id so the scheduled call can find and remove its own entry
			// when it runs.
			int notificationID = GenerateUniqueID();
			Action nextFrameMethod = () =>
				{
					OnNotificationFired(notificationID);
				};
			// The same delegate instance is stored and scheduled so CancelNotification can pass it
			// back to Unschedule.
			allDefinedNotifications[notificationID] = nextFrameMethod;
			Scheduler scheduler = Scheduler.Instance;
			scheduler.Schedule(nextFrameMethod, secondsFromNow, this);
			return notificationID;
		}

		/// <summary>
		/// Cancels notification with specified id.
		/// </summary>
		/// <param name="id">Notification unique id.</param>
		public void CancelNotification(int id)
		{
			Action nextFrameMethod;
			bool contains = allDefinedNotifications.TryGetValue(id, out nextFrameMethod);
			if (contains)
			{
				// Removing before unscheduling leaves no entry behind if Unschedule throws.
				allDefinedNotifications.Remove(id);
				Scheduler scheduler = Scheduler.Instance;
				scheduler.Unschedule(nextFrameMethod);
			}
		}

		/// <summary>
		/// Cancels all scheduled local notification.
		/// </summary>
		public void CancelAllNotifications()
		{
			Scheduler scheduler = Scheduler.Instance;
			foreach (KeyValuePair<int, Action> iterator in allDefinedNotifications)
			{
				scheduler.Unschedule(iterator.Value);
			}

			// Only the scheduled actions are cleared; callbacks registered by id stay in place and
			// apply to a later notification that reuses the id.
			allDefinedNotifications.Clear();
		}

		/// <summary>
		/// Registers for receiving callback when notification is shown.
		/// </summary>
		/// <param name="id">Notification unique id.</param>
		/// <param name="callback">Callback that is invoked.</param>
		public void RegisterForNotificationFired(int id, Action<int> callback)
		{
			Action<int> currentCallback = null;
			bool contains = notificationIDToCallback.TryGetValue(id, out currentCallback);
			if (contains)
			{
				// Delegates combine, so registering the same callback twice invokes it twice when
				// the notification fires.
				currentCallback += callback;
			}
			else
			{
				currentCallback = callback;
			}

			notificationIDToCallback[id] = currentCallback;
		}

		/// <summary>
		/// Unregisters for receiving callback when notification is shown.
		/// </summary>
		/// <param name="id">Notification unique id.</param>
		/// <param name="callback">Callback that is invoked.</param>
		public void UnregisterForNotificationFired(int id, Action<int> callback)
		{
			Action<int> currentCallback = null;
			bool contains = notificationIDToCallback.TryGetValue(id, out currentCallback);
			if (contains)
			{
				currentCallback -= callback;
				// Removing the last handler leaves null, and the key is dropped so the map never
				// holds empty entries.
				if (currentCallback != null)
				{
					notificationIDToCallback[id] = currentCallback;
				}
				else
				{
					notificationIDToCallback.Remove(id);
				}
			}
		}

		/// <summary>
		/// Returns the smallest free id starting at 1. For example, with 1 and 3 in use it returns
		/// 2.
		/// </summary>
		private int GenerateUniqueID()
		{
			int notificationID = 1;
			while (allDefinedNotifications.ContainsKey(notificationID))
			{
				notificationID++;
			}

			return notificationID;
		}

		private void OnNotificationFired(int notificationID)
		{
			// Remove fails if the notification was cancelled first, so a cancelled notification
			// never calls back.
			if (allDefinedNotifications.Remove(notificationID))
			{
				Action<int> onComplete;
				if (notificationIDToCallback.TryGetValue(notificationID, out onComplete))
				{
					// A fired id is free for the next notification, so its callbacks go with it.
					notificationIDToCallback.Remove(notificationID);
					if (onComplete != null)
					{
						onComplete(notificationID);
					}
				}
			}
		}
	}
}
