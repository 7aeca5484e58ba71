/// <summary>
/// Localizes a key and falls back to a second key when the first key's exact not-found error text
/// comes back.
/// </summary>
public static class LocalisationExtensions {
	public static string SafeLocalize (this string key, string altKey) {
		string value = key.Localize();
		if (value == "ERROR! KEY NOT FOUND! Key:" + key) value = altKey.Localize();
		return value;
	}
}
