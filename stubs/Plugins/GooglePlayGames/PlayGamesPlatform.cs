// Stand-in for the Google Play Games plugin (PlayGamesPlatform, its client configuration and local user): off a device
// no player is signed in, so sign-in and achievement reports answer false and the achievements UI is not shown.
using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using GooglePlayGames.BasicApi;

namespace GooglePlayGames.BasicApi
{
	public class PlayGamesClientConfiguration
	{
		public class Builder
		{
			public PlayGamesClientConfiguration Build()
			{
				return new PlayGamesClientConfiguration();
			}
		}
	}
}

namespace GooglePlayGames
{
	public class PlayGamesLocalUser : ILocalUser
	{
		/// <summary>The player's statistics; there are none without a signed-in player.</summary>
		public class PlayerStats
		{
		}

		public void Authenticate(Action<bool> callback)
		{
			Debug.Log("PlayGamesPlatform: no Google Play Games on this player");
			callback(false);
		}
	}

	public class PlayGamesPlatform : ISocialPlatform
	{
		private static PlayGamesPlatform instance;
		private readonly PlayGamesLocalUser user = new PlayGamesLocalUser();

		public static bool DebugLogEnabled { get; set; }

		public static PlayGamesPlatform Instance
		{
			get
			{
				if (instance == null)
					instance = new PlayGamesPlatform();
				return instance;
			}
		}

		public static void InitializeInstance(PlayGamesClientConfiguration configuration)
		{
			instance = new PlayGamesPlatform();
		}

		/// <summary>Makes the platform the one Social talks to.</summary>
		public static PlayGamesPlatform Activate()
		{
			Social.Active = Instance;
			return Instance;
		}

		public ILocalUser localUser
		{
			get { return user; }
		}

		public bool IsAuthenticated()
		{
			return false;
		}

		public void SignOut()
		{
		}

		public void IncrementAchievement(string achievementID, int steps, Action<bool> callback)
		{
			callback(false);
		}

		public void ReportProgress(string achievementID, double progress, Action<bool> callback)
		{
			callback(false);
		}

		public void ShowAchievementsUI()
		{
		}
	}
}
