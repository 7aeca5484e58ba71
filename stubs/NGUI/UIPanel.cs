// Stand-in for the NGUI UI library: UIPanel (depth, alpha, clip region) with UIDrawCall and UIGeometry, which draw nothing here.
using System.Collections.Generic;
using Garravel;
using UnityEngine;

public class UIPanel : UIRect, IPanel {
	/// <summary>The enabled panels.</summary>
	public static List<UIPanel> list = new List<UIPanel>();

	[SerializeField] float mAlpha = 1f;
	[SerializeField] int mDepth;
	[SerializeField] bool mGenerateNormals;
	/// <summary>The clipped area, center and size in the panel's space; a zero size clips nothing.</summary>
	public Vector4 baseClipRegion;
	public Vector2 clipOffset;

	public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }
	public int depth { get { return mDepth; } set { mDepth = value; } }
	public bool GenerateNormals { get { return mGenerateNormals; } set { mGenerateNormals = value; } }

	/// <summary>The area shown: the clip region moved by clipOffset, or the whole screen when not clipped.</summary>
	public Vector4 finalClipRegion {
		get {
			if (baseClipRegion.z <= 0f || baseClipRegion.w <= 0f) {
				var screen = NGUITools.screenSize;
				return new Vector4(0f, 0f, screen.x, screen.y);
			}
			return new Vector4(baseClipRegion.x + clipOffset.x, baseClipRegion.y + clipOffset.y, baseClipRegion.z, baseClipRegion.w);
		}
	}

	public Vector2 GetViewSize() { var r = finalClipRegion; return new Vector2(r.z, r.w); }

	/// <summary>Rebuild the panel's draw calls: nothing is drawn here.</summary>
	public void Refresh() { }
	public void SetDirty() { }
	public void FillAllDrawCalls() { }

	void OnEnable() { list.Add(this); }
	void OnDisable() { list.Remove(this); }
}

public class UIDrawCall : MonoBehaviour {
	/// <summary>Frees the draw calls no panel uses; there are none here.</summary>
	public static void ReleaseInactive() { }
}

public class UIGeometry {
	/// <summary>Whether buffers are filled by array copy; only drawing reads it.</summary>
	public static bool useArrayCopyInWriteToBuffers;
}
