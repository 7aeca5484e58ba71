/*
 * Moves nodes from each match's rest list into its main match list when they start a line of
 * matched edges through match or rest nodes. For each rest node, LineExists follows matched edges
 * in one fixed direction for two steps. New nodes are collected in a list and applied after the
 * scan, because the rest list cannot be changed while it is being enumerated.
 */
using System.Collections.Generic;
using System;
using Garravel;

namespace Bubble.Extensions
{
    public class JoinMatchRest : BubbleObjectBase, IExtension, IMatchFilter
    {
        private const int lineLength = 3;

        public JoinMatchRest() { }

        public HashSet<Match> FilterMatches(HashSet<Match> matches, bool coreFindingMatches)
        {
            foreach (Match match in matches)
            {
                List<Node> nodes = new List<Node>();
                if(match.rest != null)
                {
                    foreach (Node node in match.rest)
                    {
                        LineExists(node, match, Vector2i.zero, 2, nodes);
                    }
                }
                foreach (Node node in nodes)
                {
                    match.rest.Remove(node);
                }
                match.match.AddRange(nodes);
            }
            return matches;
        }

        public void OnEnter()
        {
        }

        public void OnExit()
        {
        }

        private bool LineExists(Node node, Match match, Vector2i requestedDir, int level, List<Node> toAdd)
        {
            foreach (Edge edge in node.edges)
            {
                if (edge.match)
                {
                    Node next = edge.GetNext(node);
                    Vector2i dir = next.position - node.position;
                    if (requestedDir == Vector2i.zero || requestedDir == dir)
                    {
						if (match.match.Contains(next) || match.rest.Contains(next))
						{
							// Example: rest nodes A, B and C in a row. Starting from A, level 2
							// reaches B and level 1 reaches C, so B is added and then A. C joins
							// only if a line also starts from C. Nodes already in match.match or
							// toAdd are not added twice.
							if (level == 1 || LineExists(next, match, dir, level - 1, toAdd))
							{
								if (!match.match.Contains(node) && !toAdd.Contains(node))
									toAdd.Add(node);
								return true;
							}
						}
					}
				}
			}
			return false;
        }
    }
}
