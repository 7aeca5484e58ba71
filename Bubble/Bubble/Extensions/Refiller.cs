/*
 * Works out how gems fall into empty cells after a board change and returns one Path per moved
 * gem. Refill scans for empty cells, then repeatedly picks a single move and applies it,
 * continuing from the cell that was just emptied until no move is found. Portal moves come first,
 * then moves along the main direction, then diagonal moves. RemoveIntersections then delays paths
 * so that no two gems hold a node at the same time step. TrySwitchGems morphs spawned gems into
 * the variants requested through the "sgor" event. Directions come from graph.directions and are
 * fixed in OnEnter, which must run before Refill.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Bubble;
using System.Linq;
using Garravel;

namespace Bubble.Extensions
{
	/// <summary>
	/// Logika wycelowana w poruszanie się w dół i po skosach.
	/// </summary>
	public class Refiller : BubbleObjectBase, IExtension, IRefiller
	{
		/// <summary>
		/// A source node and the node its gem moves to.
		/// </summary>
		private struct NodePair
		{
			public Node Key;
			public Node Value;
		}
		/// <summary>
		/// Shared signature of the two diagonal checks, so FindMovesInAlternativeDirection can run
		/// with either one.
		/// </summary>
		private delegate Node ChackCanMoveAlternativeDirection(Node node, bool onlyEmpty);

		public const string switchGemOnRefill = "sgor";

		private Graph graph;

		private Vector2i mainDirection;
		/// <summary>
		/// The main direction with its nonzero components negated, i.e. the direction gems arrive
		/// from; (0,-1) becomes (0,1).
		/// </summary>
		private Vector2i mainDirectionInv;
		private Vector2i[] alternatives;
		/// <summary>
		/// Each alternative mirrored along the main axis: with main (0,-1), the alternative (1,-1)
		/// becomes (1,1).
		/// </summary>
		private Vector2i[] alternativesInv;
		/// <summary>
		/// Each alternative minus the main direction, i.e. the side cell: (1,-1) - (0,-1) = (1,0).
		/// </summary>
		private Vector2i[] helpers;

		/// <summary>
		/// These are indices into node.neighbours, computed with Node.DirectionToIndex.
		/// </summary>
		private int mainDirection_idx;
		private int mainDirectionInv_idx;
		private int[] alternatives_idx;
		private int[] helpers_idx;

		/// <summary>
		/// Incremented on every Refill and stamped on gems whose source node still holds a gem
		/// after a move.
		/// </summary>
		private int refillLoop;

		private ObjectsDefinitions definitions;

		/// <summary>
		/// Indexed by this class's own DirectionToIndex (0..8 for components in -1..1); an entry is
		/// true where the vector is one of alternativesInv.
		/// </summary>
		private bool[] alternativesInvLut = new bool[9];
		private List<Node> empty = new List<Node>(256);
		/// <summary>
		/// One path per gem moved during the current Refill. It is cleared at the start of each
		/// call.
		/// </summary>
		private Dictionary<Gem, Path> paths = new Dictionary<Gem, Path>(128);
		private List<Gem> allGemsToProcess = new List<Gem>(512);
		private HashSet<Node> open = new HashSet<Node>();
		private List<Path> returnList = new List<Path>(128);
		/// <summary>
		/// Maps a time step (localDelay) to the path helpers that occupy the node being resolved in
		/// RemoveIntersections.
		/// </summary>
		private Dictionary<int, List<PathHelper>> intersections = new Dictionary<int, List<PathHelper>>(16);
		private List<Node> heighboursList = new List<Node>(8);
		private List<Node> passedDirs = new List<Node>(8);
		private List<NodePair> toMove = new List<NodePair>(256);

		/// <summary>
		/// The pools keep helpers and lists for reuse across refills; step 5 of RemoveIntersections
		/// hands all of them back.
		/// </summary>
		private ObjectPool<PathHelper> pathHelperPool = new ObjectPool<PathHelper>(PathHelper.Construct, PathHelper.Clean, 256, false);
		private ObjectPool<List<PathHelper>> collicionsPool = new ObjectPool<List<PathHelper>>(ConstructPathHelperList, CleanPathHelperList, 16, false);

		private List<Path> gemsToSwithCandidates = new List<Path>();
		/// <summary>
		/// Queue of (suffix, isSuper) requests, consumed first-in first-out by TrySwitchGems.
		/// Requests left over when candidates run out stay queued for later refills.
		/// </summary>
		private List<KeyValuePair<string, bool>> requiredPrefixesToSwitch = new List<KeyValuePair<string, bool>>();

		private static List<PathHelper> ConstructPathHelperList()
		{
			return new List<PathHelper>(8);
		}

		private static void CleanPathHelperList(List<PathHelper> list)
		{
			list.Clear();
		}

		private void SwitchGemOnRefillWithSuper(string suffix, bool isSuper)
		{
			requiredPrefixesToSwitch.Add(new KeyValuePair<string, bool>(suffix, isSuper));
		}

		private void SwitchGemOnRefill(string suffix)
		{
			SwitchGemOnRefillWithSuper(suffix, false);
		}

		public Refiller(Graph graph, ObjectsDefinitions definitions)
		{
			this.graph = graph;
			this.definitions = definitions;

			// Both handlers use the same event name with different delegate types, so a sender can
			// pass a suffix alone or a suffix together with isSuper.
			EvtBase<EvtDelegate<string>>.Register(switchGemOnRefill, SwitchGemOnRefill);
			EvtBase<EvtDelegate<string, bool>>.Register(switchGemOnRefill, SwitchGemOnRefillWithSuper);
		}

		public void OnEnter()
		{
			// The first entry of graph.directions is taken as the main fall direction and all the
			// others as alternatives.
			mainDirection = graph.directions[0];
			List<Vector2i> altList = graph.directions.GetRange(1, graph.directions.Count - 1);

			alternatives = new Vector2i[altList.Count];
			alternativesInv = new Vector2i[altList.Count];
			helpers = new Vector2i[altList.Count];

			// Negating main against itself gives the reverse of main.
			mainDirectionInv = Negative(mainDirection, mainDirection);

			for ( int i = 0; i < alternatives.Length; ++ i )
			{
				Vector2i alt = altList[i];
				alternatives[i] = alt;
				alternativesInv[i] = Negative(mainDirection, alt);
				helpers[i] = alt - mainDirection;

				// Marks each mirrored alternative in the lookup table that
				// GetNeighbourGemsInInverseDirections uses.
				alternativesInvLut[DirectionToIndex(alternativesInv[i])] = true;
			}

			mainDirection_idx = Node.DirectionToIndex(mainDirection);
			mainDirectionInv_idx = Node.DirectionToIndex(mainDirectionInv);
			alternatives_idx = new int[altList.Count];

			for ( int i = 0; i < alternatives.Length; ++ i )
				alternatives_idx[i] = Node.DirectionToIndex(alternatives[i]);

			helpers_idx = new int[altList.Count];

			for ( int i = 0; i < helpers.Length; ++ i )
				helpers_idx[i] = Node.DirectionToIndex(helpers[i]);

			EvtBase<QuerryDelegate<Node, Node, int>>.Register(moveQuerry, CanMoveToReachPos);
		}

		public void OnExit()
		{
			EvtBase<QuerryDelegate<Node, Node, int>>.Unregister(moveQuerry, CanMoveToReachPos);

			// After the references are dropped, Refill can no longer be called on this instance.
			graph = null;
			empty = null;
			paths = null;
			allGemsToProcess = null;
			open = null;
			returnList = null;
			intersections = null;
			heighboursList = null;
			passedDirs = null;
			pathHelperPool = null;
			collicionsPool = null;

			EvtBase<EvtDelegate<string, bool>>.Unregister(switchGemOnRefill, SwitchGemOnRefillWithSuper);
			EvtBase<EvtDelegate<string>>.Unregister(switchGemOnRefill, SwitchGemOnRefill);
		}

		public List<Path> Refill()
		{
			++refillLoop;
			Path.lastRefillLoop = refillLoop;

			paths.Clear();
			empty.Clear();

			Node[,] items = graph.array.currentArray;

			int w = items.GetLength(0);
			int h = items.GetLength(1);

			for ( int x = 0; x < w; ++ x )
			{
				// Each column is scanned from its highest y down, and that order is the order of
				// the entries in empty. Spawners and portals never count as empty cells.
				for ( int y = h-1; y >= 0; --y )
				{
					Node node = items[x, y];

					if (node != null && node.spawner == false && node.portal == false && node._gem == null)
						empty.Add(node);

					if (node != null && node.gem != null)
						node.previousGem = node.gem;
				}
			}

			if (empty.Count > 0)
			{
				// Clears the toRefillCheck flags left from the previous refill so those gems can
				// be queued again.
				int count = allGemsToProcess.Count;
				for ( int i = 0; i < count; ++i )
					allGemsToProcess[i].toRefillCheck = false;
				allGemsToProcess.Clear();

				// Each pass adds at most one move to toMove. Move applies it, and the emptied
				// source node becomes the next empty cell to look around. The loop ends when a
				// pass finds no move.
				do
				{
					ProcessEmptyGroup();
					if (toMove.Count > 0)
						Move();
				}
				while (toMove.Count > 0);
			}

			// Runs even when nothing moved, because it also resets spawner counters and
			// spawnedAfter.
			RemoveIntersections();

			// returnList is reused, so the list returned to the caller is overwritten by the next
			// Refill.
			returnList.Clear();
		
			foreach(var pair in paths)
				returnList.Add(pair.Value);

			// Switching runs after the list is built, but it changes the gems inside the same Path
			// objects, so the returned paths show the switch.
			TrySwitchGems();

			return returnList;
		}

		private void TrySwitchGems()
		{
			if (requiredPrefixesToSwitch.Count > 0)
			{
				// Let's collect all candidates, first
				gemsToSwithCandidates.Clear();
				foreach (var pair in paths)
				{
					Path path = pair.Value;

					// check if we are switching between "frame" balloons, and not something else
					if (path.gem != null && path.gem.baseGem && path.list != null && path.list.Count > 0 && path.list[0].spawner)
						gemsToSwithCandidates.Add(path);
				}

				// (require|ask) all, starting with random candidate
				while (gemsToSwithCandidates.Count > 0 && requiredPrefixesToSwitch.Count > 0)
				{
					// pick one candidate at random
					int rndIndex = graph.random.randomRange(0, gemsToSwithCandidates.Count);
					// Removing the picked path ensures each path is switched at most once per
					// call.
					Path pathToMorph = gemsToSwithCandidates[rndIndex];
					gemsToSwithCandidates.RemoveAt(rndIndex);

					// get required colour
					KeyValuePair<string, bool> nextCmd = requiredPrefixesToSwitch.PopFirst();
					string prefix = nextCmd.Key;
					bool isSuper = nextCmd.Value;

					// morph this gem, and mark it, that it was be already switched during this refill
					string keyGem = pathToMorph.gem.key + prefix;
					// The definition key is the gem's key with the suffix appended: key "k" with
					// suffix "s" looks up "ks".
					Gem gemDef = definitions.GetDef<Gem>(keyGem);
					pathToMorph.gem.SwitchTo(gemDef);

					// mark the gem, it could be matched with another gem (by color)
					pathToMorph.gem.ext["switch"] = true;

					pathToMorph.gem.ext["isSuper"] = isSuper;
					
				}

				gemsToSwithCandidates.Clear();
			}
		}

		private void RemoveIntersections()
		{
			// hash
			open.Clear();
			// 1.
			foreach (var pair in paths)
			{
				Gem gem = pair.Key;
				// Delays start at spawnedAfter: startDelay grows by it, and a path's j-th node
				// gets localDelay spawnedAfter - 1 + j. With spawnedAfter 2, the nodes get 1, 2, 3
				// and so on. A node the path visits a second time keeps its first helper, and the
				// counter does not advance for that visit.
				int spawnDelay = gem.spawnedAfter;

				Path path = pair.Value;
				
				path.startDelay += spawnDelay;
				spawnDelay--;

				for ( int j = 0; j < path.list.Count; ++j)
				{
					Node parent = path.list[j];

					if (!parent.pathHelper.ContainsKey(path))
					{
						PathHelper helper = pathHelperPool.GetObject();
						helper.path = path;
						helper.localDelay = spawnDelay++;

						parent.pathHelper.Add(path, helper);
					}

					// open starts as every node touched by some path.
					if (!open.Contains(parent))
						open.Add(parent);
				}
			}


			// 2.
			while (open.Count > 0)
			{
				// Pushing a path forward adds all of its nodes back to open, so nodes are
				// rechecked until none of them changes.
				Node node = open.First();
				
				// Hands back the lists used for the previous node before regrouping.
				foreach (var pair in intersections)
					collicionsPool.PutObject(pair.Value);

				intersections.Clear();

				
				int minKey = int.MaxValue;
				int maxKey = int.MinValue;

				// Groups the paths at this node by the time step at which they occupy it, and
				// tracks the range of those steps.
				foreach (var pair in node.pathHelper)
				{
					int key = pair.Value.localDelay;

					if (key < minKey)
						minKey = key;

					if (key > maxKey)
						maxKey = key;

					List<PathHelper> helperList;

					if (intersections.ContainsKey(key))
						helperList = intersections[key];
					else
					{
						helperList = collicionsPool.GetObject();

						intersections.Add(key, helperList);
					}

					helperList.Add(pair.Value);
				}

				// 3.
				bool intersection = false;
				
				// Sweeps the steps from lowest to highest and repeats until a full sweep changes
				// nothing.
				do
				{
					intersection = false;

					for ( int i = minKey; i <= maxKey; ++i )
					{
						// Once any step at this node goes above 1000, the sweep stops.
						if (maxKey > 1000)
							break;

						if (intersections.ContainsKey(i))
						{
							List<PathHelper> helpers = intersections[i];

							// fix intersection on rising slope
							while (helpers.Count > 1)
							{
								PathHelper pathAtSpawner = helpers[0];
								PathHelper pathAtFinish = helpers[1];

								int spawnDelay = pathAtSpawner.path.startDelay + pathAtSpawner.path.list.Count - 1;
								int finishDelay = pathAtFinish.path.startDelay + pathAtFinish.path.list.Count - 1;

								List<PathHelper> helpersNew;

								if (intersections.ContainsKey(i+1))
									helpersNew = intersections[i+1];
								else
								{
									helpersNew = collicionsPool.GetObject();
									intersections.Add(i+1, helpersNew);

									// Widening maxKey lets the for loop reach the step that was
									// just created.
									if (i+1 > maxKey)
										maxKey++;
								}

								PathHelper helperToMove;
								int indexOfHelperToMove;

								if (spawnDelay < finishDelay)
								{
									helperToMove = pathAtSpawner;
									indexOfHelperToMove = 0;
								}
								else
								{
									helperToMove = pathAtFinish;
									indexOfHelperToMove = 1;
								}

								MovePathForward(helperToMove, indexOfHelperToMove, helpers, helpersNew, open, 1);
								intersection = true;
							}

							if (helpers.Count > 0)
							{
								PathHelper helper = helpers[0];

								// If the single path at this step ends on this node and a later
								// step here is taken, the ending path is pushed just past it by j
								// - i + 1. Example: it ends at step 2 and another path passes at
								// 4, so it is pushed 3 steps and arrives at 5. A gem that stops
								// here then cannot arrive before another gem passes through.
								if (helper.path.list[helper.path.list.Count - 1] == node)
								{
									for ( int j = i + 1; j <= maxKey; ++j )
									{
										if (intersections.ContainsKey(j))
										{
											int toAdd = j - i + 1;

											int newIndex = j+1;
											List<PathHelper> helpersNew;

											if (intersections.ContainsKey(newIndex))
												helpersNew = intersections[newIndex];
											else
											{
												helpersNew = collicionsPool.GetObject();
												intersections.Add(newIndex, helpersNew);

												if (newIndex > maxKey)
													maxKey = newIndex;
											}

											MovePathForward(helper, 0, helpers, helpersNew, open, toAdd);
											intersection = true;

											break;
										}
									}
								}
							}
						}
					}
				}
				while (intersection == true);
				
				// 4.
				open.Remove(node);
			}

			// 5.
			foreach ( Node node in graph.array )
			{
				if (node != null)
				{
					foreach ( var pair in node.pathHelper )
						pathHelperPool.PutObject(pair.Value);

					node.pathHelper.Clear();
					
					if (node.spawner == true)
						node.ResetSpawnCounter();

					if (node._gem != null)
						node._gem.spawnedAfter = 0;
				}
			}

			foreach(var pair in intersections)
				collicionsPool.PutObject(pair.Value);

			intersections.Clear();
		}

		/// <summary>
		/// Shifts the whole path by toAdd steps, updates its helper on every node it visits and
		/// reopens those nodes. It also moves the helper from one step list to the other at the
		/// current node. Every node of the path must already hold a helper for it, which step 1
		/// ensures.
		/// </summary>
		private void MovePathForward(PathHelper helper, int index, List<PathHelper> allInCollision, List<PathHelper> allInCollision2, HashSet<Node> open, int toAdd)
		{
			helper.path.startDelay += toAdd;

			for ( int j = 0; j < helper.path.list.Count; ++j )
			{
				Node node = helper.path.list[j];
				node.pathHelper[helper.path].localDelay += toAdd;

				if (!open.Contains(node))
					open.Add(node);
			}

			allInCollision.RemoveAt(index);
			allInCollision2.Add(helper);
		}

		private void ProcessEmptyGroup()
		{
			// 1.
			for ( int i = 0; i < empty.Count; ++ i )
			{
				Node empt = empty[i];

				// Cells that are locked against entry do not pull gems in.
				if (empt.moveInLockCounter > 0)
					continue;

				heighboursList.Clear();

				GetNeighbourGemsInInverseDirections(empt);

				for ( int j = 0; j < heighboursList.Count; ++ j )
				{
					Node gemNode = heighboursList[j];
					// toRefillCheck keeps a gem from being queued twice, and gems locked against
					// leaving are not queued.
					if (!gemNode._gem.toRefillCheck && gemNode.moveOutLockCounter <= 0)
					{
						allGemsToProcess.Add(gemNode._gem);
						gemNode._gem.toRefillCheck = true;
					}
				}
			}

			empty.Clear();

			// 2.
			toMove.Clear();

			// Priority order: portal moves, then straight moves, then diagonals with the side-cell
			// check, then relaxed diagonals. Each finder adds at most one move.
			if (toMove.Count == 0)
				FindMovesThroughPortals(toMove);

			if (toMove.Count == 0)
				FindMovesInMainDirection(toMove);

			if (toMove.Count == 0)
				FindMovesInAlternativeDirection(toMove, CanMoveAlternativeDirection);

			if (toMove.Count == 0)
				FindMovesInAlternativeDirection(toMove, CanMoveAlternativeDirection2);
		}

		/// <summary>
		/// Answers the moveQuerry event. It follows possible moves from node, ignoring whether
		/// targets are occupied, until it reaches a node in row posY. It tries the main direction,
		/// then portals, then both diagonal checks, and recurses from each candidate. It returns
		/// the first node reached, or null.
		/// </summary>
		private Node CanMoveToReachPos(Node node, int posY)
		{
			Func<Node, Node> canMove =
				(dest) =>
			{
				if (dest != null)
				{
					if (dest.position.y == posY)
						return dest;
					 
					dest = CanMoveToReachPos(dest, posY);
					if (dest != null)
						return dest;
				}

				return null;
			};

			Node toMove = null;

			toMove = canMove(CanMoveMainDirection(node, false));
			if (toMove != null)
				return toMove;

			toMove = canMove(CanMoveThroughPortal(node, false));
			if (toMove != null)
				return toMove;

			toMove = canMove(CanMoveAlternativeDirection(node, false));
			if (toMove != null)
				return toMove;

			toMove = canMove(CanMoveAlternativeDirection2(node, false));
			if (toMove != null)
				return toMove;

			return null;
		}

		private void FindMovesThroughPortals(List<NodePair> toMove)
		{
			int count = allGemsToProcess.Count;

			// Picks the first queued gem, in queue order, that has a usable portal exit.
			for ( int i = 0; i < count; ++i )
			{
				Gem gem = allGemsToProcess[i];
				Node gemNode = gem.parent;

				Node target = CanMoveThroughPortal(gemNode, true);

				if (target != null)
				{
					NodePair nodePair;
					nodePair.Key = gemNode;
					nodePair.Value = target;

					toMove.Add(nodePair);

					break;
				}
			}
		}

		private void FindMovesInMainDirection(List<NodePair> toMove)
		{
			int count = allGemsToProcess.Count;
			for ( int i = 0; i < count; ++i )
			{
				Gem gem = allGemsToProcess[i];
				Node gemNode = gem.parent;

				Node target = CanMoveMainDirection(gemNode, true);

				if (target != null)
				{
					NodePair nodePair;
					nodePair.Key = gemNode;
					nodePair.Value = target;

					toMove.Add(nodePair);

					break;
				}
			}
		}

		private void FindMovesInAlternativeDirection(List<NodePair> toMove, ChackCanMoveAlternativeDirection check)
		{
			int count = allGemsToProcess.Count;
			for ( int i = 0; i < count; ++i )
			{
				Gem gem = allGemsToProcess[i];
				Node gemNode = gem.parent;

				Node target = check(gemNode, true);

				if (target != null)
				{
					// THERE CAN BE POSITION-CONFLIT! THIS IS INCORRECT CASE
					if(target.refillSource != null)
					{
						// Try again with probability into this collision
						if(graph.random.randomRange(0, 2) == 0)
						{
							// Steal from someone else
							NodePair old = toMove[target.refillSourceIndex];
							old.Key = gemNode;

							break;
						}
					}
					else
					{
						NodePair nodePair;
						nodePair.Key = gemNode;
						nodePair.Value = target;

						toMove.Add(nodePair);
						target.refillSource = gemNode;
						target.refillSourceIndex = toMove.Count - 1;

						break;
					}
				}
			}
		}

		private void Move()
		{
			empty.Clear();

			int count = toMove.Count;
			for ( int j = 0; j < count; ++j )
			{
				NodePair nodePair = toMove[j];

				Node from = nodePair.Key;
				Node to = nodePair.Value;

				// Clears the claim made in FindMovesInAlternativeDirection.
				to.refillSource = null;

				Gem gem = from._gem;

				Path path;

				// A gem that moves more than once keeps extending one path; the first node added
				// is where it started.
				if (paths.ContainsKey(gem))
					path = paths[gem];
				else
				{
					path = new Path();
					path.list.Add(from);
					path.gem = gem;
					paths.Add(gem, path);
				}

				path.list.Add(to);

				from.gem = null;
				to.gem = gem;
				gem.parent = to;

				// A source left without a gem becomes the next empty cell; otherwise the gem it
				// now holds is queued and stamped with this loop.
				if (from._gem == null)
					empty.Add(from);
				else
				{
					gem.refillLoop = refillLoop;
					from._gem.refillLoop = refillLoop;
					allGemsToProcess.Add(from._gem);
					from._gem.toRefillCheck = true;
				}
			}
		}

		private Node CanMoveThroughPortal(Node node, bool onlyEmpty)
		{
			if (node.moveOutLockCounter > 0)
				return null;

			// 1.
			Node[] portalCfg = node.outputPortals;
			if (portalCfg == null)
				return null;

			// 2.
			Node toPortal = portalCfg[0];

			// 3.
			if (toPortal != null && toPortal.moveInLockCounter <= 0)
				if (onlyEmpty ? toPortal._gem == null : true)
					return toPortal;

			// 4.
			passedDirs.Clear();
			// passedDirs is a shared scratch list and holds valid data only until the next Can*
			// call.
			for ( int i = 1; i < portalCfg.Length; ++ i )
			{
				toPortal = portalCfg[i];

				if (toPortal != null && toPortal.moveInLockCounter <= 0)
				{
					if (onlyEmpty ? toPortal._gem == null : true)
						passedDirs.Add(toPortal);
				}
			}

			// 5.
			return SelectOneDirection(passedDirs);
		}

		private Node CanMoveMainDirection(Node node, bool onlyEmpty)
		{
			if (node.moveOutLockCounter > 0)
				return null;

			Node next = node.neighbours[mainDirection_idx];

			// A portal cell is never a target of a straight move. With onlyEmpty false, an
			// occupied target also qualifies.
			if (next != null && next.moveInLockCounter <= 0 && !next.portal)
				if (onlyEmpty? next._gem == null : true)
					return next;

			return null;
		}

		private Node CanMoveAlternativeDirection(Node node, bool onlyEmpty)
		{
			if (node.moveOutLockCounter > 0)
				return null;

			passedDirs.Clear();

			for ( int i = 0; i < alternatives.Length; ++ i )
			{
				int altIdx = alternatives_idx[i];
				int helperIdx = helpers_idx[i];

				Node next = node.neighbours[altIdx];

				if (next != null && next.moveInLockCounter <= 0 && !next.portal)
				{
					if (onlyEmpty ? next._gem == null : true)
					{
						// With onlyEmpty set, a diagonal is skipped when the side cell (e.g. (1,0)
						// for the diagonal (1,-1) with main (0,-1)) is open and empty. With
						// onlyEmpty false this check never skips.
						Node helper = node.neighbours[helperIdx];

						if (helper != null && helper.moveInLockCounter <= 0 && !helper.portal)
							if (onlyEmpty ? helper._gem == null : false)
								continue;

						passedDirs.Add(next);
					}
				}
			}

			return SelectOneDirection(passedDirs);
		}

		private Node CanMoveAlternativeDirection2(Node node, bool onlyEmpty)
		{
			if (node.moveOutLockCounter > 0)
				return null;

			Node prevNode = node.neighbours[mainDirectionInv_idx];


			if (prevNode != null)
			{
				// A diagonal slide is refused while the cell behind, opposite the main direction,
				// holds a gem that can still move out and is not a spawner. There is no side-cell
				// check here.
				if (prevNode.spawner == false && prevNode._gem != null && prevNode.moveOutLockCounter <= 0)
					return null;
			}

			passedDirs.Clear();

			for ( int i = 0; i < alternatives.Length; ++ i )
			{
				int altIdx = alternatives_idx[i];
				Node next = node.neighbours[altIdx];

				if (next != null && next.moveInLockCounter <= 0 && !next.portal)
					if (onlyEmpty ? next._gem == null : true)
						passedDirs.Add(next);
			}

			return SelectOneDirection(passedDirs);
		}

		private Node SelectOneDirection(List<Node> passedDirs)
		{
			var count = passedDirs.Count;

			// With several options, the spawner with the lowest spawnCounter wins, and the first
			// one wins a tie. If no option is a spawner, the pick is random.
			if (count == 0)
				return null;

			if (count == 1)
				return passedDirs[0];

			Node minNode = null;

			for ( int i = 0; i < count; ++i )
			{
				Node node = passedDirs[i];

				if (node.spawner == true)
				{
					if (minNode == null || minNode.spawnCounter > node.spawnCounter)
						minNode = node;
				}
			}

			return minNode != null ? minNode : passedDirs[graph.random.randomRange(0, count)];
		}

		private void GetNeighbourGemsInInverseDirections(Node node)
		{
			// Collects the neighbour nodes, along edges, that hold a gem directly behind or
			// diagonally behind this node. An empty portal neighbour is followed recursively
			// through its portalNode, but a locked entrance is followed only if one of its
			// neighbours is unlocked.
			for ( int i = 0; i < node.edges.Count; ++ i )
			{
				Edge edge = node.edges[i];
				Node otherNode = edge.GetNext(node);

				if (otherNode._gem != null)
				{
					Vector2i diff = otherNode.position - node.position;
					// diff must be a unit step; components in -1..1 keep the index inside the
					// 9-entry table.
					if (mainDirectionInv == diff || alternativesInvLut[DirectionToIndex(diff)])
						heighboursList.Add(otherNode);
				}
				else if (otherNode.portal)
				{
					Node entranceNode = otherNode.portalNode;
					if (entranceNode.locked)
					{
						for (int j=0, edgesSize = entranceNode.edges.Count; j < edgesSize; ++j)
						{
							Node prevNode = entranceNode.edges[j].GetNext(entranceNode);

							if (prevNode != null && prevNode.locked == false)
							{
								GetNeighbourGemsInInverseDirections(entranceNode);
								break;
							}
						}
					}
					else
						GetNeighbourGemsInInverseDirections(entranceNode);
				}
			}
		}

		/// <summary>
		/// Flips only the components on the axes where main is nonzero: with main (0,-1), the
		/// vector (1,-1) becomes (1,1) and (1,0) stays (1,0).
		/// </summary>
		private Vector2i Negative(Vector2i main, Vector2i vec)
		{
			if (main.x != 0 && vec.x != 0)
				vec.x = -vec.x;

			if (main.y != 0 && vec.y != 0)
				vec.y = -vec.y;

			return vec;
		}

		public static int DirectionToIndex(Vector2i vec)
		{
			// Maps a step with components in -1..1 to 0..8: (-1,-1) gives 0, (1,-1) gives 6 and
			// (1,1) gives 8.
			return (vec.x + 1) * 3 + vec.y + 1;
		}

		/// <summary>
		/// Event name under which CanMoveToReachPos answers queries.
		/// </summary>
		public const string moveQuerry = "canMoveToReachPos";
	}
}
