// Stand-in for the Unity engine (UnityEngine): Time, advanced by Host one frame at a time.
namespace UnityEngine {
	public static class Time {
		internal static double timeValue, unscaledTimeValue;
		static float delta, smoothDelta;

		internal static void Advance(float step) {
			frameCount++;
			delta = step * timeScale;
			smoothDelta = smoothDelta == 0f ? delta : smoothDelta * 0.8f + delta * 0.2f;
			unscaledTimeValue += step;
			timeValue += delta;
		}

		public static float time { get { return (float)timeValue; } }
		public static float deltaTime { get { return delta; } }
		public static float smoothDeltaTime { get { return smoothDelta; } }
		/// <summary>The host's clock: the unscaled time of the frames run so far.</summary>
		public static float realtimeSinceStartup { get { return (float)unscaledTimeValue; } }
		public static float timeScale { get; } = 1f;
		public static int frameCount { get; private set; }
	}
}
