/*
 * Draws a filled sprite as one quad covering only the overlap of two fills measured from opposite
 * ends. For horizontal and vertical directions the first amount sets one edge from one end and
 * fillAmount2 sets the other edge from the far end, with UVs cropped the same way; other fill
 * directions draw the full quad.
 */
using UnityEngine;

/// <summary>
/// Simple filled sprite.
/// </summary>

[AddComponentMenu("NGUI/UI/NGUI Sprite Filled Twice")]
[ExecuteInEditMode]
public class UISpriteFilledTwice : UISprite {
	/// <summary>
	/// Clamps to 0..1 and sets mChanged only when the stored value actually differs.
	/// </summary>
	public float fillAmount2 { get { return mFillAmount2; } set { var val = Mathf.Clamp01(value); if (mFillAmount2 != val) { mFillAmount2 = val; mChanged = true; } } }

	[Range(0f, 1f)][HideInInspector][SerializeField] protected float mFillAmount2 = 1.0f;

	protected override void FilledFill(BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols) {
		// When the two amounts sum to 1.001 or less their spans do not overlap and nothing is
		// drawn; e.g. 0.6 and 0.5 on a width of 100 draw the band from 50 to 60.
		if (this.mFillAmount+this.mFillAmount2 <= 1.001f) return;

		var dimensions = drawingDimensions;
		var uvs2 = drawingUVs;
		var color = drawingColor;

		if (mFillDirection == FillDirection.Horizontal || mFillDirection == FillDirection.Vertical) {
			// Copies of the original rectangle are needed because the first edge is overwritten
			// before the second edge is computed from the full extent.
			var tmpDimension = dimensions;
			var tmpUVs = uvs2;

			if (mFillDirection == FillDirection.Horizontal)
			{
				float xs = (uvs2.z - uvs2.x) * mFillAmount;
				float xs2 = (uvs2.z - uvs2.x) * mFillAmount2;
				// Inverting swaps the ends: the first amount then measures from the right or top
				// and fillAmount2 from the left or bottom.
				if (mInvert)
				{
					dimensions.x = dimensions.z - (dimensions.z - dimensions.x) * mFillAmount;
					uvs2.x = uvs2.z - xs;
					dimensions.z = tmpDimension.x + (tmpDimension.z - tmpDimension.x) * mFillAmount2;
					uvs2.z = tmpUVs.x + xs2;
				}
				else
				{
					dimensions.z = dimensions.x + (dimensions.z - dimensions.x) * mFillAmount;
					uvs2.z = uvs2.x + xs;
					dimensions.x = tmpDimension.z - (tmpDimension.z - tmpDimension.x) * mFillAmount2;
					uvs2.x = tmpUVs.z - xs2;
				}
			}
			else if (mFillDirection == FillDirection.Vertical)
			{
				float ys = (uvs2.w - uvs2.y) * mFillAmount;
				float ys2 = (uvs2.w - uvs2.y) * mFillAmount2;
				if (mInvert)
				{
					dimensions.y = dimensions.w - (dimensions.w - dimensions.y) * mFillAmount;
					uvs2.y = uvs2.w - ys;
					dimensions.w = tmpDimension.y + (tmpDimension.w - tmpDimension.y) * mFillAmount2;
					uvs2.w = tmpUVs.y + ys2;
				}
				else
				{
					dimensions.w = dimensions.y + (dimensions.w - dimensions.y) * mFillAmount;
					uvs2.w = uvs2.y + ys;
					dimensions.y = tmpDimension.w - (tmpDimension.w - tmpDimension.y) * mFillAmount2;
					uvs2.y = tmpUVs.w - ys2;
				}
			}
		}

		mTempPos[0] = new Vector2(dimensions.x, dimensions.y);
		mTempPos[1] = new Vector2(dimensions.x, dimensions.w);
		mTempPos[2] = new Vector2(dimensions.z, dimensions.w);
		mTempPos[3] = new Vector2(dimensions.z, dimensions.y);

		mTempUVs[0] = new Vector2(uvs2.x, uvs2.y);
		mTempUVs[1] = new Vector2(uvs2.x, uvs2.w);
		mTempUVs[2] = new Vector2(uvs2.z, uvs2.w);
		mTempUVs[3] = new Vector2(uvs2.z, uvs2.y);

		for (int i = 0; i < 4; ++i)
		{
			verts.Add(mTempPos[i]);
			uvs.Add(mTempUVs[i]);
			cols.Add(color);
		}
	}
}
