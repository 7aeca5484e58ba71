/*
 * Finds groups of matching gems by flood fill, but keeps group membership on the nodes themselves:
 * each reached node's matchedNeighbours points to the one pooled list its group shares.
 * FindAllMatches seeds a group at every ungrouped, unlocked node that has a gem, ProcessNode grows
 * that group through the neighbour arrays, and groups of at least minAmount nodes become Matches.
 * processedNodes records every node touched, so their matchedNeighbours can be reset to null
 * before returning; the next call relies on this to treat those nodes as ungrouped.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble.Extensions
{
    public class GroupFinderOptimised : BubbleObjectBase, IExtension, IMatchProvider
    {
        /// <summary>
        /// Static, so every instance shares one pool of group lists.
        /// </summary>
        private static ObjectPool<List<Node>> listPool = new ObjectPool<List<Node>>(
            ConstructList, CleanList, 128, false
        );

        private static List<Node> ConstructList()
        {
            return new List<Node> (16);
        }

        private static void CleanList(List<Node> list)
        {
            list.Clear();
        }

        /// <summary>
        /// Groups smaller than this are discarded; a seed node with no matching neighbour forms a
        /// group of one.
        /// </summary>
        public const int minAmount = 2;

        public bool considerAllEdges = false;

        public bool mergeGroups;

        /// <summary>
        /// uniqueList holds one list per seeded group; processedNodes holds every node whose
        /// matchedNeighbours was set during the call.
        /// </summary>
        private List<List<Node>> uniqueList = new List<List<Node>>();
        private List<Node> processedNodes = new List<Node>();



        public GroupFinderOptimised() : base()
        {

        }

        #region Implementation of IExtension
        public void OnEnter()
        {
        }

        public void OnExit()
        {
        }
        #endregion

        #region Implementation of IMatchProvider
        public List<Match> FindMatchesOnSwap(Node node1, Node node2, ref bool swapAvailable, bool force)
        {
            swapAvailable = node1.CanMatchThroughEdge(node2);
            if (swapAvailable || force)
            {
                List<Match> groups = FindAllMatches(new List<Node> { node1, node2 });
                for (int i = 0; i < groups.Count; i++)
                {
                    Match match = groups[i];
                    match.source = Match.DestroySource.swapMatch;
                    match.swap1 = node1;
                    match.swap2 = node2;
                }
                return groups;
            }
            return null;
        }

        public List<Match> FindAllMatches(IEnumerable<Node> nodes)
        {
            foreach (Node node in nodes)
            {
                // Nodes already pulled into an earlier group during this call are not seeded
                // again.
                if (node != null && node.matchedNeighbours == null && !node.matchLocked)
                {
                    Gem gem = node.gem;
                    if (gem != null)
                    {
                        //даже если один узел
                        node.matchedNeighbours = listPool.GetObject();
                        node.matchedNeighbours.Add(node);

                        // Registered here so the group can be filtered by size and its nodes reset
                        // later.
                        uniqueList.Add(node.matchedNeighbours);
                        processedNodes.Add(node);

                        ProcessNode(node, gem);
                    }
                }
            }

            List<Match> res = new List<Match>();

            if (uniqueList.Count > 0)
            {
                for (int i = 0; i < uniqueList.Count; i++)
                {
                    List<Node> group = uniqueList[i];
                    if (group.Count >= minAmount)
                    {
                        //Create Match in available case == uniqueList.Count > 0
                        Match gr = new Match();
                        // The Match keeps the pooled list itself, not a copy; only lists that are
                        // too small are put back into the pool.
                        gr.group = group;
                        gr.rest = null;
                        gr.match = gr.group;
                        gr.source = Match.DestroySource.refillMatch;
                        gr.considerAllEdges = this.considerAllEdges;
                        // compareResult is the gem type of the first node, which is the seed of
                        // that group.
                        gr.compareResult = group[0].gem.type;
                        res.Add(gr);
                    }
                    else
                    {
                        //if simple list 
                        listPool.PutObject(group);
                    }
                }
            }
            //clear list of groups for next finding session
            uniqueList.Clear();
            //reset groups in nodes
            foreach (Node node in processedNodes)
            {
                // Clearing is required because ProcessNode and the seeding loop treat a non-null
                // matchedNeighbours as already grouped.
                node.matchedNeighbours = null;
            }
            //clear list of nodes for next finding session
            processedNodes.Clear();

            return res;
        }
        #endregion Implementation of IMatchProvider

        private void ProcessNode(Node node, Gem gem)
        {
            // neighbours and matchLut are parallel arrays: matchLut[i] says whether neighbour i
            // counts for matching when considerAllEdges is false.
            Node[] neighbours = node.neighbours;
            bool[] lut = node.matchLut;
            for (int i = 0, count = neighbours.Length; i < count; i++)
            {
                if (!lut[i] && !considerAllEdges)
                {
                    continue;
                }
                Node candidate = neighbours[i];

                if (candidate != null && !candidate.spawner && !candidate.portal && !candidate.locked && !candidate.matchLocked) {
					Gem candidateGem = candidate.gem;
					// A candidate already in any group, including this one, is not added again,
					// which also stops the recursion.
					if (candidateGem != null && candidate.matchedNeighbours == null) {
						// The candidate is compared with the current node's gem, not the seed's;
						// any non-null result counts as a match.
						string comparisonResult = gem.CheckMatch (candidateGem);
						if (comparisonResult != null) {
							candidate.matchedNeighbours = node.matchedNeighbours;
							processedNodes.Add (candidate);

							node.matchedNeighbours.Add (candidate);
							ProcessNode (candidate, candidateGem);
						}
					}
					// Runs for every usable candidate, matched or not, so a node two steps away
					// can join across a neighbour that does not match.
					if (mergeGroups) {
						Node[] diagonals = candidate.neighbours;
						bool[] dlut = candidate.matchLut;
						for (int j = 0, len = diagonals.Length; j < len; j++) {
							if (!dlut [j] && !considerAllEdges) {
								continue;
							}
							Node diagonal = diagonals [j];

							// The diagonal excludes the node itself, is compared with the current
							// node's gem, and joins the same group.
							if (diagonal != null && diagonal != node && !diagonal.spawner && !diagonal.portal && !diagonal.locked && !diagonal.matchLocked) {
								Gem diagonalGem = diagonal.gem;
								if (diagonalGem != null) {
									if (diagonal.matchedNeighbours == null) {
										string comparisonResultDiag = gem.CheckMatch (diagonalGem);
										if (comparisonResultDiag != null) {
											diagonal.matchedNeighbours = node.matchedNeighbours;
											processedNodes.Add (diagonal);
											node.matchedNeighbours.Add (diagonal);
											ProcessNode (diagonal, diagonalGem);
										}
									}
								}
							}
						}
					}
				}
            }
        }
    }
}
