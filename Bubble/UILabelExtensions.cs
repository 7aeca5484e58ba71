using Quaravel.Localisation;

/// <summary>
/// Puts text, localised or not, on NGUI labels.
/// </summary>
public static class UILabelExtensions
{
	public static void SetText(this UILabel label, string text)
	{
		Follow(label, null);
		label.text = text;
	}

	/// <summary>
	/// The localised text made ready to draw on the label. NGUI labels break their lines themselves,
	/// so the text is only converted for rendering (right-to-left languages); no data is no text.
	/// </summary>
	public static string WordWrap(LocalisedValueData data, UILabel label)
	{
		return data == null ? string.Empty : LocalisationManager.Instance.ConvertForRendering(data.UnconvertedStringValue);
	}

	public static void SetLocalizationData(this UILabel label, LocalisedValueData data)
	{
		Follow(label, null);
		label.text = WordWrap(data, label);
	}

	/// <summary>
	/// Shows the text of key, formatted with arguments, in each language the culture changes to.
	/// </summary>
	public static void SetLocalizationKey(this UILabel label, string key, params object[] arguments)
	{
		Follow(label, key, arguments);
	}

	/// <summary>
	/// The label's UIQuaravelLocalizedLabel keeps it in the text of key after each culture change; no key, it stops.
	/// </summary>
	static void Follow(UILabel label, string key, params object[] arguments)
	{
		var follower = label.GetComponent<UIQuaravelLocalizedLabel>();
		if (follower == null && key != null) follower = label.gameObject.AddComponent<UIQuaravelLocalizedLabel>();
		if (follower != null) follower.SetLocalizationKey(key, arguments);
	}

	/// <summary>
	/// Shows the text of the first key that the language has; the last key when it has none.
	/// </summary>
	public static void SetLocalizationKeyVariants(this UILabel label, string[] keys, params object[] arguments)
	{
		var manager = LocalisationManager.Instance;
		var key = keys[keys.Length - 1];
		foreach (var variant in keys)
		{
			if (manager.HasTextValue(variant))
			{
				key = variant;
				break;
			}
		}
		label.SetLocalizationKey(key, arguments);
	}
}
