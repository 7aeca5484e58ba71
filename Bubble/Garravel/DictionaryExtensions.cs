using System;
using System.Collections.Generic;

namespace Garravel
{
	/// <summary>
	/// Typed reads of config dictionaries, as JSON readers fill them.
	/// </summary>
	public static class DictionaryExtensions
	{
		/// <summary>
		/// The value under key as a T, or defaultValue when the key is missing or holds null.
		/// Numbers are converted to the asked number or enum type, and arrays item by item.
		/// </summary>
		public static T GetVal<T>(this IDictionary<string, object> dict, string key, T defaultValue = default(T))
		{
			object value;
			if (!dict.TryGetValue(key, out value) || value == null)
				return defaultValue;
			return (T)ConvertTo(value, typeof(T));
		}

		/// <summary>
		/// The value under key when it is a T, else defaultValue.
		/// </summary>
		public static T GetObj<T>(this IDictionary<string, object> dict, string key, T defaultValue = null) where T : class
		{
			object value;
			return dict.TryGetValue(key, out value) && value is T ? (T)value : defaultValue;
		}

		public static void SetVal(this IDictionary<string, object> dict, string key, object value)
		{
			dict[key] = value;
		}

		private static object ConvertTo(object value, Type type)
		{
			if (type.IsInstanceOfType(value))
				return value;
			if (type.IsEnum)
				return value is string ? Enum.Parse(type, (string)value) : Enum.ToObject(type, Convert.ToInt64(value));
			if (type.IsArray && value is Array)
			{
				var source = (Array)value;
				var elementType = type.GetElementType();
				var array = Array.CreateInstance(elementType, source.Length);
				for (int i = 0; i < source.Length; i++)
					array.SetValue(source.GetValue(i) == null ? null : ConvertTo(source.GetValue(i), elementType), i);
				return array;
			}
			return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
