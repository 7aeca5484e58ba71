/*
 * Schedules, cancels and observes local notifications, and holds option key strings.
 * ScheduleNotification returns an int of the same kind that the cancel and fired-callback
 * registration methods take, and its options default to null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garravel
{
	public interface ILocalNotifications
    {
    	void Check();
		void Synchronize();
        void Cleanup();
        
        int ScheduleNotification(string title, string message, string action, float secondsFromNow, Dictionary<string, object> options = null);
        void CancelNotification(int id);
        void CancelAllNotifications();

        void RegisterForNotificationFired(int id, Action<int> callback);
        void UnregisterForNotificationFired(int id, Action<int> callback);
	}

	public static class LocalNotificationsCustomOptions
	{
		public const string CUSTOM_ID = "custom_id";
		public const string SMALL_ICON = "small_icon";
		public const string LARGE_ICON = "large_icon";
	}
}
