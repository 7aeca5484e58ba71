// Stand-in for MiniJSON (the JSON script the localisation SDK carries as Quaravel.Localisation.MiniJSON): parsing and writing through Newtonsoft.Json.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quaravel.Localisation.MiniJSON
{
	public static class Json
	{
		/// <summary>
		/// Objects come back as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, integers as long and
		/// other numbers as double; text that is not JSON gives null.
		/// </summary>
		public static object Deserialize(string json)
		{
			if (json == null)
				return null;
			try
			{
				return Convert(JToken.Load(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None }));
			}
			catch (JsonReaderException)
			{
				return null;
			}
		}

		public static string Serialize(object obj)
		{
			return JsonConvert.SerializeObject(obj);
		}

		static object Convert(JToken token)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					var dictionary = new Dictionary<string, object>();
					foreach (var property in (JObject)token)
						dictionary[property.Key] = Convert(property.Value);
					return dictionary;
				case JTokenType.Array:
					var list = new List<object>();
					foreach (var item in (JArray)token)
						list.Add(Convert(item));
					return list;
				case JTokenType.Integer:
					return token.Value<long>();
				case JTokenType.Float:
					return token.Value<double>();
				default:
					return ((JValue)token).Value;
			}
		}
	}
}
