/*
 * Mirrors a GameObject for right-to-left cultures and restores it for left-to-right ones, driven
 * by culture-change notifications from the localisation manager. Awake snapshots the local
 * position, rotation and scale, the widget pivot and the dynamic-font alignment once, and the
 * flips below are computed from those snapshots, so repeated culture changes do not pile up. Start
 * performs the first application, so it runs after other scripts' Awake calls. Each later OnEnable
 * subscribes to culture changes and reapplies the current culture. Each kind of flip is opted into
 * separately through the public flags.
 */
using UnityEngine;
using Quaravel.Localisation;
using Garravel;

namespace Bubble
{
	public class RightToLeftSupport : MonoBehaviour 
	{
		/// <summary>
		/// Under RTL the local X position is negated; under LTR it is restored from the snapshot.
		/// </summary>
		public bool flipPosition;
		public bool flipRotation;
		public bool flipScale;
		/// <summary>
		/// Mirrors the NGUI widget pivot left/right; alsoFlipPivotPosition then puts localPosition
		/// back to the snapshot after the pivot change.
		/// </summary>
		public bool flipNGUIWidgetPivot;
		public bool alsoFlipPivotPosition;	
		public bool flipDynamicFontAlignment;
		
		private Transform myTransform;
		private UIWidget myWidget;
		private DynamicFont myDynamicFont;

		/// <summary>
		/// Values captured in Awake are treated as the left-to-right state: the LTR branch restores
		/// them and the RTL branch mirrors them.
		/// </summary>
		private Vector3 orgPosition;
		private Quaternion orgRotation;
		private Vector3 orgScale;
		private UIWidget.Pivot orgWidgetPivot;
		private TextAlignment orgDynamicFontAlignment;

		/// <summary>
		/// OnEnable runs before Start on the first activation, so this flag keeps that first
		/// OnEnable from applying the culture and leaves the first application to Start.
		/// </summary>
		private bool started = false;
		
		void Awake()
		{
			CacheReferences();
		}
		
		void Start()
		{
			// This is needed to run OnCultureInfoChanged after every other Awake() call on other scripts
			started = true;
			var mgr = LocalisationManager.Instance;
			if (mgr != null)
			{
				OnCultureInfoChanged(mgr.CurrentlyLoadedCulture);
			}
		}
		
		// Performance optimization
		// Get transform only once at the beginning.
		private void CacheReferences()
		{					
			myTransform = transform;
			myWidget = GetComponent<UIWidget>();
			myDynamicFont = GetComponent<DynamicFont>();
			
			orgPosition = myTransform.localPosition;
			orgRotation = myTransform.localRotation;
			orgScale = myTransform.localScale;

			// Pivot and alignment are captured only if the components exist, and
			// OnCultureInfoChanged checks the same references, so the matching flags do nothing
			// without them.
			if (myWidget)
			{
				orgWidgetPivot = myWidget.pivot;
			}
			
			if (myDynamicFont)
			{
				orgDynamicFontAlignment = myDynamicFont.Alignment;
			}
		}
		
		void OnEnable()
		{
			// Each enable subscribes and OnDisable unsubscribes, so there is one registration
			// while the component is active.
			this.RegisterCultureChangedEvent(OnCultureInfoChanged, LocalisationManager.Priority.Low);
			
			var mgr = LocalisationManager.Instance;
			if (mgr != null && started)
			{
				OnCultureInfoChanged(mgr.CurrentlyLoadedCulture);
			}
		}
		
		void OnDisable()
		{
			this.UnregisterCultureChangedEvent(OnCultureInfoChanged);
		}
		
		void OnCultureInfoChanged(QuaravelCultureInfo cultureInfo)
		{
			// A null culture leaves the object exactly as it currently is.
			if (cultureInfo == null)
			{
				return;
			}

			if (cultureInfo.IsRightToLeft) // RTL, Okay we'll go the Arabic way.
			{
				if (flipNGUIWidgetPivot && myWidget) // The only working (but not really perfect) way is to flip the pivot point.
				{
					// The pivot is reset to the original and the position restored before the
					// mirrored pivot is set, so the flip starts from the authored state and not
					// from an earlier flipped one.
					var flippedPivot = GetFlippedPivot(orgWidgetPivot);

					myWidget.pivot = orgWidgetPivot; 
					myTransform.localPosition = orgPosition; // Magic! This is the only way to make the flip work!
					myWidget.pivot = flippedPivot;

					if (alsoFlipPivotPosition) // When flipped, also move the position?
					{
						myTransform.localPosition = orgPosition;
					}

					// Here X is negated from the current position, which is orgPosition when
					// alsoFlipPivotPosition is set; e.g. orgPosition.x = 120 ends at -120.
					if (flipPosition) // Flip the X coordinate
					{
						Vector3 temp = myTransform.localPosition;
						myTransform.localPosition = new Vector3(-temp.x, temp.y, temp.z);
					}
				}
				else
				{
					if (flipPosition) // Flip the X cordinate
					{
						myTransform.localPosition = new Vector3(-orgPosition.x, orgPosition.y, orgPosition.z);
					}
				}

				if (flipDynamicFontAlignment && myDynamicFont)
				{
					myDynamicFont.Alignment = GetFlippedAlingment(orgDynamicFontAlignment);
				}

				if (flipRotation)
				{
					// Straightforward, simply flip the object around it's own Y-axis
					myTransform.localRotation = orgRotation * Quaternion.Euler(0.0f, 180.0f, 0.0f);
				}

				if (flipScale)
				{
					// A negative X scale mirrors the object and its children; e.g. (1, 1, 1)
					// becomes (-1, 1, 1).
					myTransform.localScale = new Vector3(-orgScale.x, orgScale.y, orgScale.z);
				}
			}
			else // LTR
			{
				// Restore original values
				if (flipNGUIWidgetPivot && myWidget)
				{
					// Same order as the RTL branch: pivot first, then position, so the widget
					// lands back at its authored place.
					myWidget.pivot = orgWidgetPivot;
					myTransform.localPosition = orgPosition;
				}

				if (flipPosition)
				{
					myTransform.localPosition = orgPosition;
				}

				if (flipDynamicFontAlignment && myDynamicFont)
				{
					myDynamicFont.Alignment = orgDynamicFontAlignment;
				}

				if (flipRotation)
				{
					myTransform.localRotation = orgRotation;
				}

				if (flipScale)
				{
					myTransform.localScale = orgScale;
				}
			}
		}

		/// <summary>
		/// Swaps left and right pivots at the same vertical level; any other value, such as Top,
		/// Center or Bottom, is returned unchanged.
		/// </summary>
		private static UIWidget.Pivot GetFlippedPivot(UIWidget.Pivot pivot)
		{
			switch (pivot)
			{
				case UIWidget.Pivot.BottomLeft:
					return UIWidget.Pivot.BottomRight;
				case UIWidget.Pivot.TopLeft:
					return UIWidget.Pivot.TopRight;
				case UIWidget.Pivot.Left:
					return UIWidget.Pivot.Right;
				case UIWidget.Pivot.BottomRight:
					return UIWidget.Pivot.BottomLeft;
				case UIWidget.Pivot.TopRight:
					return UIWidget.Pivot.TopLeft;
				case UIWidget.Pivot.Right:
					return UIWidget.Pivot.Left;
				default:
					return pivot;
			}
		}

		/// <summary>
		/// Swaps Left and Right; Center and any other value pass through unchanged.
		/// </summary>
		private static TextAlignment GetFlippedAlingment(TextAlignment alignment)
		{
			switch (alignment)
			{
				case TextAlignment.Left:
					return TextAlignment.Right;
				case TextAlignment.Right:
					return TextAlignment.Left;
				default:
					return alignment;
			}
		}
	}
}
