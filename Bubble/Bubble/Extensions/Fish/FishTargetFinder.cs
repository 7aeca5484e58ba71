/*
 * Picks the cell a fish should attack on a graph-based board, going by an ordered list of
 * priorities parsed from strings. ComputeTargetForFish walks nodes in the enumerator's random
 * order and asks GetPossibleTargetForPriority whether each priority matches there. A match on the
 * first priority is returned at once; other matches are stored per priority for a second pass.
 * Every returned node spends one of its lives in returnedTargets, so a node stops being offered
 * once its lives are used up. If nothing matches, RandomNode picks a visible cell. Clear resets
 * all of this shared state and must be called before a fresh round of targeting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Bubble.Extensions.Obstacles;
using Bubble.Extensions.Lollon;
using Bubble.Extensions.Mine;
using Bubble.Extensions.UberGem;
using Garravel;

namespace Bubble.Extensions.Fish
{
	public class FishTargetFinder : BubbleObjectBase
	{
		/// <summary>
		/// Set once through the objective property; later assignments are ignored.
		/// </summary>
		private string _objective;
		private Graph graph;
		/// <summary>
		/// Priorities in descending order; the array index is also the key into targets. The last
		/// slot is always nothing, which acts as a fallback.
		/// </summary>
		private FishPriority[] fishPriorities;
		private GraphRandomEnumerator enumerator;
		private GemDestroyMode popMode;
		private ObstacleController obstacleController;
		private List<Node> allUberGems;
		private Dictionary<Node, int> allUberGemsUsage;
		/// <summary>
		/// Cached permutation of visible-cell indexes, reused by RandomNode while it is large
		/// enough.
		/// </summary>
		private int[] indexesToCheck;
		/// <summary>
		/// Candidates found on a walk, keyed by priority index, each with the number of hits it can
		/// take.
		/// </summary>
		private Dictionary<int, List<NodeWithLives>> targets = new Dictionary<int, List<NodeWithLives>>();
		/// <summary>
		/// Remaining hits per node already handed out; a value of 0 means the node is used up.
		/// </summary>
		private Dictionary<Node, int> returnedTargets = new Dictionary<Node, int>();
		/// <summary>
		/// Step for searching upward from an uber gem and for choosing spawner edges.
		/// </summary>
		private readonly Vector2i mainDir = new Vector2i(0, 1);
		
		public FishTargetFinder(Graph graph, GemDestroyMode popMode, ObstacleController obstacleController, string[] fishPriorities)
		{
			this.graph = graph;
			this.popMode = popMode;
			this.obstacleController = obstacleController;
			// One extra slot so that every list ends with the nothing fallback. Enum.Parse throws
			// on a name that is not a FishPriority member.
			this.fishPriorities = new FishPriority[fishPriorities.Length + 1];
			for (int i = 0; i < fishPriorities.Length; ++i)
				this.fishPriorities[i] = (FishPriority)Enum.Parse(typeof(FishPriority), fishPriorities[i]);
			this.fishPriorities[fishPriorities.Length] = FishPriority.nothing;
			this.enumerator = new GraphRandomEnumerator(graph);
		}
		#region Public variables
		public string objective
		{
			set
			{
				// Only the first objective assigned is applied, so the priority list is rewritten
				// at most once.
				if (this._objective == null)
				{
					this._objective = value;
					//Replace objective fish tag with corresponding value
					for (int i = 0; i < fishPriorities.Length; ++i)
						if (fishPriorities[i] == FishPriority.objective)
						{
							// An objective string with no case here leaves the entry as objective,
							// and that priority then never yields a target.
							switch (_objective)
							{
							case "cotton":
								fishPriorities[i] = FishPriority.cotton;
								break;
							case "crate":
								fishPriorities[i] = FishPriority.crate;
								break;
							case "ice":
								fishPriorities[i] = FishPriority.ice;
								break;
							case "crystal":
								fishPriorities[i] = FishPriority.crystal;
								break;
							case "net":
								fishPriorities[i] = FishPriority.net;
								break;
							case "steel":
								fishPriorities[i] = FishPriority.steel;
								break;
							case "lolloon":
								fishPriorities[i] = FishPriority.lollon;
								break;
							case "bats":
								fishPriorities[i] = FishPriority.bat;
								break;
							case "mine":
								fishPriorities[i] = FishPriority.mine;
								break;
							case "color":
								fishPriorities[i] = FishPriority.color;
								break;
							case "uber":
								fishPriorities[i] = FishPriority.uber;
								break;
							case "giftbox":
								fishPriorities[i] = FishPriority.giftbox;
								break;
							}
							// Only the first objective entry in the list is replaced.
							break;
						}
				}
			}
		}
		#endregion

		/// <summary>
		/// Counts one hit on the node and returns the hits left. For example, with maxLives 3 the
		/// calls return 2, 1, then 0, after which TargetAvailable rejects the node.
		/// </summary>
		private int AddToReturnedTargets(Node node, int maxLives)
		{
			if (returnedTargets.ContainsKey(node))
			{
				return --returnedTargets[node];
			}
			else
			{
				returnedTargets.Add(node, maxLives - 1);
                return maxLives - 1;
			}
		}

		/// <summary>
		/// Nodes never returned are always available.
		/// </summary>
		private bool TargetAvailable(Node node)
		{
			return returnedTargets.ContainsKey(node) ?
				returnedTargets[node] > 0 :
				true;
		}

		/// <summary>
		/// Returns null when the priority does not match this node. maxLives is the number of hits
		/// the target can absorb, and for most obstacles it is the obstacle lives on the matching
		/// layer.
		/// </summary>
		private void GetPossibleTargetForPriority(FishPriority priority,
            Node node,
            out Node possibleTarget,
            out int maxLives)
		{
			possibleTarget = null;
			maxLives = 1;
			switch(priority)
			{
                case FishPriority.objective:
			        break;
                case FishPriority.giftbox:
                    if (node.gem != null &&
                        node.gem.key.Contains("giftbox"))
			    	{
			    		possibleTarget = node;
                        // The hit count follows "giftbox" in the gem key, so a key such as
                        // "xgiftbox2" gives 2, plus any crate lives on the node.
                        maxLives = Convert.ToInt32(node.gem.key.Split(new string[] {"giftbox"}, StringSplitOptions.None)[1])
                            + obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, CrateWorker.Layer);
			    	}
			    	break;
			    case FishPriority.ice:
                    Ice ice = node.GetChild<Ice>();
			    	if (ice != null && ice.destroyed == false)
			    	{
			    		possibleTarget = node;
						maxLives = obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, IceWorker.Layer);
			    	}
			    	break;
                case FishPriority.crystal:
                    Crystal crystal = node.GetChild<Crystal>();
			    	if (crystal != null && crystal.destroyed == false)
			    		{
			    			possibleTarget = node;
							maxLives = obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, CrystalWorker.Layer);
					    }
			    	break;
                case FishPriority.bat:
                    Bat bat = node.GetChild<Bat>();
			    	if (bat != null && bat.destroyed == false)
			    		{
			    			possibleTarget = node;
							maxLives = obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, BatWorker.Layer);
					    }
			    	break;
                case FishPriority.net:
                    Net net = node.GetChild<Net>();
			    	if (net != null && net.destroyed == false)
			    	{
			    		possibleTarget = node;
						maxLives = obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, NetWorker.Layer);
			    	}
			    	break;
			    case FishPriority.crate:
                        Crate crate = node.GetChild<Crate>();
			    		if (crate != null && crate.destroyed == false && crate.steel == false)
			    		{
			    			possibleTarget = node;
							maxLives = obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, CrateWorker.Layer);
			    		}
			    	break;
			    case FishPriority.steel:
				    	crate = node.GetChild<Crate>();
			    		if (crate != null && crate.destroyed == false && crate.steel == true)
			    		{
			    			possibleTarget = node;
							maxLives = obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, CrateWorker.Layer);
			    		}
			    	break;
				case FishPriority.lollon:
				    if (node.gem != null &&
                        node.gem.IsLollon())
			    	{
						possibleTarget = node;
						maxLives = node.gem.lives + obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, CrateWorker.Layer);
					}
				    break;
                case FishPriority.cotton:
                    Cotton cotton = node.GetChild<Cotton>();
                    if (cotton != null && cotton.destroyed == false)
                    {
                        possibleTarget = node;
						maxLives = obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, CottonWorker.Layer);
                    }
					break;
                case FishPriority.mine:
					Gem g = node.gem;
                    if (g != null &&
                        g.GetIsMine())
                    {
                        possibleTarget = node;
                        maxLives = node.gem.lives + obstacleController.AmountOfObstacleLives(node, Int32.MaxValue, CrateWorker.Layer);
                    }
                    break;
                case FishPriority.color:
			    	Gem gem = node.gem;
                    if (gem != null &&
                        popMode.IsObjective(gem, returnedTargets))
			    	{
                        possibleTarget = node;
                        maxLives = 1;
			    	}
			    	break;
                case FishPriority.uber:
                    // Ignores the walked node: it searches the whole board for a cell above an
                    // uber gem, so the result can be far from node.
                    Node uberNode = FindUberGemTarget();
                    if (uberNode != null)
                    {
                        possibleTarget = uberNode;
						// The layer is passed as a literal here, unlike the named layers in the
						// other cases.
						maxLives = obstacleController.AmountOfObstacleLives(possibleTarget, Int32.MaxValue, 2);
                    }
                                        break;
                case FishPriority.nothing:
					//Only return an item if no else availability
                    if (FilterNode(node))
                    {
                            possibleTarget = node;
                            maxLives = 1;
                    }
				    break;
			}
		}

		/// <summary>
		/// Nodes in exclusives are never chosen directly. Candidates are still stored between calls
		/// until Clear, so later calls can return them from the second pass.
		/// </summary>
		public Node ComputeTargetForFish(params Node[] exclusives)
		{
			// The enumerator is not reset here; only Clear calls its Shuffle.
			while (enumerator.MoveNext())
			{
				Node node = enumerator.Current;
				if (TargetAvailable(node) && (exclusives == null || Array.IndexOf(exclusives, node) == -1))
				{
					if (node.canBeTarget)
					{
						// The loop does not stop after a lower-priority match, so a single node
						// can be recorded under several priorities.
						for (int i = 0; i < fishPriorities.Length; ++i)
						{
							FishPriority type = fishPriorities[i];
							Node possibleTarget = null;
							int maxLives = 1;
							GetPossibleTargetForPriority(type, node, out possibleTarget, out maxLives);
							if (possibleTarget != null &&
								possibleTarget.canBeTarget &&
								TargetAvailable(possibleTarget))
							{
								List<NodeWithLives> list = null;
								if (targets.ContainsKey(i))
									list = targets[i];
								else
									targets.Add(i, list = new List<NodeWithLives>());
								NodeWithLives nodeWithLives = new NodeWithLives();
								nodeWithLives.node = possibleTarget;
								nodeWithLives.lives = maxLives;
								list.Add(nodeWithLives);

								// Only the top priority short-circuits; lower matches wait until
								// the walk is exhausted, so a higher-priority node found later
								// still wins.
								if (i == 0)
								{
									AddToReturnedTargets(possibleTarget, maxLives);
									return possibleTarget;
								}
							}
						}
					}
				}
			}
			// Second pass in priority order: returns the first stored candidate that is still
			// targetable and drops stale ones from the front of each list.
			for (int i = 0; i < fishPriorities.Length; i++)
			{
				if (targets.ContainsKey(i))
				{
					List<NodeWithLives> nodes = targets[i];

					if (nodes.Count > 0)
					{
						do
						{
							NodeWithLives node = nodes[0];
							
							if (node.node != null)
							{
								if (node.node.canBeTarget && TargetAvailable(node.node))
								{
									AddToReturnedTargets(node.node, node.lives);
									// Once a node's hits are used up it is removed, so the next
									// call moves on to the following candidate.
									if (!TargetAvailable(node.node))
										nodes.RemoveAt(0);
									return node.node;
								}
								else
									nodes.RemoveAt(0);
							}
						}
						while (nodes.Count > 0);
					}
				}
			}
			return RandomNode();
		}

		/// <summary>
		/// Picks a random visible cell that is not a portal or spawner and can be targeted,
		/// preferring unlocked cells. It returns null only when no such cell exists.
		/// </summary>
		Node RandomNode()
		{
			Node newTarget = null;
			var visibleRect = graph.array.currentArea;
			var maxVisibleNodes = visibleRect.z * visibleRect.w;
			var indexesToCheck = this.indexesToCheck;
			// The permutation is rebuilt only when the visible area grows beyond the cached
			// length.
			if (indexesToCheck == null || indexesToCheck.Length < maxVisibleNodes)
			{
				indexesToCheck = new int[maxVisibleNodes];
				for (int i = 0; i < maxVisibleNodes; ++i)
					indexesToCheck[i] = i;
				this.indexesToCheck = indexesToCheck;
			}
			for (int i = 0; i < maxVisibleNodes; ++i)
			{
				// Range(0, max-1) yields 0..max-2, and bumping values at or above i maps them onto
				// every index except i. With max 4 and i 1, the values 0, 1 and 2 become 0, 2 and
				// 3, so each position swaps with a different one.
				int randomIndex = UnityEngine.Random.Range(0, maxVisibleNodes - 1);
				if (randomIndex >= i)
					++randomIndex;

				int indexToCheck = indexesToCheck[i];
				var swap = indexesToCheck[randomIndex];
				indexesToCheck[i] = swap;
				indexesToCheck[randomIndex] = indexToCheck;
			}
			Node firstNotNullTargetNode = null;
			for (int ix = 0; ix < maxVisibleNodes; ++ix)
			{
				int index = indexesToCheck[ix];
				// Converts a flat index into row-major cell coordinates. With x 0, y 0 and width z
				// 5, index 7 gives cell (2, 1).
				int i = visibleRect.x + index % visibleRect.z;
				int j = visibleRect.y + index / visibleRect.z;
				newTarget = graph.array[i, j];
				if (newTarget != null && 
					!newTarget.portal && 
					!newTarget.spawner &&
					newTarget.canBeTarget)
				{
					// Keeps the most recent qualifying cell so that a locked cell can still be
					// returned when no unlocked one exists.
					firstNotNullTargetNode = newTarget;
					if (!newTarget.locked)
						break;
				}
				newTarget = null;
			}
			if (newTarget == null)
			{
				newTarget = firstNotNullTargetNode;

				if (firstNotNullTargetNode == null)
					Debug.LogError("Can't find any not null target for fish!");
				else
					UnityEngine.Debug.LogWarning("Can't find any valid target for fish!");
			}
			return newTarget;
		}
		
	    /// <summary>
	    /// Built lazily once after each Clear, then reordered on every call so that the least-used
	    /// uber gems are tried first. Returns the uber gem itself when it is move-out locked;
	    /// otherwise returns a cell found by searching upward from it.
	    /// </summary>
	    private Node FindUberGemTarget()
		{
			if (allUberGems == null)
			{
                allUberGems = new List<Node>();
                allUberGemsUsage = new Dictionary<Node, int>();
				foreach (Node node in graph.array)
				{
				    if (node != null
				        && node.gem != null
				        && node.gem.GetIsUber())
				    {
				        allUberGems.Add(node);
                        allUberGemsUsage.Add(node, 0);
				    }
				}
		        // Shuffled with the graph's random source, so ties in usage start from a random
		        // order.
		        allUberGems.Shuffle(maxExclusive => graph.random.randomRange(0, maxExclusive));
            }
		    // List.Sort is not stable, so the shuffled order among equal keys is not guaranteed to
		    // survive.
		    allUberGems.Sort(CompareUberNodes);
			// Uses visibleArea, whereas RandomNode uses currentArea.
			Vector4i displayArea = graph.array.visibleArea;
			foreach (Node node in allUberGems)
			{
				Vector2i uberPosition = node.position;
                Vector2i pos = new Vector2i(uberPosition.x, uberPosition.y);
			    if (!IsVisible(pos, displayArea))
				    continue;
			    
				if (node.moveOutLocked)
				{
                    // Counting usage makes the next sort favour other uber gems. For example,
                    // counts 1 and 0 put the unused gem first.
                    allUberGemsUsage[node]++;
				    return node;
				}
				
				Node uberGemTarget = FindUberGemTarget(new Vector2i(uberPosition.x, uberPosition.y + 1), displayArea);
				if (uberGemTarget != null)
				{
                    allUberGemsUsage[node]++;
				    return uberGemTarget;
				}
			}
			return null;
		}

        private void DebugDisplayNodes()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Node node in allUberGems)
            {
                sb.Append(node.ToString());
            }
            Debug.Log(sb);
        }

        /// <summary>
        /// Orders by usage first, then places gems with a portal directly above after those
        /// without, since false compares below true.
        /// </summary>
        private int CompareUberNodes(Node node1, Node node2)
        {
            bool node1AbovePortal = NodeOverUberIsPortal(node1);
            bool node2AbovePortal = NodeOverUberIsPortal(node2);
            int node1Usage = allUberGemsUsage[node1];
            int node2Usage = allUberGemsUsage[node2];
            if (node1Usage == node2Usage)
                return node1AbovePortal.CompareTo(node2AbovePortal);
            
            return node1Usage.CompareTo(node2Usage);
        }

        /// <summary>
        /// A cell above the board edge counts as no portal. Other exceptions are also caught, and
        /// the result stays false.
        /// </summary>
        private bool NodeOverUberIsPortal(Node uberNode)
        {
            Node nodeAboveUber = null;

            try
            {
                nodeAboveUber = graph.array.GetGlobalNode(uberNode.position.x, uberNode.position.y + 1);
            }
            catch (Exception e)
            {
                if (e is ArgumentOutOfRangeException)
                {
                    nodeAboveUber = null;
                }
            }
            return nodeAboveUber != null && nodeAboveUber.portal;
        }

        /// <summary>
        /// Both bounds are inclusive, so with x 0 and z 8, x 8 is still accepted.
        /// </summary>
        private static bool IsVisible(Vector2i pos, Vector4i rect)
        {
            return pos.x >= rect.x && pos.x <= rect.x + rect.z &&
                   pos.y >= rect.y && pos.y <= rect.y + rect.w;
        }

	    /// <summary>
	    /// Walks upward from startPos and returns the first available cell holding a gem or
	    /// obstacle. A locked or untargetable cell stops the walk and returns null.
	    /// </summary>
	    private Node FindUberGemTarget(Vector2i startPos, Vector4i rect)
		{
			if (!IsVisible(startPos, rect))
				return null;

			for (var pos = startPos; pos.y <= rect.y + rect.w; ++pos.y)
			{
				Node node = graph.array.GetGlobalNode(pos.x, pos.y);
				if (node == null)
				{
                    // A gap in the column is bypassed by shifting one column diagonally when the
                    // next row there has a cell. The loop's ++pos.y then steps into that row.
                    if (pos.x > 0 && pos.y + 1 < graph.array.GetLength(1) && graph.array.GetGlobalNode(pos.x - 1, pos.y + 1) != null)
					{
						--pos.x;
					}
                    else if (pos.x + 1 < graph.array.GetLength(0) && pos.y + 1 < graph.array.GetLength(1) && graph.array.GetGlobalNode(pos.x + 1, pos.y + 1) != null)
					{
						++pos.x;
					}

					continue;
				}
				else if (node.locked ||
				         node.canBeTarget == false)
                    break;
                else if (node.portal)
				{
					// Jumps to the portal's exit; the loop increment makes the walk resume one row
					// past the exit.
					pos = node.portalNode.position;
					continue;
				}
				else if (node.gem != null && node.gem.GetIsUber())
					continue;

				if (TargetAvailable(node) == false ||
                    node.canBeTarget == false)
					continue;
				
				// A spawner is looked through along its edge pointing in mainDir. If that branch
				// finds nothing, the spawner itself is still considered below.
				if (node.spawner)
				{
					for (int j = 0; j < node.edges.Count; ++j)
					{
						Edge edge = node.edges[j];
						Node edgeTo = edge.GetNext(node);

						Vector2i dir = edgeTo.position - node.position;
						if (dir == mainDir)
						{
							Node foundNode = FindUberGemTarget(edgeTo.position, rect);
							
							if (foundNode != null)
								return foundNode;
						}
					}
				}
				
				// Empty cells without obstacles are passed over so the walk continues upward.
				if (node.gem == null &&
					ObstacleController.ContainsAnyObstacle(node) == false)
					continue;

				return node;
			}
			return null;
		}
       		
		/// <summary>
		/// Rejects only special or unbreakable gems, so empty cells pass.
		/// </summary>
		bool FilterNode(Node node)
		{
			Gem gem = node.gem;
			if (gem != null)
			{
				bool isSpecial = gem.isSpecial;
				bool unbreakable = gem.unbreakable;
				if ( isSpecial || unbreakable  )
					return false;
			}
			return true;
		}

		/// <summary>
		/// Dropping the uber list makes it rebuild from the current board on next use, with usage
		/// counts reset to zero.
		/// </summary>
		public void Clear()
		{
            allUberGems = null;
		    allUberGemsUsage = null;
			enumerator.Shuffle();
			targets.Clear();
			returnedTargets.Clear();
		}
		
		/// <summary>
		/// A stored candidate with the hit count it had when found; later hits are tracked in
		/// returnedTargets.
		/// </summary>
		private class NodeWithLives : BubbleObjectBase
		{
			public Node node;
			public int lives;
		}
	}
}
