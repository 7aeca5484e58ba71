// Stand-in for the Unity engine (UnityEngine): text and meshes (Font, TextMesh, Mesh, MeshFilter, MeshRenderer, CanvasRenderer,
// RectTransform, Shader) and UnityEngine.UI's Text, UIVertex and VertexHelper. They hold their values and draw nothing; a font is
// monospaced, each glyph a box as wide as half the font size.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
	public enum TextAnchor { UpperLeft, UpperRight, MiddleLeft, MiddleRight, LowerLeft, LowerRight }
	public enum TextAlignment { Left, Center, Right }
	public enum HorizontalWrapMode { Wrap }

	public struct CharacterInfo {
		public int advance, minX, maxX, minY, maxY;
		public Vector2 uvBottomLeft, uvBottomRight, uvTopLeft, uvTopRight;
	}

	public class Font : Object {
		public Material material { get; } = new Material();
		public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
		public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style) {
			int advance = (size + 1) / 2;
			info = new CharacterInfo { advance = advance, maxX = advance, maxY = size, uvTopLeft = Vector2.up, uvTopRight = Vector2.one, uvBottomRight = Vector2.right };
			return true;
		}
	}

	public class Shader : Object {
		static readonly System.Collections.Generic.List<string> propertyNames = new System.Collections.Generic.List<string>();
		/// <summary>A number for the property name, the same each time it is asked.</summary>
		public static int PropertyToID(string name) {
			int id = propertyNames.IndexOf(name);
			if (id < 0) { id = propertyNames.Count; propertyNames.Add(name); }
			return id;
		}
		internal static string NameOf(int id) { return propertyNames[id]; }
	}

	public class TextMesh : Component {
		public string text { get; set; } = "";
	}

	public class Mesh : Object {
		public Vector3[] vertices { get; set; } = new Vector3[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Vector2[] uv2 { get; set; }
		public int[] triangles { get; set; } = new int[0];
		public Color[] colors { get; set; } = new Color[0];
		public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; colors = new Color[0]; }
		public void RecalculateBounds() { }
	}

	public class MeshFilter : Component {
		public Mesh sharedMesh { get; set; }
		/// <summary>The filter's own mesh: made on first use, as Unity copies a shared mesh.</summary>
		public Mesh mesh { get { if (sharedMesh == null) sharedMesh = new Mesh(); return sharedMesh; } set { sharedMesh = value; } }
	}

	public class MeshRenderer : Renderer { }

	public class CanvasRenderer : Component {
		public void SetMesh(Mesh mesh) { }
		public void SetMaterial(Material material, Texture texture) { }
		public void Clear() { }
	}

	public class RectTransform : Transform {
		public Vector2 anchorMin { get; set; }
		public Vector2 anchorMax { get; set; }
		public Vector2 offsetMin { get; set; }
		public Vector2 offsetMax { get; set; }
		public Vector2 sizeDelta { get; } = new Vector2(100f, 100f);
		public Rect rect { get { return new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y); } }
	}
}

namespace UnityEngine.UI {
	[RequireComponent(typeof(RectTransform))]
	public class Text : MonoBehaviour {
		public string text { get; set; } = "";
		public Font font { get; set; }
		public int fontSize { get; } = 14;
		public FontStyle fontStyle { get; }
		public TextAnchor alignment { get; set; }
		public HorizontalWrapMode horizontalOverflow { get; }
		public RectTransform rectTransform { get { return GetComponent<RectTransform>(); } }
	}

	public struct UIVertex {
		public Vector3 position;
		public Vector2 uv0;
		public Color32 color;
	}

	public class VertexHelper : IDisposable {
		readonly List<UIVertex> vertices = new List<UIVertex>();
		readonly List<int> indices = new List<int>();
		public void AddUIVertexQuad(UIVertex[] verts) {
			int start = vertices.Count;
			vertices.AddRange(verts);
			indices.AddRange(new[] { start, start + 1, start + 2, start + 2, start + 3, start });
		}
		public void FillMesh(Mesh mesh) {
			mesh.Clear();
			mesh.vertices = vertices.ConvertAll(v => v.position).ToArray();
			mesh.uv = vertices.ConvertAll(v => v.uv0).ToArray();
			mesh.colors = vertices.ConvertAll(v => (Color)v.color).ToArray();
			mesh.triangles = indices.ToArray();
			mesh.RecalculateBounds();
		}
		public void Dispose() { vertices.Clear(); indices.Clear(); }
	}
}
