using System.Collections;
using System.Collections.Generic;

namespace Garravel
{
	/// <summary>
	/// A dictionary that can be read but not changed through this view.
	/// </summary>
	public class ReadOnlyDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
	{
		private readonly IDictionary<TKey, TValue> dictionary;

		public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
		{
			this.dictionary = dictionary;
		}

		public int Count
		{
			get { return dictionary.Count; }
		}

		public TValue this[TKey key]
		{
			get { return dictionary[key]; }
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			return dictionary.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
