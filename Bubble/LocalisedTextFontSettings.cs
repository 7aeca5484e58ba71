/*
 * Picks a font for a text style and a language. Instance loads the settings asset on first use,
 * and GetEntry then selects a FontSetting by index, returning null when the index is out of range.
 * GetSupportedFont walks that setting's FontEntries in list order and returns the font of the
 * first entry whose language list holds the code. When no entry holds it, FinalFont is returned.
 * Language codes are compared case-insensitively by lowercasing both sides.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Quaravel.Localisation;

/// <summary>
/// Loaded from Resources at "Quaravel/LocalisedTextFontSettings" and cached after the first
/// successful load. A failed load is retried on the next access.
/// </summary>
public class LocalisedTextFontSettings : ScriptableObject
{
	[Serializable]
	public class FontSetting
	{
		public string			Name;

		[Header("If all else fails - this font will be used")]
		public Font 			FinalFont;

		[Header("List of all font entries")]
		public List<FontEntry>	FontEntries = new List<FontEntry>();

		public Font GetSupportedFont(QuaravelCultureInfo pCultureInfo)
		{
			// A null culture or an empty code returns null rather than FinalFont, so the caller
			// gets no font at all instead of the fallback.
			if (pCultureInfo == null)
			{
				return null;
			}
		
			return GetSupportedFont (pCultureInfo.LanguageCode);
		}

		public Font GetSupportedFont(string pLanguageCode)
		{
			if (string.IsNullOrEmpty (pLanguageCode))
			{
				return null;
			}

			FontEntry selectedEntry = null;

			// The first match wins, so list order sets priority: if "en" sits in entries 0 and 2,
			// entry 0's font is used.
			for (int i = 0; i < FontEntries.Count; i++)
			{
				if (FontEntries[i].IsLanguageSupported (pLanguageCode))
				{
					selectedEntry = FontEntries[i];
					break;
				}
			}

			if (selectedEntry == null)
			{
				// Return the final font if the language is not supported in any of the stored entries.

				return FinalFont;
			}

			// A matching entry with no Font assigned returns null here, not FinalFont.
			return selectedEntry.Font;
		}
	}
	
	[Serializable]
	public class FontEntry
	{
		public Font 		Font;
		public List<string>	SupportedLanguages = new List<string> ();

		public bool IsLanguageSupported(string pLanguageCode)
		{
			if(string.IsNullOrEmpty(pLanguageCode) || 
				SupportedLanguages == null || 
				SupportedLanguages.Count == 0)
			{
				return false;
			}
		
			// Lowercasing both sides lets "EN" match a stored "en".
			var lowerString = pLanguageCode.ToLower ();

			for (int i = 0; i < SupportedLanguages.Count; i++)
			{
				if (SupportedLanguages[i].ToLower () == lowerString)
				{
					return true;
				}
			}

			return false;
		}
	}

	public List<FontSetting> FontSettings = new List<FontSetting>();

	public FontSetting GetEntry(int pEntryIndex)
	{
		// A negative or too-large index returns null instead of throwing, so callers must check
		// for null.
		if(FontSettings.Count == 0 || pEntryIndex < 0 || pEntryIndex >= FontSettings.Count)
		{
			return null;
		}

		return FontSettings[pEntryIndex];
	}

	private static LocalisedTextFontSettings _instance = null;

	public static LocalisedTextFontSettings Instance 
	{
		get
		{
			if(_instance != null)
			{
				return _instance;
			}

			_instance = Resources.Load ("Quaravel/LocalisedTextFontSettings", typeof(LocalisedTextFontSettings)) as LocalisedTextFontSettings;

			return _instance;
		}
	}

	
}
