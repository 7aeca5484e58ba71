// Stand-in for the Unity engine (UnityEngine): Social, the front of the active social platform. Until a platform is
// activated, the local user can't sign in here and reports fail.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms {
	public interface ILocalUser {
		void Authenticate(Action<bool> callback);
	}

	public interface ISocialPlatform {
		ILocalUser localUser { get; }
		void ReportProgress(string achievementID, double progress, Action<bool> callback);
	}
}

namespace UnityEngine {
	public static class Social {
		private class NoPlatform : ISocialPlatform, ILocalUser {
			public ILocalUser localUser { get { return this; } }
			public void Authenticate(Action<bool> callback) { callback(false); }
			public void ReportProgress(string achievementID, double progress, Action<bool> callback) { callback(false); }
		}

		private static ISocialPlatform active = new NoPlatform();

		public static ISocialPlatform Active {
			get { return active; }
			set { active = value ?? new NoPlatform(); }
		}

		public static ILocalUser localUser { get { return active.localUser; } }

		public static void ReportProgress(string achievementID, double progress, Action<bool> callback) {
			active.ReportProgress(achievementID, progress, callback);
		}
	}
}
