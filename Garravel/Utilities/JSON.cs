/*
 * Encode walks the value recursively into one StringBuilder, choosing a writer by runtime type and
 * passing the nesting depth down a level at a time. Decode is a recursive-descent parser sharing
 * one index passed by ref. Each Parse method starts on its opening character and leaves the index
 * just past what it read. Malformed text surfaces as FormatException or IndexOutOfRangeException
 * deep in the parser, and Decode turns both into null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Garravel
{
	/// <summary>
	/// Turns dictionaries, lists, strings, numbers and booleans into JSON text and back. Objects come
	/// back as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, whole numbers as int (long
	/// when they do not fit) and other numbers as double. An ISerializable is written as what its
	/// Serialize returns; dictionary keys of any type (e.g. long ids) are written as their text.
	/// </summary>
	public static class JSON
	{
		private const int DEFAULT_MAX_DEPTH = 32;

		#region Encode

		/// <summary>
		/// humanReadable indents the text; sortKeys writes dictionary keys in ordinal order; deeper
		/// nesting than maxDepth throws.
		/// </summary>
		public static string Encode(object value, bool humanReadable = false, bool sortKeys = false, int maxDepth = DEFAULT_MAX_DEPTH)
		{
			StringBuilder builder = new StringBuilder();
			EncodeValue(builder, value, humanReadable, sortKeys, maxDepth, 0);
			return builder.ToString();
		}

		private static void EncodeValue(StringBuilder builder, object value, bool humanReadable, bool sortKeys, int maxDepth, int depth)
		{
			// Depth is 0 at the root and one more per container level. With maxDepth 1, {"a":[1]}
			// throws on reaching 1 at depth 2, and Encode lets the FormatException through.
			if (depth > maxDepth)
				throw new FormatException("JSON nesting is deeper than " + maxDepth + ".");

			// Unwrapped first so the returned value still goes through the type checks below.
			ISerializable serializable = value as ISerializable;
			if (serializable != null)
				value = serializable.Serialize();

			// Order matters: strings come before IEnumerable because a string enumerates its
			// chars, and IDictionary before IEnumerable because dictionaries enumerate too. Enums
			// are written by name and chars as one-letter strings. Float and double use "R" with
			// the invariant culture so the text parses back to the same value with a '.'
			// separator. Anything else falls back to its ToString as a string.
			if (value == null)
				builder.Append("null");
			else if (value is string || value is char || value is Enum)
				EncodeString(builder, value.ToString());
			else if (value is bool)
				builder.Append((bool)value ? "true" : "false");
			else if (value is float)
				builder.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
			else if (value is double)
				builder.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
			else if (value.IsNumber())
				builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
			else if (value is IDictionary)
				EncodeObject(builder, (IDictionary)value, humanReadable, sortKeys, maxDepth, depth);
			else if (value is IEnumerable)
				EncodeArray(builder, (IEnumerable)value, humanReadable, sortKeys, maxDepth, depth);
			else
				EncodeString(builder, value.ToString());
		}

		private static void EncodeObject(StringBuilder builder, IDictionary dictionary, bool humanReadable, bool sortKeys, int maxDepth, int depth)
		{
			// Keys become invariant text first, so a long key 42 is written "42"; they keep the
			// dictionary's enumeration order unless sortKeys is set.
			List<string> keys = new List<string>();
			Dictionary<string, object> values = new Dictionary<string, object>();
			foreach (DictionaryEntry entry in dictionary)
			{
				string key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture);
				keys.Add(key);
				values[key] = entry.Value;
			}
			if (sortKeys)
				keys.Sort(StringComparer.Ordinal);

			builder.Append('{');
			for (int i = 0; i < keys.Count; i++)
			{
				if (i > 0)
					builder.Append(',');
				NewLine(builder, humanReadable, depth + 1);
				EncodeString(builder, keys[i]);
				builder.Append(humanReadable ? ": " : ":");
				EncodeValue(builder, values[keys[i]], humanReadable, sortKeys, maxDepth, depth + 1);
			}
			// The closing newline only follows a member, so an empty dictionary stays {} even when
			// humanReadable.
			if (keys.Count > 0)
				NewLine(builder, humanReadable, depth);
			builder.Append('}');
		}

		private static void EncodeArray(StringBuilder builder, IEnumerable array, bool humanReadable, bool sortKeys, int maxDepth, int depth)
		{
			builder.Append('[');
			bool first = true;
			foreach (object item in array)
			{
				if (!first)
					builder.Append(',');
				NewLine(builder, humanReadable, depth + 1);
				EncodeValue(builder, item, humanReadable, sortKeys, maxDepth, depth + 1);
				first = false;
			}
			// As for objects, an empty sequence stays [].
			if (!first)
				NewLine(builder, humanReadable, depth);
			builder.Append(']');
		}

		private static void NewLine(StringBuilder builder, bool humanReadable, int depth)
		{
			// One tab per depth level, so members of the root object get one tab.
			if (humanReadable)
				builder.Append('\n').Append('\t', depth);
		}

		private static void EncodeString(StringBuilder builder, string value)
		{
			builder.Append('"');
			foreach (char c in value)
			{
				switch (c)
				{
				case '"': builder.Append("\\\""); break;
				case '\\': builder.Append("\\\\"); break;
				case '\b': builder.Append("\\b"); break;
				case '\f': builder.Append("\\f"); break;
				case '\n': builder.Append("\\n"); break;
				case '\r': builder.Append("\\r"); break;
				case '\t': builder.Append("\\t"); break;
				default:
					if (c < ' ')
						builder.Append("\\u").Append(((int)c).ToString("x4"));
					else
						builder.Append(c);
					break;
				}
			}
			builder.Append('"');
		}

		#endregion

		#region Decode

		/// <summary>
		/// Returns null when the text is null, empty or not valid JSON.
		/// </summary>
		public static object Decode(string json)
		{
			if (String.IsNullOrEmpty(json))
				return null;

			int index = 0;
			try
			{
				object result = ParseValue(json, ref index);
				SkipWhite(json, ref index);
				// Trailing text makes the whole result null, e.g. "1 2"; the text null also
				// decodes to null, like invalid input.
				return index == json.Length ? result : null;
			}
			catch (FormatException)
			{
				return null;
			}
			catch (IndexOutOfRangeException)
			{
				return null;
			}
		}

		private static void SkipWhite(string json, ref int index)
		{
			// Char.IsWhiteSpace accepts more characters than JSON whitespace does.
			while (index < json.Length && Char.IsWhiteSpace(json[index]))
				index++;
		}

		private static object ParseValue(string json, ref int index)
		{
			SkipWhite(json, ref index);
			char c = json[index];
			if (c == '{')
				return ParseObject(json, ref index);
			if (c == '[')
				return ParseArray(json, ref index);
			if (c == '"')
				return ParseString(json, ref index);
			if (c == '-' || Char.IsDigit(c))
				return ParseNumber(json, ref index);
			// Literals are compared in place; a cut-off "tru" matches none of the three and
			// throws.
			if (String.CompareOrdinal(json, index, "true", 0, 4) == 0) { index += 4; return true; }
			if (String.CompareOrdinal(json, index, "false", 0, 5) == 0) { index += 5; return false; }
			if (String.CompareOrdinal(json, index, "null", 0, 4) == 0) { index += 4; return null; }
			throw new FormatException("Unexpected character at " + index + ".");
		}

		private static Dictionary<string, object> ParseObject(string json, ref int index)
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			index++;
			SkipWhite(json, ref index);
			if (json[index] == '}') { index++; return result; }
			while (true)
			{
				SkipWhite(json, ref index);
				if (json[index] != '"')
					throw new FormatException("Expected a key at " + index + ".");
				string key = ParseString(json, ref index);
				SkipWhite(json, ref index);
				// The index moves past the separator in the same step as the test.
				if (json[index++] != ':')
					throw new FormatException("Expected ':' at " + index + ".");
				// A repeated key keeps the last value.
				result[key] = ParseValue(json, ref index);
				SkipWhite(json, ref index);
				// After each member exactly one ',' or '}' is consumed; {"a":1,} throws, since a
				// key is then expected at '}'.
				char c = json[index++];
				if (c == '}')
					return result;
				if (c != ',')
					throw new FormatException("Expected ',' or '}' at " + index + ".");
			}
		}

		private static List<object> ParseArray(string json, ref int index)
		{
			List<object> result = new List<object>();
			index++;
			SkipWhite(json, ref index);
			// [1,] throws in ParseValue, which meets ']' where a value is expected.
			if (json[index] == ']') { index++; return result; }
			while (true)
			{
				result.Add(ParseValue(json, ref index));
				SkipWhite(json, ref index);
				char c = json[index++];
				if (c == ']')
					return result;
				if (c != ',')
					throw new FormatException("Expected ',' or ']' at " + index + ".");
			}
		}

		private static string ParseString(string json, ref int index)
		{
			StringBuilder builder = new StringBuilder();
			// Skips the opening quote; the loop returns with the index past the closing quote.
			index++;
			while (true)
			{
				char c = json[index++];
				if (c == '"')
					return builder.ToString();
				if (c != '\\')
				{
					builder.Append(c);
					continue;
				}
				// \", \\ and \/ fall into the default branch, which appends the escaped character
				// itself.
				c = json[index++];
				switch (c)
				{
				case 'b': builder.Append('\b'); break;
				case 'f': builder.Append('\f'); break;
				case 'n': builder.Append('\n'); break;
				case 'r': builder.Append('\r'); break;
				case 't': builder.Append('\t'); break;
				case 'u':
					builder.Append((char)Convert.ToInt32(json.Substring(index, 4), 16));
					index += 4;
					break;
				default: builder.Append(c); break;
				}
			}
		}

		private static object ParseNumber(string json, ref int index)
		{
			int start = index;
			// Takes every sign, digit, dot and exponent character greedily; the parse calls below
			// check the syntax.
			while (index < json.Length && "+-0123456789.eE".IndexOf(json[index]) >= 0)
				index++;
			string text = json.Substring(start, index - start);
			long whole;
			// Examples: "12" gives int 12, "3000000000" a long, "1.5" and "1e3" doubles.
			// "99999999999999999999" fails Int64 and becomes a double, and a lone "-" throws in
			// Double.Parse, so Decode returns null.
			if (text.IndexOfAny(new[] {'.', 'e', 'E'}) < 0 && Int64.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
			{
				if (whole >= Int32.MinValue && whole <= Int32.MaxValue)
					return (int)whole;
				return whole;
			}
			return Double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		#endregion
	}
}
