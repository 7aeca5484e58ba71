// Stand-in for the Unity engine (UnityEngine): rendering components (Renderer, Material, Light); they hold their values and draw nothing.
namespace UnityEngine {
	public class Material : Object {
		public Color color { get; set; } = Color.white;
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
