using System;
using System.Collections.Generic;
using System.Linq;

namespace Garravel
{
	public static class CollectionExtensions
	{
		public static List<T> ConvertToList<T>(this HashSet<T> set)
		{
			return new List<T>(set);
		}

		/// <summary>
		/// Removes from set every item of items.
		/// </summary>
		public static void Substract<T>(this HashSet<T> set, IEnumerable<T> items)
		{
			set.ExceptWith(items);
		}

		/// <summary>
		/// Some pair of the dictionary, or the default pair when it is empty.
		/// </summary>
		public static KeyValuePair<TKey, TValue> GetAnyPair<TKey, TValue>(this Dictionary<TKey, TValue> dict)
		{
			foreach (var pair in dict)
				return pair;
			return default(KeyValuePair<TKey, TValue>);
		}

		public static string ToJSON(this Dictionary<string, string> dict)
		{
			return JSON.Encode(dict);
		}

		/// <summary>
		/// The enum value declared after value, or the first after the last.
		/// </summary>
		public static T GetNextEnumValue<T>(this T value) where T : struct
		{
			return EnumValueAt(value, 1);
		}

		/// <summary>
		/// The enum value declared before value, or the last before the first.
		/// </summary>
		public static T GetPrevEnumValue<T>(this T value) where T : struct
		{
			return EnumValueAt(value, -1);
		}

		private static T EnumValueAt<T>(T value, int step) where T : struct
		{
			var values = Enum.GetValues(typeof(T)).Cast<T>().ToList();
			int index = values.IndexOf(value) + step;
			return values[(index + values.Count) % values.Count];
		}

		/// <summary>
		/// Inserts item into the list sorted by comparer so that it stays sorted, after the items
		/// that compare equal to it.
		/// </summary>
		public static void InsertAndKeepOrder<T>(List<T> list, T item, IComparer<T> comparer)
		{
			int index = 0;
			while (index < list.Count && comparer.Compare(list[index], item) <= 0)
				index++;
			list.Insert(index, item);
		}
	}
}
