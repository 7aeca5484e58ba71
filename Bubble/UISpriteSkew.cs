/*
 * Draws the sprite's simple quad with each corner moved by its own offset, giving skewed or
 * trapezoid shapes while UVs and colour stay those of the plain quad.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("NGUI/UI/NGUI Sprite Skew")]
public class UISpriteSkew : UISprite {

    /// <summary>
    /// When set, the widget is marked changed every physics step so its geometry is rebuilt
    /// continuously, for example while offsets are being animated.
    /// </summary>
    public bool markAsChangesOnFixedUpdate = false;
    public Vector2 offsetBottomLeft = Vector2.zero;
    public Vector2 offsetTopLeft = Vector2.zero;
    public Vector2 offsetBottomRight = Vector2.zero;
    public Vector2 offsetTopRight = Vector2.zero;


    void FixedUpdate() {
        if (this.markAsChangesOnFixedUpdate) {
            MarkAsChanged();
        }
    }
    
    /// <summary>
    /// Only the simple fill is overridden, so other sprite types use the inherited drawing without
    /// offsets.
    /// </summary>
    protected override void SimpleFill(BetterList<Vector3> verts, BetterList<Vector2> uvs, BetterList<Color32> cols) {
        
        var drawingDimensions = this.drawingDimensions;
        var drawingUVs = this.drawingUVs;
        var drawingColor = this.drawingColor;

        // Corners go bottom-left, top-left, top-right, bottom-right to match the UV order below;
        // e.g. offsetTopRight of (10, 0) shifts only that corner 10 units right.
        verts.Add(new Vector3(
            drawingDimensions.x + offsetBottomLeft.x,
            drawingDimensions.y + offsetBottomLeft.y
            ));
        verts.Add(new Vector3(
            drawingDimensions.x + offsetTopLeft.x,
            drawingDimensions.w + offsetTopLeft.y
            ));
        verts.Add(new Vector3(
            drawingDimensions.z + offsetTopRight.x,
            drawingDimensions.w + offsetTopRight.y
            ));
        verts.Add(new Vector3(
            drawingDimensions.z + offsetBottomRight.x,
            drawingDimensions.y + offsetBottomRight.y
            ));

        uvs.Add(new Vector2(drawingUVs.x, drawingUVs.y));
        uvs.Add(new Vector2(drawingUVs.x, drawingUVs.w));
        uvs.Add(new Vector2(drawingUVs.z, drawingUVs.w));
        uvs.Add(new Vector2(drawingUVs.z, drawingUVs.y));

        cols.Add(drawingColor);
        cols.Add(drawingColor);
        cols.Add(drawingColor);
        cols.Add(drawingColor);
    }

}
