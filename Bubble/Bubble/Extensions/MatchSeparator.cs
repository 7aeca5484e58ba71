/*
 * Removes matches covered by another match on the same group, then sets each remaining match's
 * rest to the group nodes that no surviving match of that group uses.
 */
using System;
using System.Collections.Generic;

namespace Bubble.Extensions
{
    public class MatchSeparator : BubbleObjectBase, IExtension, IMatchFilter
    {
        public MatchSeparator() : base()
        {
        }

        public void OnEnter()
        {
        }

        public void OnExit()
        {
        }

        public HashSet<Match> FilterMatches(HashSet<Match> matches, bool coreFindingMatches)
        {
            //ищем пересекающиеся матчи и удаляем их
            List<Match> matchesList = new List<Match>(matches);
            // Sorted ascending by match size, with ties ordered by descending pattern index, so
            // match1 in the inner loop never has more nodes than match2.
            matchesList.Sort(CompareMatchLength);
            for (int i = 0; i < matchesList.Count; i++)
            {
                Match match1 = matchesList[i];
                for (int j = i + 1; j < matchesList.Count; j++)
                {
                    Match match2 = matchesList[j];
                    if (match1 != match2)
                    {
                        // Reference equality: only matches cut from the same group list are
                        // compared.
                        if (match1.group == match2.group)
                        {
                            if (match1.ContainsNode(match2))
                            {
                                // The match is removed from the set only; matchesList keeps it, so
                                // it can still be compared later.
                                matches.Remove(match1);
                            }
                        }
                    }
                }
            }

            //сохраняем остальные узлы в группах матчей
            Dictionary<List<Node>, HashSet<Node>> dict = new Dictionary<List<Node>, HashSet<Node>>();
            foreach (Match match in matches)
            {
                if (!dict.ContainsKey(match.group))
                {
                    // One rest set per group, shared by all its matches. Example: a 7-node group
                    // with two disjoint 3-node matches ends with one node in the shared rest.
                    dict.Add(match.group, new HashSet<Node>(match.group));
                }
                HashSet<Node> rest = dict[match.group];
                foreach (Node node in match.match)
                {
                    rest.Remove(node);
                }
                match.rest = rest;
            }

            return matches;
        }

        private int CompareMatchLength(Match match1, Match match2)
        {
            int res = match1.match.Count.CompareTo(match2.match.Count);
            if (res == 0)
            {
                res = -match1.pattern.index.CompareTo(match2.pattern.index);
            }
            return res;
        }
    }


}
