using System.Collections.Generic;

namespace Garravel
{
	/// <summary>
	/// Strings set in the inspector under string keys.
	/// </summary>
	[System.Serializable]
	public class DictionaryStringString
	{
		public List<PairStringString> values = new List<PairStringString>();

		/// <summary>
		/// The value set for key, or null.
		/// </summary>
		public string GetSpecialKeyValue(string key)
		{
			var pair = values.Find(p => p.Key == key);
			return pair != null ? pair.Value : null;
		}
	}
}
