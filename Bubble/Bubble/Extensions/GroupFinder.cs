/*
 * Finds connected groups of nodes whose gems match, by flood fill from the given start nodes, and
 * turns each group into a Match. FindAllGroups sends each usable start node to ProcessNeighbours,
 * which recurses through matching neighbours. Groups are recorded in memory, keyed first by the
 * CheckMatch result string and then by node, so every member of a group maps to the same pooled
 * list. Each distinct list then becomes a Match, and memory, lut and both pools are reset so the
 * next call starts empty. The returned list is the shared allMatchedGroups, which the next call
 * clears and refills.
 */
using System;
using System.Collections.Generic;

namespace Bubble.Extensions
{
    public class GroupFinder : BubbleObjectBase, IExtension, IMatchProvider
    {
        /// <summary>
        /// Initial capacities, in order: match-result keys, visited nodes, nodes per result
        /// dictionary, and nodes per group list.
        /// </summary>
        private const int CAPACITY_MEMORY = 6;
        private const int CAPACITY_LUT = 128;
        private const int CAPACITY_GROUPS_FOR_RESULT = 32;
        private const int CAPACITY_LIST = 16;

        /// <summary>
        /// When true, every edge leads to a neighbour; otherwise only edges whose match flag is
        /// set. The value is also copied onto each Match.
        /// </summary>
        public bool considerAllEdges = false;

        /// <summary>
        /// When true, nodes two edges away are also checked against each node, even when the node
        /// between them does not match.
        /// </summary>
        public bool mergeGroups;

        List<Node> nodesToProcess = new List<Node>();
        List<Match> allMatchedGroups = new List<Match>();
        /// <summary>
        /// Per call, maps a CheckMatch result to a node-to-group dictionary. Several nodes share
        /// one list, so a group can be reached through any of its members.
        /// </summary>
        Dictionary<object, Dictionary<Node, List<Node>>> memory;
        /// <summary>
        /// Visited set for the flood fill; a node present here is not processed again within the
        /// same call.
        /// </summary>
        Dictionary<Node, bool> lut;

        /// <summary>
        /// Scratch set that removes duplicate group lists of one result key, comparing the lists by
        /// reference.
        /// </summary>
        HashSet<List<Node>> groupsOfOneType = new HashSet<List<Node>>();

        ObjectPool<Dictionary<Node, List<Node>>> groupsForResultPool;
        ObjectPool<List<Node>> listPool;

        public GroupFinder() : base()
        {
            nodesToProcess = new List<Node>();
            allMatchedGroups = new List<Match>();
            // This memory lists ordered by compareOperator (comparedResult)
            // {
            //  "metal" :
            //  {
            //      "node1":
            //          [1st ref list of 3 nodes]
            //      "node2":
            //          [1st ref list of 3 nodes]
            //      "node3":
            //          [1st ref list of 3 nodes]
            //          [1st ref list of 3 nodes]
            //  }
            // }

            // There are created groups inserted to all 3 nodes, they are aliases
            // It helps to slip actual groups back to pool if it is needed
            memory = new Dictionary<object, Dictionary<Node, List<Node>>>(CAPACITY_MEMORY);
            lut = new Dictionary<Node, bool>(CAPACITY_LUT);
            groupsOfOneType = new HashSet<List<Node>>();
            //dictionaries came from pool with big size of temporal dictionary (could be more than 128)
            groupsForResultPool = new ObjectPool<Dictionary<Node, List<Node>>>(NewGroupForResult, CleanGroupForResult, CAPACITY_MEMORY, true);
            // Pool of group lists, sized 6 * 32 = 192.
            listPool = new ObjectPool<List<Node>>(NewList, CleanList, 6 * CAPACITY_GROUPS_FOR_RESULT, true);
        }

        private static Dictionary<Node, List<Node>> NewGroupForResult()
        {
            return new Dictionary<Node, List<Node>>(CAPACITY_GROUPS_FOR_RESULT);
        }

        private static void CleanGroupForResult(Dictionary<Node,List<Node>> dict)
        {
            dict.Clear();
        }

        private static List<Node> NewList()
        {
            return new List<Node>(CAPACITY_LIST);
        }

        private static void CleanList(List<Node> list)
        {
            list.Clear();
        }

        public void OnEnter()
        {
        }

        public void OnExit()
        {
        }

        /// <summary>
        /// Method looks for all swap matches of the two given elements.
        /// </summary>
        /// <returns>The swap matches.</returns>
        /// <param name="node1">First node.</param>
        /// <param name="node2">Second node.</param>
        public List<Match> FindMatchesOnSwap(Node node1, Node node2, ref bool swapAvailable, bool force)
        {
            // swapAvailable is reported to the caller even when force makes the search run anyway;
            // without force, a swap that cannot match returns null.
            swapAvailable = node1.CanMatchThroughEdge(node2);
            if (swapAvailable || force)
            {
                nodesToProcess.Clear();
                nodesToProcess.Add(node1);
                nodesToProcess.Add(node2);
                FindAllGroups(nodesToProcess);
                for (int i = 0; i < allMatchedGroups.Count; i++)
                {
                    Match match = allMatchedGroups[i];
                    // Groups found from the two swapped nodes are tagged as swap matches and keep
                    // both nodes.
                    match.source = Match.DestroySource.swapMatch;
                    match.swap1 = node1;
                    match.swap2 = node2;
                }
                // Returns the reused field list, so its contents are replaced by the next search.
                return allMatchedGroups;
            }
            return null;
        }
        public List<Match> FindAllMatches(IEnumerable<Node> nodes)
        {
            FindAllGroups(nodes);
            return allMatchedGroups;
        }
        private void FindAllGroups(IEnumerable<Node> nodesToProcess)
        {
            foreach (Node node in nodesToProcess)
            {
                // Spawners, portals and locked nodes are not used as start points; nodes reached
                // from a start point are filtered only by their own lock.
                if (node != null && !node.spawner && !node.portal && ! node.locked)
                {
                    ProcessNeighbours(node, memory, lut);
                }
            }
            // Здесь уже находятся группы(по типам камней), которые проверяются . Далее мы создаем матч
            allMatchedGroups.Clear();

            foreach (KeyValuePair<object, Dictionary<Node, List<Node>>> rootElement in memory)
            {
                Dictionary<Node, List<Node>> group = rootElement.Value;
                // A result key with no groups produces no Match.
                if (group != null && group.Count > 0)
                {

                    groupsOfOneType.Clear();
                    //collect all groups of one type of gem in memory
                    foreach (KeyValuePair<Node, List<Node>> pair in group)
                    {
                        // Every member of a group maps to the same list, so the list is added once
                        // however many members point to it.
                        if (!groupsOfOneType.Contains(pair.Value))
                        {
                            groupsOfOneType.Add(pair.Value);
                        }
                    }

                    foreach (List<Node> sameTypeGroup in groupsOfOneType)
                    {
                        Match gr = new Match();
                        // The Match gets its own copy instead of the pooled list, because
                        // listPool.PutAll is called on those lists below.
                        gr.group = new List<Node>(sameTypeGroup);
                        gr.rest = null;
                        gr.match = gr.group;
                        gr.source = Match.DestroySource.refillMatch;
                        gr.considerAllEdges = this.considerAllEdges;
                        // The key is the CheckMatch string that joined this group, so
                        // compareResult records which kind of match formed it.
                        gr.compareResult = (string)rootElement.Key;
                        allMatchedGroups.Add(gr);
                    }
                }
            }

            // Resets all per-call state; the pooled dictionaries and lists are handed back with
            // PutAll so the next call can reuse them.
            memory.Clear();
            lut.Clear();
            groupsForResultPool.PutAll();
            listPool.PutAll();
        }

        private void ProcessNeighbours(Node node, Dictionary<object, Dictionary<Node, List<Node>>> memory, Dictionary<Node, bool> lut)
        {
            // Locked nodes are skipped, and the lut check stops the recursion from revisiting a
            // node, which also ends cycles on the board.
            if (node.locked)
            {
                return;
            }
            if (lut.ContainsKey(node))
            {
                return;
            }
            // The node is marked as visited before exploring, so a neighbour that leads back here
            // returns at once.
            lut.Add(node, true);

			// Get all possible neighbors
            HashSet<Node> candidates = new HashSet<Node>();
			// Collects direct neighbours; the HashSet drops duplicates when two edges lead to the
			// same node.
			for (int i = 0; i < node.edges.Count; i++)
            {
                Edge edge = node.edges[i];
                if (considerAllEdges || edge.match)
                {
                    Node neighbour = edge.GetNext(node);
                    candidates.Add(neighbour);
                }
            }

			// If patterns are considered, extend the search to neighbors of neighbors
			if (mergeGroups) {
				// Second ring: the neighbours of each candidate, except this node, are added as
				// candidates too. Example: with A-B-C in a row, C becomes a candidate of A even if
				// B's gem differs.
				List<Node> diagonals = new List<Node> ();
				foreach (Node candidate in candidates) {
					for (int i = 0; i < candidate.edges.Count; i++) {
						Edge edge = candidate.edges [i];
						if (considerAllEdges || edge.match) {
							Node neighbour = edge.GetNext (candidate);
							if (neighbour != node) {
								diagonals.Add (neighbour);
							}
						}
					}
				}
				for (int i = 0; i < diagonals.Count; i++) {
					candidates.Add (diagonals [i]);
				}
			}

            foreach (Node candidate in candidates)
            {
                // A node without a gem cannot match anything, so the whole loop stops.
                if (node.gem == null)
                {
                    return;
                }
                if (candidate.locked)
                {
                    continue;
                }
                if (candidate.gem != null)
                {
                    // The node's own gem is compared with each candidate's gem, so groups grow by
                    // pairwise matches along the path, not by comparison with a fixed start gem.
                    string comparisonResult = node.gem.CheckMatch(candidate.gem);
                    // A null or empty result means no match; otherwise the string selects which
                    // result dictionary the pair goes into.
                    if (!string.IsNullOrEmpty(comparisonResult))
                    {
                        Dictionary<Node, List<Node>> groups;
                        //группы матчей, имеющих один тип запиываются в groups
                        if (memory.ContainsKey(comparisonResult))
                        {
                            groups = memory[comparisonResult];
                        }
                        else
                        {
                            // For the first pair of this result kind in the call, a dictionary is
                            // taken from the pool.
                            groups = groupsForResultPool.GetObject();
                            memory.Add(comparisonResult, groups);
                        }
                        //Если узел content был обработан ранее, то добавляем найденный узел candidate в группу; 
                        //если нет, то создаем новую группу с двумя узлами - (content,candidate )
                        if (groups.ContainsKey(node))
                        {
                            // Both nodes are already grouped under this key.
                            if (groups.ContainsKey(candidate))
                            {
                                List<Node> nodeGroup = groups[node];
                                List<Node> candidateGroup = groups[candidate];
                                // Two separate groups meet here: the candidate group's nodes are
                                // moved into the node group, and every member of the old candidate
                                // group is repointed to the node group.
                                if (nodeGroup != candidateGroup)
                                {
									// Nodes already in nodeGroup are dropped from candidateGroup
									// first, so AddRange adds no duplicates and only the remaining
									// members need repointing.
									for (int i = 0; i < nodeGroup.Count; i++) {
										candidateGroup.Remove (nodeGroup [i]);
									}
                                    nodeGroup.AddRange(candidateGroup);
                                    for (int i = 0; i < candidateGroup.Count; i++) {
                                        groups[candidateGroup[i]] = nodeGroup;
                                    }
                                }
                            }
                            else
                            {
                                // Only the node is grouped: the candidate joins its list and gets
                                // an entry pointing to the same list.
                                List<Node> group = groups[node];
                                group.Add(candidate);
                                groups.Add(candidate, group);
                            }
                        }
                        else if (groups.ContainsKey(candidate))
                        {
                            // Only the candidate is grouped: the node joins the candidate's list.
                            List<Node> group = groups[candidate];
                            group.Add(node);
                            groups.Add(node, group);
                        }
                        else
                        {
                            // Neither node is grouped: a new pooled list starts with both nodes,
                            // and both entries point to it.
                            List<Node> group = listPool.GetObject();
                            group.Add(node);
                            group.Add(candidate);
                            groups.Add(node, group);
                            groups.Add(candidate, group);
                        }
                        // Recurses depth-first from the matched candidate, so the recursion depth
                        // grows with the size of the group.
                        ProcessNeighbours(candidate, memory, lut);

                    }

                }

            }
        }
    }
}
