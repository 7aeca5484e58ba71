/*
 * Builds a grid-based board graph from a JSON level description and keeps it ready for play. Init
 * reads the directions, nodes and edges, groups the nodes into sub-level areas through GraphArray,
 * adds diagonal edges area by area, and fills each node's neighbour lookups and portal exits.
 * Later calls depend on this order: SetNodeHelpers needs every edge in place, and the portal pass
 * needs each portal's exit edges. ValidateCycles checks that flow along the first direction never
 * loops, GetRandomKey maps group labels to base gem keys, and ToString writes the board back out
 * in the shape Init reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garravel;
using JsonFx.Json;
using UnityEngine;

namespace Bubble
{
	public class Graph : BubbleObjectBase
	{
		public const string onNextSubLevelEvent = "nextSubLevel";
		
		public GraphArray array;
		public GemRandom random;
		
		/// <summary>
		/// Each Init call sets these statics, so they refer to the most recently initialised graph
		/// and its generator.
		/// </summary>
		public static GemRandom staticRandom = null;
		public static Graph staticGraph;

		public ObjectsDefinitions objectsDefs;

		/// <summary>
		/// Set copy of directions so the cycle search can test membership quickly.
		/// </summary>
		HashSet<Vector2i> dirs;

		/// <summary>
		/// Caches the base gem key chosen for each group label, so one label always resolves to the
		/// same gem.
		/// </summary>
		readonly Dictionary<string, string> randomKeys = new Dictionary<string, string>();

		public List<Node> nodes = new List<Node>();
		public List<Vector2i> directions = new List<Vector2i>();

		bool randomFill = true;

		/// <summary>
		/// Extra per-node serializers run by ToString after a node's built-in fields and before its
		/// closing brace, so each appended text must begin with a comma.
		/// </summary>
		public readonly List<EvtDelegate<StringBuilder, Node>> toStringDelegates = new List<EvtDelegate<StringBuilder, Node>>();

		public void Init(TextAsset asset, ObjectsDefinitions objectsDefs, GemRandom gemRandom)
		{
			Init(asset.text, objectsDefs, gemRandom);
		}

		public void Init(string text, ObjectsDefinitions objectsDefs, GemRandom gemRandom)
		{
			var dict = JsonReader.Deserialize<Dictionary<string, object>>(text);
			Init(dict, objectsDefs, gemRandom);
		}

		public void Init(Dictionary<string, object> config, ObjectsDefinitions objectsDefs, GemRandom gemRandom)
		{
			this.objectsDefs = objectsDefs;

			var directions = config["directions"] as int[][];
			foreach (var item in directions) {
				this.directions.Add(new Vector2i(item));
			}
			this.dirs = new HashSet<Vector2i>(this.directions);

			var nodes = config["nodes"] as Dictionary<string, object>[];
			var edges = config["edges"] as Dictionary<string, object>[];

			// When the key is absent the board fills randomly; ToString always writes false here.
			randomFill = config.GetVal("randomFill", true);
			
			random = gemRandom;
			staticRandom = gemRandom;
			staticGraph = this;

			// These start at the int extremes so that the first node's position replaces both
			// bounds.
			Vector2i min = new Vector2i(int.MaxValue, int.MaxValue);
			Vector2i max = new Vector2i(int.MinValue, int.MinValue);

			foreach (var item in nodes) {
				var node = new Node(item, this);
				this.nodes.Add(node);

				node.position.FindExtremes(ref min, ref max);
			}

			// Nodes are placed into their areas using normalised positions, and edges receive the
			// same minimum offset.
			array = new GraphArray(this.nodes);

			foreach (var item in this.nodes) {
				item.NormalizePosition(min);

				var pos = item.position;
				array.SetGlobalNode(pos.x, pos.y, item);
			}

			foreach (var item in edges) {
				var edge = new Edge(item, min, array);
			}

			// Visits each area in turn. currentArea stores its width and height as extents (max
			// minus min), so adding the origin gives inclusive end coordinates: x=2, z=3 covers
			// columns 2 to 5.
			do {
				var rect = array.currentArea;
				rect.z += rect.x;
				rect.w += rect.y;

				for (int y = rect.y; y <= rect.w; ++y) {
					for (int x = rect.x; x <= rect.z; x++) {
						var node = array[x, y];
						if(node != null && !node.portal) {
							node.Fill(randomFill);

							// Tries the four diagonal neighbours. The two orthogonal cells are
							// passed along so that ConnectDiagonalNodes can reject a diagonal with
							// no corner between its ends.
							if(y + 1 <= rect.w) {
								if(x + 1 <= rect.z) {
									ConnectDiagonalNodes(node, array[x + 1, y + 1], array[x + 1, y], array[x, y + 1]);
								}

								if (x > rect.x) {
									ConnectDiagonalNodes(node, array[x - 1, y + 1], array[x - 1, y], array[x, y + 1]);
								}
							}

							if (y > rect.y) {
								if (x + 1 <= rect.z) {
									ConnectDiagonalNodes(node, array[x + 1, y - 1], array[x + 1, y], array[x, y - 1]);
								}

								if (x > rect.x) {
									ConnectDiagonalNodes(node, array[x - 1, y - 1], array[x - 1, y], array[x, y - 1]);
								}
							}
						}
					}
				}
			} while(array.Next());

			// The area loop leaves the array on the last area, so it is reset to the first one.
			array.Rewind();

			foreach(var item in this.nodes) {
				if (item == null || item.portal) 
					continue;
				
				SetNodeHelpers(item);
			}

			// For each edge that enters a portal, records the cells reachable from that portal's
			// exit (excluding the node itself), indexed by the step direction from the exit.
			// outputPortalsLut maps each such cell back to the entry portal. A cell that is
			// reachable through two portals makes Dictionary.Add throw.
			foreach (var node in this.nodes) {
				for (int i = 0; i < node.edges.Count; ++i) {
					var edge = node.edges[i];
					var inext = edge.GetNext(node);
					if (inext.portal) {
						var mnext = inext.portalNode;
						for (int j = 0; j < mnext.edges.Count; ++j) {
							var medge = mnext.edges[j];
							var mnext1 = medge.GetNext(mnext);
							if(node != mnext1) {
								var dir = mnext1.position - mnext.position;
								// A step that is not one of the configured directions is not
								// recorded.
								var index = this.directions.IndexOf(dir);

								if(index >= 0) {
									if(node.outputPortals == null) {
										node.outputPortals = new Node[this.directions.Count];
										node.outputPortalsLut = new Dictionary<Node, Node>();
									}
									node.outputPortals[index] = mnext1;
									node.outputPortalsLut.Add(mnext1, inext);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Resolves a key of the form "group.gem". "?" draws a random spawnable gem, and "simple"
		/// adds no suffix: "ice.?" looks up random.gem + "_ice", while "ice.A" looks up
		/// GetRandomKey("A") + "_ice". If that lookup is null and considerSimpleDef is true, the
		/// whole key is looked up as written. A key without a dot is looked up directly only when
		/// considerSimpleDef is true. An empty key gives null.
		/// </summary>
		public Gem GetDefinitionGroupForKey(string defKey, bool considerSimpleDef) {
			if (string.IsNullOrEmpty(defKey)) {
				return null;
			}

			if (defKey.Contains(".")) {
				var split = defKey.Split(new [] {'.'}, StringSplitOptions.RemoveEmptyEntries);
				var group = split[0];
				var gem = split[1];

				Gem def = null;

				if (gem == "?") {
					if (group == "simple") {
						// Draws repeatedly until the definition allows initial spawning; a null
						// definition ends the loop.
						do {
							def = objectsDefs.GetDef<Gem>(random.gem);	
						} while (def != null && def.spawnInit == false);
					} else {
						do {
							def = objectsDefs.GetDef<Gem>(random.gem + "_" + group);
						} while (def != null && def.spawnInit == false);	
					}
				} else {
					def = objectsDefs.GetDef<Gem>(GetRandomKey(gem) + (group == "simple" ? (string.Empty) : "_" + group));
				}

				return def == null && considerSimpleDef ? objectsDefs.GetDef<Gem>(defKey) : def;
			}

			return considerSimpleDef ? objectsDefs.GetDef<Gem>(defKey) : null;
		}

		/// <summary>
		/// Fills the per-direction neighbour, delta, match and mask slots from each edge, indexed
		/// by Node.DirectionToIndex. It also ORs every neighbour's mask into node.mask. Spawner
		/// neighbours are left out of all of these lookups.
		/// </summary>
		public static void SetNodeHelpers(Node node) {
			foreach (var edge in node.edges) {
				var nnode = edge.GetNext(node);

				if(nnode != null && nnode.spawner == false) {
					var delta = nnode.position - node.position;
					int index = Node.DirectionToIndex(delta);

					node.neighbours[index] = nnode;
					node.directions[index] = delta;
					node.matchLut[index] = edge.match;
					var mask = Node.DirectionToMask(delta);
					node.mask |= mask;
					node.masks[index] = mask;
				} 
			}
		}

		/// <summary>
		/// Throws CycleException if, in any area, the chain of cells followed along directions[0]
		/// through portals can return to a cell already on its path. The start is the cell whose
		/// directions[0] step lands on a non-spawner portal.
		/// </summary>
		public void ValidateCycles() {
			do {
				foreach (Node node in array) {
					if (node != null && !node.spawner && node.portal) {
						Node onode = null;
						foreach (var edge in node.edges) {
							var tnode = edge.GetNext(node);
							// node minus tnode equals directions[0] when one step from tnode in
							// that direction reaches this portal.
							var dirv = -tnode.position + node.position;
							if (dirv == directions[0]) {
								onode = tnode;
								break;
							}
						}

						if (onode != null) {
							var ns = onode;
							var set = new HashSet<Node>{ onode };
							var result = IsInCycle(ns, set, new List<Node> { onode });
							if(result != null) {
								var str = string.Empty;
								foreach (var r in result) {
									str += r.ToString() + "->";
								}
								throw new CycleException("group=" + node.group + ": " + str);
							}
						}
					}
				}
			} while (array.Next());
			array.Rewind();
		}

		/// <summary>
		/// Depth-first search over one path. Each branch gets its own copy of the set and list, so
		/// only a cell repeated on the current path counts as a cycle. The method returns that path
		/// with the repeated cell appended, or null.
		/// </summary>
		List<Node> IsInCycle(Node node, HashSet<Node> set, List<Node> list) {
			if (node.portal) {
				// A portal jumps to its paired node and then continues only along that node's
				// directions[0] edge. If there is no such edge, the branch ends with null.
				var pnode = node.portalNode;
				foreach (var edge in pnode.edges) {
					var enode = edge.GetNext(pnode);

					var delta = enode.position - pnode.position;
					if (delta == directions[0]) {
						var newSet = new HashSet<Node>(set);
						newSet.Add(enode);
						var newList = new List<Node>(list);
						newList.Add(enode);
						return IsNormalNodeInCycle(enode, newSet, newList);
					}
				}

				return null;
			} 

			return IsNormalNodeInCycle(node, set, list);
		}

		List<Node> IsNormalNodeInCycle(Node node, HashSet<Node> set, List<Node> list) {
			foreach (var edge in node.edges) {
				var enode = edge.GetNext(node);
				var delta = enode.position - node.position;
				if(dirs.Contains(delta)) {
					// Portals are entered only when moving in directions[0]. Non-portal neighbours
					// are followed in any configured direction.
					if(delta == directions[0] || !enode.portal) {
						if (set.Contains(enode)) {
							list.Add(enode);
							return list;
						}

						var newSet = new HashSet<Node>(set);
						newSet.Add(enode);
						var newList = new List<Node>(list);
						newList.Add(enode);

						var result = IsInCycle(enode, newSet, newList);
						if (result != null)
						{
							return result;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Next leaves the index unchanged on the last area, so the event is dispatched only on a
		/// real advance.
		/// </summary>
		public void PassSubLevel() {
			var current = array.currentAreaIndex;
			array.Next();
			if (array.currentAreaIndex > current) {
				Evt.Dispatch(onNextSubLevelEvent);
			}
		}

		/// <summary>
		/// Walks the inclusive bottom row of the current area. Empty cells are ignored, so a row
		/// containing only nulls, spawners or portals returns true.
		/// </summary>
		public bool LowestRowContainsOnlyHiddenNodes() {
			var rect = array.currentArea;
			for (int x = rect.x; x <= rect.x + rect.z; x++) {
				var node = array[x, rect.y];

				if (node != null) {
					if (node.spawner || node.portal) {
						continue;
					} else {
						return false;
					}
				}
			}

			return true;
		}
		
		/// <summary>
		/// Same check as the lowest row, on row y + w, the top of the current area.
		/// </summary>
		public bool HighestRowContainsOnlyHiddenNodes() {
			var rect = array.currentArea;
			for (int x = rect.x; x <= rect.x + rect.z; x++) {
				var node = array[x, rect.y + rect.w];

				if (node != null) {
					if (node.spawner || node.portal) {
						continue;
					} else {
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Adds a diagonal edge only when both ends exist, are not yet linked, and are neither
		/// portals nor spawners, and when at least one orthogonal corner cell exists.
		/// </summary>
		private void ConnectDiagonalNodes(Node node1, Node node2, Node st1, Node st2) {
			if (node1 == null || node2 == null)
				return;
			if (node1.IsEdgedWith(node2))
				return;
			if(node1.portal || node2.portal)
				return;
			if (node1.spawner || node2.spawner)
				return;
			if (st1 == null && st2 == null)
				return;
			var edge = new Edge(node1, node2);
		}

		/// <summary>
		/// Does nothing unless both nodes hold a gem. Otherwise it swaps the gems and updates each
		/// gem's parent to its new node.
		/// </summary>
		public void SwapGemsInNodes(Node node1, Node node2)
		{
			if (node1.gem == null || node2.gem == null)
				return;

			var gem1 = node1.gem;
			var gem2 = node2.gem;

			node1.gem = gem2;
			node2.gem = gem1;

			gem1.parent = node2;
			gem2.parent = node1;
		}

		public class CycleException : Exception {
			public CycleException(string message) : base(message) {

			}
		}
		
		/// <summary>
		/// Shuffles a copy of the base gems with Count random pair swaps and returns the first key
		/// not in exclude, joined to suffix with "_". If every key is excluded, it picks one with
		/// UnityEngine.Random instead of the graph's generator.
		/// </summary>
		public string GetRandomKey(string suffix, params string[] exclude) {
			var all = new List<Gem>(objectsDefs.baseGems);
			for (int i = 0; i < all.Count; i++)
			{
				int a = random.randomRange(0, all.Count);
				int b = random.randomRange(0, all.Count);
				var aa = all[a];
				var ab = all[b];
				all[b] = aa;
				all[a] = ab;
			}

			var ex = new List<string>(exclude);
			foreach (var item in all) {
				if (!ex.Contains(item.key)) {
					return item.key + "_" + suffix;
				}
			}

			return all[UnityEngine.Random.Range(0, all.Count)].key + "_" + suffix;
		}

		/// <summary>
		/// Picks a base key whose entry in random.probs is positive and that is not already
		/// assigned to another label, then caches it. Labels "A" and "B" therefore get different
		/// keys. A null result is not cached, so the search runs again on the next call.
		/// </summary>
		public string GetRandomKey(string group) {
			if(randomKeys.ContainsKey(group)) {
				return randomKeys[group];
			}

			var set = new HashSet<string>();

			for(int i = 0; i < random.probs.Length; ++i) {
				if(random.probs[i] > 0.0f) {
					set.Add(random.keys[i]);
				}
			}

			var all = new List<Gem>(objectsDefs.baseGems);
			for (int i = 0; i < all.Count; i++) {
				int a = random.randomRange(0, all.Count);
				int b = random.randomRange(0, all.Count);
				var aa = all[a];
				var ab = all[b];
				all[b] = aa;
				all[a] = ab;
			}
			
			foreach(var item in all) {
				if (!randomKeys.ContainsValue(item.key) && set.Contains(item.key)) {
					randomKeys.Add(group, item.key);
					return item.key;
				}
			}

			return null;
		}

		public override string ToString()
		{
			var sb = new StringBuilder();

			sb.Append("{\n");
			sb.Append(" \"seed\" : "); sb.Append(random.seed + ",\n");
			sb.Append(" \"seedRefill\" : "); sb.Append(random.seedRefill + ",\n");
			// Always written as false, so reloading the text passes false to each node's Fill.
			sb.Append(" \"randomFill\" : false,\n");

			sb.Append(" \"directions\" : [\n");
			for (int i = 0; i < this.directions.Count; ++i) {
				var dir = this.directions[i];
				sb.Append(" [" + dir.x + "," + dir.y + "]");

				if(i < this.directions.Count - 1)
					sb.Append(",");
			}
			sb.Append(" ],\n");

			sb.Append(" \"gems\" : " + random.original + ",\n");

			sb.Append(" \"nodes\" : [");
			var set = new HashSet<Edge>(); 
			// Enumerating the array yields only the current area's cells, so only that area is
			// serialised. Each edge is collected once through the set, even though it appears on
			// both of its end nodes.
			foreach (Node node in array) {
				if (node != null) {
					var pos = node.position;
					sb.Append(" { \"pos\" : [ " + pos.x + ", " + pos.y + " ]");
					if (node.spawner) {
						sb.Append(", \"spawner\" : true");
					}
					if(node.portal) {
						sb.Append(", \"portal\" : [ " + node.getPortalDir.x + ", " + node.getPortalDir.y + " ]");
					}
					var gem = node.gem;
					if (gem != null) {
						sb.Append(", \"gem\" : \"" + gem.key + "\"");
					}

					foreach (var item in toStringDelegates) {
						item.Invoke(sb, node);
					}

					sb.Append(" }");
					sb.Append(",");
					foreach (var edge in node.edges) {
						if(!set.Contains(edge)) {
							set.Add(edge);
						}
					}
				}
			}
			// Drops the trailing comma after the last entry.
			sb.Remove(sb.Length - 1, 1);
			sb.Append(" ],\n");

			sb.Append(" \"edges\" : [");
			foreach(var edge in set) {
				sb.Append(" { \"n1\" : [ " + edge.node1.position.x + ", " + edge.node1.position.y + " ], \"n2\" : [ " + edge.node2.position.x + ", " + edge.node2.position.y + " ]");
				if (edge.match) {
					sb.Append(", \"match\" : true");
				}
				sb.Append(" }");
				sb.Append(",");
			}
			sb.Remove(sb.Length - 1, 1);
			sb.Append(" ]\n");
			sb.Append("}");

			return sb.ToString();
		}
	}
}
