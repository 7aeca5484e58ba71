// Stand-in for the NGUI UI library: sprites and textures (UIBasicSprite, UISprite, UITexture) and atlases (UIAtlas).
using System;
using System.Collections.Generic;
using Garravel;
using UnityEngine;

public abstract class UIBasicSprite : UIWidget {
	public enum FillDirection { Horizontal, Vertical, Radial360 }
	public enum AdvancedType { Invisible, Sliced }

	[SerializeField] protected FillDirection mFillDirection = FillDirection.Radial360;
	[SerializeField] protected float mFillAmount = 1f;
	[SerializeField] protected bool mInvert;
	public AdvancedType centerType = AdvancedType.Sliced;
	/// <summary>The sprite's inner (inside the border) and outer rectangles in texture coordinates.</summary>
	protected Rect mInnerUV = new Rect(0f, 0f, 1f, 1f);
	protected Rect mOuterUV = new Rect(0f, 0f, 1f, 1f);
	protected static Vector2[] mTempPos = new Vector2[4];
	protected static Vector2[] mTempUVs = new Vector2[4];

	public float fillAmount { get { return mFillAmount; } set { mFillAmount = Mathf.Clamp01(value); mChanged = true; } }
	public virtual Vector4 border { get { return Vector4.zero; } }
	public float finalAlpha { get { return alpha; } }
	public Color32 drawingColor { get { var c = color; c.a = finalAlpha; return c; } }
	public Vector4 drawingUVs { get { return new Vector4(mOuterUV.xMin, mOuterUV.yMin, mOuterUV.xMax, mOuterUV.yMax); } }

	/// <summary>The geometry of each kind of sprite; this stand-in draws nothing, so none is asked for.</summary>
	protected virtual void SimpleFill(BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols) { }
	protected virtual void SlicedFill(BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols) { }
	protected virtual void FilledFill(BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols) { }
}

public class UISprite : UIBasicSprite, ISprite {
	[SerializeField] UIAtlas mAtlas;
	[SerializeField] string mSpriteName;

	public UIAtlas atlas { get { return mAtlas; } set { mAtlas = value; mChanged = true; } }
	public string spriteName { get { return mSpriteName; } set { mSpriteName = value; mChanged = true; } }
	/// <summary>The atlas entry of the sprite shown, or null.</summary>
	protected UISpriteData mSprite { get { return mAtlas != null ? mAtlas.GetSprite(mSpriteName) : null; } }

	public override Vector4 border {
		get { var s = mSprite; return s != null ? new Vector4(s.borderLeft, s.borderBottom, s.borderRight, s.borderTop) : Vector4.zero; }
	}

	public void SetSprite(string spriteName, bool resetSize = false) {
		this.spriteName = spriteName;
		if (resetSize) MakePixelPerfect();
	}

	/// <summary>Gives the widget the size of its sprite in the atlas.</summary>
	public override void MakePixelPerfect() {
		var s = mSprite;
		if (s != null) SetDimensions(s.width, s.height);
	}
}

public class UITexture : UIBasicSprite { }

[Serializable]
public class UISpriteData {
	public string name;
	public int width, height;
	public int borderLeft, borderRight, borderTop, borderBottom;

	public bool hasBorder { get { return (borderLeft | borderRight | borderTop | borderBottom) != 0; } }
}

public class UIAtlas : MonoBehaviour {
	public List<UISpriteData> spriteList = new List<UISpriteData>();
	public float pixelSize = 1f;
	public bool premultipliedAlpha;

	/// <summary>The atlas whose sprites this one shows instead of its own, if any.</summary>
	public UIAtlas replacement { get; set; }
	[SerializeField] Material material;

	public virtual Material spriteMaterial {
		get { return replacement != null ? replacement.spriteMaterial : material; }
		set { material = value; }
	}

	public UISpriteData GetSprite(string name) { return replacement != null ? replacement.GetSprite(name) : spriteList.Find(s => s.name == name); }
}
