using System;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Application-wide input and state that the game reads each frame: the back button (Escape on Android) and
	/// internet reachability, with events when they happen or change. Initialize starts the per-frame check.
	/// </summary>
	public static class ApplicationUtils
	{
		public static event Action onEscapeButtonClick;
		public static event Action<NetworkReachability> onInternetReachabilityChange;

		private static Updater updater;
		private static NetworkReachability reachability;

		/// <summary>
		/// The reachability seen at the last check; read directly while not initialized.
		/// </summary>
		public static NetworkReachability NetworkReachability
		{
			get { return updater != null ? reachability : Application.internetReachability; }
		}

		/// <summary>
		/// Creates the updater that checks the back button and reachability each frame; later calls do nothing.
		/// </summary>
		public static void Initialize()
		{
			if (updater != null)
			{
				return;
			}
			reachability = Application.internetReachability;
			var go = new GameObject("ApplicationUtils");
			UnityEngine.Object.DontDestroyOnLoad(go);
			updater = go.AddComponent<Updater>();
		}

		/// <summary>
		/// The network may have changed while the application was away, so it is checked again on return.
		/// </summary>
		public static void OnApplicationFocus(bool focus)
		{
			if (focus)
			{
				CheckReachability();
			}
		}

		private static void CheckReachability()
		{
			var current = Application.internetReachability;
			if (current != reachability)
			{
				reachability = current;
				if (onInternetReachabilityChange != null)
				{
					onInternetReachabilityChange(current);
				}
			}
		}

		private class Updater : MonoBehaviour
		{
			private void Update()
			{
				if (Input.GetKeyDown(KeyCode.Escape) && onEscapeButtonClick != null)
				{
					onEscapeButtonClick();
				}
				CheckReachability();
			}
		}
	}
}
