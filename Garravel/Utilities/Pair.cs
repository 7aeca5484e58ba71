using System;

namespace Garravel
{
	/// <summary>
	/// A key and a value that the inspector can edit; subclass it with concrete types to serialize lists of them.
	/// </summary>
	[Serializable]
	public class Pair<K, V>
	{
		public K Key;
		public V Value;
	}
}
