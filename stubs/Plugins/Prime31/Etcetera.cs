// Stand-in for Prime31's Etcetera plugin for Android (native dialogs, mail composer, local notifications): none of these
// exist off a device, so each call is logged and nothing is shown, sent or fired.
using System;
using UnityEngine;

namespace Prime31
{
	public static class EtceteraAndroid
	{
		private static int lastNotificationId;

		/// <summary>
		/// Logs the notification; it never fires here. The id is new on each call.
		/// </summary>
		public static int scheduleNotification(AndroidNotificationConfiguration configuration)
		{
			Debug.Log("EtceteraAndroid: no local notifications on this player (\"" + configuration.title + "\" in " + configuration.secondsFromNow + " s)");
			return ++lastNotificationId;
		}

		public static void cancelNotification(int notificationId)
		{
		}

		public static void cancelAllNotifications()
		{
		}

		/// <summary>
		/// No notification was received: notificationReceivedEvent is not raised.
		/// </summary>
		public static void checkForNotifications()
		{
		}

		public static void askForReviewSetButtonTitles(string remindMeLaterTitle, string dontAskAgainTitle, string rateItTitle)
		{
		}

		public static void resetAskForReview()
		{
		}

		/// <summary>
		/// No dialog is shown, so none of the review events is raised.
		/// </summary>
		public static void askForReviewNow(string title, string message, bool isAmazonAppStore)
		{
			Debug.Log("EtceteraAndroid: no review dialog on this player");
		}

		public static void showEmailComposer(string toAddress, string subject, string text, bool isHTML, string attachmentFilePath)
		{
			Debug.Log("EtceteraAndroid: no mail composer on this player (to " + toAddress + ", \"" + subject + "\")");
		}
	}

	public static class EtceteraAndroidManager
	{
		public static event Action<string> notificationReceivedEvent;
		public static event Action askForReviewDontAskAgainEvent;
		public static event Action askForReviewRemindMeLaterEvent;
		public static event Action askForReviewWillOpenMarketEvent;
	}

	/// <summary>
	/// What a local notification shows and when.
	/// </summary>
	public class AndroidNotificationConfiguration
	{
		public long secondsFromNow;
		public string title;
		public string extraData;
		public string smallIcon;
		public string largeIcon;
		public int requestCode;

		public AndroidNotificationConfiguration(long secondsFromNow, string title, string subtitle, string tickerText)
		{
			this.secondsFromNow = secondsFromNow;
			this.title = title;
		}
	}
}
