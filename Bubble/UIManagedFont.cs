using System;
using System.Collections.Generic;
using Quaravel.Localisation;
using UnityEngine;

namespace QuaravelPrivate
{
	/// <summary>
	/// NGUI font drawn as the font its entries give for the current language (the first entry listing it), else as its
	/// own replacement. The choice is made on first use and again after ResetAllReferences, e.g. after a language change.
	/// </summary>
	public class UIManagedFont : UIFont
	{
		[Serializable]
		public class LanguageFont
		{
			public UIFont font;
			public List<string> languages = new List<string>();
		}

		public List<LanguageFont> languageFonts = new List<LanguageFont>();

		/// <summary>
		/// Weak references, so the list keeps no font alive.
		/// </summary>
		private static readonly List<WeakReference> allFonts = new List<WeakReference>();

		[NonSerialized]
		private UIFont chosen;

		[NonSerialized]
		private bool registered;

		public static void ResetAllReferences()
		{
			for (int i = allFonts.Count - 1; i >= 0; i--)
			{
				UIManagedFont font = allFonts[i].Target as UIManagedFont;
				if (font == null)
				{
					allFonts.RemoveAt(i);
					continue;
				}
				font.chosen = null;
				font.MarkAsChanged();
			}
		}

		protected override UIFont mReplacement
		{
			get
			{
				if (!registered)
				{
					registered = true;
					allFonts.Add(new WeakReference(this));
				}
				if (chosen == null)
				{
					chosen = ChooseFont();
				}
				return chosen;
			}

			set
			{
				_replacement = value;
				chosen = null;
			}
		}

		private UIFont ChooseFont()
		{
			QuaravelCultureInfo culture = LocalisationManager.HasInstance ? LocalisationManager.Instance.CurrentlyLoadedCulture : null;
			for (int i = 0; culture != null && i < languageFonts.Count; i++)
			{
				if (languageFonts[i].languages.Contains(culture.LanguageCode))
				{
					return languageFonts[i].font;
				}
			}
			return _replacement;
		}
	}
}
