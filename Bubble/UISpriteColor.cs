/*
 * Replaces the sprite's simple and sliced geometry with quads whose vertex colours blend from the
 * first serialized colour at the bottom edge to the second at the top, each multiplied by the
 * widget colour and given the final alpha. A sliced sprite with no border falls back to the simple
 * quad; otherwise nine patches are emitted, and mInnerOnly decides whether the border rows get
 * solid end colours or colours interpolated by their share of the height.
 */
using UnityEngine;

/// <summary>
/// Simple gradient-colored filled sprite.
/// </summary>

[ExecuteInEditMode]
[AddComponentMenu("NGUI/UI/NGUI Sprite Color")]
public class UISpriteColor : UISprite
{
	[HideInInspector][SerializeField] Color mColor1 = new Color(0f, 0f, 1f);
	[SerializeField][HideInInspector] Color mColor2 = new Color(1f, 1f, 0f);
	/// <summary>
	/// When true, the bottom border row stays in the first colour and the top border row in the
	/// second, so the whole gradient runs across the middle row.
	/// </summary>
	[HideInInspector][SerializeField]	bool mInnerOnly = true;

	protected override void SimpleFill (BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols) {
		var v0 = new Vector2(mOuterUV.xMin, mOuterUV.yMin);
		var v1 = new Vector2(mOuterUV.xMax, mOuterUV.yMax);

		var get = drawingDimensions;

		verts.Add(new Vector3 (get.x, get.y));
		verts.Add(new Vector3 (get.x, get.w));
		verts.Add(new Vector3 (get.z, get.w));
		verts.Add(new Vector3 (get.z, get.y));

		uvs.Add(v0);
		uvs.Add(new Vector2(v0.x, v1.y));
		uvs.Add(v1);
		uvs.Add(new Vector2(v1.x, v0.y));

		var c0 = color * mColor1;
		var c1 = color * mColor2;
		// Both alphas are overwritten, so the alpha channel of the two serialized colours has no
		// effect.
		c1.a = c0.a = finalAlpha;

		var c = new Color[] {c0, c1, c1, c0};

		// With a premultiplied-alpha atlas each colour goes through NGUITools.ApplyPMA before it
		// is stored.
		if (atlas.premultipliedAlpha)
			for (var i = 0; i < 4; i++)
				cols.Add(NGUITools.ApplyPMA(c [i]));
		else
			for (var i = 0; i < 4; i++)
				cols.Add (c [i]);
	}

	protected override void SlicedFill (BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols) {
		if (!mSprite.hasBorder) {
			SimpleFill (verts, uvs, cols);
			return;
		}

		var dimensions = drawingDimensions;
		// The border is scaled by the atlas pixel size so it is in the same units as the drawing
		// dimensions.
		var border = this.border * atlas.pixelSize;

		mTempPos[0].x = dimensions.x;
		mTempPos[0].y = dimensions.y;
		mTempPos[3].x = dimensions.z;
		mTempPos[3].y = dimensions.w;

		// mTempPos holds four grid lines per axis: outer edge, end of the near border, start of
		// the far border and far outer edge.
		mTempPos[1].x = mTempPos[0].x + border.x;
		mTempPos[1].y = mTempPos[0].y + border.y;
		mTempPos[2].x = mTempPos[3].x - border.z;
		mTempPos[2].y = mTempPos[3].y - border.w;

		mTempUVs[0] = new Vector2(mOuterUV.xMin, mOuterUV.yMin);
		mTempUVs[1] = new Vector2(mInnerUV.xMin, mInnerUV.yMin);
		mTempUVs[2] = new Vector2(mInnerUV.xMax, mInnerUV.yMax);
		mTempUVs[3] = new Vector2(mOuterUV.xMax, mOuterUV.yMax);

		var c0 = color * mColor1;
		var c1 = color * mColor2;
		c1.a = c0.a = finalAlpha;
		Color32 tlC = atlas.premultipliedAlpha ? NGUITools.ApplyPMA(c0) : c0;
		Color32 brC = atlas.premultipliedAlpha ? NGUITools.ApplyPMA(c1) : c1;

		var height = dimensions.w - dimensions.y;
		// With mInnerOnly false the colour at each inner line follows its height share: height 100
		// and bottom border 10 give t 0.1 for cLT, and a top border of 20 gives t 0.8 for cLB.
		Color32 cLT = mInnerOnly ? tlC : Color32.Lerp(tlC, brC, Mathf.Abs((mTempPos[1].y - mTempPos[0].y) / height));
		Color32 cLB = mInnerOnly ? brC : Color32.Lerp(tlC, brC, Mathf.Abs((mTempPos[2].y - mTempPos[0].y) / height));

		for (var x = 0; x < 3; ++x)	{
			var x2 = x + 1;

			for (var y = 0; y < 3; ++y)
			{
				// An invisible centre skips only the middle patch, leaving eight quads.
				if (centerType == AdvancedType.Invisible && x == 1 && y == 1) continue;

				var y2 = y + 1;

				verts.Add(new Vector3(mTempPos[x].x, mTempPos[y].y));
				verts.Add(new Vector3(mTempPos[x].x, mTempPos[y2].y));
				verts.Add(new Vector3(mTempPos[x2].x, mTempPos[y2].y));
				verts.Add(new Vector3(mTempPos[x2].x, mTempPos[y].y));

				uvs.Add(new Vector2(mTempUVs[x].x, mTempUVs[y].y));
				uvs.Add(new Vector2(mTempUVs[x].x, mTempUVs[y2].y));
				uvs.Add(new Vector2(mTempUVs[x2].x, mTempUVs[y2].y));
				uvs.Add(new Vector2(mTempUVs[x2].x, mTempUVs[y].y));

				// Colours depend only on the row, so all three columns of a row share the same
				// vertical gradient.
				switch (y) {
					case 0:
						cols.Add(tlC);
						cols.Add(cLT);
						cols.Add(cLT);
						cols.Add(tlC);
						break;

					case 1:
						cols.Add(cLT);
						cols.Add(cLB);
						cols.Add(cLB);
						cols.Add(cLT);
						break;

					case 2:
						cols.Add(cLB);
						cols.Add(brC);
						cols.Add(brC);
						cols.Add(cLB);
						break;
				}
			}
		}
	}
}
