// Stand-in for the Unity engine (UnityEngine): rendering components (Renderer, Material, Light); they hold their values and draw nothing.
namespace UnityEngine {
	public class Material : Object {
		readonly System.Collections.Generic.Dictionary<string, Color> colors = new System.Collections.Generic.Dictionary<string, Color>();
		public Color color { get; set; } = Color.white;
		public void SetColor(string name, Color value) { colors[name] = value; }
		/// <summary>The named colour property; one never set is black, as in Unity.</summary>
		public Color GetColor(string name) { Color value; return colors.TryGetValue(name, out value) ? value : Color.black; }
	}

	public class Renderer : Component {
		public bool enabled { get; set; } = true;
		public Material material { get; set; }
		public Material sharedMaterial { get { return material; } set { material = value; } }
		public Bounds bounds { get; set; }
	}

	public class Light : Behaviour {
		public Color color { get; set; } = Color.white;
	}
}
