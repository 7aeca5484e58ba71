/*
 * Overrides filled drawing so the fill amount crops both axes at once, giving one quad scaled in
 * width and height by the same fraction with UVs cropped to match. The fill direction picks which
 * horizontal edge stays fixed and the invert flag picks which vertical edge does.
 */
using UnityEngine;

/// <summary>
/// Simple filled sprite.
/// </summary>

[AddComponentMenu("NGUI/UI/NGUI Sprite Filled Double")]
[ExecuteInEditMode]
public class UISpriteFilledDouble : UISprite
{
    protected override void FilledFill (BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols) {
		// Below 0.001 no vertices are emitted at all.
		if (mFillAmount < 0.001f) return;

		var dimensions = drawingDimensions;
		var uvs2 = drawingUVs;
		var color = drawingColor;

		float xs = (uvs2.z - uvs2.x) * mFillAmount;
		//vertices
		if (mFillDirection == FillDirection.Horizontal) {
			// Horizontal keeps the right edge and pulls the left edge in; e.g. x 0, z 100 and fill
			// 0.25 give x 75, with the UV range cropped by the same share.
			dimensions.x = dimensions.z - (dimensions.z - dimensions.x) * mFillAmount;
			uvs2.x = uvs2.z - xs;
		} else {
			dimensions.z = dimensions.x + (dimensions.z - dimensions.x) * mFillAmount;
			uvs2.z = uvs2.x + xs;
		}

		float ys = (uvs2.w - uvs2.y) * mFillAmount;
        //vertices
        if (mInvert)
        {
            // Inverted keeps the top edge and raises the bottom; otherwise the bottom stays and
            // the top comes down.
            dimensions.y = dimensions.w - (dimensions.w - dimensions.y) * mFillAmount;
            uvs2.y = uvs2.w - ys;
        }
        else
        {
            dimensions.w = dimensions.y + (dimensions.w - dimensions.y) * mFillAmount;
            uvs2.w = uvs2.y + ys;
        }

        mTempPos[0] = new Vector2(dimensions.x, dimensions.y);
        mTempPos[1] = new Vector2(dimensions.x, dimensions.w);
        mTempPos[2] = new Vector2(dimensions.z, dimensions.w);
        mTempPos[3] = new Vector2(dimensions.z, dimensions.y);

        mTempUVs[0] = new Vector2(uvs2.x, uvs2.y);
        mTempUVs[1] = new Vector2(uvs2.x, uvs2.w);
        mTempUVs[2] = new Vector2(uvs2.z, uvs2.w);
        mTempUVs[3] = new Vector2(uvs2.z, uvs2.y);

        for (int i = 0; i < 4; i++)
        {
            verts.Add(mTempPos[i]);
            uvs.Add(mTempUVs[i]);
            cols.Add(color);
        }
    }
}
