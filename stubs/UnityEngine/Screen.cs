// Stand-in for the Unity engine (UnityEngine): Screen, a fixed portrait window of the desktop player.
namespace UnityEngine {
	public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4 }

	public static class Screen {
		public static int width { get { return 720; } }
		public static int height { get { return 1280; } }
		/// <summary>The window stays portrait: setting an orientation does nothing on the desktop player.</summary>
		public static ScreenOrientation orientation { get { return ScreenOrientation.Portrait; } set { } }
		public static float dpi { get { return 320f; } }
		public static bool autorotateToPortrait, autorotateToPortraitUpsideDown, autorotateToLandscapeLeft, autorotateToLandscapeRight;
	}
}
