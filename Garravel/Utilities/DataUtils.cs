/*
 * Static helpers for random strings, MD5 hex digests, in-place XOR, lenient conversion of loosely
 * typed values, null-tolerant delegate calls and deep cloning. The SafeGet methods on IDictionary
 * and IList only check that the container exists and that the key or index is valid, then pass the
 * element to the matching SafeTo method. All conversion rules therefore live in the SafeTo
 * methods, and any failure there returns the caller's default instead of throwing. The SafeTo and
 * SafeGet methods are extension methods, so they can be chained on values read from parsed data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

using Debug = UnityEngine.Debug;

namespace Garravel
{
	public static class DataUtils
	{
		/// <summary>
		/// Compared case-insensitively in SafeToBoolean, so "TRUE" and "False" are also recognised.
		/// </summary>
		private const string TRUE_STRING = "true";
		private const string FALSE_STRING = "false";
		
		/// <summary>
		/// The set is built in the order digits, lowercase, uppercase. For example, numeric plus
		/// lowerCase gives 10 + 26 = 36 characters, '0'..'9' then 'a'..'z'. With all three flags
		/// false the set is empty.
		/// </summary>
		public static string GenerateRandomAlphaNumericString(int length, bool numeric = true, bool lowerCase = true, bool upperCase = true)
		{
			int count = (numeric ? 10 : 0) + (lowerCase ? 26 : 0) + (upperCase ? 26 : 0);
			
			char[] charsSet = new char[count];
			int i = 0;
			
			if (numeric)
				for (char c = '0'; c <= '9'; c++)
					charsSet[i++] = c;
			
			if (lowerCase)
				for (char c = 'a'; c <= 'z'; c++)
					charsSet[i++] = c;
			
			if (upperCase)
				for (char c = 'A'; c <= 'Z'; c++)
					charsSet[i++] = c;
			
			return GenerateRandomString(charsSet, length);
		}
		
		public static string GenerateRandomString(char[] charsSet, 
		                                          int length)
		{
			// A zero or negative length throws rather than returning an empty string.
			if (length <= 0)
				throw new ArgumentOutOfRangeException("length");
			
			StringBuilder result = new StringBuilder(length);
			
			for (int i = 0; i < length; i++)
			{
				// The int overload of Random.Range excludes its upper bound, so the index stays
				// within 0..charsSet.Length-1 and each character is equally likely. It draws from
				// UnityEngine.Random, so it shares that generator's state with the rest of the
				// game.
				int randomIndex = UnityEngine.Random.Range(0, charsSet.Length);
				result.Append(charsSet[randomIndex]);
			}
			
			return result.ToString();
		}
		
		public static string CalculateHashMD5(string value)
		{
			// Encodes as UTF-8 and uses the default lowercase hex output; this overload offers no
			// uppercase option.
			return CalculateHashMD5(Encoding.UTF8.GetBytes(value));
		}
		
		public static string CalculateHashMD5(byte[] value, 
		                                      bool uppercase = false)
		{
			MD5 try_hash_md5 = MD5.Create();
			// An MD5 digest is 16 bytes, so the result is always 32 hex characters.
			return BytesToHexString(try_hash_md5.ComputeHash(value), uppercase);
		}

		public static string BytesToHexString(byte[] value, 
		                                      bool uppercase = false)
		{
			StringBuilder builder = new StringBuilder(value.Length * 2);
			
			// The "x2" format pads every byte to two digits, so byte 10 becomes "0a" ("0A" with
			// uppercase). That keeps the output exactly twice the input length, matching the
			// builder's capacity.
			string stringFormat = uppercase ? "X2" : "x2";
			foreach (var byteValue in value)
				builder.AppendFormat(byteValue.ToString(stringFormat));
			
			return builder.ToString();
		}
		
		/// <summary>
		/// Modifies data in place and repeats the key cyclically. With 5 data bytes and a 2-byte
		/// key, the key indices used are 0,1,0,1,0. Applying it twice with the same key restores
		/// the original bytes.
		/// </summary>
		public static void XorData(byte[] data, byte[] key)
		{
			for (int i = 0, j = 0; i < data.Length; i++)
			{
				data[i] = (byte)(data[i] ^ key[j]);
				j = (j + 1) % key.Length;
			}
		}
		/// <summary>
		/// The enumerator is not reset at the start, so a second call continues from wherever the
		/// previous one stopped. Only when it runs out is it Reset and restarted.
		/// </summary>
		public static void XorData(byte[] data, IEnumerator<byte> key)
		{
			for (int i = 0; i < data.Length; i++)
			{
				if (!key.MoveNext())
				{
					key.Reset();
					
					// After a Reset with still no element, the key has no bytes at all, and the
					// loop would otherwise never advance it.
					if (!key.MoveNext())
						throw new ArgumentException("Key is empty.");
				}
				
				data[i] = (byte)(data[i] ^ key.Current);
			}
		}
		
		/// <summary>
		/// Only boxed primitive numeric types and decimal count; char, bool and numeric strings
		/// such as "5" return false.
		/// </summary>
		public static bool IsNumber(this object value)
		{
			if (value == null)
				return false;
			
			return (value is sbyte) ||
					(value is byte) ||
					(value is short) ||
					(value is ushort) ||
					(value is int) ||
					(value is uint) ||
					(value is long) ||
					(value is ulong) ||
					(value is float) ||
					(value is double) ||
					(value is decimal);
		}
		
		/// <summary>
		/// The checks run in order: the strings "true" or "false" in any case, then a boxed bool,
		/// then any type IsNumber accepts, where non-zero means true. For example, "TRUE" gives
		/// true, 0.5 gives true, 0 gives false, and "yes" or "1" give defaultValue, because strings
		/// are not numbers here.
		/// </summary>
		public static bool SafeToBoolean(this object value, bool defaultValue = false)
		{
			if (value == null)
				return defaultValue;
			
			string stringValue = value as string;
			if (stringValue != null)
			{
				if (string.Equals(TRUE_STRING, stringValue, StringComparison.OrdinalIgnoreCase))
					return true;
				
				if (string.Equals(FALSE_STRING, stringValue, StringComparison.OrdinalIgnoreCase))
					return false;
			}
			
			bool? boolValue = value as bool?;
			if (boolValue != null)
				return boolValue.Value;
			
			if (IsNumber(value))
			{
				// Goes through float, so any non-zero magnitude that survives the float conversion
				// counts as true.
				float floatValue = value.SafeToFloat();
				return floatValue != 0;
			}
			
			return defaultValue;
		}
		
		/// <summary>
		/// Strings are returned as they are; any other non-null value uses its own ToString.
		/// </summary>
		public static string SafeToString(this object value, string defaultValue = null)
		{
			if (value == null)
				return defaultValue;
			
			string stringValue = value as string;
			if (stringValue != null)
				return stringValue;
			
			return value.ToString();
		}
		
		/// <summary>
		/// Convert.ToInt32 turns null into 0, not defaultValue. It parses strings with the current
		/// culture and rounds fractional values to the nearest even integer, so 2.5 gives 2.
		/// Overflow, bad formats and unconvertible types fall back to defaultValue. The unsigned
		/// and long variants below follow the same pattern.
		/// </summary>
		public static int SafeToInt(this object value, int defaultValue = default(int))
		{
			try
			{
				return Convert.ToInt32(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
		public static uint SafeToUnsignedInt(this object value, uint defaultValue = default(uint))
		{
			try
			{
				return Convert.ToUInt32(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
		
		public static long SafeToLong(this object value, long defaultValue = default(long))
		{
			try
			{
				return Convert.ToInt64(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
		public static ulong SafeToUnsignedLong(this object value, ulong defaultValue = default(ulong))
		{
			try
			{
				return Convert.ToUInt64(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
		
		public static float SafeToFloat(this object value, float defaultValue = default(float))
		{
			try
			{
				// Converts through double and then casts. Values beyond float range become
				// infinity instead of failing.
				return (float)Convert.ToDouble(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
		public static double SafeToDouble(this object value, double defaultValue = default(double))
		{
			try
			{
				return Convert.ToDouble(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
		
		/// <summary>
		/// Non-string values are parsed from their ToString text. Because Enum.Parse accepts
		/// numeric text, a boxed 2 maps to the member with value 2, or to an unnamed value 2. A T
		/// that is not an enum makes Parse throw, which returns defaultValue.
		/// </summary>
		public static T SafeToEnum<T>(this object value, T defaultValue = default(T), bool ignoreCase = true)
		{
			if (value == null)
				return defaultValue;
			
			try
			{
				if (value is string)
					return (T)Enum.Parse(typeof(T), (string)value, ignoreCase);
				
				return (T)Enum.Parse(typeof(T), value.ToString(), ignoreCase);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Returns null both when the key is missing and when the stored value is not a T.
		/// </summary>
		public static T TryGetDictionaryElement<T> (this IDictionary dictionary, object key) where T : class
		{
			if (dictionary != null && dictionary.Contains (key))
				return dictionary[key] as T;
			
			return default(T);
		}
		/// <summary>
		/// A null dictionary or a missing key gives defaultValue without conversion. A present key
		/// whose value cannot be converted also ends at defaultValue through SafeToBoolean. The
		/// other dictionary getters below work the same way.
		/// </summary>
		public static bool SafeGetBoolean(this IDictionary dictionary, object key, bool defaultValue = false)
		{
			if (dictionary != null && dictionary.Contains(key))
				return dictionary[key].SafeToBoolean(defaultValue);
			
			return defaultValue;
		}
		public static string SafeGetString(this IDictionary dictionary, object key, string defaultValue = null)
		{
			if (dictionary != null && dictionary.Contains(key))
				return dictionary[key].SafeToString(defaultValue);
			
			return defaultValue;
		}
		public static int SafeGetInt(this IDictionary dictionary, object key, int defaultValue = 0)
		{
			if (dictionary != null && dictionary.Contains(key))
				return dictionary[key].SafeToInt(defaultValue);
			
			return defaultValue;
		}
		public static uint SafeGetUnsignedInt(this IDictionary dictionary, object key, uint defaultValue = 0)
		{
			if (dictionary != null && dictionary.Contains(key))
				return dictionary[key].SafeToUnsignedInt(defaultValue);
			
			return defaultValue;
		}
		public static long SafeGetLong(this IDictionary dictionary, object key, long defaultValue = 0)
		{
			if (dictionary != null && dictionary.Contains(key))
				return dictionary[key].SafeToLong(defaultValue);
			
			return defaultValue;
		}
		public static ulong SafeGetUnsignedLong(this IDictionary dictionary, object key, ulong defaultValue = 0)
		{
			if (dictionary != null && dictionary.Contains(key))
				return dictionary[key].SafeToUnsignedLong(defaultValue);
			
			return defaultValue;
		}
		public static float SafeGetFloat(this IDictionary dictionary, object key, float defaultValue = 0)
		{
			if (dictionary != null && dictionary.Contains(key))
				return dictionary[key].SafeToFloat(defaultValue);
			
			return defaultValue;
		}
		public static double SafeGetDouble(this IDictionary dictionary, object key, double defaultValue = 0)
		{
			if (dictionary != null && dictionary.Contains(key))
				return dictionary[key].SafeToDouble(defaultValue);
			
			return defaultValue;
		}
		public static T SafeGetEnum<T>(this IDictionary dictionary, object key, T defaultValue = default(T), bool ignoreCase = true)
		{
			if (dictionary != null && dictionary.Contains(key))
				return dictionary[key].SafeToEnum<T>(defaultValue, ignoreCase);
			
			return defaultValue;
		}
		
		/// <summary>
		/// Negative and past-the-end indices give null instead of throwing; the list getters below
		/// use the same bounds check before converting.
		/// </summary>
		public static T TryGetListElement<T> (this IList list, int index) where T : class
		{
			if (list != null && index >= 0 && index < list.Count)
				return list[index] as T;
		
			return default(T);
		}
		public static bool SafeGetBoolean(this IList list, int index, bool defaultValue = false)
		{
			if (list != null && index >= 0 && index < list.Count)
				return list[index].SafeToBoolean(defaultValue);
			
			return defaultValue;
		}
		public static int SafeGetInt(this IList list, int index, int defaultValue = 0)
		{
			if (list != null && index >= 0 && index < list.Count)
				return list[index].SafeToInt(defaultValue);
			
			return defaultValue;
		}
		public static uint SafeGetUnsignedInt(this IList list, int index, uint defaultValue = 0)
		{
			if (list != null && index >= 0 && index < list.Count)
				return list[index].SafeToUnsignedInt(defaultValue);
			
			return defaultValue;
		}
		public static long SafeGetLong(this IList list, int index, long defaultValue = 0)
		{
			if (list != null && index >= 0 && index < list.Count)
				return list[index].SafeToLong(defaultValue);
			
			return defaultValue;
		}
		public static ulong SafeGetUnsignedLong(this IList list, int index, ulong defaultValue = 0)
		{
			if (list != null && index >= 0 && index < list.Count)
				return list[index].SafeToUnsignedLong(defaultValue);
			
			return defaultValue;
		}
		public static float SafeGetFloat(this IList list, int index, float defaultValue = 0)
		{
			if (list != null && index >= 0 && index < list.Count)
				return list[index].SafeToFloat(defaultValue);
			
			return defaultValue;
		}
		public static double SafeGetDouble(this IList list, int index, double defaultValue = 0)
		{
			if (list != null && index >= 0 && index < list.Count)
				return list[index].SafeToDouble(defaultValue);
			
			return defaultValue;
		}
		public static T SafeGetEnum<T>(this IList list, int index, T defaultValue = default(T), bool ignoreCase = true)
		{
			if (list != null && index >= 0 && index < list.Count)
				return list[index].SafeToEnum<T>(defaultValue, ignoreCase);
			
			return defaultValue;
		}
		
		/// <summary>
		/// Calling through these helpers makes a null delegate a no-op. The delegate arrives as a
		/// parameter, so the null check and the call see the same reference.
		/// </summary>
		public static void SafeCall(
			this Action action)
		{
			if (action != null)
				action();
		}
		
		public static void SafeCall<T1>(
			this Action<T1> action, 
			T1 arg1)
		{
			if (action != null)
				action(arg1);
		}
		
		public static void SafeCall<T1, T2>(
			this Action<T1, T2> action, 
			T1 arg1, 
			T2 arg2)
		{
			if (action != null)
				action(arg1, arg2);
		}
		
		public static void SafeCall<T1, T2, T3>(
			this Action<T1, T2, T3> action, 
			T1 arg1, 
			T2 arg2, 
			T3 arg3)
		{
			if (action != null)
				action(arg1, arg2, arg3);
		}
		
		public static void SafeCall<T1, T2, T3, T4>(
			this Action<T1, T2, T3, T4> action, 
			T1 arg1, 
			T2 arg2, 
			T3 arg3, 
			T4 arg4)
		{
			if (action != null)
				action(arg1, arg2, arg3, arg4);
		}
		
		/// <summary>
		/// With a null delegate the Func variants return default(TResult), for example null or 0,
		/// so callers cannot tell that from a real result.
		/// </summary>
		public static TResult SafeCall<TResult>(
			this Func<TResult> action)
		{
			if (action != null)
				return action();
			
			return default(TResult);
		}
		
		public static TResult SafeCall<T1, TResult>(
			this Func<T1, TResult> action,
			T1 arg1)
		{
			if (action != null)
				return action(arg1);
			
			return default(TResult);
		}
		
		public static TResult SafeCall<T1, T2, TResult>(
			this Func<T1, T2, TResult> action,
			T1 arg1,
			T2 arg2)
		{
			if (action != null)
				return action(arg1, arg2);
			
			return default(TResult);
		}
		
		public static TResult SafeCall<T1, T2, T3, TResult>(
			this Func<T1, T2, T3, TResult> action,
			T1 arg1,
			T2 arg2,
			T3 arg3)
		{
			if (action != null)
				return action(arg1, arg2, arg3);
			
			return default(TResult);
		}
		
		public static TResult SafeCall<T1, T2, T3, T4, TResult>(
			this Func<T1, T2, T3, T4, TResult> action,
			T1 arg1,
			T2 arg2,
			T3 arg3,
			T4 arg4)
		{
			if (action != null)
				return action(arg1, arg2, arg3, arg4);
			
			return default(TResult);
		}

		/// <summary>
		/// Performs a deep Copy of the object.
		/// </summary>
		/// <typeparam name="T">The type of object being copied.</typeparam>
		/// <param name="toClone">The object to copy.</param>
		/// <returns>The cloned object.</returns>
		public static T CloneSerializableObject<T>(T toClone)
		{
			// The serializability check comes before the null check, so even a null argument of a
			// non-serializable type throws.
			if (!typeof(T).IsSerializable)
				throw new ArgumentException("The type must be serializable.", "source");
			
			if (ReferenceEquals(toClone, null))
				return default(T);
			
			var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			System.IO.Stream stream = new MemoryStream();
			using (stream)
			{
				formatter.Serialize(stream, toClone);
				// Serialize leaves the stream position at the end; rewinding is needed so
				// Deserialize reads the whole graph back into a new object.
				stream.Seek(0, System.IO.SeekOrigin.Begin);
				return (T)formatter.Deserialize(stream);
			}
		}
	}
}
