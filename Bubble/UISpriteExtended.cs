using UnityEngine;

/// <summary>
/// Simple sprite widget. A textured quad with its dimensions set by the sprite size, while its texture coordinates are defined by the sprite in the atlas.
/// </summary>

public class UISpriteExtended : UISprite {
    //variables for controlling how a sprite is resized
    [SerializeField,HideInInspector] public int wantedWidth = 0; // the final width the sprite will have
    [SerializeField,HideInInspector] public int wantedHeight = 0; // the final height the sprite will have
    [SerializeField,HideInInspector] public bool scaleToFill; // if no copy-stretch cropping shall occur to fill whole wanted / possible space (or empty space might remain)
    [SerializeField,HideInInspector] public bool scaleIfSmaller; // if this sprite should get scaled to fit wanted bounds if its too small
    [SerializeField,HideInInspector] public bool scaleIfBigger; // if this sprite should get scaled to fit wanted bounds if its bigger than wanted -- it just gets scaled to its aspect ratio (depending on wantedWidth!)


    /// <summary>
	/// Adjust the widget's dimensions to be pixel-perfect.
	/// </summary>

	public override void MakePixelPerfect () {
		// Native size is set first; the fitting below starts from that pixel-perfect size.
		base.MakePixelPerfect();

		// Fitting needs a positive wanted size and at least one of the scaling flags.
		if ((!this.scaleIfBigger && !this.scaleIfSmaller) || this.wantedWidth < 1 || this.wantedHeight < 1)
				return;

		float actualWidth = this.width;
		float actualHeight = this.height;

		if (actualWidth < 1 || actualHeight < 1)
			return;

		float wantedWidth = this.wantedWidth;
		float wantedHeight = this.wantedHeight;

		bool tooBig = actualWidth > wantedWidth || actualHeight > wantedHeight;
		// Too small means smaller on both axes; too big means larger on either axis.
		bool tooSmall = actualWidth < wantedWidth && actualHeight < wantedHeight;

        if ((tooBig && this.scaleIfBigger) || (tooSmall && this.scaleIfSmaller) ) {
            // Width is tried first. Example: 200x100 into 100x100 gives scale 0.5 and height 50;
            // without scaleToFill that fits, with it the height falls short so scale becomes 1.0,
            // giving 200x100.
            float wantedScale = wantedWidth / actualWidth;
            float wantedScaledHeight = actualHeight * wantedScale;

            // scaleToFill picks the larger scale so the wanted box is covered; otherwise the
            // smaller so it fits inside, keeping aspect either way.
            if ( (this.scaleToFill && wantedScaledHeight < wantedHeight) || (!this.scaleToFill && wantedScaledHeight > wantedHeight)) {
                wantedScale = wantedHeight / actualHeight;
            }
            int finalWidth = Mathf.RoundToInt(actualWidth * wantedScale);
            int finalHeight = Mathf.RoundToInt(actualHeight * wantedScale);


            this.SetDimensions(finalWidth, finalHeight);
        }
	}
}
