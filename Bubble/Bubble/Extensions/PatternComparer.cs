/*
 * Turns raw groups into pattern matches. Swap-special and chain-reaction matches pass through
 * unchanged, while every other group is tested against the patterns of MatchPatternList, from the
 * largest size that could fit down to three nodes. Each hit becomes a new Match copied from the
 * group, carrying the matched nodes, pattern, spawn center and empty cell. FilterMatches collects
 * the hits into a new set and can stop early, while EnumerateMatches yields them lazily.
 */
using System.Collections.Generic;
using System;


namespace Bubble.Extensions
{
    public class PatternComparer : BubbleObjectBase, IExtension, IMatchFilter
    {
        private MatchPatternList patterns;
        /// <summary>
        /// When true, patterns one node larger than a group are also tried, so a pattern can cover
        /// one empty cell.
        /// </summary>
        public bool considerEmptyCells;

        public PatternComparer(MatchPatternList patterns) : base()
        {
            this.patterns = patterns;
        }

        public void OnEnter()
        {
        }

        public void OnExit()
        {
        }

        public HashSet<Match> FilterMatches(HashSet<Match> matches, bool coreFindingMatches)
        {
            // Collects every hit: onlyFirst is false and there is no break condition.
            return FilterMatches(matches, coreFindingMatches, false, null);
        }

        public HashSet<Match> FilterMatches(HashSet<Match> matches, bool coreFindingMatches, bool onlyFirst, Func<Match, bool> breakCondition = null)
        {
            HashSet<Match> result = new HashSet<Match>();

            foreach (Match group in matches)
            {
                // Matches from these sources are added as they are, without pattern matching.
                if (group.source == Match.DestroySource.swapSpecial || group.source == Match.DestroySource.chainReaction)
                {
                    result.Add(group);
                    // breakCondition is checked before onlyFirst; either one returns the set built
                    // so far.
                    if (breakCondition != null && breakCondition.Invoke(group))
                    {
                        return result;
                    }
                    if (onlyFirst)
                    {
                        return result;
                    }
                }
                else
                {
                    // Example: a 4-node group with considerEmptyCells tries sizes 5, 4 and 3;
                    // sizes below 3 are never tried.
                    int maxAmount = group.match.Count + (considerEmptyCells ? 1 : 0);
                    for (int nodesAmount = maxAmount; nodesAmount > 2; nodesAmount--)
                    {
                        // Patterns are looked up by node count; a size with no patterns is
                        // skipped.
                        List<MatchPattern> patternList = patterns[nodesAmount];
                        if (patternList != null && patternList.Count > 0)
                        {
                            //check every pattern for matching
                            foreach (MatchPattern pattern in patternList)
                            {
                                // Each pattern starts from a fresh copy of the whole group, so
                                // different patterns and sizes may match overlapping nodes.
                                HashSet<Node> groupForMatching = new HashSet<Node>(group.match);
                                while (true)
                                {
                                    Node spawnCenter = null;
                                    // spawnCenter is set by GetMatchedNodes through ref; a null
                                    // result means this pattern no longer fits the remaining
                                    // nodes.
                                    MatchPattern.MatchedNodes mn = pattern.GetMatchedNodes(groupForMatching, ref spawnCenter, group.considerAllEdges);
                                    if (mn != null)
                                    {
                                        List<Node> matchedNodes = mn.matchedNodes;
                                        // Copies the group match, then overrides the
                                        // match-specific fields and clears rest.
                                        Match match = new Match(group);

                                        match.rest = null;
                                        match.match = matchedNodes;
                                        match.pattern = pattern;
                                        match.spawnCenter = spawnCenter;
                                        match.emptyPatternNode = mn.emptyCell;
                                        result.Add(match);
                                        if (breakCondition != null && breakCondition.Invoke(match))
                                        {
                                            return result;
                                        }
                                        if (onlyFirst)
                                        {
                                            return result;
                                        }
                                        // Matched nodes are removed for another try only when at
                                        // least as many nodes would remain. Example: 6 nodes and a
                                        // 3-node hit leave 3 and retry; a second 3-node hit with 3
                                        // left stops.
                                        if (groupForMatching.Count >= matchedNodes.Count * 2)
                                        {
                                            foreach (Node node in matchedNodes)
                                            {
                                                groupForMatching.Remove(node);
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same search as FilterMatches but lazy; it has no onlyFirst or break condition, so the
        /// caller ends it by no longer calling MoveNext.
        /// </summary>
        public IEnumerator<Match> EnumerateMatches(HashSet<Match> matches, bool coreFindingMatches)
        {
            foreach (Match group in matches)
            {
                if (group.source == Match.DestroySource.swapSpecial || group.source == Match.DestroySource.chainReaction)
                {
                    yield return group;
                }
                else
                {
                    int maxAmount = group.match.Count + (considerEmptyCells ? 1 : 0);
                    for (int nodesAmount = maxAmount; nodesAmount > 2; nodesAmount--)
                    {
                        List<MatchPattern> patternList = patterns[nodesAmount];
                        if (patternList != null && patternList.Count > 0)
                        {
                            //check every pattern for matching
                            foreach (MatchPattern pattern in patternList)
                            {
                                HashSet<Node> groupForMatching = new HashSet<Node>(group.match);
                                while (true)
                                {
                                    Node spawnCenter = null;
                                    MatchPattern.MatchedNodes mn = pattern.GetMatchedNodes(groupForMatching, ref spawnCenter, group.considerAllEdges);
                                    if (mn != null)
                                    {
                                        List<Node> matchedNodes = mn.matchedNodes;
                                        Match match = new Match(group);

                                        match.rest = null;
                                        match.match = matchedNodes;
                                        match.pattern = pattern;
                                        match.spawnCenter = spawnCenter;
                                        match.emptyPatternNode = mn.emptyCell;

                                        // The remaining set is shrunk only after the caller
                                        // resumes, by the same rule as in FilterMatches.
                                        yield return match;
                                        if (groupForMatching.Count >= matchedNodes.Count * 2)
                                        {
                                            foreach (Node node in matchedNodes)
                                            {
                                                groupForMatching.Remove(node);
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // A null is yielded whenever a pattern fails, so consumers
                                        // receive nulls between matches and must skip them.
                                        yield return null;
                                        break;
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
