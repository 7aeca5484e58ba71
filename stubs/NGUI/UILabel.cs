// Stand-in for the NGUI UI library: text (UILabel, NGUIText, UIFont, UITextList) and the Localization table.
using System.Collections.Generic;
using UnityEngine;

public class UILabel : UIWidget {
	[SerializeField] string mText = "";
	public NGUIText.Alignment alignment = NGUIText.Alignment.Automatic;
	public UIFont bitmapFont;
	public bool applyGradient;

	public string text { get { return mText; } set { mText = value ?? ""; mChanged = true; } }
}

public static class NGUIText {
	public enum Alignment { Automatic }
}

public class UIFont : MonoBehaviour {
	[SerializeField] protected UIFont _replacement;

	/// <summary>The font drawn in this one's place, if any.</summary>
	protected virtual UIFont mReplacement { get { return _replacement; } set { _replacement = value; } }

	/// <summary>Labels redraw with the font's new glyphs; nothing is drawn here.</summary>
	public void MarkAsChanged() { }
}

/// <summary>Lines of text shown in one label, keeping the last paragraphHistory of them.</summary>
public class UITextList : MonoBehaviour {
	public UILabel textLabel;
	public UIProgressBar scrollBar;
	public int paragraphHistory = 100;
	readonly List<string> paragraphs = new List<string>();

	public void Add(string text) {
		paragraphs.Add(text);
		if (paragraphs.Count > paragraphHistory) paragraphs.RemoveAt(0);
		if (textLabel != null) textLabel.text = string.Join("\n", paragraphs.ToArray());
	}

	public void Clear() {
		paragraphs.Clear();
		if (textLabel != null) textLabel.text = "";
	}
}

/// <summary>The translations: for each key, one text per language in the order of the "KEY" row.</summary>
public static class Localization {
	public static Dictionary<string, string[]> mDictionary = new Dictionary<string, string[]>();
	public static string[] knownLanguages;
	public static bool localizationHasBeenSet;
	public static string language { get; set; }
}
