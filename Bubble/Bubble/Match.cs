/*
 * Records one destruction event on the board: the nodes it matched, the group and leftover nodes
 * they came from, the pattern, the swap nodes and spawn center, the gems it destroyed, and links
 * to the match that caused it and the matches it leads to. Per-node strength overrides live in the
 * inherited ext dictionary, keyed by the node's position string. The helpers search the match list
 * or destroyedGems by node. The ToString overloads build compact debug text from positions.
 */
using System.Collections.Generic;
using System.Text;
using Garravel;
using System;
using Bubble.Extensions.Obstacles;

namespace Bubble
{
	public class Match : BubbleObject<Match>
	{
		/// <summary>
		/// Pairs a destroyed node object with the node it sat on, so destroyedChilds can group
		/// these pairs by object type.
		/// </summary>
		public struct ChildDestroy
		{
			public INodeObject nObject;
			public Node node;
		}

		public enum DestroyType
		{
			simple = 0,
			lineH, // row
			lineV, // column
			lineC,
			bomb,
			prism,
			prismLine,
			prismBomb,
			tripleFish,
			prismFish
		}

		public enum DestroySource
		{
			otherUserInteraction = 0,
			swapMatch = 1,
			refillMatch = 2,
			swapSpecial = 3,
			chainReaction = 4
		}

		public const int defaultSourceLayer = 2;

		public int sourceLayer = defaultSourceLayer;
		public int transmissionForce = 1;
		public int strength = 1;
		public List<Node> group;
		public HashSet<Node> rest;
		public List<Node> match;
		public List<Match> nextMatches = new List<Match>();
		public Dictionary<Type, HashSet<ChildDestroy>> destroyedChilds = new Dictionary<Type, HashSet<ChildDestroy>>();
		public MatchPattern pattern;
		public Node spawnCenter;
		public Gem onMatchSpawned;
		public bool considerAllEdges;
		public string compareResult;
		public Node emptyPatternNode;
		public List<Gem> destroyedGems = new List<Gem>();
		public Node swap1;
		public Node swap2;
		public HashSet<Node> ignoreGemDestroyLockForNode = new HashSet<Node>();
		public Match sourceMatch;
		public Gem sourceGem;

		public DestroyType destroyType;
		public DestroySource source;
		public int scheduledDestroyDelay;
		public bool destroyProceeded;
		public bool dontDestroyMultiLayersByNeighbours;

		public Match() : base(null)
		{
		}

		/// <summary>
		/// Copies group, rest, match, pattern and the swap nodes as shared references, but gives
		/// destroyedGems and nextMatches new lists. Later adds to either list on one match
		/// therefore do not show on the other. destroyedChilds, ignoreGemDestroyLockForNode,
		/// considerAllEdges, sourceGem, scheduledDestroyDelay, dontDestroyMultiLayersByNeighbours
		/// and the ext overrides are not copied, so they keep their defaults.
		/// </summary>
		public Match(Match match) : this()
		{
			this.group = match.group;
			this.rest = match.rest;
			this.match = match.match;
			this.compareResult = match.compareResult;
			this.emptyPatternNode = match.emptyPatternNode;
			this.sourceLayer = match.sourceLayer;
			this.strength = match.strength;
			this.pattern = match.pattern;
			this.swap1 = match.swap1;
			this.swap2 = match.swap2;
			this.spawnCenter = match.spawnCenter;
			this.onMatchSpawned = match.onMatchSpawned;

			this.destroyedGems = new List<Gem>(match.destroyedGems);
			this.sourceMatch = match.sourceMatch;
			this.nextMatches = new List<Match>(match.nextMatches);
			this.destroyType = match.destroyType;
			this.source = match.source;
			this.destroyProceeded = match.destroyProceeded;
			this.transmissionForce = match.transmissionForce;
		}

		/// <summary>
		/// Looks up the node's position string in ext and returns it cast to int if found.
		/// Otherwise it returns the shared strength. For example, after SetCustomStrength(n, 3),
		/// GetStrength(n) gives 3 while every other node still gives strength (1 by default).
		/// </summary>
		public int GetStrength(Node node)
		{
			object val;
			if (this.ext.TryGetValue(node.position.ToString(), out val))
				return (int)val;
			else
				return this.strength;
		}

		public void SetCustomStrength(Node node, int customStrength)
		{
			this.ext[node.position.ToString()] = customStrength;
		}

		/// <summary>
		/// True when the two matched-node lists share any node by ==, checking every pair, so the
		/// cost grows with the product of both sizes.
		/// </summary>
		public bool ContainsNode(Match match)
		{
			foreach (Node node in this.match)
			{
				foreach (Node node2 in match.match)
				{
					if (node == node2)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns true at the first recorded gem whose parent is the node, whether or not that
		/// gem's destroyed flag is set.
		/// </summary>
		public bool GemDestroyedInNode(Node node)
		{
			foreach (Gem gem in destroyedGems)
			{
				if (gem.parent == node)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Picks the center in a fixed priority: swap2 if it is in match, then spawnCenter (not
		/// checked against match), then swap1 if it is in match, else match[0]. With none of these
		/// set, match must be non-empty.
		/// </summary>
		public Node GetCenter()
		{
			Node res = null;

			if (res == null && swap2 != null && match.Contains(swap2))
				res = swap2;

			if (res == null && spawnCenter != null)
				res = spawnCenter;

			if (res == null && swap1 != null && match.Contains(swap1))
				res = swap1;

			if (res == null)
				res = match[0];

			return res;
		}

		/// <summary>
		/// Stops at the first non-null gem parented to the node and returns its destroyed flag, so
		/// a later destroyed gem on the same node is not seen.
		/// </summary>
		public bool ContainsDestroyedGemInNode(Node node)
		{
			for (int i = 0, count = destroyedGems.Count; i < count; ++i)
			{
				Gem gem = destroyedGems[i];
				if (gem != null && gem.parent == node)
					return gem.destroyed;
			}
			return false;
		}

		/// <summary>
		/// Unlike the check above, it skips gems that are not destroyed and returns the first one
		/// that is.
		/// </summary>
		public Gem GetGemDestroyed(Node node)
		{
			for (int i = 0, count = destroyedGems.Count; i < count; ++i)
			{
				Gem gem = destroyedGems[i];
				if (gem != null && gem.parent == node && gem.destroyed)
					return gem;
			}
			return null;
		}

		/// <summary>
		/// Gets the some unlocked.
		/// </summary>
		/// <returns>The some unlocked.</returns>
		/// <param name="preferred">Preferred.</param>
		public Node GetSomeUnlocked(Node preferred)
		{
			// A node qualifies when it is neither locked nor moveInLocked and holds no gem. The
			// preferred node wins if it qualifies; otherwise the first qualifying node in match
			// order is returned, or null if none qualifies.
			List<Node> nodes = new List<Node>();
			Func<Node, bool> checkNode = node =>
			{
				if (node.locked || node.moveInLocked)
					return false;
				if (node.gem != null)
					return false;

				return true;
			};

			if (preferred != null)
			{
				if (checkNode(preferred))
					return preferred;
			}
			foreach (Node item in match)
			{
				if (checkNode(item))
					nodes.Add(item);
			}

			if (nodes.Count > 0)
				return nodes[0];
			return null;
		}

		public static string ToString(IEnumerable<Vector2i> list)
		{
			StringBuilder sb = new StringBuilder ();
			foreach (var item in list)
				sb.Append (item.ToString());
			return sb.ToString ();
		}
		/// <summary>
		/// Positions are appended with no separator; a null list yields "(null)" instead of
		/// throwing.
		/// </summary>
		public static string ToString(IEnumerable<Node> list)
		{
			StringBuilder sb = new StringBuilder ();
			if (list == null)
				sb.Append ("(null)");
			else
			{
				foreach (var item in list)
					sb.Append (item.position.ToString ());
			}
			return sb.ToString ();
		}
		public static string ToString(IEnumerable<Gem> list)
		{
			StringBuilder sb = new StringBuilder ();
			foreach (var item in list)
				sb.Append (item.parent.position.ToString ());
			return sb.ToString ();
		}

		/// <summary>
		/// Produces id, destroy type, source, matched positions, the source match id or "(null)",
		/// and the positions of destroyed gems.
		/// </summary>
		public override string ToString()
		{
			return id + " " + destroyType.ToString() + ", "+source.ToString()+": " + ToString(match) + ", sourceMatch: " + (sourceMatch != null ? sourceMatch.id.ToString() : "(null)")+ ", destroyed: "+ToString(destroyedGems);
		}
	}
}
