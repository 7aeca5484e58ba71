/*
 * Turns fish gems into follow-up destroy matches aimed at nodes picked by FishTargetFinder. The
 * constructor hooks OnFishCreate to two events, so gems whose config sets "fish" become special
 * fish gems. Scheduling runs in two phases: ScheduleMatches(destroyed) only stores the destroyed
 * set, and ScheduleMatches(paths, autoLoop) builds the fish matches from it. That second call also
 * sets each fish's minimum time from the destroy estimate plus the refill estimate.
 * EndScheduleLoop clears the per-loop state, and MakeSpecialMatch handles a prism swapped with a
 * fish on its own. FishProperties keeps all fish data in the ext dictionaries of gems and matches.
 */
using System.Collections.Generic;
using Bubble.Extensions.Obstacles;
using Bubble.Extensions.SpecialGems;
using UnityEngine;
using Garravel;
using System;

namespace Bubble.Extensions.Fish
{
    public class FishEmitter : BubbleObjectBase, IExtension, IMatchScheduler
    {
        private Graph graph;
        /// <summary>
        /// Set by the first ScheduleMatches overload and read by the second. It stays set until
        /// EndScheduleLoop, so each paths call in the same loop rebuilds matches from it.
        /// </summary>
        private System.Collections.Generic.HashSet<Match> destroyed;

        /// <summary>
        /// Fish gems given a target during the current schedule loop; their minimum times are
        /// adjusted after each build and after refill estimation.
        /// </summary>
        private System.Collections.Generic.HashSet<Gem> fishes = new HashSet<Gem>();

        public FishTargetFinder finder { get; private set; }
        private ITimeEstimator destroyEstimator;
        private ITimeEstimator refillEstimator;
        private SynchronizedDestroyer destroyer;

		/// <summary>
		/// Write-only; it forwards to the finder, so it can only be used before OnExit nulls the
		/// finder.
		/// </summary>
		public string objective {
			set {
				this.finder.objective = value;
			}
		}

        public FishEmitter(Graph graph, SynchronizedDestroyer destroyer, 
                           GemDestroyMode popMode, ObstacleController obstacleController,
                           ITimeEstimator destroyEstimator,
                           ITimeEstimator refillEstimator,
                           string[] fishPriorities)
        {
            this.graph              = graph;
            this.destroyEstimator   = destroyEstimator;
            this.refillEstimator    = refillEstimator;
            this.destroyer          = destroyer;
            finder = new FishTargetFinder(graph, popMode, obstacleController, fishPriorities);
            // The same static handler serves both event names; OnExit unregisters both.
            Evt<Gem, Dictionary<string, object>>.Register("m3ObjAw", OnFishCreate);
			Evt<Gem, Dictionary<string, object>>.Register ("m3ObjCh", OnFishCreate);
        }

        
        /// <summary>
        /// Static and stateless: it only flags the gem as fish and special when the config's "fish"
        /// value is true.
        /// </summary>
        private static void OnFishCreate (Gem gem, Dictionary<string, object> config)
        {
            if(config.GetVal<bool>("fish"))
            {
                gem.SetIsFish(true);
			    gem.isSpecial = true;
            }
        }

        /// <summary>
        /// Accepts the prism/fish pair in either order and passes the prism first; for any other
        /// pair it returns null.
        /// </summary>
        public Match MakeSpecialMatch(Gem gem1, Gem gem2, Match match)
        {
            if (gem1.GetIsPrism() && gem2.GetIsFish())
                return ProceedFishesEverywhere(gem1, match, gem2);

            if (gem2.GetIsPrism() && gem1.GetIsFish())
                return ProceedFishesEverywhere(gem2, match, gem1);
            return null;
        }

        /// <summary>
        /// Returns null on purpose: the fish matches are built later by the paths overload from the
        /// stored set.
        /// </summary>
        public System.Collections.Generic.HashSet<Match> ScheduleMatches(System.Collections.Generic.HashSet<Match> destroyed)
        {
            this.destroyed = destroyed;
            return null;
        }

        /// <summary>
        /// For a swapSpecial match the first two destroyed gems are the swapped pair, and the first
        /// branch that fits wins. For example, g1 fish with g2 line goes to ProceedFishLine(match,
        /// g1, g2). A pair fitting no branch adds nothing. Fish with prism falls back to one target
        /// per fish, and every other source gives each fish among the destroyed gems its own
        /// target.
        /// </summary>
        private System.Collections.Generic.HashSet<Match> GetScheduledMatches(System.Collections.Generic.HashSet<Match> destroyed)
        {
            HashSet<Match> matches = new HashSet<Match>();

            foreach (var match in destroyed) {
                if (match.source == Match.DestroySource.swapSpecial)
                {
                    Gem g1 = match.destroyedGems[0];
                    Gem g2 = match.destroyedGems[1];
                    if (g1.GetIsFish() && g2.GetIsFish())
                        matches.Add(ProceedTripleFish(match));
                    else if (g1.GetIsFish() && g2.GetIsLineDestroyer())
                        matches.Add(ProceedFishLine(match, g1, g2));
                    else if (g2.GetIsFish() && g1.GetIsLineDestroyer())
                        matches.Add(ProceedFishLine(match, g2, g1));
                    else if (g1.GetIsFish() && g2.GetIsBomb())
                        matches.Add(ProceedFishBomb(match, g1, g2));
                    else if (g2.GetIsFish() && g1.GetIsBomb())
                        matches.Add(ProceedFishBomb(match, g2, g1));
                    else if (g1.GetIsFish() && g2.GetIsPrism())
                        matches.UnionWith(ProceedNormalFishes(match));
                    else if (g2.GetIsFish() && g1.GetIsPrism())
                        matches.UnionWith(ProceedNormalFishes(match));
                }
                else
                    matches.UnionWith(ProceedNormalFishes(match));
            }

            // This runs after all matches are built, so each fish in the set, including any added
            // earlier in the same loop, gets its minimum time from flash until all destroys
            // finish.
            if(fishes.Count > 0)
            {
                foreach (var fish in fishes)
                {
                    fish.SetFishMinTime(destroyEstimator.TimeFromFlashToAllDestroysFinish(destroyed, fish));
                }
            }

            return matches;
        }

        /// <summary>
        /// Returns null when no destroyed set was stored. For example, a fish with minimum time 0.8
        /// and a refill estimate of 0.5 ends at 1.3.
        /// </summary>
        public System.Collections.Generic.HashSet<Match> ScheduleMatches(System.Collections.Generic.List<Path> paths, bool autoLoop)
        {
            System.Collections.Generic.HashSet<Match> matches = null;

            if (destroyed != null)
                matches = GetScheduledMatches(destroyed);

            if(paths.Count > 0 && fishes.Count > 0)
            {
                float delay = refillEstimator.EstimatePaths(paths);
                foreach (var fish in fishes)
                {
                    fish.SetFishMinTime( fish.GetFishMinTime() + delay );
                }
            }
            
            return matches;
        }


        /// <summary>
        /// Must run between loops; otherwise stale destroyed sets and fishes carry into the next
        /// schedule.
        /// </summary>
        public void EndScheduleLoop()
        {
            destroyed = null;
            finder.Clear();
            fishes.Clear();
        }

        public void OnEnter()
        {
           
        }

        /// <summary>
        /// After this the emitter holds no references, and further scheduling calls would hit null
        /// fields.
        /// </summary>
        public void OnExit()
        {
            Evt<Gem, Dictionary<string, object>>.Unregister("m3ObjAw", OnFishCreate);
            Evt<Gem, Dictionary<string, object>>.Unregister("m3ObjCh", OnFishCreate);
            graph = null;
            finder = null;
            destroyer = null;
            fishes = null;
            destroyEstimator = null;
            refillEstimator = null;
        }


        /// <summary>
        /// Null slots in destroyedGems are skipped; each fish found gets its own single-target
        /// match.
        /// </summary>
        private HashSet<Match> ProceedNormalFishes(Match match)
        {
            HashSet<Match> matches = new HashSet<Match>();

            foreach (var gem in match.destroyedGems)
            {
                if (gem == null)
                    continue;

                if (gem.GetIsFish())
                    matches.Add(ProceedFish(match, gem));
            }
            return matches;
        }

        /// <summary>
        /// All three targets are requested with the same two swapped nodes passed to the finder.
        /// Only g1 and g2 receive targets n1 and n2; n3 gets no fish gem but is still part of the
        /// shared tripleFish match. Both gems point to that one match.
        /// </summary>
        private Match ProceedTripleFish(Match match)
        {
            Gem g1 = match.destroyedGems[0];
            Gem g2 = match.destroyedGems[1];

            List<Node> nodes = new List<Node>();
            Node n1 = finder.ComputeTargetForFish(new []{g1.parent, g2.parent});
			Node n2 = finder.ComputeTargetForFish(new []{g1.parent, g2.parent});
			Node n3 = finder.ComputeTargetForFish(new []{g1.parent, g2.parent});

            nodes.Add(n1);
            nodes.Add(n2);
            nodes.Add(n3);
            g1.SetFishTarget(n1);
            g2.SetFishTarget(n2);

            var postMatch = new Match();
            postMatch.match = new System.Collections.Generic.List<Node>(nodes);
            postMatch.source = Match.DestroySource.chainReaction;
            postMatch.destroyType = Match.DestroyType.tripleFish;
            postMatch.sourceMatch = match;
            postMatch.SetIsFish(true);
            postMatch.sourceLayer = int.MaxValue;

            // Linking the post match into nextMatches attaches it to the source match's chain.
            match.nextMatches.Add(postMatch);
            g1.SetFishMatch(postMatch);
            g2.SetFishMatch(postMatch);

            fishes.Add(g1);
            fishes.Add(g2);
            return postMatch;
        }

        /// <summary>
        /// The fish's own node is the only node passed to the finder; the resulting single-node
        /// match is linked to the source match.
        /// </summary>
        public Match ProceedFish(Match match, Gem gem)
        {
            Node target = finder.ComputeTargetForFish(new []{gem.parent});

            var postMatch = new Match();
            postMatch.match = new System.Collections.Generic.List<Node> { target };
            postMatch.source = Match.DestroySource.chainReaction;
            postMatch.destroyType = Match.DestroyType.simple;
            postMatch.sourceMatch = match;
            postMatch.SetIsFish(true);
            postMatch.sourceLayer = int.MaxValue;
            match.nextMatches.Add(postMatch);
            gem.SetFishTarget(target);

            fishes.Add(gem);
            return postMatch;
        }

        private Match ProceedFishLine(Match match, Gem fish, Gem line)
        {
            Node target = finder.ComputeTargetForFish(new []{fish.parent, line.parent});
            // The target is fully unlocked for as many times as its lock counter shows, and the
            // same number of locks is restored after the line destroyer is built. For example, a
            // counter of 2 means two unlocks, the build, then two locks, so the node ends in its
            // original state.
            int lockCount = target.transmissionLockCounter;
            
            for (int i = 0; i < lockCount; i++)
                target.UnlockTransmission();
            
            var postMatch = destroyer.ProceedLineDestroyer(null, target.position, match, 0, false, false, true, false);

            for (int i = 0; i < lockCount; i++)
                target.LockTransmission();

            fish.SetFishTarget(target);
            fishes.Add(fish);

            postMatch.SetIsFish(true);
            // Fish combination matches hit their target node with strength 2.
            postMatch.SetCustomStrength(target, 2);
            postMatch.sourceLayer = int.MaxValue;

            return postMatch;
        }

        private Match ProceedFishBomb(Match match, Gem fish, Gem bomb)
        {
            // The bomb is centred on the fish's target rather than on the swapped nodes.
            Node target = finder.ComputeTargetForFish(new []{fish.parent, bomb.parent});

            var postMatch = destroyer.ProceedBomb(null, target.position, match, 1, false, true);

            fish.SetFishTarget(target);
            fishes.Add(fish);

            postMatch.SetIsFish(true);
            postMatch.SetCustomStrength(target, 2);
            postMatch.sourceLayer = int.MaxValue;

            return postMatch;
        }

        private Match ProceedFishesEverywhere(Gem prismGem, Match match, Gem fish)
        {
            // The prism destroy is kept, then retyped as prismFish and given the swap's two gems.
            var destroy = destroyer.ProceedPrism(prismGem, match, fish, false, false);
            destroy.destroyType = Match.DestroyType.prismFish;
            destroy.swap1 = match.swap1;
            destroy.swap2 = match.swap2;
            destroy.sourceLayer = int.MaxValue;

            // Every node in the prism match ignores the gem destroy lock, so locked gems there can
            // still be converted and destroyed.
            foreach (var node in destroy.match)
                destroy.ignoreGemDestroyLockForNode.Add(node);
            
            foreach (var node in destroy.match)
            {
                var swapGem = node.gem;

                if (swapGem == null)
                    continue;

                // Strips every "_bomb" and "_line" from the key and looks up the fish variant; for
                // example "blue_line" becomes "blue_fish". When no such definition exists the gem
                // is left as it is.
                string replacedKey = swapGem.key.Replace("_bomb", string.Empty).Replace("_line", string.Empty);
                Gem replaceDef = graph.objectsDefs.GetDef<Gem>(replacedKey + "_fish");
                if (replaceDef != null) {
                    swapGem.SwitchTo(replaceDef);
                    Evt<Gem, bool>.Dispatch("SwitchGem", swapGem, true);
                }
            }
            return destroy;
        }
    }

    /// <summary>
    /// Gem fish data and match fish data are kept under different ext keys: "fish" for gems and
    /// "isFish" for matches.
    /// </summary>
    public static class FishProperties
    {
        public static void SetIsFish(this Gem gem, bool isFish)
        {
            gem.ext.SetVal("fish", isFish);
        }

        public static bool GetIsFish(this Gem gem)
        {
            return gem.ext.GetVal<bool>("fish");
        }

        public static void SetFishTarget(this Gem gem, Node fishTarget)
        {
            gem.ext.SetVal("fishTarget", fishTarget);
        }

        public static Node GetFishTarget(this Gem gem)
        {
            return gem.ext.GetVal<Node>("fishTarget");
        }

        public static void SetFishMatch(this Gem gem, Match fishMatch)
        {
            gem.ext.SetVal("fishMatch", fishMatch);
        }

        public static Match GetFishMatch(this Gem gem)
        {
            return gem.ext.GetVal<Match>("fishMatch");
        }


        public static void SetFishMinTime(this Gem gem, float time)
        {
            gem.ext.SetVal("fishMinTime", time);
        }

        public static float GetFishMinTime(this Gem gem)
        {
            return gem.ext.GetVal<float>("fishMinTime");
        }


        public static void SetIsFish(this Match match, bool isFish)
        {
            match.ext.SetVal("isFish", isFish);
        }

        public static bool GetIsFish(this Match match)
        {
            return match.ext.GetVal<bool>("isFish");
        }


	}

        
}
