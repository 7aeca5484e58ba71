/*
 * Keeps a UI transform uniformly scaled, so that a chosen virtual height maps onto the parent
 * UIRoot's active height, using settings that depend on screen size. Start finds the UIRoot and
 * picks one config from configCollection by the physical screen diagonal. Update then recomputes
 * the scale every frame, in the editor too, and fires onScaleChange only when the value changes.
 * GetVirtualHeight derives the target height from the chosen config: pixel-perfect from a clamped
 * screen height, or from a manual design resolution and fit flags.
 */
using UnityEngine;
using Garravel;

namespace Garravel
{ 
	/// <summary>
	/// Settings for one screen-size band; selection in ScaleManager assumes configCollection is
	/// sorted by ascending minScreenDiagonalInInch.
	/// </summary>
	[System.Serializable]
	public class ScaleManagerSingleConfig
	{
		// Due to serialization we have to declare it as a serializable in 2nd, non-monobehaviour class
		public UIRoot.Scaling scalingStyle;
		public int manualWidth;
		public int manualHeight;
		public int manualPortraitWidth;
		public int manualPortraitHeight;
		public int minHeight;
		public int maxHeight;
		public bool fitWidth;
		public bool fitHeight;
		public bool fitPortraitWidth;
		public bool fitPortraitHeight;
		public bool shrinkPortraitUI;
		public bool adjustByDPI;
		public bool differentSettingsForPortrait;
		/// <summary>
		/// Lower bound of the band; it is never read for the first config, which is the fallback.
		/// </summary>
		public float minScreenDiagonalInInch;
	}

	[ExecuteInEditMode]
	public class ScaleManager : MonoBehaviour
	{
		[HideInInspector]
		public System.Collections.Generic.List<ScaleManagerSingleConfig> configCollection;

		/// <summary>
		/// Invoked from Update only on frames where the scale actually changes.
		/// </summary>
		public System.Action onScaleChange;

		private ScaleManagerSingleConfig config;

		private Transform myTransform;
		private UIRoot root;

		private void Start()
		{
			myTransform = transform;
			root = NGUITools.FindInParents<UIRoot>(myTransform);

			// With no configs, config stays null and Update skips scaling.
			if (configCollection == null || configCollection.Count < 1)
			{
				return;
			}

			// Calculate current screen diag
			float currentScreenDiag = ScreenUtils.GetScreenDiagonalInInch();

			// Select proper config based on screen diag
			ScaleManagerSingleConfig proper = configCollection[0];
			// Moves forward while each config's minimum fits the screen and stops at the first
			// that does not; e.g. minimums 0, 7 and 10 on an 8-inch screen pick the second config.
			for (int i = 1, iMax = configCollection.Count; i < iMax; ++i)
			{
				ScaleManagerSingleConfig current = configCollection[i];
				if (current.minScreenDiagonalInInch <= currentScreenDiag) // Match!
				{
					proper = current;
				}
				else
				{
					break;
				}
			}

			config = proper;

			// Instantly calculate and set scale
			Update();
		}

		private void Update()
		{
			if (config == null)
			{
				return;
			}

			int activeHeight = root.activeHeight;
			int virtualHeight = GetVirtualHeight();

			if (myTransform != null && activeHeight > 0 && virtualHeight > 0)
			{
				// e.g. an active height of 720 and a virtual height of 1440 give a uniform scale
				// of 0.5.
				float newScalar = (float)activeHeight / virtualHeight;

				var currentScale = myTransform.localScale;

				// Check if we should trigger onScaleChange
				if (Mathf.Abs(currentScale.x - newScalar) > float.Epsilon ||
				    Mathf.Abs(currentScale.y - newScalar) > float.Epsilon ||
				    Mathf.Abs(currentScale.z - newScalar) > float.Epsilon)
				{
					myTransform.localScale = new Vector3(newScalar, newScalar, newScalar);

					if (onScaleChange != null)
					{
						onScaleChange();
					}
				}
			}
		}

		int GetVirtualHeight()
		{
			// This hardcoded behaviour (with entire GetVirtualHeight method) is an exact copy of original UIRoot (Per pixel perfect UI), with some modifications
			if (config.scalingStyle == UIRoot.Scaling.PixelPerfect)
			{
				Vector2 screenDims = NGUITools.screenSize;
				float aspectRatio = screenDims.x / screenDims.y;

				// Only the height is clamped to minHeight..maxHeight; the width follows the aspect
				// and matters only for the portrait test below.
				if (screenDims.y < config.minHeight)
				{
					screenDims.y = config.minHeight;
					screenDims.x = screenDims.y * aspectRatio;
				}
				else if (screenDims.y > config.maxHeight)
				{
					screenDims.y = config.maxHeight;
					screenDims.x = screenDims.y * aspectRatio;
				}
				
				// With shrinkPortraitUI in portrait, the aspect is below 1, so dividing raises the
				// height; e.g. 1920 at aspect 0.5625 gives about 3413, which makes the UI smaller.
				int height = Mathf.RoundToInt(config.shrinkPortraitUI && screenDims.y > screenDims.x ? screenDims.y / aspectRatio : screenDims.y);
				return config.adjustByDPI ? NGUIMath.AdjustByDPI(height) : height;
			}

			var fitWidth = (config.differentSettingsForPortrait && ScreenUtils.IsScreenInPortrait) ? config.fitPortraitWidth : config.fitWidth;
			var fitHeight = (config.differentSettingsForPortrait && ScreenUtils.IsScreenInPortrait) ? config.fitPortraitHeight : config.fitHeight;

			// Height-only fitting returns the design height whatever the screen's aspect.
			if (fitHeight == true && fitWidth == false)
			{
				return config.manualHeight;
			}

			Vector2 screenSize = NGUITools.screenSize;
			float aspect = screenSize.x / screenSize.y;
			float wantedAspect = (float)config.manualWidth / config.manualHeight;

			// Fitting both uses the width-derived height when the design is wider than the screen;
			// e.g. a 1280x720 design (1.78) on a 4:3 screen (1.33) gives 1280 / 1.33, about 960.
			if (fitWidth && fitHeight)
			{
				return wantedAspect > aspect ? Mathf.RoundToInt(config.manualWidth / aspect) : config.manualHeight;
			}
			if (fitWidth)
			{
				return Mathf.RoundToInt(config.manualWidth / aspect);
			}
			// With neither flag, the width-derived height is used only when the screen is wider
			// than the design; otherwise it is the design height.
			return wantedAspect < aspect ? Mathf.RoundToInt(config.manualWidth / aspect) : config.manualHeight;
		}
	}
}
