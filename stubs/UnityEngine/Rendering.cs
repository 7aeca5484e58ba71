// Stand-in for the Unity engine (UnityEngine): rendering components (Renderer, Material, Light); they hold their values and draw nothing.
namespace UnityEngine {
	public class Material : Object {
		readonly System.Collections.Generic.Dictionary<string, object> properties = new System.Collections.Generic.Dictionary<string, object>();
		public Material() { }
		/// <summary>A copy of source: its color, shader and property values.</summary>
		public Material(Material source) {
			color = source.color;
			shader = source.shader;
			foreach (var p in source.properties) properties[p.Key] = p.Value;
		}
		public Color color { get; set; } = Color.white;
		public Shader shader { get; set; }
		public void SetColor(string name, Color value) { properties[name] = value; }
		/// <summary>The named colour property; one never set is black.</summary>
		public Color GetColor(string name) { object value; return properties.TryGetValue(name, out value) ? (Color)value : Color.black; }
		public void SetFloat(string name, float value) { properties[name] = value; }
		public void SetVector(string name, Vector4 value) { properties[name] = value; }
		public void SetVector(int nameID, Vector4 value) { SetVector(Shader.NameOf(nameID), value); }
	}

	public class Renderer : Component {
		public bool enabled { get; set; } = true;
		public Material material { get; set; }
		public Material sharedMaterial { get { return material; } set { material = value; } }
		public Bounds bounds { get; }
	}

	public class Light : Behaviour {
		public Color color { get; set; } = Color.white;
	}
}
