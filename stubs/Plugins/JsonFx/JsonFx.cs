// Stand-in for JsonFx (JsonFx.Json): JsonReader and JsonWriter, parsing and writing through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonFx.Json
{
	public static class JsonReader
	{
		/// <summary>
		/// Objects come back as Dictionary&lt;string, object&gt;, numbers as int, long or double, and
		/// arrays typed by their items (int[], string[], Dictionary&lt;string, object&gt;[], int[][] ...),
		/// or object[] when the items differ.
		/// </summary>
		public static object Deserialize(string json)
		{
			return Convert(Parse(json));
		}

		public static T Deserialize<T>(string json)
		{
			var token = Parse(json);
			var value = Convert(token);
			if (value is T || value == null)
				return (T)value;
			return token.ToObject<T>();
		}

		private static JToken Parse(string json)
		{
			using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
				return JToken.ReadFrom(reader);
		}

		private static object Convert(JToken token)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					var dict = new Dictionary<string, object>();
					foreach (var property in ((JObject)token).Properties())
						dict[property.Name] = Convert(property.Value);
					return dict;
				case JTokenType.Array:
					var items = token.Select(Convert).ToArray();
					var type = items.Length > 0 && items[0] != null ? items[0].GetType() : null;
					if (type == null || items.Any(item => item == null || item.GetType() != type))
						return items;
					var array = Array.CreateInstance(type, items.Length);
					Array.Copy(items, array, items.Length);
					return array;
				case JTokenType.Integer:
					var number = ((Newtonsoft.Json.Linq.JValue)token).Value;
					if (number is long && (long)number >= int.MinValue && (long)number <= int.MaxValue)
						return (int)(long)number;
					return number;
				case JTokenType.Null:
				case JTokenType.Undefined:
					return null;
				default:
					return ((Newtonsoft.Json.Linq.JValue)token).Value;
			}
		}
	}

	public static class JsonWriter
	{
		public static string Serialize(object value)
		{
			return JsonConvert.SerializeObject(value);
		}
	}
}
