/*
 * Extension methods that store extra data on a Match. Destroyed children are kept per child type,
 * and the "loose" flag is kept in match.ext.
 */
using System.Collections.Generic;
using Garravel;

namespace Bubble {
	public static class MatchProperties
	{
		/// <summary>
		/// Pairs each destroyed node with its child of type T (null if that child is not an
		/// INodeObject). Any set already stored for T is replaced.
		/// </summary>
		public static void SetDestroyedChilds<T>(this Match match, HashSet<Node> destroyed) {
			var type = typeof(T);
			var set = new HashSet<Match.ChildDestroy>();

			foreach (var item in destroyed) {
				Match.ChildDestroy cd;
				cd.nObject = item.childs[type] as INodeObject;
				cd.node = item;
				set.Add(cd);
			}

			if (match.destroyedChilds.ContainsKey(type)) {
				match.destroyedChilds[type] = set;
			} else {
				match.destroyedChilds.Add(type, set);
			}
		}

		/// <summary>
		/// Returns null when nothing has been stored for T.
		/// </summary>
		public static HashSet<Match.ChildDestroy> GetDestroyedChilds<T>(this Match match) {
			var type = typeof(T);
			HashSet<Match.ChildDestroy> value = null;
			match.destroyedChilds.TryGetValue(type, out value);
			return value;
		}

		public static void SetMatchLoose(this Match match, bool loose) {
			match.ext.SetVal("loose", loose);
		}

		public static bool GetMatchLoose(this Match match) {
			return match.ext.GetVal<bool>("loose");
		}
	}
}
