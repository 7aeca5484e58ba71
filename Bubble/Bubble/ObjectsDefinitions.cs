using System.Collections.Generic;
using JsonFx.Json;

namespace Bubble
{
	/// <summary>
	/// The definitions of gems and obstacle layers, read from a JSON object of key to config.
	/// A config's "class" names the registered constructor that builds it; without one it is a
	/// Gem. Each definition's next is the definition its "next" key names.
	/// </summary>
	public class ObjectsDefinitions
	{
		public delegate BubbleObjectBase ObjectConstructor(string key, Dictionary<string, object> config);

		public static readonly Dictionary<string, ObjectConstructor> constructors = new Dictionary<string, ObjectConstructor>();

		private readonly Dictionary<string, BubbleObjectBase> definitions = new Dictionary<string, BubbleObjectBase>();

		/// <summary>
		/// The definitions flagged baseGem, in the order of the file.
		/// </summary>
		public readonly List<Gem> baseGems = new List<Gem>();

		public ObjectsDefinitions(string text)
		{
			var config = JsonReader.Deserialize<Dictionary<string, object>>(text);
			foreach (var item in config)
			{
				var def = (Dictionary<string, object>)item.Value;
				object className;
				BubbleObjectBase obj = def.TryGetValue("class", out className)
					? constructors[(string)className](item.Key, def)
					: new Gem(item.Key, def);
				definitions.Add(item.Key, obj);

				var gem = obj as Gem;
				if (gem != null && gem.baseGem)
					baseGems.Add(gem);
			}

			foreach (var obj in definitions.Values)
			{
				var nodeObject = obj as INodeObject;
				if (nodeObject != null && !string.IsNullOrEmpty(nodeObject.nextKey))
					nodeObject.iNext = GetDef(nodeObject.nextKey) as INodeObject;
			}
		}

		/// <summary>
		/// The definition of key, or null when there is none.
		/// </summary>
		public BubbleObjectBase GetDef(string key)
		{
			BubbleObjectBase def = null;
			if (key != null)
				definitions.TryGetValue(key, out def);
			return def;
		}

		/// <summary>
		/// The definition of key if it is a T, else null.
		/// </summary>
		public T GetDef<T>(string key) where T : BubbleObjectBase
		{
			return GetDef(key) as T;
		}

		/// <summary>
		/// The first definition that is a T.
		/// </summary>
		public T GetDef<T>() where T : BubbleObjectBase
		{
			foreach (var def in definitions.Values)
			{
				if (def is T)
					return (T)def;
			}
			return null;
		}
	}
}
