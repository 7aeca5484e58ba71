// Stand-in for the Unity engine (UnityEngine): the immediate-mode GUI and its styles. Nothing is drawn: a style holds its values.
namespace UnityEngine {
	public class RectOffset {
		public RectOffset() { }
		public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
		public int left { get; set; }
		public int right { get; set; }
		public int top { get; set; }
		public int bottom { get; set; }
	}

	public class GUIStyle {
		public GUIStyle() { }
		public GUIStyle(GUIStyle other) { fontSize = other.fontSize; padding = other.padding; margin = other.margin; }
		public int fontSize { get; set; }
		public RectOffset padding { get; set; } = new RectOffset();
		public RectOffset margin { get; set; } = new RectOffset();
	}

	public static class GUI {
		public static void Label(Rect position, string text) { }
	}
}
