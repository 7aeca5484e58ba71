/*
 * Shows a list of language buttons, moves a highlight onto the button of the loaded language, and
 * scrolls the list so that button is visible. Awake maps each button's UIButtonEvt argument (a
 * language code) to its transform and picks a fallback button. While enabled, the popup closes as
 * soon as a "changeLanguage" event arrives and moves the highlight whenever
 * "languageDidChangeEvent" fires.
 */
using Garravel;
using Quaravel.Localisation;
using System.Collections.Generic;
using UnityEngine;

namespace CaldaDex.Popups
{
	public class LanguageSelectPopup : Match3Popup 
	{
		//===============
		// Public fields
		//===============
		
		[NotEmptyReference]
		public UIButton closeButton;

		[NotEmptyReference]
		public Transform highlight;

		[NotEmptyReference]
		public Transform buttonsContainer;

		[NotEmptyReference]
		public UIScrollViewExtended scrollView;
		
		//================
		// Private Fields
		//================

		private Transform defaultButton;

		/// <summary>
		/// Keyed by the language code stored as each button's UIButtonEvt argument.
		/// </summary>
		private Dictionary<string, Transform> buttons = new Dictionary<string, Transform>();
		
		// Checking whether we've executed Start already.
		private bool started;

		//===============
		// Unity calls
		//===============
		protected override void Awake()
		{
			base.Awake();

			foreach(Transform button in buttonsContainer)
			{
				UIButtonEvt buttonEvt = button.GetComponentAndWarnIfMissing<UIButtonEvt>();
				if(buttonEvt)
				{
					// Dictionary.Add throws if two buttons carry the same argument, so every
					// language code in the container must be unique.
					buttons.Add(buttonEvt.argument, button);
				}
			}

			// The "en" button is the fallback; if there is none, an arbitrary button is used.
			buttons.TryGetValue("en", out defaultButton);
			if(defaultButton == null)
			{
				defaultButton = buttons.GetAnyPair().Value;
			}
		}

		protected override void Start()
		{
			// Unity runs the first OnEnable before Start, so the first scroll happens here and the
			// flag lets later enables scroll on their own.
			started = true;

			base.Start();
			ScrollToActiveButton();
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			if(closeButton)
				EventDelegate.Add(closeButton.onClick, OnCloseClick);

			EvtBase<EvtDelegate<string>>.Register("changeLanguage", OnLanguageSelected);
			Evt.Register("languageDidChangeEvent", UpdateView);

			UpdateView();

			if(started)
			{
				ScrollToActiveButton();
			}
		}

		protected override void OnDisable()
		{
			if(closeButton)
				EventDelegate.Remove(closeButton.onClick, OnCloseClick);

			EvtBase<EvtDelegate<string>>.Unregister("changeLanguage", OnLanguageSelected);
			Evt.Unregister("languageDidChangeEvent", UpdateView);

			base.OnDisable();
		}
		
		//===============
		// Private code
		//===============

		void OnLanguageSelected(string language)
		{
			// Selecting a language only closes the popup; the highlight moves later through
			// languageDidChangeEvent.
			Close();
		}
		
		protected override void OnEscapeButton()
		{
			OnCloseClick();
		}
		
		//===============
		// Private methods
		//===============

		private void OnCloseClick()
		{
			Close();
		}

		/// <summary>
		/// Moves the highlight only; ScrollToActiveButton handles scrolling.
		/// </summary>
		private void UpdateView()
		{
			Transform activeButton = GetActiveButton();
			if(activeButton != null)
			{
				highlight.position = activeButton.position;
			}
		}

		private void ScrollToActiveButton()
		{
			Transform activeButton = GetActiveButton();
			if(activeButton == null)
			{
				return;
			}

			UIPanel panel = scrollView.panel;
			if(panel == null)
			{
				panel = scrollView.GetComponent<UIPanel>();
			}

			Transform panelTransform = scrollView.transform;
			Vector4 clipRect = panel.finalClipRegion;
			Bounds buttonBounds = activeButton.CalculateAbsoluteWidgetBounds();

			Vector2 buttonMin = panelTransform.InverseTransformPoint(buttonBounds.min);
			Vector2 buttonMax = panelTransform.InverseTransformPoint(buttonBounds.max);
			Vector2 buttonCenter = (buttonMin + buttonMax) * 0.5f;
			Vector2 buttonExtendsFull = buttonMax - buttonMin;
			
			// Half the spare room in the clip region gives how far the button centre may sit from
			// the clip centre and still be fully visible: clip width 400, button width 100 gives
			// 150, so a button centred at x 300 is clamped to 150 and delta.x is -150; a button
			// wider than the clip gets 0 and is centred.
			float scrollBorderX = (Mathf.Max(0f, clipRect.z - buttonExtendsFull.x)) * 0.5f;
			float scrollBorderY = (Mathf.Max(0f, clipRect.w - buttonExtendsFull.y)) * 0.5f;

			Vector2 minClipRegionCenter = new Vector2(clipRect.x - scrollBorderX, clipRect.y - scrollBorderY);
			Vector2 maxClipRegionCenter = new Vector2(clipRect.x + scrollBorderX, clipRect.y + scrollBorderY);
			
			Vector2 clampedButtonCenter = MathUtils.Clamp(buttonCenter, minClipRegionCenter, maxClipRegionCenter);

			Vector2 delta = clampedButtonCenter - buttonCenter;

			// We must manually zero any movement that isn't allowed.
			if(!scrollView.CanMoveHorizontallyIfMovementEnabled)
			{
				delta.x = 0;
			}
			if(!scrollView.CanMoveVerticallyIfMovementEnabled)
			{
				delta.y = 0;
			}

			// Moves only when needed, then keeps the content inside the scroll view bounds, which
			// may leave the button only partly in view near the list ends.
			if(delta.x != 0 || delta.y != 0)
			{
				scrollView.MoveRelative(delta);
				scrollView.RestrictWithinBounds(true);
			}
		}

		private Transform GetActiveButton()
		{
			QuaravelCultureInfo culture = LocalisationManager.Instance.CurrentlyLoadedCulture;
			string languageCode = culture.LanguageCode;
			if(!string.IsNullOrEmpty(languageCode))
			{
				Transform activeButton = null;
				if(buttons.TryGetValue(languageCode, out activeButton))
				{
					return activeButton;
				}
				else 
				{
					Debug.LogError(string.Format("Language code '{0}' is not supported.", languageCode));
				}
			}
			else
			{
				Debug.LogError("Language code is null or empty.");
			}

			// An empty or unknown language code is logged and falls back to the default button
			// chosen in Awake.
			return defaultButton;
		}
	}
}
