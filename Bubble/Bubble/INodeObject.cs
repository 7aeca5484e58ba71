using System.Collections.Generic;

namespace Bubble
{
	/// <summary>
	/// A gem or an obstacle layer on a node: a definition (isDef) or a live object, with the key
	/// of the object it turns into next.
	/// </summary>
	public interface INodeObject
	{
		string key { get; set; }
		bool isDef { get; set; }
		string nextKey { get; }
		INodeObject iNext { get; set; }
		Dictionary<string, object> iExt { get; }
		Node parent { get; set; }
	}
}
