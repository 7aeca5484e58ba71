// Stand-in for the Unity engine (UnityEngine): LayerMask, the names of the engine's built-in layers.
namespace UnityEngine {
	public struct LayerMask {
		static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

		/// <summary>The layer of a name, or -1 when no layer has it.</summary>
		public static int NameToLayer(string layerName) { return System.Array.IndexOf(names, layerName); }
	}
}
