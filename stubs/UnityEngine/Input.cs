// Stand-in for the Unity engine (UnityEngine): Input, the keys pressed this frame (Host.PressKey) and the device orientation.
using System.Collections.Generic;

namespace UnityEngine {
	public enum KeyCode { Escape = 27 }

	public enum DeviceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, FaceUp, FaceDown }

	public static class Input {
		static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

		/// <summary>The desktop player has no orientation sensor.</summary>
		public static DeviceOrientation deviceOrientation { get { return DeviceOrientation.Unknown; } }

		public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

		internal static void Press(KeyCode key) { pending.Add(key); }

		/// <summary>The keys pressed since the last frame are down for this one.</summary>
		internal static void NextFrame() {
			down.Clear();
			down.UnionWith(pending);
			pending.Clear();
		}
	}
}
