// Stand-in for the Unity engine (UnityEngine): Screen, the player's window (a portrait phone screen unless set).
namespace UnityEngine {
	public static class Screen {
		public static int width { get; set; } = 720;
		public static int height { get; set; } = 1280;
		public static float dpi { get; set; } = 320f;
	}
}
