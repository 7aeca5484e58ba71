/*
 * Drives a sibling UI Text from a localisation key. In play mode it subscribes to culture changes
 * in Awake. It localises the stored key in Start and again on every culture change. Localise
 * resolves the key, with optional format arguments, and picks a font override from
 * LocalisedTextFontSettings using the entry index and the current culture. It then hands the
 * result to Refresh, which writes the text (wrapped when the label wraps) and the alignment.
 * Outside play mode the value is built from the key itself, and the component's alignment is left
 * as set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quaravel.Localisation
{
	[DisallowMultipleComponent]
	[RequireComponent(typeof(Text))]
	[ExecuteInEditMode]
	public class LocalisedText : MonoBehaviour
	{
		[SerializeField]
		private string						_localisedKey = string.Empty;
		[SerializeField]
		private LocalisedValueData			_localisedValue;
		[SerializeField]
		private object[]					_localisedArguments;
		/// <summary>
		/// Baseline for RTL mirroring. CalculateTextAlignment always flips from this stored value,
		/// never from the current alignment, so repeated refreshes under an RTL culture do not flip
		/// it back and forth.
		/// </summary>
		[SerializeField]
		private TextAnchor					_originalAlignment;
		[SerializeField]
		private bool						_flipHorizontalAlignmentOnRTL = true;
		[SerializeField]
		private int							_fontSettingsEntry;
		[SerializeField]
		private bool						_useFontOverride = true;

		private Text						_text;
		private Font 						_currentFont;

		#region Unity methods.
		
		private void Awake()
		{
			// This must be captured before any play-mode Refresh, because Refresh overwrites the
			// component's alignment with a value derived from it.
			_originalAlignment = TextComponent.alignment;

			// NOTE: Only want to do this in play mode.
			if(Application.isPlaying)
			{
				// Paired with the unregister in OnDestroy, which is also guarded by play mode.
				this.RegisterCultureChangedEvent(OnCultureChanged, LocalisationManager.Priority.Low);
			}
		}

		private void OnDestroy()
		{
			if (Application.isPlaying)
			{
				this.UnregisterCultureChangedEvent (OnCultureChanged);
			}
		}

		private void Start()
		{
			if(Application.isPlaying)
			{
				if(!string.IsNullOrEmpty(_localisedKey))
				{ 
					Localise(_localisedKey,_localisedArguments);
				}
			}
		}

		#endregion

		#region Events

		private void OnCultureChanged(QuaravelCultureInfo pNewCulture)
		{
			Localise(_localisedKey, _localisedArguments);
		}

		#endregion

		#region Public variables

		public string LocalisedKey
		{
			get{ return _localisedKey; }
			set
			{
				_localisedKey = value;
				// The stored arguments are discarded here, so a parameterised string set through
				// this property loses its earlier arguments.
				Localise(_localisedKey, null);
			}
		}

		public string RenderedText
		{
			get
			{
				if(TextComponent != null)
				{
					return TextComponent.text;
				}

				return null;
			}
		}
		
		public bool FlipHorizontalAlignmentOnRTL
		{
			get { return _flipHorizontalAlignmentOnRTL; }
			set
			{
				_flipHorizontalAlignmentOnRTL = value;
				// Reapplies the alignment using the last resolved value and font, without looking
				// the key up again.
				Refresh(_localisedValue, _currentFont);
			}
		}

		public int SelectedFontEntry
		{
			get { return _fontSettingsEntry; }
			set 
			{
				_fontSettingsEntry = value;
				Localise(_localisedKey, _localisedArguments);
			}
		}

		public bool UseFontOverride
		{
			get { return _useFontOverride; }
			set
			{
				// The setter does not refresh; the new value takes effect on the next Localise
				// call.
				_useFontOverride = value;
			}
		}

		#endregion

		#region Private variables

		private Text TextComponent
		{
			get
			{
				if (_text == null)
				{
					_text = this.GetComponent<Text>();
				}
				return _text;
			}
		}

		#endregion
		
		#region Public methods

		/// <summary>
		/// This means make me localised with a given key (a.k.a just localise me please), the pKey is the key that I'm after the 
		/// value to. For regular strings, pArgs is null. However, for strings that are parameterised (i.e have holes marked by {0}) 
		/// pArgs needs to be filled with the values that need to go into these holes.
		/// </summary>
		/// <param name="pKey">P key.</param>
		/// <param name="pArgs">P arguments.</param>
		public void Localise(string pKey, params object[] pArgs)
		{
			_localisedArguments = pArgs;
			_localisedKey = pKey;

			Font fontOverride = null;

			if (!string.IsNullOrEmpty (_localisedKey))
			{
				if (Application.isPlaying)
				{
					// An empty argument array takes the plain lookup, so Localise(key) and
					// Localise(key, null) behave the same.
					if (_localisedArguments == null || _localisedArguments.Length == 0)
					{
						_localisedValue = _localisedKey.Localise ();
					}
					else
					{
						_localisedValue = _localisedKey.Localise (pArgs);
					}


					// A font override is only chosen in play mode with a non-empty key. In every
					// other case fontOverride stays null and Refresh keeps the current font.
					if (_useFontOverride && LocalisedTextFontSettings.Instance != null)
					{
						var currentCulture = LocalisationManager.Instance.CurrentlyLoadedCulture;
						var fontEntry =		 LocalisedTextFontSettings.Instance.GetEntry (_fontSettingsEntry);

						if (fontEntry != null)
						{
							fontOverride = fontEntry.GetSupportedFont (currentCulture);
						}
					}
				}
				else
				{
					_localisedValue = new LocalisedValueData (_localisedKey);
				}
			}
			else
			{
				// An empty key renders this placeholder, not blank text.
				_localisedValue = new LocalisedValueData ("NULL OR EMPTY KEY!");
			}

			Refresh (_localisedValue, fontOverride);
		}
		
		public void Refresh(LocalisedValueData pLocalisedDataToRender, Font pFont)
		{
			// A null font leaves both the Text font and _currentFont as they were, so a failed
			// lookup keeps the previous override.
			if (pFont != null)
			{
				_currentFont = pFont;
				TextComponent.font = _currentFont;
			}

			LocalisedValueData localisedDataToConvert  = pLocalisedDataToRender;
			
			// If we're updating - just use the last set of localised data we had.
			if (localisedDataToConvert == null 
			    &&_localisedValue != null)
			{
				localisedDataToConvert = _localisedValue; 
			}
			
			// Outside play mode the alignment set on the component is kept, so editing in the
			// Inspector is not overridden.
			TextAnchor textAlignmentToUse = Application.isPlaying ? 
												CalculateTextAlignment() : 
												TextComponent.alignment;

			string stringToWrite = string.Empty;
			
			// Now convert string to wrapped string and assign
			if(LocalisationManager.HasInstance)
			{
				// Wraps against the label's rect width only when horizontal overflow is Wrap. When
				// the manager has no instance, the text is set to an empty string.
				if (TextComponent.horizontalOverflow == HorizontalWrapMode.Wrap)
				{
					stringToWrite = localisedDataToConvert.WordWrap (_text);
				}
				else
				{
					stringToWrite = localisedDataToConvert;
				}
			}
			
			TextComponent.alignment = textAlignmentToUse;
			TextComponent.text = stringToWrite;
		}
		
		#endregion

		#region Private methods

		private TextAnchor CalculateTextAlignment()
		{
			TextAnchor alignmentToReturn = _originalAlignment;
			
			// Only the six left and right anchors swap; the centre anchors come back unchanged.
			// For example, MiddleLeft under a right-to-left culture becomes MiddleRight, while
			// MiddleCenter stays MiddleCenter.
			if (_flipHorizontalAlignmentOnRTL && 
			    LocalisationManager.HasInstance && LocalisationManager.Instance.CurrentlyLoadedCulture.IsRightToLeft )
			{
				switch (_originalAlignment)
				{
				case TextAnchor.LowerLeft:
				{
					alignmentToReturn = TextAnchor.LowerRight;
					break;
				}
				case TextAnchor.LowerRight:
				{
					alignmentToReturn = TextAnchor.LowerLeft;
					break;
				}
				case TextAnchor.MiddleLeft:
				{
					alignmentToReturn = TextAnchor.MiddleRight;
					break;
				}
				case TextAnchor.MiddleRight:
				{
					alignmentToReturn = TextAnchor.MiddleLeft;
					break;
				}
				case TextAnchor.UpperLeft:
				{
					alignmentToReturn = TextAnchor.UpperRight;
					break;
				}
				case TextAnchor.UpperRight:
				{
					alignmentToReturn = TextAnchor.UpperLeft;
					break;
				}
				}                
			}
			
			return alignmentToReturn;
		}
		#endregion
	}
}
