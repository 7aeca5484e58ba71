// Stand-in for the Unity engine (UnityEngine): QualitySettings, the player's quality levels (nothing is drawn, so they change nothing else).
namespace UnityEngine {
	public static class QualitySettings {
		public static string[] names { get { return new[] { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" }; } }
		public static void SetQualityLevel(int index) { }
	}
}
