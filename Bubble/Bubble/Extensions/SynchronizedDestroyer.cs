/*
 * Turns a batch of detected matches into one timed destruction cascade on the gem board.
 * CollectMatches grows the batch: special-gem swaps, triggered line, bomb and prism gems, and
 * neighbours next to obstacles each add new chain-reaction matches. Meanwhile PropagateDelays
 * gives each touched node a MatchTimeSync that holds the earliest delay found so far and the match
 * that owns the node. Later passes fold nodes into their owning matches, relink source matches,
 * copy per-node start delays, and destroy gems in order of arrival before the node syncs are
 * cleared. The per-call sets are emptied at the end of each DestroyMatches call, and the public
 * Proceed methods can also be called on their own to build single effect matches.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Bubble.Extensions.Fish;
using Bubble.Extensions.Mine;
using Bubble.Extensions.Obstacles;
using Bubble.Extensions.SpecialGems;
using Garravel;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace Bubble.Extensions
{
    /// <summary>
    /// Holds three per-call collections (triggered special gems, swapped gems, used prism colours)
    /// that stay valid only during one DestroyMatches call and are cleared at its end, plus the
    /// graph and definitions used by every effect method.
    /// </summary>
    public class SynchronizedDestroyer : BubbleObjectBase, IDestroyer, IExtension
    {
        /// <summary>
        /// Extra delay added to a match that was started by a gem, computed from that gem and the
        /// match that set it off; PropagateDelays adds it on top of the gem node's own sync delay.
        /// </summary>
        public delegate float DelayEstimate(Gem gem, Match match);
        /// <summary>
        /// Maps each special gem already triggered during the current call to the match its effect
        /// produced. CollectMatches uses it to trigger a gem at most once, and PropagateDelays uses
        /// it to re-time that effect when the gem's node is reached earlier.
        /// </summary>
        private Dictionary<Gem, Match> matchSourceSpecialGems = new Dictionary<Gem, Match>();
        private Graph graph;
        private DelayEstimate delayEstimate;
        /// <summary>
        /// The two gems of each special swap in this call; they are excluded from auto-triggering
        /// because the swap branch already produced their combined effect.
        /// </summary>
        private HashSet<Gem> usersGemsSwap = new HashSet<Gem>();
        /// <summary>
        /// Prism colour types already chosen by an auto-triggered prism in this call, so that
        /// several such prisms in one cascade pick different colours when they can.
        /// </summary>
        private HashSet<string> usedPrismColors = new HashSet<string>();
        /// <summary>
        /// Optional hook for special swap pairs that none of the built-in combinations in
        /// CollectMatches handle; it is tried last, and a null result adds nothing.
        /// </summary>
        public SpecialSwapMatcher specialSwapMatcher;
        private ObjectsDefinitions definitions;
        private ObstacleController obstacleController;
        /// <summary>
        /// Counts matches taken from the work list in CollectMatches; it is reset at the start of
        /// each call and caps the loop at 1000 matches.
        /// </summary>
        private int whileCounter = 0;

        public delegate Match SpecialSwapMatcher(Gem gem1, Gem gem2, Match match);

        public SynchronizedDestroyer(Graph graph,
            ObjectsDefinitions definitions,
            DelayEstimate delayEstimate,
            ObstacleController obstacleController)
        {
            this.graph = graph;
            this.delayEstimate = delayEstimate;
            this.definitions = definitions;
            this.obstacleController = obstacleController;
            // Both events run OnGemCreate, so gems created and gems changed both get their special
            // flags set from their config; OnExit removes the same two handlers.
            Evt<Gem, Dictionary<string, object>>.Register("m3ObjAw", OnGemCreate);
            Evt<Gem, Dictionary<string, object>>.Register("m3ObjCh", OnGemCreate);
        }

        /// <summary>
        /// Sets special flags from a gem's config. Only the first true key among line, bomb, prism
        /// and obstacle takes effect, in that order. An obstacle gem is marked special and becomes
        /// a gift box only when giftbox is also set. A config with none of these keys set leaves
        /// the gem's flags as they were.
        /// </summary>
        private void OnGemCreate(Gem gem, Dictionary<string, object> config)
        {
            if (config.GetVal<bool>("line"))
            {
                SpecialProperties.SetIsLineDestroyer(gem, true);
                gem.isSpecial = true;
            }
            else if (config.GetVal<bool>("bomb"))
            {
                SpecialProperties.SetIsBomb(gem, true);
                gem.isSpecial = true;
            }
            else if (config.GetVal<bool>("prism"))
            {
                SpecialProperties.SetIsPrism(gem, true);
                gem.isSpecial = true;
            }
            else if (config.GetVal<bool>("obstacle"))
            {
                gem.isSpecial = true;

                if (config.GetVal<bool>("giftbox"))
                {
                    GiftBoxProperties.SetIsGiftBox(gem, true);
                }
            }
        }

        /// <summary>
        /// Entry point for one cascade. Matches already in destroyed are skipped, the rest are
        /// expanded and resolved, and then every resolved match is added to destroyed. The steps
        /// below must run in this order: later steps read node syncs that the earlier ones build,
        /// and ClearSyncObjects erases them.
        /// </summary>
        public void DestroyMatches(HashSet<Match> matches, HashSet<Match> destroyed)
        {
            var allMatches = new HashSet<Match>();
            foreach (var match in matches)
            {
                if (!destroyed.Contains(match))
                    allMatches.Add(match);
            }
            
            // Expands the roots into every chain-reaction match they cause and gives each node a
            // timed sync; no gem is destroyed yet, because the effect methods are called with
            // destroy false.
            var all = CollectMatches(allMatches);

            // Nodes reached first by some other match are added to that owning match before
            // matches that lost all their nodes are dropped.
            UpdateNodesInMatches(all);
            RemoveEmptyMatches(all);
            // Relinks and back-links sources so that a triggered effect hangs under the match that
            // actually reached its gem first.
            LinkNodesInMatches(all);
            UpdateNextMatches(all);
            // Per-node start delays are written before destruction, so the order of destruction
            // and the stored timings agree.
            SetupDelaysForNodes(all);
            // The only step that actually damages gems; it works on the syncs and must come before
            // ClearSyncObjects.
            TryToDestroyNodesInMatches(all);
            // Runs after destruction because it relies on destroyedGems being filled in.
            RemoveAutomaticEmptyMatches(all);
            // Leaves every node with no sync, so the next call can treat a null sync as a node
            // that has not been reached yet.
            ClearSyncObjects(all);
            SetupNextPointers(all);

            // Because destroyed now holds these matches, a later call given the same match objects
            // will skip them.
            destroyed.UnionWith(all);
            
            usersGemsSwap.Clear();
            matchSourceSpecialGems.Clear();
            usedPrismColors.Clear();
            // Every match in destroyed, including ones from earlier calls, gets a fresh copy of
            // its current node list under orgMatch; the old entry is removed first so Add cannot
            // hit a duplicate key.
            foreach (var match in destroyed)
            {
                match.ext.Remove("orgMatch");
                match.ext.Add("orgMatch", new HashSet<Node>(match.match));
            }
        }

        public void OnEnter()
        {
        }
        
        /// <summary>
        /// Unsubscribes the handlers registered in the constructor and drops the graph; after this
        /// the effect methods that read graph can no longer be used.
        /// </summary>
        public void OnExit()
        {
            Evt<Gem, Dictionary<string, object>>.Unregister("m3ObjAw", OnGemCreate);
            Evt<Gem, Dictionary<string, object>>.Unregister("m3ObjCh", OnGemCreate);
            graph = null;
        }

        /// <summary>
        /// Breadth-first expansion: matches are taken from the front of the work list, timed with
        /// PropagateDelays, recorded, and may append new matches for special swaps, triggered
        /// special gems and obstacle neighbours. The result is in processing order, roots first.
        /// After 1000 matches have been taken, the matches gathered so far are returned as they
        /// are.
        /// </summary>
        private List<Match> CollectMatches(HashSet<Match> roots)
        {
            var mutableRoots = new List<Match>(roots);
            var result = new List<Match>();
            whileCounter = 0;
            while (mutableRoots.Count > 0)
            {
                whileCounter++;
                if(whileCounter > 1000)
                    return result;
                
                var match = mutableRoots[0];
                mutableRoots.RemoveAt(0);
                // Timing runs before the special checks, so the node syncs this match claims are
                // already in place when its triggered effects are timed in turn.
                PropagateDelays(match);
                result.Add(match);
                
                //core special swap matches
                if (match.source == Match.DestroySource.swapSpecial && match.match.Count >= 2)
                {
                    // A special swap uses its first two nodes as the swapped pair, with the gem on
                    // the second node taken as the effect's origin in several branches below.
                    var node1 = match.match[0];
                    var node2 = match.match[1];
                    var gem1 = node1.gem;
                    var gem2 = node2.gem;

                    usersGemsSwap.Add(gem1);
                    usersGemsSwap.Add(gem2);
                    
                    // Each swapped node gets a fresh sync owned by the swap match, replacing any
                    // sync PropagateDelays just gave it. PropagateDelays never moves ownership
                    // away from a swapSpecial owner, so these two nodes stay with the swap.
                    var time1 = new MatchTimeSync();
                    var time2 = new MatchTimeSync();
                    time1.match = match;
                    time2.match = match;
                    
                    node1.SetSync(time1);
                    node2.SetSync(time2);
                    
                    // Both swapped gems count as destroyed by the swap match, whichever effect
                    // runs below.
                    if (!match.destroyedGems.Contains(gem1))
                        match.destroyedGems.Add(gem1);
                    if (!match.destroyedGems.Contains(gem2))
                        match.destroyedGems.Add(gem2);

                    Match m = null;

                    // Line plus line: a cross (lineC) with margin 0 from the second swap position,
                    // so one row and one column are swept.
                    if (gem1.GetIsLineDestroyer() && gem2.GetIsLineDestroyer())
                    {
                        m = ProceedLineDestroyer(gem2, match.swap2.position, match, 0, true, false, false);
                    }
                    else if (gem1.GetIsBomb() && gem2.GetIsBomb())
                    {
                        // Bomb plus bomb: margin 2, so the blast covers up to a 5 by 5 square
                        // around the second swap position.
                        m = ProceedBomb(gem2, match.swap2.position, match, 2, false, false);
                    }
                    else if (gem1.GetIsBomb() && gem2.GetIsLineDestroyer())
                    {
                        // Bomb plus line, where the first gem is the bomb: two three-wide sweeps
                        // (margin 1) from the second swap position. The first follows the swap
                        // direction and goes onto the work list right away.
                        m = ProceedLineDestroyer(gem2, match.swap2.position, match, 1, false, false, false);
                        if(m != null)
                            mutableRoots.Add(m);
                        
                        // The second sweep uses invert, so it runs at right angles to the first,
                        // and it starts 0.5 later than the delay PropagateDelays would give it; it
                        // is queued at the end of the branch.
                        m = ProceedLineDestroyer(gem2, match.swap2.position, match, 1, false, false, false, true);
                        m.SetAdditionalStartDelay(0.5f);
                    }
                    else if (gem2.GetIsBomb() && gem1.GetIsLineDestroyer())
                    {
                        // Same two three-wide sweeps as above, with the first gem now being the
                        // line gem that is passed on as the source.
                        m = ProceedLineDestroyer(gem1, match.swap2.position, match, 1, false, false, false);
                        if(m != null)
                            mutableRoots.Add(m);
                        
                        m = ProceedLineDestroyer(gem1, match.swap2.position, match, 1, false, false, false, true);
                        m.SetAdditionalStartDelay(0.5f);
                    }
                    else if (gem1.GetIsPrism() && ((!gem2.isSpecial || gem2.GetIsMine())))
                    {
                        // Prism swapped with a plain gem or a mine: the prism clears the colour of
                        // its partner.
                        m = ProceedPrism(gem1, match, gem2, false, false);
                    }
                    else if (gem2.GetIsPrism() && ((!gem1.isSpecial || gem1.GetIsMine())))
                    {
                        m = ProceedPrism(gem2, match, gem1, false, false);
                    }
                    else if (gem1.GetIsPrism() && gem2.GetIsPrism())
                    {
                        // Two prisms: every node in the current area is hit.
                        m = ProceedArmageddon(gem2, match.swap2, match, false, false);
                    }
                    else if (gem1.GetIsPrism() && gem2.GetIsLineDestroyer())
                    {
                        // Prism and line: gems of the chosen colour are turned into line gems.
                        m = ProceedLinesEverywhere(gem1, match, gem2, false, false);
                    }
                    else if (gem2.GetIsPrism() && gem1.GetIsLineDestroyer())
                    {
                        m = ProceedLinesEverywhere(gem2, match, gem1, false, false);
                    }
                    else if (gem1.GetIsPrism() && gem2.GetIsBomb())
                    {
                        // Prism and bomb: gems of the chosen colour are turned into bombs.
                        m = ProceedBombsEverywhere(gem1, match, gem2, false, false);
                    }
                    else if (gem2.GetIsPrism() && gem1.GetIsBomb())
                    {
                        m = ProceedBombsEverywhere(gem2, match, gem1, false, false);
                    }
                    else if(specialSwapMatcher != null)
                    {
                        // Any other special pair goes to the external hook when one is set.
                        m = specialSwapMatcher(gem1, gem2, match);
                    }
                    
                    if(m != null)
                        mutableRoots.Add(m);
                }

                //core special gem auto destroy effect
                else
                {
                    // Auto-trigger pass for ordinary and chain-reaction matches: each special gem
                    // this match reaches may fire its own effect as a new match.
                    foreach (var node in match.match)
                    {
                        if (node != null)
                        {
                            // True when the match strength does not exceed the obstacle lives on
                            // the node: the gem is shielded. A special gem is only triggered when
                            // the value is false.
                            var shieldedByObstacle = match.GetStrength(node) <= obstacleController.AmountOfObstacleLives(node, match.sourceLayer, 2);

                            if (shieldedByObstacle)
                            {
                                // Nodes on the match's ignore list are treated as unshielded
                                // whatever their obstacle lives.
                                if (match.ignoreGemDestroyLockForNode.Count > 0 && match.ignoreGemDestroyLockForNode.Contains(node))
                                    shieldedByObstacle = false;
                            }
                            
                            var gem = node.gem;

                            // A gem fires only when it has not fired yet in this call, was not one
                            // of the swapped gems, is not shielded and is not unbreakable.
                            if (
                                gem != null && 
                                !matchSourceSpecialGems.ContainsKey(gem) &&
                                !usersGemsSwap.Contains(gem) &&
                                !shieldedByObstacle &&
                                !node.gem.unbreakable
                            )
                            {
                                // Nodes that belong to the special swap which started this chain
                                // are not fired again here, unless this match is a fish match.
                                var fromSpecialSwap = match.sourceMatch != null &&
                                                      match.sourceMatch.source == Match.DestroySource.swapSpecial &&
                                                      !match.GetIsFish();

                                if (!fromSpecialSwap || !match.sourceMatch.match.Contains(node))
                                {
                                    Match m = null;
                                    if (gem.GetIsLineDestroyer())
                                    {
                                        // A triggered line gem sweeps a single line (margin 0)
                                        // from its own node; the direction follows this match's
                                        // source rules.
                                        m = ProceedLineDestroyer(gem, gem.parent.position, match, 0, false, false, false);
                                    }
                                    else if (gem.GetIsBomb())
                                    {
                                        // A triggered bomb uses margin 1, so it covers up to a 3
                                        // by 3 square.
                                        m = ProceedBomb(gem, gem.parent.position, match, 1, false, false);
                                    }
                                    else if (gem.GetIsPrism())
                                    {
                                        // Passing the prism as both arguments makes ProceedPrism
                                        // pick a random base colour that has not been used yet.
                                        m = ProceedPrism(gem, match, gem, false, false);
                                    }

                                    if (m != null)
                                    {
                                        // Recorded before later matches are processed, so the same
                                        // gem cannot fire twice, and PropagateDelays can re-time
                                        // this effect later.
                                        matchSourceSpecialGems.Add(gem, m);
                                        mutableRoots.Add(m);
                                    }
                                }
                            }
                        }
                    }
                }
                
                //destroy obstacles around

                foreach (var node in match.match)
                {
                    // Neighbour pass: when ObstacleWorker allows it, an unshielded node may spread
                    // single-node hits to neighbours that are joined by matching edges.
                    if (node != null && ObstacleWorker.DestroyNearCondition(match, node, true))
                    {
                        // int.MaxValue as the layer counts obstacle lives on every layer, unlike
                        // the auto-trigger check, which uses the match's own sourceLayer.
                        var shieldedByObstacle = match.GetStrength(node) <= obstacleController.AmountOfObstacleLives(node, int.MaxValue, 2);

                        if (!shieldedByObstacle)
                        {
                            foreach (var edge in node.edges)
                            {
                                if (edge.match)
                                {

                                    var neigh = edge.GetNext(node);
                                    
                                    // The neighbour's obstacle lives are compared with the
                                    // strength of this match at the current node, not at the
                                    // neighbour.
                                    var neighShieldedByObstacle = match.GetStrength(node) <= obstacleController.AmountOfObstacleLives(neigh, int.MaxValue, 2);
                                    
                                    // Spawners, portals, shielded neighbours and neighbours that
                                    // are locked from moving out are not spread to.
                                    if (neigh != null
                                        && !neigh.spawner
                                        && !neigh.portal
                                        && !neighShieldedByObstacle
                                        && !neigh.moveOutLocked
                                    )
                                    {
                                        var neighGem = neigh.gem;
                                        if (neighGem != null && neighGem.matchNear)
                                        {
                                            // Only gems flagged matchNear get a hit: a simple
                                            // chain-reaction match on that one node, with this
                                            // match and the current node's gem as its source.
                                            var neighMatch = new Match();
                                            neighMatch.source = Match.DestroySource.chainReaction;
                                            neighMatch.sourceGem = node.gem;
                                            neighMatch.sourceMatch = match;
                                            neighMatch.destroyType = Match.DestroyType.simple;
                                            neighMatch.match = new List<Node> {neigh};
                                            mutableRoots.Add(neighMatch);
                                        }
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
        /// If a node of a match is owned by another match's sync, that owning match gets the node
        /// too, without duplicates. Traversal runs from the end of the node list, and the list
        /// being walked is never changed here.
        /// </summary>
        private void UpdateNodesInMatches(List<Match> matches)
        {
            foreach (var match in matches)
            {
                for (var j = match.match.Count-1; j >= 0; j--)
                {
                    var node = match.match[j];
                    var sync = node.GetSync();
                    if (sync != null)
                    {
                        var syncMatch = sync.match;
                        if (!ReferenceEquals(syncMatch, match) && !syncMatch.match.Contains(node))
                            syncMatch.match.Add(node);
                    }
                }
            }
        }

        /// <summary>
        /// Removes matches left with no nodes, for example a prism that found no colour. Removal is
        /// collected first so the list is not changed while it is being walked.
        /// </summary>
        private void RemoveEmptyMatches(List<Match> matches)
        {
            var removed = new List<Match>();
            foreach (var match in matches)
            {
                if (match.match.Count == 0)
                    removed.Add(match);
            }

            foreach (var match in removed)
            {
                matches.Remove(match);
            }
        }

        /// <summary>
        /// A match with a source gem gets as its source the match that owns that gem's node sync,
        /// which is the match that reached the gem first. Without a sync the existing source stays.
        /// </summary>
        private void LinkNodesInMatches(List<Match> matches)
        {
            foreach (var match in matches)
            {
                var sourceGem = match.sourceGem;
                if (sourceGem != null)
                {
                    var sync = sourceGem.parent.GetSync();
                    if (sync != null)
                    {
                        match.sourceMatch = sync.match;
                    }
                }
            }
        }

        /// <summary>
        /// Back-links each match into its source's nextMatches, skipping duplicates;
        /// ShiftDelaysInMatch walks these links.
        /// </summary>
        private void UpdateNextMatches(List<Match> matches)
        {
            foreach (var match in matches)
            {
                var sourceMatch = match.sourceMatch;
                if (sourceMatch != null && !sourceMatch.nextMatches.Contains(match))
                    sourceMatch.nextMatches.Add(match);
            }
        }

        /// <summary>
        /// Each node's start delay in a match is that match's own recorded arrival time at the node
        /// when there is one (a value of 0 or more). Otherwise it falls back to the sync's winning
        /// delay, or 0 when the node has no sync.
        /// </summary>
        private void SetupDelaysForNodes(List<Match> matches)
        {
            foreach (var match in matches)
            {
                foreach (var node in match.match)
                {
                    var sync = node.GetSync();
                    var selfDelay = sync != null ? sync.GetDelayForMatch(match) : -1;
                    if (selfDelay >= 0)
                    {
                        match.SetStartDelay(node, selfDelay);
                    }
                    else
                    {
                        match.SetStartDelay(node, sync != null ? sync.delay : 0);
                    }
                }
            }
        }

        /// <summary>
        /// Each node with a sync is handled once, in order of ascending sync delay. The node and
        /// gem are taken from the first match that lists the node, before any destruction, because
        /// destroying a gem can clear node.gem.
        /// </summary>
        private void TryToDestroyNodesInMatches(List<Match> matches)
        {
            var dict = new Dictionary<MatchTimeSync, Node>();
            var dgem = new Dictionary<MatchTimeSync, Gem>();
            var syncs = new List<MatchTimeSync>();
            
            foreach (var match in matches)
            {
                foreach (var node in match.match)
                {
                    var sync = node.GetSync();
                    if (sync != null)
                    {
                        if (!dict.ContainsKey(sync))
                        {
                            dict.Add(sync, node);
                            dgem.Add(sync, node.gem);
                            syncs.Add(sync);
                        }
                    }
                    else
                    {
                        // A node without a sync is logged and skipped here.
                        Debug.LogError("Sync is null: " + match + ", in " + node);
                    }
                }
            }

            syncs.Sort(CompareSyncs);
            
            foreach (var sync in syncs)
            {
                var node = dict[sync];
                // With per-match times, the earliest matches hit the gem first. At most one hit
                // per remaining life is applied: with 2 lives and matches at 0.1, 0.3 and 0.2,
                // only the 0.1 and 0.2 matches are applied.
                if (sync.delays.Count > 0)
                {
                    var gem = dgem[sync];
                    if (gem != null)
                    {
                        var pairs = new List<KeyValuePair<Match, float>>(sync.delays.Count);
                        foreach (var pair in sync.delays)
                            pairs.Add(pair);
                        
                        pairs.Sort((pairA, pairB) => pairA.Value.CompareTo(pairB.Value));
                        
                        for(int i=0, n=Mathf.Min(gem.lives, pairs.Count); i<n; i++)
                            TryDestroyGemInNode(node, pairs[i].Key, true);
                    }
                    else
                    {
                        // An empty node, or a node with no per-match times, is still passed to the
                        // owning match so that obstacles and node membership are handled.
                        TryDestroyGemInNode(node, sync.match, true);
                    }
                }
                else
                {
                    TryDestroyGemInNode(node, sync.match, true);
                }
            }
        }

        /// <summary>
        /// Orders syncs by their winning delay, earliest first.
        /// </summary>
        private int CompareSyncs(MatchTimeSync a, MatchTimeSync b)
        {
            return a.delay.CompareTo(b.delay);
        }

        /// <summary>
        /// Walks every cell of the current array, not only nodes in the given matches, so no sync
        /// from this call is left behind.
        /// </summary>
        private void ClearSyncObjects(List<Match> matches)
        {
            var nodes = graph.array.currentArray;
            var rows = nodes.GetLength(0);
            var columns = nodes.GetLength(1);
            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < columns; j++)
                {
                    var node = nodes[i, j];
                    if (node != null)
                    {
                        node.SetSync(null);
                    }
                }
            }
        }

        /// <summary>
        /// Tells each source gem which match it produced; the last match in the list wins for a gem
        /// that is the source of several.
        /// </summary>
        private void SetupNextPointers(List<Match> matches)
        {
            foreach (var match in matches)
            {
                var sourceGem = match.sourceGem;
                if (sourceGem != null)
                {
                    sourceGem.SetNextMatch(match);
                }
            }
        }

        /// <summary>
        /// Drops chain-reaction single-node simple matches that destroyed no gem and have no source
        /// match. The remaining matches are then shifted earlier to close the timing gaps the
        /// dropped ones leave.
        /// </summary>
        private void RemoveAutomaticEmptyMatches(List<Match> matches)
        {
            var removed = new List<Match>();
            foreach (var match in matches)
            {
                if (match.destroyType == Match.DestroyType.simple &&
                    match.source == Match.DestroySource.chainReaction && 
                    match.destroyedGems.Count == 0 && 
                    match.match.Count == 1 && 
                    match.sourceMatch == null
                )
                    removed.Add(match);
            }

            foreach (var match in removed)
            {
                matches.Remove(match);
            }
            
            ShiftDelaysToPreferred(matches, removed);
        }

        /// <summary>
        /// For each kept match with a preferred order of 0 or more, counts the dropped matches with
        /// a lower order and shifts the kept match earlier by one preferred delay for every such
        /// match beyond the first. Example: dropped orders 1, 2 and 4 and a kept order of 5 give 3
        /// minus 1, so a shift of 2 times the preferred delay.
        /// </summary>
        private void ShiftDelaysToPreferred(List<Match> results, List<Match> removed)
        {
            var removedOrder = new List<int>(removed.Count);
            foreach (var match in removed)
            {
                var order = match.GetPreferredOrder();
                if (order >= 0)
                    removedOrder.Add(order);
            }
            
            foreach (var match in results)
            {
                var order = match.GetPreferredOrder();
                if (order >= 0)
                {
                    var deltaOrder = 0;
                    foreach (var order2 in removedOrder)
                    {
                        if (order2 < order)
                            deltaOrder++;
                    }

                    // One earlier dropped match shifts nothing; only a second or later one moves
                    // the timing.
                    deltaOrder--;
                    
                    if (deltaOrder > 0)
                    {
                        ShiftDelaysInMatch(match, match.GetPreferredDelay() * deltaOrder);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a match's start and each of its node delays that are set (0 or more) earlier by
        /// delay, then does the same for every match in nextMatches, so a whole subtree keeps its
        /// relative timing.
        /// </summary>
        private void ShiftDelaysInMatch(Match match, float delay)
        {
            match.SetStartDelay(match.GetStartDelay() - delay);
            foreach (var node in match.match)
            {
                var nodeDelay = match.GetStartDelay(node);
                if (nodeDelay >= 0)
                    match.SetStartDelay(node, nodeDelay - delay);
            }
            foreach (var nextMatch in match.nextMatches)
            {
                ShiftDelaysInMatch(nextMatch, delay);
            }
        }

        /// <summary>
        /// Straight-line distance between two node positions, used to turn spread over the board
        /// into delay.
        /// </summary>
        private float Distance(Node node1, Node node2)
        {
            return (node1.position - node2.position).magnitude;
        }

        /// <summary>
        /// Spread speed per destroy type; PropagateDelays divides distance by it. Bombs (50) spread
        /// fastest, lines and unlisted types use 15, and simple and prism types use 10.
        /// </summary>
        private float GetSpeed(Match match)
        {
            var speed = 15.0f;
            switch (match.destroyType)
            {
                case Match.DestroyType.simple:
                    speed = 10f;
                    break;
                case Match.DestroyType.bomb:
                    speed = 50f;
                    break;
                case Match.DestroyType.lineH:
                case Match.DestroyType.lineV:
                case Match.DestroyType.lineC:
                    speed = 15f;
                    break;
                case Match.DestroyType.prism:
                case Match.DestroyType.prismLine:
                case Match.DestroyType.prismBomb:
                case Match.DestroyType.prismFish:
                    speed = 10f;
                    break;
                default:
                    speed = 15f;
                    break;
            }

            return speed;
        }

        /// <summary>
        /// Sets this match's start delay and offers each of its nodes an arrival time of start plus
        /// distance divided by speed. A node takes the earliest offer unless it is held by a
        /// special swap. Matches that lose a node, or whose triggered gem is now reached sooner,
        /// are timed again recursively. Empty matches are left alone.
        /// </summary>
        private void PropagateDelays(Match match)
        {
            if (match.match.Count <= 0)
            {
                return;
            }
            
            var sourceGem = match.sourceGem;
            // Distances are measured from the source gem's node, or from the match centre when
            // there is no source gem.
            var sourceNode = sourceGem != null ? sourceGem.parent : match.GetCenter();

            var delay = 0f;

            // A root match keeps a start delay it already has; an unset (negative) start is stored
            // as 0.
            if (sourceGem == null)
            {
                var startDelay = match.GetStartDelay();
                if (startDelay < 0)
                {
                    startDelay = 0;
                    match.SetStartDelay(startDelay);
                }

                delay = startDelay;
            }
            else
            {
                // A triggered match starts when its source gem's node is reached, plus the
                // estimated trigger delay and any extra start delay. Example: sync 0.2, estimate
                // 0.1 and extra 0.5 give 0.8.
                var additionalDelay = match.GetAdditionalStartDelay();
                var sync = sourceGem.parent.GetSync();
                delay = sync != null ? sync.delay : 0;
                delay += delayEstimate(sourceGem, match.sourceMatch);
                delay += additionalDelay;
                match.SetStartDelay(delay);
            }

            var toPropagate = new HashSet<Match>();
            
            foreach (var neigh in match.match)
            {
                // The source gem's own node is not timed by the effect it fires.
                if (ReferenceEquals(neigh, sourceNode) && sourceGem != null)
                    continue;

                var distance = Distance(neigh, sourceNode);
                var speed = GetSpeed(match);
                // Example: a bomb node 2 units from the source adds 2 / 50 = 0.04; a line node 3
                // units away adds 3 / 15 = 0.2.
                var neighDelay = speed < 0 ? Random.Range(0f, 0.4f) : distance / speed;
                var totalDelay = delay + neighDelay;

                var neighTime = neigh.GetSync();
                // The first match to reach a node creates its sync and owns it.
                if (neighTime == null)
                {
                    neighTime = new MatchTimeSync();
                    neighTime.match = match;
                    neighTime.delay = totalDelay;
                    neighTime.SetDelayForMatch(match, totalDelay);
                    neigh.SetSync(neighTime);
                }
                else if (totalDelay < neighTime.delay)
                {
                    // This match arrives earlier, so it takes over ownership unless the current
                    // owner is a special swap. The old owner is then timed again, since its own
                    // start or nodes may depend on this node.
                    var lastMatch = neighTime.match;
                    if (lastMatch.source != Match.DestroySource.swapSpecial)
                    {
                        neighTime.delay = totalDelay;
                        neighTime.match = match;
                        neighTime.SetDelayForMatch(match, totalDelay);
                        if (!ReferenceEquals(lastMatch, match) && !toPropagate.Contains(lastMatch))
                        {
                            toPropagate.Add(lastMatch);
                        }
                    }

                    var gem = neigh.gem;
                    if (gem != null)
                    {
                        // If the gem here already fired an effect, that effect is timed again from
                        // the new, earlier arrival, even when a special swap keeps ownership of
                        // the node.
                        var neighSpecialMatch = matchSourceSpecialGems.ContainsKey(gem)
                            ? matchSourceSpecialGems[gem]
                            : null;
                        if (neighSpecialMatch != null && !ReferenceEquals(neighSpecialMatch, match) &&
                            !toPropagate.Contains(neighSpecialMatch))
                        {
                            toPropagate.Add(neighSpecialMatch);
                        }
                    }
                }
                else
                {
                    // A later arrival does not change ownership, but its own time is still
                    // recorded so that multi-life gems can take this hit in order.
                    var lastMatch = neighTime.match;
                    if (lastMatch.source != Match.DestroySource.swapSpecial)
                    {
                        neighTime.SetDelayForMatch(match, totalDelay);
                    }
                }
            }

            foreach (var m in toPropagate)
            {
                PropagateDelays(m);
            }
        }

        /// <summary>
        /// Applies one match to one node. Null, spawner, portal and locked nodes are ignored.
        /// Otherwise the node joins the match, and with destroy true the gem loses one life step
        /// per point of strength left after the obstacle lives are subtracted. With destroy false
        /// only membership is recorded, so the real damage can happen later in timing order.
        /// </summary>
        private void TryDestroyGemInNode(Node node, Match match, bool destroy)
        {
            if (node != null && 
                !node.spawner && 
                !node.portal && 
                !node.locked
            )
            {
                if (!match.match.Contains(node))
                    match.match.Add(node);
                
                var gem = node.gem;

                var destroyStrength = 0;
                // A triple-fish match can list a node several times; each listing multiplies the
                // strength, so a node listed twice with strength 1 takes 2.
                if (match.destroyType == Match.DestroyType.tripleFish) 
                {
                    foreach (var n in match.match)
                    {
                        if(ReferenceEquals(n, node))
                            destroyStrength++;
                    }

                    destroyStrength *= match.GetStrength(node);
                }
                else
                {
                    destroyStrength = match.GetStrength(node);
                }
                
                // Obstacle lives on the node absorb strength first. Example: strength 3 with 1
                // obstacle life leaves 2 steps for the gem.
                destroyStrength -= obstacleController.AmountOfObstacleLives(node, match.sourceLayer, 2);

                var shieldedByObstacle = destroyStrength <= 0;

                if (shieldedByObstacle)
                {
                    // A node on the ignore list always gets exactly one step, however many
                    // obstacle lives it has.
                    if (match.ignoreGemDestroyLockForNode.Count > 0 && match.ignoreGemDestroyLockForNode.Contains(node))
                    {
                        shieldedByObstacle = false;
                        destroyStrength = 1;
                    }
                }

                if (gem != null && !shieldedByObstacle && !gem.unbreakable && destroy)
                {
                    // Each step either removes the gem or switches it to its nextGem definition.
                    // The loop ends when the strength runs out or the gem is marked destroyed.
                    while (destroyStrength > 0 && !gem.destroyed)
                    {
                        if(!match.destroyedGems.Contains(gem))
                            match.destroyedGems.Add(gem);
                        
                        var req = new Gem.DestroyRequest();

                        // No next definition: the gem is switched to nothing, the node is cleared,
                        // and the request marks it destroyed.
                        if (string.IsNullOrEmpty(gem.nextGem))
                        {
                            req.fromKey = gem.key;
                            req.toKey = null;
                            req.setDestroyed = true;
                            req.sourceMatch = match;
                            
                            gem.SwitchTo(null);
                            node.gem = null;
                        }
                        else
                        {
                            // A next definition exists: the gem changes into it and stays on the
                            // node, and the request records both keys.
                            var nextGem = definitions.GetDef<Gem>(gem.nextGem);
                            req.fromKey = gem.key;
                            req.toKey = nextGem.key;
                            req.setDestroyed = false;
                            req.sourceMatch = match;
                            
                            gem.SwitchTo(nextGem);
                        }
                        gem.destroyRequests.Add(req);
                        // Remembers where the gem was destroyed for each request.
                        gem.destroyNode = gem.parent;
                        destroyStrength--;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a line sweep from srcPos. Its direction (lineH, lineV or cross lineC) is chosen
        /// from how the source match came about. Margin widens the sweep to 2 times margin plus 1
        /// parallel lines, each clipped to the current area. Each line runs outward both ways and
        /// stops at a locked node or after a node whose transmission lock reaches the force of 2.
        /// </summary>
        public Match ProceedLineDestroyer(Gem line, Vector2i srcPos, Match sourceMatch, int margin = 0,
            bool cross = false, bool destroy = true, bool modifySourceMatch = true, bool invert = false)
        {
            var match = new Match();
            match.source = Match.DestroySource.chainReaction;
            match.match = new List<Node>();
            match.sourceMatch = sourceMatch;
            match.sourceGem = line;
            match.sourceLayer = int.MaxValue;
            match.transmissionForce = 2;
            if (sourceMatch != null && modifySourceMatch)
            {
                sourceMatch.nextMatches.Add(match);
            }

            switch (sourceMatch.source)
            {
                case Match.DestroySource.swapMatch:
                    // For a swap, a change in x between the two swap positions means a horizontal
                    // line, otherwise vertical.
                    match.destroyType = sourceMatch.swap1.position.x != sourceMatch.swap2.position.x
                        ? Match.DestroyType.lineH
                        : Match.DestroyType.lineV;
                    break;
                case Match.DestroySource.otherUserInteraction:
                case Match.DestroySource.refillMatch:
                    // Sources with no direction of their own get a random direction from the
                    // graph's random source.
                    match.destroyType = graph.random.randomRange(0, 2) == 0
                        ? Match.DestroyType.lineH
                        : Match.DestroyType.lineV;
                    break;
                case Match.DestroySource.swapSpecial:
                    // For a special swap, cross gives lineC, otherwise the swap direction is used.
                    // With invert, lineH becomes lineV and any other type (lineV or lineC) becomes
                    // lineH.
                    match.destroyType = cross
                        ? Match.DestroyType.lineC
                        : (sourceMatch.swap1.position.x != sourceMatch.swap2.position.x
                            ? Match.DestroyType.lineH
                            : Match.DestroyType.lineV);
                    if (invert)
                        match.destroyType = match.destroyType == Match.DestroyType.lineH
                            ? Match.DestroyType.lineV
                            : Match.DestroyType.lineH;
                    break;
                case Match.DestroySource.chainReaction:
                    // A line set off by another line runs at right angles to it. One set off by a
                    // cross runs horizontally when it sits in the same column as the cross's gem
                    // and vertically otherwise.
                    switch (sourceMatch.destroyType)
                    {
                        case Match.DestroyType.lineH:
                            match.destroyType = Match.DestroyType.lineV;
                            break;
                        case Match.DestroyType.lineV:
                            match.destroyType = Match.DestroyType.lineH;
                            break;
                        case Match.DestroyType.lineC:
                            var pos = sourceMatch.sourceGem.parent.position;
                            match.destroyType = (pos.x == srcPos.x) ? Match.DestroyType.lineH : Match.DestroyType.lineV;
                            break;
                        case Match.DestroyType.bomb:
                        case Match.DestroyType.prism:
                        case Match.DestroyType.prismLine:
                        default:
                            match.destroyType = graph.random.randomRange(0, 2) == 0
                                ? Match.DestroyType.lineH
                                : Match.DestroyType.lineV;
                            break;
                    }

                    break;
            }

            // The gem is told its direction only for a sweep that is not inverted.
            if (line != null && !invert)
            {
                line.SetLineDirection(match.destroyType);
            }

            // Area values are used as origin x, y plus inclusive extents z, w, so the last column
            // is x plus z and the last row is y plus w.
            var area = graph.array.currentArea;
            if (match.destroyType == Match.DestroyType.lineH || match.destroyType == Match.DestroyType.lineC)
            {
                // Example: margin 1 at row 5 sweeps rows 4, 5 and 6, skipping any row outside the
                // area.
                for (var row = srcPos.y - margin; row <= srcPos.y + margin; row++)
                {
                    if (row < area.y || row > (area.y + area.w))
                        continue;
                    
                    // Runs from the source column outward to the right, source included; the loop
                    // below covers the left side starting one column left of it, so the source is
                    // hit once.
                    for (var col = srcPos.x; col <= area.x + area.z; col++)
                    {
                        var node = graph.array[col, row];
                        // A locked node ends the line before it and is not touched.
                        if (node != null && node.locked)
                            break;
                        TryDestroyGemInNode(node, match, destroy);
                        if (node != null)
                        {
                            // A node whose transmission lock reaches the match's force is hit and
                            // recorded, and then stops this side of the line.
                            if (node.transmissionLockCounter >= match.transmissionForce)
                            {
                                match.AddTransmitionLockedNode(node);
                                break;
                            }
                        }
                    }
                    for (var col = srcPos.x - 1; col >= area.x; col--)
                    {
                        var node = graph.array[col, row];
                        if (node != null && node.locked)
                            break;
                        TryDestroyGemInNode(node, match, destroy);
                        if (node != null)
                        {
                            if (node.transmissionLockCounter >= match.transmissionForce)
                            {
                                match.AddTransmitionLockedNode(node);
                                break;
                            }
                        }
                    }
                }
            }

            // The vertical sweep mirrors the horizontal one over columns, going toward higher rows
            // first and then lower rows; lineC runs both sweeps.
            if (match.destroyType == Match.DestroyType.lineV || match.destroyType == Match.DestroyType.lineC)
            {
                for (var col = srcPos.x - margin; col <= srcPos.x + margin; col++)
                {
                    if (col < area.x || col > (area.x + area.z))
                        continue;
                    
                    for (var row = srcPos.y; row <= area.y + area.w; row++)
                    {
                        var node = graph.array[col, row];
                        if (node != null && node.locked)
                            break;
                        TryDestroyGemInNode(node, match, destroy);
                        if (node != null)
                        {
                            if (node.transmissionLockCounter >= match.transmissionForce)
                            {
                                match.AddTransmitionLockedNode(node);
                                break;
                            }
                        }
                    }
                    for (var row = srcPos.y - 1; row >= area.y; row--)
                    {
                        var node = graph.array[col, row];
                        if (node != null && node.locked)
                            break;
                        TryDestroyGemInNode(node, match, destroy);
                        if (node != null)
                        {
                            if (node.transmissionLockCounter >= match.transmissionForce)
                            {
                                match.AddTransmitionLockedNode(node);
                                break;
                            }
                        }
                    }
                }
            }

            // The line gem does not count among the gems its own sweep destroyed.
            if(line != null)
                match.destroyedGems.Remove(line); // dont destroy line itself in match

            return match;
        }

        /// <summary>
        /// Sweeps in one direction from the cell after srcPos, stepping by direction until it
        /// leaves the current area. Example: direction (1, 0) from (2, 3) visits (3, 3), (4, 3) and
        /// so on. It stops at locked nodes and transmission locks; with allowedObstacles set, it
        /// also stops at a node holding a live obstacle whose key matches none of the patterns.
        /// </summary>
        public Match ProceedOneDirectionLine(Vector2i srcPos, Vector2i direction, bool destroy = true, string[] allowedObstacles = null)
        {
            var match = new Match();
            match.source = Match.DestroySource.chainReaction;
            match.match = new List<Node>();
            match.sourceMatch = null;
            match.sourceGem = null;
            match.destroyType = Match.DestroyType.simple;
            // The source set here replaces the chainReaction value above, so this match counts as
            // otherUserInteraction.
            match.source = Match.DestroySource.otherUserInteraction;
            match.sourceLayer = int.MaxValue;
            match.ext["cannon"] = true;
            var area = graph.array.currentArea;
            for (var pos = srcPos + direction; pos.x >= area.x && pos.x <= area.x + area.z && pos.y >= area.y && pos.y <= area.y + area.w; pos += direction)
            {
                var node = graph.array[pos.x, pos.y];
                if (node != null && node.locked)
                    break;
                TryDestroyGemInNode(node, match, destroy);
                if (node != null)
                {
                    if (node.transmissionLockCounter >= match.transmissionForce)
                    {
                        match.AddTransmitionLockedNode(node);
                        break;
                    }

                    // With a pattern list, every live obstacle on the node must match at least one
                    // pattern; the first one that does not blocks the node, records it as
                    // transmission-locked and ends the sweep after the hit.
                    if (allowedObstacles != null)
                    {
                        bool allowedToDestroy = true;
                        foreach (KeyValuePair<Type, BubbleObjectBase> pair in node.childs)
                        {
                            INodeObject nodeObject = pair.Value as INodeObject;
                            IObstacleBaseBehaviour obstacle = nodeObject as IObstacleBaseBehaviour;
                            
                            if (obstacle != null && !obstacle.destroyed)
                            {
                                bool foundAllowedObstacle = false;
                                foreach (string allowedObstaclePat in allowedObstacles)
                                {
                                    // Regular expression search over the obstacle key; only a
                                    // match of non-zero length counts as allowed.
                                    var m = System.Text.RegularExpressions.Regex.Match(nodeObject.key, allowedObstaclePat);
                                    if (m.Length > 0)
                                        foundAllowedObstacle = true;
                                }

                                if (!foundAllowedObstacle)
                                {
                                    allowedToDestroy = false;
                                    break;
                                }
                            }
                        }

                        if (!allowedToDestroy)
                        {
                            match.AddTransmitionLockedNode(node);
                            break;
                        }
                    }
                }
            }

            return match;
        }

        /// <summary>
        /// Builds a square blast. The centre is hit first, then four arms out to margin, then four
        /// diagonal quadrants. Margin 1 covers up to 3 by 3 and margin 2 up to 5 by 5, clipped to
        /// the current area. Arms stop at a locked node or after a transmission-locked one. In the
        /// quadrants, locks cast a shadow over the cells beyond them.
        /// </summary>
        public Match ProceedBomb(Gem bomb, Vector2i srcPos, Match sourceMatch, int margin = 1, bool destroy = true,
            bool modifySourceMatch = true)
        {
            var match = new Match();
            match.source = Match.DestroySource.chainReaction;
            match.match = new List<Node>();
            match.sourceMatch = sourceMatch;
            match.sourceGem = bomb;
            if (sourceMatch != null && modifySourceMatch)
            {
                sourceMatch.nextMatches.Add(match);
            }

            match.destroyType = Match.DestroyType.bomb;
            match.sourceLayer = int.MaxValue;
            match.transmissionForce = 2;
            var area = graph.array.currentArea;
            // The centre is hit before the blockers are checked, so the bomb's own cell is always
            // processed.
            TryDestroyGemInNode(graph.array[srcPos.x, srcPos.y], match, destroy);
            for (var row = srcPos.y + 1; row <= srcPos.y + margin; row++)
            {
                if (row > area.y + area.w)
                    break;
                var node = graph.array[srcPos.x, row];
                if (node != null && node.locked)
                    break;
                TryDestroyGemInNode(node, match, destroy);
                if (node != null)
                {
                    if (node.transmissionLockCounter >= match.transmissionForce)
                    {
                        break;
                    }
                }
            }

            for (var row = srcPos.y - 1; row >= srcPos.y - margin; row--)
            {
                if (row < area.y)
                    break;
                var node = graph.array[srcPos.x, row];
                if (node != null && node.locked)
                    break;
                TryDestroyGemInNode(node, match, destroy);
                if (node != null)
                {
                    if (node.transmissionLockCounter >= match.transmissionForce)
                    {
                        break;
                    }
                }
            }

            for (var col = srcPos.x - 1; col >= srcPos.x - margin; col--)
            {
                if (col < area.x)
                    break;
                var node = graph.array[col, srcPos.y];
                if (node != null && node.locked)
                    break;
                TryDestroyGemInNode(node, match, destroy);
                if (node != null)
                {
                    if (node.transmissionLockCounter >= match.transmissionForce)
                    {
                        break;
                    }
                }
            }

            for (var col = srcPos.x + 1; col <= srcPos.x + margin; col++)
            {
                if (col > area.x + area.z)
                    break;
                var node = graph.array[col, srcPos.y];
                if (node != null && node.locked)
                    break;
                TryDestroyGemInNode(node, match, destroy);
                if (node != null)
                {
                    if (node.transmissionLockCounter >= match.transmissionForce)
                    {
                        break;
                    }
                }
            }

            // Positions of blockers found so far in the current quadrant, starting with the
            // quadrant that goes toward higher rows and lower columns; any later cell at or beyond
            // a blocker in both outward directions is in its shadow.
            var locks = new List<Vector2i>();
            
            for (var row = srcPos.y + 1; row <= srcPos.y + margin; row++)
            {
                if (row > area.y + area.w)
                    break;
                
                for (var col = srcPos.x - 1; col >= srcPos.x - margin; col--)
                {
                    if (col < area.x)
                        break;
                    
                    // Example with margin 2 from (x, y): a blocker at (x-1, y+1) shadows (x-2,
                    // y+1), (x-1, y+2) and (x-2, y+2), so nothing else in this quadrant is hit.
                    var rowfound = false;
                    foreach (var locked in locks)
                    {
                        if (col <= locked.x && row >= locked.y)
                        {
                            rowfound = true;
                            break;
                        }
                    }

                    // Columns only go further out within a row, so once a cell is shadowed the
                    // rest of the row is too, and the row ends.
                    if (rowfound)
                        break;

                    var node = graph.array[col, row];
                    if (node != null && node.locked)
                    {
                        // A locked node is not hit, shadows the cells beyond it and ends the row.
                        locks.Add(node.position);
                        break;
                    }

                    TryDestroyGemInNode(node, match, destroy);
                    if (node != null)
                    {
                        if (node.transmissionLockCounter >= match.transmissionForce)
                        {
                            // A transmission-locked node is still hit and casts a shadow, but the
                            // row goes on until the shadow check stops it.
                            locks.Add(node.position);
                        }
                    }
                }
            }
            
            // Each quadrant starts with no blockers; the comparisons below flip with the
            // quadrant's outward directions.
            locks.Clear();
            for (var row = srcPos.y + 1; row <= srcPos.y + margin; row++)
            {
                if (row > area.y + area.w)
                    break;

                for (var col = srcPos.x + 1; col <= srcPos.x + margin; col++)
                {
                    if (col > area.x + area.z)
                        break;
                    
                    var rowfound = false;
                    foreach (var locked in locks)
                    {
                        if (col >= locked.x && row >= locked.y)
                        {
                            rowfound = true;
                            break;
                        }
                    }

                    if (rowfound)
                        break;
                    
                    var node = graph.array[col, row];
                    if (node != null && node.locked)
                    {
                        locks.Add(node.position);
                        break;
                    }

                    TryDestroyGemInNode(node, match, destroy);
                    if (node != null)
                    {
                        if (node.transmissionLockCounter >= match.transmissionForce)
                        {
                            locks.Add(node.position);
                        }
                    }
                }
            }
            
            locks.Clear();
            for (var row = srcPos.y - 1; row >= srcPos.y - margin; row--)
            {
                if (row < area.y)
                    break;

                for (var col = srcPos.x - 1; col >= srcPos.x - margin; col--)
                {
                    if (col < area.x)
                        break;
                    
                    var rowfound = false;
                    foreach (var locked in locks)
                    {
                        if (col <= locked.x && row <= locked.y)
                        {
                            rowfound = true;
                            break;
                        }
                    }

                    if (rowfound)
                        break;
                    
                    var node = graph.array[col, row];
                    if (node != null && node.locked)
                    {
                        locks.Add(node.position);
                        break;
                    }

                    TryDestroyGemInNode(node, match, destroy);
                    if (node != null)
                    {
                        if (node.transmissionLockCounter >= match.transmissionForce)
                        {
                            locks.Add(node.position);
                        }
                    }
                }
            }
            
            locks.Clear();
            for (var row = srcPos.y - 1; row >= srcPos.y - margin; row--)
            {
                if (row < area.y)
                    break;

                for (var col = srcPos.x + 1; col <= srcPos.x + margin; col++)
                {
                    if (col > area.x + area.z)
                        break;
                    
                    var rowfound = false;
                    foreach (var locked in locks)
                    {
                        if (col >= locked.x && row <= locked.y)
                        {
                            rowfound = true;
                            break;
                        }
                    }

                    if (rowfound)
                        break;
                    
                    var node = graph.array[col, row];
                    if (node != null && node.locked)
                    {
                        locks.Add(node.position);
                        break;
                    }

                    TryDestroyGemInNode(node, match, destroy);
                    if (node != null)
                    {
                        if (node.transmissionLockCounter >= match.transmissionForce)
                        {
                            locks.Add(node.position);
                        }
                    }
                }
            }
            
            locks.Clear();
            // The bomb gem does not count among the gems its own blast destroyed.
            if(bomb != null)
                match.destroyedGems.Remove(bomb); // dont destroy bomb itself in match

            return match;
        }

        /// <summary>
        /// Clears one colour across the current area. When prismGem and gem are the same object, a
        /// random base colour not yet used in this call is chosen. Otherwise the partner gem's
        /// colour is tried first, then other base types in list order until one is found on the
        /// board. The prism's and partner's nodes and gems are removed from the result.
        /// </summary>
        public Match ProceedPrism(Gem prismGem, Match sourceMatch, Gem gem, bool destroy = true, bool modifySourceMatch = true)
        {
            var match = new Match();
            match.source = Match.DestroySource.chainReaction;
            match.match = new List<Node>();
            match.sourceMatch = sourceMatch;
            match.sourceGem = prismGem;

            if (sourceMatch != null && modifySourceMatch)
            {
                sourceMatch.nextMatches.Add(match);
            }
            
            match.destroyType = Match.DestroyType.prism;
            match.sourceLayer = int.MaxValue;
            var rect = graph.array.currentArea;

            var gems = graph.objectsDefs.baseGems;
            // The chosen base gem provides the colour through its type and CheckMatch.
            var thegem = prismGem == gem ? gems[graph.random.randomRange(0, gems.Count)] : gem;

            // Marks every unlocked node whose gem matches the colour, except the partner gem, and
            // reports whether any were found. Nothing is marked when it returns false.
            Func<Gem, bool> check = (col) =>
            {
                var proceeded = false;
                for (var i = rect.x; i <= rect.x + rect.z; i++)
                {
                    for (var j = rect.y; j <= rect.y + rect.w; j++)
                    {
                        var node = graph.array[i, j];
                        if (node != null && !node.locked && node.gem != null && !string.IsNullOrEmpty(node.gem.CheckMatch(col)) && !ReferenceEquals(node.gem, gem))
                        {
                            TryDestroyGemInNode(node, match, destroy);
                            proceeded = true;
                        }
                    }
                }

                return proceeded;
            };

            if (prismGem == gem)
            {
                // The && means a used colour is never scanned. A colour is claimed only when at
                // least one gem of it is present.
                if (!usedPrismColors.Contains(thegem.type) && check(thegem))
                {
                    usedPrismColors.Add(thegem.type);
                }
                else
                {
                    // Tries each other base colour once, going round the list from the next index.
                    // If every colour is used or missing, none is claimed and the match stays
                    // empty.
                    var i = gems.IndexOf(thegem);
                    var j = (i + 1) % gems.Count;
                    
                    while (j != i)
                    {
                        thegem = gems[j];
                        if (!usedPrismColors.Contains(thegem.type) && check(thegem))
                        {
                            usedPrismColors.Add(thegem.type);
                            break;
                        }
                        
                        j = (j + 1) % gems.Count;
                    }
                }
            }
            else
            {
                // Types already tried. The loop ends when a scan finds gems or when a pass adds no
                // new type, which leaves last equal to the count.
                var alltypes = new List<string>(gems.Count);
                alltypes.Add(thegem.type);
                var last = 0;

                while (!check(thegem) && last < alltypes.Count)
                {
                    last = alltypes.Count;
                    
                    foreach (var g in gems)
                    {
                        if (!alltypes.Contains(g.type))
                        {
                            alltypes.Add(g.type);
                            thegem = g;
                            break;
                        }
                    }
                }
            }

            // The prism and its partner are dropped even if a scan added them, so they are handled
            // by the swap match and not by this effect.
            if (prismGem != null)
            {
                match.match.Remove(prismGem.parent);
                match.destroyedGems.Remove(prismGem);
            }
            
            if (gem != null)
            {
                match.match.Remove(gem.parent);
                match.destroyedGems.Remove(gem);
            }
            
            return match;
        }

        /// <summary>
        /// Hits every node in the current area with one prism match; TryDestroyGemInNode itself
        /// skips null, spawner, portal and locked nodes.
        /// </summary>
        private Match ProceedArmageddon(Gem prismGem, Node src, Match sourceMatch, bool destroy = true, bool modifySourceMatch = true)
        {
            var match = new Match();
            match.source = Match.DestroySource.chainReaction;
            match.match = new List<Node>();
            match.sourceMatch = sourceMatch;
            match.sourceGem = prismGem;

            if (sourceMatch != null && modifySourceMatch)
            {
                sourceMatch.nextMatches.Add(match);
            }
            match.destroyType = Match.DestroyType.prism;
            // Marks this whole-board match so that it does not destroy multi-layer objects through
            // neighbours.
            match.dontDestroyMultiLayersByNeighbours = true;
            match.sourceLayer = int.MaxValue;
            var rect = graph.array.currentArea;
            for (var i = rect.x; i <= rect.x + rect.z; i++)
            {
                for (var j = rect.y; j <= rect.y + rect.w; j++)
                {
                    var node = graph.array[i, j];
                    TryDestroyGemInNode(node, match, destroy);
                }
            }

            return match;
        }

        /// <summary>
        /// Runs a prism colour scan, then turns each gem found into its line form. The nodes are
        /// put on the ignore list, so later checks treat them as unshielded and they take one step
        /// even through obstacles.
        /// </summary>
        private Match ProceedLinesEverywhere(Gem prismGem, Match sourceMatch, Gem gem, bool destroy = true, bool modifySourceMatch = true)
        {
            var match = ProceedPrism(prismGem, sourceMatch, gem, destroy, modifySourceMatch);
            match.destroyType = Match.DestroyType.prismLine;
            match.swap1 = sourceMatch.swap1;
            match.swap2 = sourceMatch.swap2;
            
            foreach (var node in match.match)
            {
                match.ignoreGemDestroyLockForNode.Add(node);
            }
            
            foreach (var node in match.match)
            {
                var g = node.gem;
                if (g != null)
                {
                    // Key conversion strips any fish or bomb marker and appends the line marker: a
                    // key K_bomb becomes K_line. A gem with no matching definition stays as it is.
                    var key = g.key.Replace("_fish", string.Empty).Replace("_bomb", string.Empty);
                    var n = graph.objectsDefs.GetDef<Gem>(key + "_line");
                    if (n != null)
                    {
                        g.SwitchTo(n);
                        // The switch is announced with SwitchGem so that other code can react to
                        // the gem's new form.
                        Evt<Gem, bool>.Dispatch("SwitchGem", g, true);
                    }
                }
            }
            return match;
        }

        /// <summary>
        /// Same as the lines version, but each found gem turns into its bomb form and the match is
        /// typed prismBomb.
        /// </summary>
        private Match ProceedBombsEverywhere(Gem prismGem, Match sourceMatch, Gem gem, bool destroy = true, bool modifySourceMatch = true)
        {
            var match = ProceedPrism(prismGem, sourceMatch, gem, destroy, modifySourceMatch);
            match.destroyType = Match.DestroyType.prismBomb;
            match.swap1 = sourceMatch.swap1;
            match.swap2 = sourceMatch.swap2;            
            foreach (var node in match.match)
            {
                match.ignoreGemDestroyLockForNode.Add(node);
            }
            
            foreach (var node in match.match)
            {
                var g = node.gem;
                if (g != null)
                {
                    // Strips any fish or line marker and appends the bomb marker: a key K_line
                    // becomes K_bomb, and gems with no such definition stay as they are.
                    var key = g.key.Replace("_fish", string.Empty).Replace("_line", string.Empty);
                    var n = graph.objectsDefs.GetDef<Gem>(key + "_bomb");
                    if (n != null)
                    {
                        g.SwitchTo(n);
                        Evt<Gem, bool>.Dispatch("SwitchGem", g, true);
                    }
                }
            }
            return match;
        }
    }
}
