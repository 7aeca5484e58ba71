using System;
using System.Collections.Generic;
using Garravel.Social;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Game-wide helpers over the application's controllers: the player's progress sent to the
	/// Quaravel leaderboards, autoplay, the gift sending limits of a social service, the global
	/// settings and the boosters' unlock.
	/// </summary>
	public static class GameUtils
	{
		private const string LEVEL_LEADERBOARD_PREFIX = "level";
		private const string PLAYER_POSITION_LEADERBOARD = "PlayerPosition";
		private const string KEY_LAST_LEVEL_COMPLETED_POPUP = "last_level_completed_popup";
		/// <summary>
		/// Levels sent in one request.
		/// </summary>
		private const int LEVELS_PER_REQUEST = 10;

		/// <summary>
		/// The number of levels still to send, after each request of a synchronization.
		/// </summary>
		public static event Action<int> onSynchronizationProgressUpdate;

		private static readonly Queue<int> levelsToSynchronize = new Queue<int>();
		private static Action<bool> onSynchronizationCompleted;

		#region Settings
		public static void SetupGlobalGameSettings()
		{
			Application.targetFrameRate = 60;
		}
		#endregion

		#region Progress synchronization
		/// <summary>
		/// The player is signed in to Quaravel and his levels were not sent since.
		/// </summary>
		public static bool RequireSynchronization()
		{
			ApplicationManager app = ApplicationManager.instance;
			return app != null && app.quaravelHelpers != null && app.quaravelHelpers.IsAuthorized
				&& app.dataLibrary != null && app.dataLibrary.userData != null && !app.dataLibrary.userData.UnlockedLevelSynchronized;
		}

		public static int ElementsLeftToSynchronize()
		{
			if (onSynchronizationCompleted != null)
				return levelsToSynchronize.Count;
			return GetCompletedLevels().Count;
		}

		/// <summary>
		/// Sends the player's completed levels (score and stars) and his position on the map, a
		/// few levels a request. The result is false when a request fails; a call while one runs
		/// waits for it.
		/// </summary>
		public static void SynchronizeProgress(Action<bool> onCompleted)
		{
			bool running = onSynchronizationCompleted != null;
			onSynchronizationCompleted += onCompleted;
			if (running)
				return;
			levelsToSynchronize.Clear();
			foreach (int level in GetCompletedLevels())
				levelsToSynchronize.Enqueue(level);
			SendNextLevels(true);
		}

		private static List<int> GetCompletedLevels()
		{
			List<int> levels = new List<int>();
			ApplicationManager app = ApplicationManager.instance;
			if (app == null || app.dataLibrary == null || app.dataLibrary.userData == null)
				return levels;
			app.dataLibrary.VisitLevelStats(delegate(int levelNumber, string levelName, bool levelCompleted, int score, int stars, ref bool stop) {
				if (levelCompleted)
					levels.Add(levelNumber);
			});
			return levels;
		}

		private static void SendNextLevels(bool first)
		{
			ApplicationManager app = ApplicationManager.instance;
			if (app == null || app.quaravelConnect == null || !app.quaravelConnect.IsAuthorized)
			{
				EndSynchronization(false);
				return;
			}
			UserData userData = app.dataLibrary.userData;
			if (levelsToSynchronize.Count == 0 && !first)
			{
				userData.UnlockedLevelSynchronized = true;
				EndSynchronization(true);
				return;
			}
			Quaravel.ScoreBundle bundle = new Quaravel.ScoreBundle();
			if (first)
				bundle.Add(PLAYER_POSITION_LEADERBOARD, userData.unlockedLevel.GetValue() - 1, 0);
			for (int i = 0; i < LEVELS_PER_REQUEST && levelsToSynchronize.Count > 0; i++)
			{
				int levelNumber = levelsToSynchronize.Dequeue();
				bool completed;
				int score, stars;
				userData.GetLevelStats(levelNumber, out completed, out score, out stars);
				bundle.Add(LEVEL_LEADERBOARD_PREFIX + levelNumber, score, stars);
			}
			app.quaravelConnect.Backend.SubmitLeaderboardScores(bundle).Wait(entries => {
				if (entries == null)
				{
					EndSynchronization(false);
					return;
				}
				DataUtils.SafeCall(onSynchronizationProgressUpdate, levelsToSynchronize.Count);
				SendNextLevels(false);
			});
		}

		private static void EndSynchronization(bool success)
		{
			levelsToSynchronize.Clear();
			Action<bool> onCompleted = onSynchronizationCompleted;
			onSynchronizationCompleted = null;
			DataUtils.SafeCall(onCompleted, success);
		}
		#endregion

		#region Levels and boosters
		/// <summary>
		/// True after the player completed the last level there is, until its popup was shown.
		/// </summary>
		public static bool LastLevelCompletedPopupShouldBeShowed()
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			int lastLevel = dataLibrary.AvailableLevelsCount;
			bool completed;
			int score, stars;
			dataLibrary.userData.GetLevelStats(lastLevel, out completed, out score, out stars);
			return completed && DataUtils.SafeToInt(dataLibrary.userData.GetCustomData(KEY_LAST_LEVEL_COMPLETED_POPUP), 0) < lastLevel;
		}

		/// <summary>
		/// The popup of the last level completed was shown: not again until there are more levels.
		/// </summary>
		public static void LastLevelCompletedPopupShowed()
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			dataLibrary.userData.SetCustomData(KEY_LAST_LEVEL_COMPLETED_POPUP, dataLibrary.AvailableLevelsCount);
		}

		/// <summary>
		/// Autoplay runs while the flow wins levels by itself.
		/// </summary>
		public static bool ShouldAutoPlayLevel()
		{
			return ApplicationFlow.autoWin;
		}

		/// <summary>
		/// Selects the first level the player hasn't completed.
		/// </summary>
		public static void SetupNextAutoPlayLevel()
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			dataLibrary.SetSelectedLevel(Math.Min(dataLibrary.userData.unlockedLevel.GetValue(), dataLibrary.AvailableLevelsCount));
		}

		public static bool IsBoosterUnlocked(string name)
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			BoosterData booster = dataLibrary.gameData.GetBooster(name);
			return booster != null && booster.IsUnlocked(dataLibrary.userData.unlockedLevel.GetValue());
		}
		#endregion

		#region Gift limits
		/// <summary>
		/// Of the limited gifts, how many were sent in the current 24 hours and how many may be.
		/// Nothing counts while the service's user is not signed in.
		/// </summary>
		public static void CountLimitsForNotificationsController(ISocialService service, NotificationsController controller,
			List<GiftData> gifts, out int sentDuringTimeLapse, out int maxLimitPerTimeLapse)
		{
			sentDuringTimeLapse = 0;
			maxLimitPerTimeLapse = 0;
			if (service == null || controller == null || !service.isUserAuthorized)
				return;
			foreach (GiftData gift in gifts)
			{
				if (gift.useType != GiftUseType.Default || gift.UnlimitedSending)
					continue;
				sentDuringTimeLapse += controller.ActiveSendLimitForGift(gift);
				maxLimitPerTimeLapse += gift.sendingLimit;
			}
		}

		/// <summary>
		/// Whether any limited gift was sent in the current 24 hours (so a restock would reset its
		/// limit), and the seconds until the first of them is free again.
		/// </summary>
		public static void CheckNotificationsControllerLimitResetTime(ISocialService service, NotificationsController controller,
			List<GiftData> gifts, out bool resetRequired, out int resetTimeSeconds)
		{
			resetRequired = false;
			resetTimeSeconds = 0;
			if (service == null || controller == null || !service.isUserAuthorized)
				return;
			double seconds = double.MaxValue;
			foreach (GiftData gift in gifts)
			{
				if (gift.useType != GiftUseType.Default || gift.UnlimitedSending || !controller.AnySendLimitExistsForGift(gift))
					continue;
				resetRequired = true;
				seconds = Math.Min(seconds, controller.SecondsToReleaseSendLimitForGift(gift));
			}
			if (resetRequired)
				resetTimeSeconds = (int)Math.Ceiling(seconds);
		}
		#endregion
	}
}
