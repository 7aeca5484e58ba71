/*
 * Animates the destruction results of a bubble/gem board and reports, through ITimeEstimator, how
 * long that will take. Play takes each Result.Destroy action and builds a DestroyAnimSequence for
 * it, or reuses the one an estimate already built for the same collection. The sequence is driven
 * through three callbacks, OnDestroyMatch, OnDestroyNode and OnDestroyMatchLate. These unlink and
 * animate gem views, spawn merged or replacement gems, convert or remove obstacle views, show
 * floating scores and play waves and sounds. Fish gems fly as rockets along cubic Bezier paths,
 * and shared counters hold the follow-up matches until every scheduled flight has reported back.
 * Once the longest sequence has run, plus the destroy and event padding, gems spawned during the
 * round are linked to the stage and onFinish(1) is called.
 */
namespace Bubble
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Bubble.Extensions;
    using Bubble.Extensions.Fish;
    using Bubble.Extensions.Obstacles;
    using Bubble.Extensions.SpecialGems;
    using Garravel;
    using UnityEngine;

    /// <summary>
    /// Result animator for Result.Destroy. It also works as a time estimator, so both its estimates
    /// and its playback can share one DestroyAnimSequence.
    /// </summary>
    public class DestroyAnimator : ResultAnimator<Result.Destroy>, Extensions.ITimeEstimator
    {
        /// <summary>
        /// Event name that is dispatched with the match each time OnDestroyMatch runs, after the
        /// match's scores and its onDestroy callback are handled.
        /// </summary>
        public const string matchAnimDestroyEvent = "matchAnimDestroy";

        /// <summary>
        /// Wave prefab spawned at the spawn center when a match merges into a new gem
        /// (PlayEffectsOnMatch).
        /// </summary>
        public UnityEngine.GameObject flexWaveCollapse;
        /// <summary>
        /// Wave spawned at the first gem's position when two bombs are swapped together
        /// (AnimDestroy).
        /// </summary>
        public UnityEngine.GameObject flexWaveBombPlusBomb;
        /// <summary>
        /// Wave for a line plus bomb swap. AnimDestroy spawns it twice, 0.6 s apart, at the bomb's
        /// position.
        /// </summary>
        public UnityEngine.GameObject flexWaveLinePlusBomb;
        /// <summary>
        /// Wave for an ordinary gem hit by a lineC match that has a non-bomb tapped source gem.
        /// </summary>
        public UnityEngine.GameObject flexWaveCasualLight;
        /// <summary>
        /// Wave for an ordinary gem whose parent match was a bomb plus line swap. It takes priority
        /// over the light wave.
        /// </summary>
        public UnityEngine.GameObject flexWaveCasualVeryLight;
        public UIFloatingPointManager floatingPointManager;
        /// <summary>
        /// Cache key for cachedSequence, compared by reference and not by content. It is set by the
        /// two estimate methods and cleared by Play.
        /// </summary>
        IEnumerable<Match> cachedDestroyed;
        DestroyAnimSequence cachedSequence;
        /// <summary>
        /// One-shot callbacks keyed by node. OnDestroyNode invokes an entry and removes it when
        /// that node is destroyed, and Play empties the map at the start of each round.
        /// </summary>
        private Dictionary<Node, EvtDelegate> onNodeDestroyAndUnlink = new Dictionary<Node, EvtDelegate>();
        /// <summary>
        /// Nodes destroyed in the current round. The set is cleared at the start of every Play.
        /// </summary>
        private HashSet<Node> justDestroyedNodes = new HashSet<Node>();
        /// <summary>
        /// Views instantiated during the round. OnDestroyNode leaves them alone, and the delayed
        /// finish in Play links them to the stage and clears the set.
        /// </summary>
        private HashSet<GemView> justSpawnedGems = new HashSet<GemView>();
        /// <summary>
        /// Single-node follow-up matches collected when fish land. The last pending fish call hands
        /// them to DestroyMatches and then replaces the set with a new one instead of clearing it.
        /// </summary>
        HashSet<Match> currentFishMatches = new HashSet<Match>();
        /// <summary>
        /// Padding added after the longest sequence, in Play and in both time estimates, together
        /// with evtDuration.
        /// </summary>
        public float animDestroyDuration = 0.3f;
        /// <summary>
        /// Duration of both the shrink-and-move and the fade in AnimCollapse.
        /// </summary>
        public float animCollapseDuration = 0.3f;
        /// <summary>
        /// Length of each half of the spawned gem's pop (scale to 2, then back to 1). It is also
        /// the estimated delay of a null gem in a spawning match.
        /// </summary>
        public float animSpawnDuration = 0.3f;
        /// <summary>
        /// Fish speed in local units per second, used as time = length / fishSpeed. For example, a
        /// 150-unit path at 50 takes 3 s before clamping.
        /// </summary>
        public float fishSpeed = 50f;
        /// <summary>
        /// Lower bound on any fish flight time, applied in TimeForPath and TimeForFish.
        /// </summary>
        public float fishMinDuration = 1.0f;
        public float fishRotationSpeed = 360f;
        public float evtDuration = 0.15f;
        /// <summary>
        /// Subtracted from the raw path time in TimeForPath.
        /// </summary>
        public float barrelTime = 0.2f;
        /// <summary>
        /// A fish flight whose estimated time reaches this many seconds is rebuilt with one barrel
        /// in its path.
        /// </summary>
        float secondsForBarrell = 1.8f;
        /// <summary>
        /// Handed to every DestroyAnimSequence this class builds.
        /// </summary>
        public BalloonFrenzy balloonCrash;

        /// <summary>
        /// Only its C value is read, as the combo fallback when a match reports combo 0.
        /// </summary>
        public ScoreCounter scoreCounter;
        /// <summary>
        /// Toggled by the enable/disable diamond-star events. While true, every destroyed match
        /// adds a bomb sound and a camera shake.
        /// </summary>
        bool diamondStarMode = false;

        public DestroyAnimator()
        {
        }

        protected override HashSet<Type> usedResultTypes
        {
            get { return null; }
        }

        /// <summary>
        /// Fish flights started and fish calls run since the last batch. When the two counts are
        /// equal, the batch of collected matches is destroyed and both reset to 0.
        /// </summary>
        int scheduledFishCalls = 0;
        int executedFishCalls = 0;

        /// <summary>
        /// Starts every destroy action at once and waits for the longest one. For example, two
        /// sequences of 0.4 s and 0.9 s with default padding finish after 0.9 + 0.3 + 0.15 = 1.35
        /// s.
        /// </summary>
        protected override void Play(List<Result.ResultAction> actions, EvtDelegate<int> onFinish)
        {
            justDestroyedNodes.Clear();
            onNodeDestroyAndUnlink.Clear();
            float maxDestroyDuration = 0f;
            foreach (var action in actions)
            {
                // Every action is expected to be a Result.Destroy, and the cast result is used
                // without a check.
                var destroy = action as Result.Destroy;
                var destroyedMatches = destroy.destroyed;
                // Reuses the sequence that TotalDestroyTime or TimeFromFlashToAllDestroysFinish
                // built for this very collection instance, so the estimate and the playback agree.
                var seq = ReferenceEquals(destroyedMatches, cachedDestroyed) ?
                    cachedSequence :
                    new DestroyAnimSequence(
                        destroyedMatches,
                        EstimateDelayDuration,
                        balloonCrash);
                float dur = seq.duration;
                if (dur > maxDestroyDuration)
                {
                    maxDestroyDuration = dur;
                }
                // The cache is dropped before processing, so any later estimate or Play, even with
                // the same collection, builds a new sequence.
                cachedDestroyed = null;
                cachedSequence = null;
                // The sequence calls back into this class per match, per node and late per match,
                // and its own timing decides when each callback runs.
                seq.Process(OnDestroyMatch, OnDestroyNode, OnDestroyMatchLate);
            }

            // This delay equals TotalDestroyTime for the longest sequence, so callers that
            // estimated the time see onFinish at the moment they expected.
            Delayed.Call(maxDestroyDuration + animDestroyDuration + evtDuration, delegate
            {
                // Unity's overloaded null check: if the component was destroyed during the wait,
                // the spawned gems are not linked and onFinish is not called.
                if (this == null) return;
                foreach (var justSpawnedGem in justSpawnedGems)
                {
                    stage.LinkGem(justSpawnedGem);
				}
                justSpawnedGems.Clear();
                onFinish(1);
            });
        }

        /// <summary>
        /// Per-gem delay that is passed into DestroyAnimSequence. It must follow the same rules as
        /// AnimDestroy: gems that AnimDestroy removes at once get 0, and the others get the delay
        /// of the animation it will play.
        /// </summary>
        public float EstimateDelayDuration(Gem gem, Match match)
        {
            if (gem == null)
            {
                // A null gem counts only for a spawning match, where it stands for the spawn pop
                // time, and 0 otherwise.
                if (match != null && match.onMatchSpawned != null) return animSpawnDuration;
                else return 0f;
            }

            // A gem with no view has nothing to wait for, so it gets 0. From here on match must be
            // non-null.
            if (stage.viewByGem.ContainsKey(gem))
            {
                var gv = stage.viewByGem[gem];
                var loopedGems = false;
                
                if (match.source == Match.DestroySource.swapSpecial)
                {
                    // For a special swap, the first two destroyed gems are taken to be the swapped
                    // pair, so the list needs at least two entries.
                    Gem gem1 = match.destroyedGems[0];
                    Gem gem2 = match.destroyedGems[1];

                    bool gem1IsLine = gem1.GetIsLineDestroyer();
                    bool gem2IsLine = gem2.GetIsLineDestroyer();
                    
                    bool gem1IsBomb = gem1.GetIsBomb();
                    bool gem2IsBomb = gem2.GetIsBomb();

                    bool gem1IsFish = gem1.GetIsFish();
                    bool gem2IsFish = gem2.GetIsFish();
                    
                    bool gem1IsPrism = gem1.GetIsPrism();
                    bool gem2IsPrism = gem2.GetIsPrism();
                    
                    loopedGems = gem1.GetIsLineDestroyer() && gem2.GetIsLineDestroyer();

                    // These are the combo partners that AnimDestroy removes without an animation.
                    // For example, in a line plus bomb swap the bomb (gem2) returns 0 here and is
                    // removed at once there.
                    if (gem1IsLine && gem2IsBomb && gem2 == gem) return 0f;
                    if (gem1IsBomb && gem2IsLine && gem1 == gem) return 0f;
                    if (gem1IsFish && gem2IsBomb && gem2 == gem) return 0f;
                    if (gem1IsBomb && gem2IsFish && gem1 == gem) return 0f;
                    if (gem1IsFish && gem2IsLine && gem2 == gem) return 0f;
                    if (gem1IsLine && gem2IsFish && gem1 == gem) return 0f;
                    if (gem1IsPrism && gem2 == gem) return 0f;
                    if (gem2IsPrism && gem1 == gem) return 0f;
                    if (loopedGems && gem1 == gem) return 0f;
                }

                // A special swap uses animSpecial unless both gems are line destroyers. A loose
                // match always uses animSpecial. A view with no animation gets 0.
                GemDestroyAnimation anim = match.source == Match.DestroySource.swapSpecial ? (loopedGems ? gv.animStandard : gv.animSpecial) : gv.animStandard;
                if (MatchProperties.GetMatchLoose(match)) anim = gv.animSpecial;
                return anim ? anim.delay : 0f;
            }
            return 0f;
        }

        void OnEnable()
        {
            // Registration and removal use the same method groups, so the handlers stop receiving
            // events while the component is disabled.
            EvtBase<EvtDelegate<bool>>.Register("enableDiamondStarMode", EnableDiamondStarMode);
            EvtBase<EvtDelegate<bool>>.Register("disableDiamondStarMode", DisableDiamondStarMode);
        }

        void OnDisable()
        {
            EvtBase<EvtDelegate<bool>>.Unregister("enableDiamondStarMode", EnableDiamondStarMode);
            EvtBase<EvtDelegate<bool>>.Unregister("disableDiamondStarMode", DisableDiamondStarMode);
        }
        
        /// <summary>
        /// The collectedBefore flag is ignored. Only the mode switch matters.
        /// </summary>
        void EnableDiamondStarMode(bool collectedBefore) { diamondStarMode = true; }
        void DisableDiamondStarMode(bool collectedBefore) { diamondStarMode = false; }

        /// <summary>
        /// Runs once per destroyed match. It starts the triple-fish flight, shows scores at the
        /// center gem, runs the match's one-shot onDestroy, dispatches matchAnimDestroy and plays
        /// the match sounds.
        /// </summary>
        private void OnDestroyMatch(Match match)
        {
            Match.DestroySource destroySource = match.source;
			bool swapSpecial = destroySource == Match.DestroySource.swapSpecial;

            if (swapSpecial)
            {
                Gem gem1 = match.destroyedGems[0];
                Gem gem2 = match.destroyedGems[1];

                bool gem1IsFish = gem1.GetIsFish();
                bool gem2IsFish = gem2.GetIsFish();

                // Swapping two fish together sends three rockets from AnimFish3x. OnDestroyNode
                // then skips these gems through isFishDie.
                if (gem1IsFish && gem2IsFish)
                {
                    AnimFish3x(match);
                }
            }

            var scores = match.GetMatchScores();
            if (scores != null)
            {
                foreach (var score in scores)
                {
                    {
                        // Each score floats from the match center. The gem on that node is looked
                        // up so the score can be attached to it, and it stays null if no destroyed
                        // gem sits on the center.
                        Node centerNode = match.GetCenter();

                        Gem centerGem = null;
                        foreach (Gem g in match.destroyedGems)
                        {
                            if (g .parent == centerNode)
                            {
                                centerGem = g;
                                break;
                            }
                        }

                        floatingPointManager.Play(score, stage.GetNodeView(centerNode), centerGem);
                    }
                }
            }

            var onDestroy = match.GetOnDestroy();
            if (!ReferenceEquals(onDestroy, null))
            {
                // The callback is cleared before it is invoked, so it runs at most once even if
                // invoking it leads back into this method for the same match.
                match.SetOnDestroy(null);
                onDestroy();
            }

            Evt<Match>.Dispatch(matchAnimDestroyEvent, match);
            PlayEffectsOnMatch(match);
            PlayDiamondStarModeActions();
        }

        /// <summary>
        /// Runs after a match's per-node work. If the match merges into a new gem, it creates that
        /// gem's view at spawnCenter and records it in justSpawnedGems, so OnDestroyNode skips it
        /// and Play links it once the round ends.
        /// </summary>
        void OnDestroyMatchLate(Match match)
        {
            if (match.onMatchSpawned != null)
            {
                var spawnedGem = match.onMatchSpawned;
                var spawnedNode = match.spawnCenter;

                var spawnedNodeView = stage.GetNodeView(spawnedNode);
                var spawnedGemView = stage.InstantiateGem(spawnedNodeView, spawnedGem, null, false);
                justSpawnedGems.Add(spawnedGemView);

                // Starts at zero scale so the pop below grows the gem from nothing.
                spawnedGemView.anchor.transform.localScale = Vector3.zero;

                {
                    // With the default 0.3 s, the gem overshoots to double size in 0.3 s and
                    // settles to normal size in another 0.3 s, 0.6 s in total.
                    var scaleToDouble = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * 2.0f, animSpawnDuration));
                    var scaleToOne = EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 1.0f, animSpawnDuration));

                    Sequence.Give(scaleToDouble, scaleToOne).Start(spawnedGemView.anchor);
                }
            }
        }

        /// <summary>
        /// Checks each child group of the match. In each group, only the first entry on this node
        /// is destroyed, but several groups can each hit the same node.
        /// </summary>
        private void OnDestroyObstacle(Match match, Node node)
        {
            foreach (var childGroup in match.destroyedChilds)
            {
                var child = childGroup.Value;
                if (child != null && child.Count > 0)
                {
                    foreach (var childDestroy in child)
                    {
                        if (childDestroy.node == node)
                        {
                            DestroyObstacle(match, node, childDestroy.nObject as BubbleObjectBase);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-node work. It picks how the gem's view leaves (rocket, collapse into the spawn
        /// center, or a destroy animation with an optional replacement), then runs the node's
        /// one-shot callback, the obstacles and the per-node scores.
        /// </summary>
        private void OnDestroyNode(Match match, Node node, Gem gem)
        {
			bool isFishDie=false;

			Match.DestroySource destroySource = match.source;
			// Line matches of any of the three line types let a gem away from the center still
			// emit a wave in OnDetroyNodeEmitWave.
			bool lineMatch = match.destroyType == Match.DestroyType.lineH || match.destroyType == Match.DestroyType.lineV || match.destroyType == Match.DestroyType.lineC;
			// An ordinary gem in a match that spawns a new gem is pulled into the spawn center
			// instead of bursting.
			bool gemCollapsedInNode = gem != null && match.onMatchSpawned != null && !gem.isSpecial;
			bool swapSpecial = destroySource == Match.DestroySource.swapSpecial;

			
			if (swapSpecial)
			{
				Gem gem1 = match.destroyedGems[0];
				Gem gem2 = match.destroyedGems[1];
				bool gem1IsFish = gem1.GetIsFish();
				bool gem2IsFish = gem2.GetIsFish();
				
				// In a two-fish swap, AnimFish3x already animates the pair, so the view handling
				// below is skipped for every node of that match.
				isFishDie = gem1IsFish && gem2IsFish;
			}

			// Dispatched for every non-null gem, before any of the checks below.
			if (gem != null)
				Evt<Gem>.Dispatch("gvde", gem);
			

			// The view is only handled for gems that belong to this match, are on a node, and are
			// not part of a two-fish swap.
			if (gem != null && match.destroyedGems.Contains(gem) && !isFishDie && node != null)
            {
				if (gem.isDiamodStar)
                {
                    Evt<bool>.Dispatch("showDiamondStarNotification", false);
                }
                if (match.ext.ContainsKey("affectScreenShake"))
                {
                    GemExplosionsFacade.instance.ShakeCamera();
                }
                NodeView nodeView = stage.GetNodeView(node);
				GemView gemView = nodeView.gemView;
				// If the node already has no view but the stage still tracks this gem's view as
				// being removed, that view is used. The lookup runs only when nodeView.gemView is
				// null.
				bool affectedByCurrentDestroy = gemView == null && stage.gemsViewsWhichBeingCurrentlyRemoved.TryGetValue(gem, out gemView);

                // Views spawned this round belong to the new gem and must not be unlinked or
                // destroyed.
                if (gemView && !justSpawnedGems.Contains(gemView))
                {
                    ++gemView.isAnimating;
                    // The view is unlinked before any animation starts, so the node is free while
                    // the old view is still flying or fading.
                    stage.UnlinkGemView(nodeView, gemView, gem);

                    OnDetroyNodeEmitWave(swapSpecial, lineMatch, gemCollapsedInNode, gem, gemView, match);

					gem.NotifyDestroyBegin();

                    if (gem.GetIsFish())
                    {
                        AnimFish(gem, gemView, true, match);
                    }
                    else if (gemCollapsedInNode)
                    {
						// A view that is already being removed is not pulled into the spawn center
						// a second time.
						if (!affectedByCurrentDestroy)
						{
                     		Node toNode = match.spawnCenter;
                     		NodeView toNodeView = stage.GetNodeView(toNode);
                     		AnimCollapse(gemView, toNodeView);
						}
                    }
                    else
                    {
                        Call.Delegate onAnimDestroyFlash;
                        // The replacement step is prepared first and run at the destroy
                        // animation's flash moment.
                        OnDestroyNodePrepareInstantiateNext(gem, nodeView, gemView, match, out onAnimDestroyFlash, affectedByCurrentDestroy);
                        AnimDestroy(nodeView, gemView, gem, match, onAnimDestroyFlash, affectedByCurrentDestroy);
                    }
                }
                else if (gemView == null)
                {
                    // When there is no view at all, the replacement step runs immediately, so a
                    // gem with queued requests still gets its new view.
                    Call.Delegate onAnimDestroyFlash2;
                    OnDestroyNodePrepareInstantiateNext(gem, nodeView, gemView, match, out onAnimDestroyFlash2, affectedByCurrentDestroy);
                    if (onAnimDestroyFlash2 != null) onAnimDestroyFlash2();
                }
            }

            justDestroyedNodes.Add(node);
            if (onNodeDestroyAndUnlink.ContainsKey(node))
            {
                // Each node callback runs once and is then removed.
                onNodeDestroyAndUnlink[node]();
                onNodeDestroyAndUnlink.Remove(node);
            }

			OnDestroyObstacle(match, node);
            var individualScores = match.GetIndividualMatchScores(node);
            if (individualScores != null)
            {
                foreach (var individualScore in individualScores)
                {
                    floatingPointManager.Play(individualScore, stage.GetNodeView(node), gem);
                }
            }
        }

        /// <summary>
        /// Builds the callback that applies a gem's queued destroyRequests at the flash moment. It
        /// stays null when the queue is empty.
        /// </summary>
        private void OnDestroyNodePrepareInstantiateNext(Gem gem, NodeView nodeView, GemView gemView, Match match, out Call.Delegate onAnimDestroyFlash, bool currentlyUnderDestroy)
        {
            onAnimDestroyFlash = null;
            if (gem.destroyRequests.Count > 0)
            {
                onAnimDestroyFlash = delegate
                {
                    if (this)
                    {
                        // Requests are consumed in order. A run of requests from the same
                        // sourceMatch collapses into its last one, and each pending
                        // additionalDestroyAnimations count swallows one more request.
                        var request = gem.destroyRequests.PopFirst();

                        // Example: the queue holds [A(m1), B(m1), C(m2)] and
                        // additionalDestroyAnimations is 1. Popping A first, B folds in because it
                        // shares m1, and C is then taken by the extra count, which drops to 0. The
                        // next pass pops nothing and stops, so C is the request applied.
                        while (true)
                        {
                            var break1 = false;
                            var break2 = false;

                            while (gem.destroyRequests.Count > 0 && gem.destroyRequests[0].sourceMatch == request.sourceMatch)
                            {
                                break1 = true;
                                request = gem.destroyRequests.PopFirst();
                            }

                            if (gemView != null)
                            {
                                for (int i = gemView.additionalDestroyAnimations; gem.destroyRequests.Count > 0 && i > 0; --i)
                                {
                                    break2 = true;
                                    --gemView.additionalDestroyAnimations;
                                    request = gem.destroyRequests.PopFirst();
                                }
                            }

                            if (!break1 && !break2) break;
                        }

                        if (request.setDestroyed)
                        {
                            // A destroying request without a target gem gives way to the next
                            // queued request, if one exists.
                            if (request.to2 == null && gem.destroyRequests.Count > 0)
                            {
                                request = gem.destroyRequests.PopFirst();
                            }

                            if (request.to2 != null)
                            {
                                // The new gem appears at 0.1 scale and grows to full size in 0.3
                                // s. It is kept in justSpawnedGems so it is not destroyed in this
                                // round.
                                var gemView2 = stage.InstantiateGem(nodeView, request.to2, request.to2.key, true);
                                justSpawnedGems.Add(gemView2);
                                Transform tt = gemView2.transform;
                                GameObject tgo = gemView2.gameObject;
                                tt.localScale = Vector3.one * 0.1f;
                                ScaleTo.Give(Vector3.one, 0.3f).Start(tgo);
                            }
                        }
                        else stage.InstantiateGem(nodeView, gem, request.toKey, true);
                    }
                };
            }
        }

        /// <summary>
        /// Picks the wave a destroyed gem emits. Special swaps emit none here, because AnimDestroy
        /// handles their waves. Special gems other than bombs emit the null-argument wave. Ordinary
        /// gems pulled into a spawn center emit nothing.
        /// </summary>
        private void OnDetroyNodeEmitWave(bool swapSpecial, bool lineMatch, bool collapse, Gem gem, GemView gemView, Match match)
        {
            if (!swapSpecial)
            {
                if (gem.isSpecial)
                {
                    if (!gem.GetIsBomb()) gemView.EmitWave(null);
                }
                else
                {
                    if (!collapse)
                    {
                        // When the match came from a tapped source gem that is not a bomb, the
                        // wave strength depends on that gem's context.
                        var gemTapped = match.sourceGem;
                        if (gemTapped != null)
                        {
                            if (!gemTapped.GetIsBomb())
                            {
                                var parentMatch = match.sourceMatch;

                                var veryLight = false;
                                if (parentMatch != null && parentMatch.source == Match.DestroySource.swapSpecial)
                                {
                                    var gem1 = parentMatch.destroyedGems[0];
                                    var gem2 = parentMatch.destroyedGems[1];

                                    veryLight = (gem1.GetIsBomb() && gem2.GetIsLineDestroyer()) || (gem2.GetIsBomb() && gem1.GetIsLineDestroyer());
                                }

                                if (veryLight) gemView.EmitWave(flexWaveCasualVeryLight);
                                else if (match.destroyType == Match.DestroyType.lineC) gemView.EmitWave(flexWaveCasualLight);
                                else gemView.EmitWave(null);
                            }
                        }
                        else
                        {
                            // Without a source gem, only the gem on the match center emits a wave,
                            // unless this is a line match or there is no center.
                            var fromNode = match.GetCenter();
                            if (fromNode != null)
                            {
                                if (gem.parent == fromNode || lineMatch) gemView.EmitWave(null);
                            }
                            else gemView.EmitWave(null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes one obstacle life for each life the match takes. Each life pops one previous
        /// key: with a key the view converts to that key, and without one the view is destroyed or
        /// handed to a delegated event.
        /// </summary>
        private void DestroyObstacle(Match match, Node node, BubbleObjectBase bObject)
        {
            var obstacle = bObject as INodeObject;
            var obstacleBase = obstacle as IObstacleBaseBehaviour;
	        // An obstacle with no registered view has nothing to animate, so the method returns.
	        GameObject obstacleGo = stage.viewByNodeObject.ContainsKey(bObject) ? stage.viewByNodeObject[bObject] : null;
            if (obstacleGo == null)
            {
                return;
            }

            var lives = obstacleBase.TakenLivesPerMatch(match);
            for (int i = 0; i < lives; i++)
            {
                obstacleBase.ResetLiveForMatch(match);
                var prevKey = obstacleBase.prevKeys.Count > 0 ? obstacleBase.prevKeys.PopFirst() : null;
                if (string.IsNullOrEmpty(prevKey))
                {
                    var obstacleView = obstacleGo.GetComponent<ObstacleView>();
                    if (obstacleView)
                    {
                        object delegateInfo;
                        // If the obstacle names an animation event, the view is unregistered and
                        // passed to that event, and this class does not destroy it.
                        if (obstacle.iExt.TryGetValue("animationDelegateedEvent", out delegateInfo))
                        {
                            stage.viewByNodeObject.Remove(bObject);
                            Evt<BubbleObjectBase, ObstacleView>.Dispatch((string)delegateInfo, bObject, obstacleView);
                        }
                        else
                        {
                            obstacleView.AnimationBegin();
                            // The GameObject is destroyed only when its destroy animation
                            // finishes. The view is unregistered right away so no later step
                            // converts it.
                            obstacleView.onAnimFinish = delegate
                            {
                                Destroy(obstacleGo);
                            };
                            stage.viewByNodeObject.Remove(bObject);
                            obstacleView.anim.Play(obstacleView.animDestroy.name);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(prevKey))
                {
				// The next look is read from the prefab of the previous key, and the new sprite
				// names are set before the convert animation plays.
				GameObject prefab = this.stage.prefabsList.GetObject(prevKey);
				UISprite prefabSprite = prefab.GetComponent<UISprite>();
				GemShadow prefabShadow = prefab.GetComponent<GemShadow>();
                    var obstacleView = obstacleGo.GetComponent<ObstacleView>();
                    if (obstacleView)
                    {
                        obstacleView.nextSpriteName = prefabSprite.spriteName;

                        if (prefabShadow)
                        {
                            obstacleView.nextShadowSpriteName = prefabShadow.spritePrefab.spriteName;
                        }

                            // On finish, the obstacle is re-created with the previous key only if
                            // its view is still registered. A later life that reaches the destroy
                            // branch unregisters it, and that branch also overwrites this
                            // onAnimFinish because it is a plain assignment.
                            obstacleView.onAnimFinish = () =>
                                {
						            if (this.stage.viewByNodeObject.ContainsKey(bObject))
						            {
							            this.stage.InstantiateNodeObject(this.stage.GetNodeView(node), obstacle, prevKey, null);
							            Destroy(obstacleGo);
						            }
                                };

                        // Stopping the running clip and aborting the pending finish action keeps
                        // an earlier animation from finishing on top of this conversion.
                        if (obstacleView.anim.isPlaying)
                        {
                            obstacleView.anim.Stop();
                        }

                        if (obstacleView.delayActionOfFinish != null)
                        {
                            obstacleView.delayActionOfFinish.Abort(obstacleView.delayActionOfFinishToken);
                        }

                        obstacleView.anim.Play(obstacleView.animConvert.name);
                        obstacleView.AnimationBegin();
                    }
                }
            }
        }

        /// <summary>
        /// Time from the given gem's flash until every destroy in the collection ends, plus the
        /// same padding that Play waits for. The sequence is cached so a later Play with the same
        /// collection reuses it.
        /// </summary>
        public float TimeFromFlashToAllDestroysFinish(ICollection<Match> destroyed, Gem gem)
        {
            if (!ReferenceEquals(destroyed, cachedDestroyed))
            {
                cachedDestroyed = destroyed;
                cachedSequence = new DestroyAnimSequence(
                    destroyed,
                    EstimateDelayDuration,
                    balloonCrash);
            }
            return cachedSequence.TimeFromFlashToAllDestroysFinish(gem) + animDestroyDuration + evtDuration;
        }

        /// <summary>
        /// Matches the delay Play uses before calling onFinish. For example, a sequence duration of
        /// 0.5 with the defaults gives 0.5 + 0.3 + 0.15 = 0.95 s.
        /// </summary>
        public float TotalDestroyTime(ICollection<Match> destroyed)
        {
            if (!ReferenceEquals(destroyed, cachedDestroyed))
            {
                cachedDestroyed = destroyed;
                cachedSequence = new DestroyAnimSequence(
                    destroyed,
                    EstimateDelayDuration,
                    balloonCrash);
            }
            return animDestroyDuration + evtDuration + cachedSequence.duration;
        }

        /// <summary>
        /// Paths add no time to this animator's estimate.
        /// </summary>
        public float EstimatePaths(ICollection<Path> path)
        {
            return 0f;
        }

        /// <summary>
        /// Plays a gem's destroy animation. At the flash moment it fires the view's OnDestroyFlash
        /// and then the replacement callback, and at the end it returns the view to the stage.
        /// Special-swap partner gems skip the animation and are removed on the next delayed call.
        /// </summary>
        void AnimDestroy(NodeView nodeView, GemView gemView, Gem gem, Match match, Call.Delegate onAnimDestroyFlash = null, bool currentlyUnderDestroy = false)
        {
            // Returns the view to the stage once the component and the stage both still exist when
            // the delayed call runs.
            Call.Delegate call = delegate
            {
                if (this && stage)
                {
					stage.PushGemBack(gemView);
                }
            };
            Call.Delegate _onAnimDestroyFlash = onAnimDestroyFlash;
            // The replacement callback is wrapped so the view's flash effect always fires before
            // it.
            onAnimDestroyFlash = delegate
            {
                OnDestroyFlash flashCtl = gemView.GetComponent<OnDestroyFlash>();
                if (flashCtl)
                {
                    flashCtl.OnFlash();
                }
                if (_onAnimDestroyFlash != null)
                {
                    _onAnimDestroyFlash();
                }
            };

			bool loopedGems = false;

            if (match.source == Match.DestroySource.swapSpecial)
            {
                Gem gem1 = match.destroyedGems[0];
                Gem gem2 = match.destroyedGems[1];

                bool swapLineAndBomb = gem1.GetIsLineDestroyer() && gem2.GetIsBomb();
                bool swapBombAndLine = gem1.GetIsBomb() && gem2.GetIsLineDestroyer();

                bool swapFishWithBomb = gem1.GetIsFish() && gem2.GetIsBomb();
                bool swapBombWithFish = gem1.GetIsBomb() && gem2.GetIsFish();

                bool swapFishWithLine = gem1.GetIsFish() && gem2.GetIsLineDestroyer();
                bool swapLineWithFish = gem1.GetIsLineDestroyer() && gem2.GetIsFish();

                bool swapPrismWithAny = gem1.GetIsPrism();

                bool swapAnythingWithPrism = gem2.GetIsPrism();
                bool specialsAreEqual = gem1.GetIsBomb() && gem2.GetIsBomb();

				loopedGems = gem1.GetIsLineDestroyer() && gem2.GetIsLineDestroyer();

                // For two bombs, the first gem spawns the bomb+bomb wave and is removed at once.
                if (specialsAreEqual && gem1 == gem)
                {
                    StageView.InstantiateWave(flexWaveBombPlusBomb, gemView.transform.position);
                    Delayed.Call(0f, call);
                    if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                    return;
                }
                else
                {
                    if (swapLineAndBomb && gem2 == gem)
                    {
                        StageView.InstantiateWave(flexWaveLinePlusBomb, gemView.transform.position);
                        // The line plus bomb wave fires twice, the second time 0.6 s later, and
                        // only if the component is still alive.
                        Delayed.Call(0.6f, delegate
                        {
                            if (this) StageView.InstantiateWave(flexWaveLinePlusBomb, gemView.transform.position);
                        });
                        Delayed.Call(0f, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                    if (swapBombAndLine && gem1 == gem)
                    {
                        StageView.InstantiateWave(flexWaveLinePlusBomb, gemView.transform.position);
                        Delayed.Call(0.6f, delegate
                        {
                            if (this) StageView.InstantiateWave(flexWaveLinePlusBomb, gemView.transform.position);
                        });
                        Delayed.Call(0f, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                    if (swapFishWithBomb && gem2 == gem)
                    {
                        Delayed.Call(0f, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                    if (swapBombWithFish && gem1 == gem)
                    {
                        Delayed.Call(0f, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                    if (swapFishWithLine && gem2 == gem)
                    {
                        Delayed.Call(0f, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                    if (swapLineWithFish && gem1 == gem)
                    {
                        Delayed.Call(0f, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                    if (swapPrismWithAny && (gem2 == gem))
                    {
                        Delayed.Call(0, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                    if (swapAnythingWithPrism && (gem1 == gem))
                    {
                        Delayed.Call(0, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                    if (loopedGems && gem1 == gem)
                    {
						gemView.EmitWave(null);
                        Delayed.Call(0, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                    // When no combo flag applies (a bomb pair is not one of them), any gem that is
                    // not on swap2 is removed at once. The gem on swap2 falls through to the
                    // standard animation.
                    if (gem.parent != match.swap2 && !swapLineAndBomb && !swapBombAndLine && !swapFishWithBomb && !swapBombWithFish && !swapFishWithLine && !swapLineWithFish && !swapPrismWithAny && !swapAnythingWithPrism && !loopedGems)
                    {
                        Delayed.Call(0f, call);
                        if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                        return;
                    }
                }
            }

            //базовая анимация разрушения
            GemDestroyAnimation anim = match.source == Match.DestroySource.swapSpecial ? (loopedGems ? gemView.animStandard : gemView.animSpecial) : gemView.animStandard;
            // This selection must stay in step with EstimateDelayDuration, which reports
            // anim.delay for the same choice.
            if (MatchProperties.GetMatchLoose(match)) anim = gemView.animSpecial;
            if (anim == null)
            {
                if (onAnimDestroyFlash != null) Delayed.Call(0f, onAnimDestroyFlash);
                Delayed.Call(0f, call);
            }
            else
            {
                // The view moves to the top gems panel so the animation draws above the board.
                // NGUI is then told that the layer and the parent changed.
                gemView.transform.parent = stage.gemsTopPanel;
                UITools.UpdateLayer(gemView.gameObject);
                NGUITools.MarkParentAsChanged(gemView.gameObject);

                anim.gameObject.SendMessage("SetStageView", stage, SendMessageOptions.DontRequireReceiver);
                // A view that is already being destroyed gets no second animation. If that
                // animation has a flash delegate, the extra count makes the running replacement
                // callback consume one more queued request.
                if (currentlyUnderDestroy)
                {
                    if (anim.IsDelegateOnAnimDestroyFlashNotNull)
                    {
                        ++gemView.additionalDestroyAnimations;
                    }
                }
                else
                {
                    anim.Play(call, gemView, gem, match, stage, onAnimDestroyFlash);
                }
                PlayEffectsOnGemDestroy(gem, match);
            }
        }

        /// <summary>
        /// Pulls an ordinary gem into the spawned gem's node. Over animCollapseDuration it shrinks
        /// to 0.3 scale, moves to the target and fades out, and then the view returns to the stage.
        /// </summary>
        private void AnimCollapse(GemView gemView, NodeView target)
        {
            // Actions already running on the view or its anchors are aborted so they cannot fight
            // the collapse.
            ActionManager.AbortTarget(gemView.gameObject);
            ActionManager.AbortTarget(gemView.anchor3);
            ActionManager.AbortTarget(gemView.anchor2);
            ActionManager.AbortTarget(gemView.anchor);
            GameObject go = gemView.gameObject;
            ScaleTo scaleTo = ScaleTo.Give(Vector3.one * 0.3f, animCollapseDuration);
            MoveLocalTo moveToSlot = MoveLocalTo.Give(target.transform.localPosition, animCollapseDuration);
            
            Simultaneity casualAnim = Simultaneity.Give(scaleTo, moveToSlot);
            Call instCall = Call.Give(delegate
            {
                stage.PushGemBack(gemView);
            });

            FadeUIWidgetTo.Give(0f, animCollapseDuration).Start(gemView.anchor);
            Sequence.Give(casualAnim, instCall).Start(go);
        }

        /// <summary>
        /// Two swapped fish become three rockets. Each fish first slides onto its cell and a third
        /// rocket grows at the midpoint between them. After 0.5 s all three launch toward the first
        /// three nodes of the first gem's fish match.
        /// </summary>
        private void AnimFish3x(Match match)
        {
            Gem gem1 = match.destroyedGems[0];
            Gem gem2 = match.destroyedGems[1];

            gem1.NotifyDestroyBegin();
            gem2.NotifyDestroyBegin();
            GemView fishView1 = stage.viewByGem[gem1];
            GemView fishView2 = stage.viewByGem[gem2];

            float tileSize = stage.tileSize;

            // Starts as the second fish's view, but AnimFishWithPath replaces it through ref with
            // a pooled instance of spawnGemKey. Every later use of fishView3 refers to that new
            // view.
            GemView fishView3 = fishView2;

            // Cell positions in board space are the node grid position times the tile size, and
            // the midpoint is halfway between the two cells.
            Vector3 posInnerLocalTarget1 = (gem1.parent.position.ToVector2() * tileSize);
            Vector3 posInnerLocalTarget2 = (gem2.parent.position.ToVector2() * tileSize);
            Vector3 posMidLocal = Vector3.Lerp(posInnerLocalTarget1, posInnerLocalTarget2, 0.5f);

            // Each correction is added to its target node's position inside PathForFish.
            Vector3 vfish2_3 = posInnerLocalTarget2 - fishView1.transform.localPosition;
            Vector3 vfish1_3 = posInnerLocalTarget1 - fishView2.transform.localPosition;
            Vector3 vfish3_3 = posMidLocal - fishView3.transform.localPosition;

            Match fishMatch = gem1.GetFishMatch();

            // Each rocket is at least as long as the slower of the two fish minimum times.
            float time1 = Mathf.Max(gem1.GetFishMinTime(), gem2.GetFishMinTime());

            var path1 = PathForFish(fishMatch.match[0], fishView1, vfish2_3, 0);
            var path2 = PathForFish(fishMatch.match[1], fishView2, vfish1_3, 0);
            var path3 = PathForFish(fishMatch.match[2], fishView3, vfish3_3, 0);
            
            var timeF1 = TimeForPath(path1, time1, gem1.seed);
            var timeF2 = TimeForPath(path2, time1, gem2.seed);
            var timeF3 = TimeForPath(path3, time1, ((gem1.seed + gem2.seed) / 2));
            
            // A rocket whose first estimate reaches secondsForBarrell gets its path rebuilt with
            // one barrel. It keeps the time measured on the path without a barrel.
            var amountOfBarrels1 = (timeF1 >= secondsForBarrell ? 1 : 0);

            if (amountOfBarrels1 > 0)
            {
                path1 = PathForFish(fishMatch.match[0], fishView1, vfish2_3, amountOfBarrels1);
            }
            
            var amountOfBarrels2 = (timeF2 >= secondsForBarrell ? 1 : 0);
            if (amountOfBarrels2 > 0)
            {
                path2 = PathForFish(fishMatch.match[1], fishView2, vfish1_3, amountOfBarrels2);
            }
            
            var amountOfBarrels3 = (timeF3 >= secondsForBarrell ? 1 : 0);
            if (amountOfBarrels3 > 0)
            {
                path3 = PathForFish(fishMatch.match[2], fishView3, vfish3_3, amountOfBarrels3);
            }

            string spawnGemKey = stage.stage.graph.GetRandomKey("fish", gem1.key.Replace("_fish", string.Empty), gem2.key.Replace("_fish", string.Empty));

            ActionInterval rocketAnim1 = AnimFishWithPath(path1, fishMatch.match[0], ref fishView1, gem1, timeF1, null, false);
            ActionInterval rocketAnim2 = AnimFishWithPath(path2, fishMatch.match[1], ref fishView2, gem2, timeF2, null, false);
            // The third rocket has no gem, so nothing is unlinked, and it is built from a fresh
            // view for spawnGemKey.
            ActionInterval rocketAnim3 = AnimFishWithPath(path3, fishMatch.match[2], ref fishView3, null, timeF3, spawnGemKey, false);

            var anim3 = Call.Give(delegate
            {
                fishView1.AbortIrrelevantActions(true);
                fishView2.AbortIrrelevantActions(true);
                fishView3.AbortIrrelevantActions(true);

                rocketAnim1.Start(fishView1.anchor);
                rocketAnim2.Start(fishView2.anchor);
                rocketAnim3.Start(fishView3.anchor);
            });

            // The new third view is placed at the midpoint at almost zero scale, so the ScaleTo
            // below grows it into place.
            fishView3.transform.localPosition = posMidLocal;
            fishView3.transform.localScale = Vector3.one * 0.001f;

            EaseBackInOut.Give(MoveLocalTo.Give(posInnerLocalTarget1, 0.2f)).Start(fishView1.gameObject);
            EaseBackInOut.Give(MoveLocalTo.Give(posInnerLocalTarget2, 0.2f)).Start(fishView2.gameObject);

            ScaleTo.Give(Vector3.one, 0.3f).Start(fishView3.gameObject);
            
            // The delay is 0.5 s. The slides (0.2 s) and the grow (0.3 s) finish before the
            // rockets launch.
            var delay1 = DelayTime.Give(
                Mathf.Max(new float[]{ 0.5f })
            );
            Sequence.Give(delay1, anim3).Start(stage.gameObject);
        }

        /// <summary>
        /// Single fish flight toward GetFishTarget, using the same two-pass path and barrel rule as
        /// AnimFish3x.
        /// </summary>
        private void AnimFish(Gem fish, GemView gemView, bool perform = false, Match match = null)
        {
            Node target = fish.GetFishTarget();

            float fishMinTime = fish.GetFishMinTime();
            
            var path = PathForFish(target, gemView, Vector3.zero, 0);


            float timeF = TimeForPath(path, fishMinTime, fish.seed);
            
            var amountOfBarrels = (timeF >= secondsForBarrell ? 1 : 0);
            if (amountOfBarrels > 0)
            {
                path = PathForFish(target, gemView, Vector3.zero, amountOfBarrels);
            }
            
            ActionInterval rocketAnim = AnimFishWithPath(path, target, ref gemView, fish, timeF, null, perform, match);

            ++gemView.isAnimating;
            gemView.AbortIrrelevantActions(true);
            // The current anchor scale moves to anchor3 and the anchor resets to one, so the
            // rocket actions on the anchor start from unit scale without changing the visible
            // size.
            gemView.anchor3.transform.localScale = gemView.anchor.transform.localScale;
            gemView.anchor.transform.localScale = Vector3.one;

            rocketAnim.Start(gemView.anchor);
        }

        /// <summary>
        /// Straight-line flight time, clamped below by both minimum times. For example, 30 units at
        /// speed 50 gives 0.6 s, which is raised to fishMinDuration (1.0 s).
        /// </summary>
        private float TimeForFish(Node target, GemView gemView, float fishMinTime)
        {
            NodeView targetView = stage.GetNodeView(target);

            Vector3 posSrc = gemView.transform.localPosition;
            Vector3 posDst = targetView.transform.localPosition;

            Vector3 sub = posDst - posSrc;
            float dist = sub.magnitude;

            float fishTime = dist / fishSpeed;
            if (fishTime < fishMinDuration) fishTime = fishMinDuration;
            if (fishTime < fishMinTime) fishTime = fishMinTime;

            return fishTime;
        }
        
        /// <summary>
        /// Path length over speed, minus barrelTime, and at least the larger of the two minimum
        /// times. For example, a 150-unit path gives 3 − 0.2 = 2.8 s, which reaches 1.8 and so gets
        /// a barrel. A 50-unit path gives 0.8 s, which is raised to 1.0 s.
        /// </summary>
        private float TimeForPath(BezierSplineCubic spline, float minTime, long seed)
        {
            var normalTime = (spline.length / fishSpeed) - barrelTime;
            return Mathf.Max(Mathf.Max(fishMinDuration, minTime), normalTime);
        }

        /// <summary>
        /// The source is raised half a tile, which matches the takeoff rise. Points are relative to
        /// the view's own position, because the flight moves the view's anchor in local space.
        /// </summary>
        private BezierSplineCubic PathForFish(Node target, GemView gemView, Vector3 targetPositionCorrection, int amountOfBarrels)
        {
            var targetView = stage.GetNodeView(target);
            return PathForFish(targetView.transform.localPosition + targetPositionCorrection, 
                gemView.transform.localPosition + (Vector3.up * stage.tileSize * (0.5f)),
                gemView.transform.localPosition,
                amountOfBarrels);
        }
        
        /// <summary>
        /// Builds the flight spline. The curve bends toward the center of the visible board area,
        /// and the shape depends on the barrel count, the flight angle and the distance.
        /// </summary>
        private BezierSplineCubic PathForFish(Vector3 targetPos, Vector3 srcPos, Vector3 relPos, int amountOfBarrels)
        {
            // currentArea gives the origin in x,y and the size in z,w, in tiles. Its center in
            // local units is the bend point.
            Vector4i currentArea = this.stage.graph.array.currentArea;
            int minx = currentArea.x;
            int miny = currentArea.y;
            int maxx = currentArea.x + currentArea.z;
            int maxy = currentArea.y + currentArea.w;

            Vector3 rovMin = new Vector3(minx * stage.tileSize, miny * stage.tileSize, 0f);
            Vector3 rovMax = new Vector3(maxx * stage.tileSize, maxy * stage.tileSize, 0f);
            Vector3 rovPoint = (rovMin + rovMax) * 0.5f;

            Vector3 v = rovPoint;

            var ivec = targetPos - srcPos;
            var vn = ivec.normalized;

            // The bend point is projected onto the flight line, and the curve bends from there
            // toward the point.
            var casted = MathUtils.CastOnRay(srcPos, vn, v);

            var vecToPoint = (v - casted).normalized;

            // When the board center lies on the flight line there is no bend direction, so one of
            // the two perpendiculars is picked at random.
            if (vecToPoint.sqrMagnitude < float.Epsilon * 1024f)
            {
                if (UnityEngine.Random.Range(0f, 1f) < 0.5f) vecToPoint = new Vector3(-vn.y, vn.x, vn.z);
                else vecToPoint = new Vector3(vn.y, -vn.x, vn.z);
            }

            BezierSplineCubic spline = new BezierSplineCubic();
            var distance = ivec.magnitude;
            if (distance > float.Epsilon)
            {
                if (amountOfBarrels > 0)
                {
                    // The flight angle is folded into [0,90). For example, −30° becomes 330 mod 90
                    // = 60, which is within 22.5° of 45. Such a diagonal flight gets the flat
                    // barrel.
                    float angle = Mathf.Repeat(360f + MathUtils.GetAngleFromLeft(ivec), 90f);
                    if (Mathf.Abs(angle - 45f) < 22.5f)
                    {
                        FishPaths.PrepareSplineForFlatBarrel(spline, (srcPos - relPos), targetPos - relPos, vecToPoint, amountOfBarrels);
                    }
                    else if (distance > this.stage.tileSize)
                    {
                        FishPaths.PrepareSplineForBarrel1(spline, (srcPos - relPos), targetPos - relPos, vecToPoint, amountOfBarrels);
                    }
                    else
                    {
                        FishPaths.PrepareSplieneForSmallBarrel(spline, (srcPos - relPos), targetPos - relPos, vecToPoint, amountOfBarrels);
                    }
                }
                else
                {
                    FishPaths.PrepareSplineForBarrel1(spline, (srcPos - relPos), targetPos - relPos, vecToPoint, 0);
                }
            }
            else
            {
                // With zero distance, the fish barrels in place at its source.
                FishPaths.PrepareSplineForInPlaceBarrel(spline, (srcPos - relPos));
            }
            
            return spline;
        }

        /// <summary>
        /// Detaches a real fish's view from its node before the flight. Rockets with no gem skip
        /// this.
        /// </summary>
        private ActionInterval AnimFishWithPath(BezierSplineCubic path, Node target, ref GemView gemView, Gem fish, float time, string spawnGemKey = null, bool perform = false, Match match = null, Vector3 targetPositionCorrection = new Vector3())
        {
            if (fish != null && gemView.parent)
            {
                stage.UnlinkGemView(gemView.parent, gemView, fish);
            }

            return FlyWithPath(path, target, ref gemView, fish, time, spawnGemKey, perform, match, targetPositionCorrection);
        }

        /// <summary>
        /// Builds the full rocket action. It takes off (0.8 s), starts the trigger animation at the
        /// path end, then runs two branches in parallel: after afterFlyTime the fish call runs, and
        /// after the path move the view is returned to the stage.
        /// </summary>
        private ActionInterval FlyWithPath(BezierSplineCubic path, Node target, ref GemView gemView, Gem gem, float time, string spawnGemKey = null, bool perform = false, Match match = null, Vector3 targetPositionCorrection = new Vector3())
        {
            // For example, time 1.0 gives explodeTime 0.98 and afterFlyTime 0.975. Time 0.05 gives
            // 0.03 and a floor of 0.1.
            float explodeTime = Mathf.Max(0f, time - 0.02f);
            float afterFlyTime = Mathf.Max(0.1f, time - 0.025f);
            gemView.transform.parent = stage.gemsTopPanel3b;
            UITools.UpdateLayer(gemView.gameObject);
            NGUITools.MarkParentAsChanged(gemView.gameObject);

            if (!string.IsNullOrEmpty(spawnGemKey))
            {
                // When a spawn key is given, the flight uses a pooled instance of that prefab at
                // the old view's position. The caller's variable is replaced through ref.
                var oldGemView = gemView;
                var prefab = stage.prefabsList.GetObject(spawnGemKey);
                var obj = stage.pool.PopInstance(prefab, stage.gemsTopPanel3b.gameObject);
                UITools.UpdateLayer(obj.gameObject);
                gemView = obj.GetComponent<GemView>();
                gemView.prefabRef = oldGemView.prefabRef;
                obj.transform.localPosition = oldGemView.transform.localPosition;
            }

            var moveAction = BezierSplineLocalMoveCubic.Give(path, time);
            // C# anonymous methods cannot capture ref parameters, so the current view is copied
            // into a local for the callbacks.
            var animGemView = gemView;
            // On every step the anchor is held at z = −3 and the view at unit scale while the
            // spline moves it.
            var anim = UpdateValue.Give(0f, 1f, time, delegate(float timeRate)
			{
				Vector3 localPosition = animGemView.anchor.transform.localPosition;
				localPosition.z = -3f;
				animGemView.anchor.transform.localPosition = localPosition;
				animGemView.transform.localScale = Vector3.one;
            });
            var moveAndAnim = Simultaneity.Give(moveAction, anim);

            var rocketAnim = GetRocketTakeoffAnimation(moveAction, gemView);

            // Counts this flight toward the current batch. For example, AnimFish3x schedules
            // three, so only the third call to arrive destroys the collected matches.
            scheduledFishCalls++;
            Call call = Call.Give(delegate
            {
                if (this)
                {
                    executedFishCalls++;

                    // Only a fish that performs for a match collects follow-ups: the first
                    // unprocessed single-node next match on its target.
                    if (perform && match != null && match.nextMatches.Count > 0)
                    {
                        foreach (var nextMatch in match.nextMatches)
                        {
                            if (nextMatch.destroyProceeded == false && nextMatch.match.Count == 1)
                            {
                                if (nextMatch.match.Contains(target))
                                {
                                    currentFishMatches.Add(nextMatch);
                                    break;
                                }
                            }
                        }
                    }

                    // When every scheduled fish has reported back, the batch is destroyed and the
                    // counters reset. A fish started before the last call arrives makes the batch
                    // wait for it too.
                    if (executedFishCalls == scheduledFishCalls)
                    {
                        executedFishCalls = 0;
                        scheduledFishCalls = 0;
                        stage.stage.DestroyMatches(currentFishMatches);
                        currentFishMatches = new HashSet<Match>();
                    }
                    // Pairs with the increment below. Both counter updates sit inside the liveness
                    // check.
                    --stage.anim;
                }
            });
            
            var tmpGemView = gemView;
            System.Action destroyGem = () =>
            {
                if (stage)
                {
                    stage.PushGemBack(tmpGemView);
                }
            };
            
            var triggerAnimation = tmpGemView.GetComponent<RocketTriggerAnimation>();
            
            Call explodeCall = Call.Give(delegate
            {
                if (triggerAnimation)
                {
                    triggerAnimation.Play(stage, tmpGemView, gem, match, path.End + targetPositionCorrection, explodeTime);
                }
            });

            if (triggerAnimation)
            {
                triggerAnimation.rocketTarget = stage.GetNodeView(target).transform;
            }
            
            ++stage.anim;
           
            return Sequence.Give(rocketAnim, explodeCall, Simultaneity.Give(Sequence.Give(DelayTime.Give(afterFlyTime), call), Sequence.Give(moveAndAnim, 
                Call.Give(delegate
                    {
                        // If the trigger animation is still running, the view is returned to the
                        // stage only when that animation completes.
                        if (triggerAnimation)
                        {
                            if (triggerAnimation.IsAnimationCompleted())
                            {
                                destroyGem();
                            }
                            else
                            {
                                triggerAnimation.onAnimationCompleted += destroyGem;
                            }
                        }
                        else
                        {
                            destroyGem();
                        }

                        SoundManager.instance.PlaySound(SoundType.effect_rocket_explode);
                    }))));
        }

        /// <summary>
        /// Takeoff: starts the fly sound and, 0.1 s later, the engine particles. Over 0.8 s it
        /// rises half a tile while turning to the spline's starting angle plus one extra full turn.
        /// The view must have a RocketTriggerAnimation.
        /// </summary>
        private ActionInterval GetRocketTakeoffAnimation(BezierSplineLocalMoveCubic moveAction, GemView gemView)
        {
            var triggerAnimation = gemView.GetComponent<RocketTriggerAnimation>();
            var particles = triggerAnimation.engineParticles;

            float animLen = 0.8f;
            Call animPartiles = Call.Give(delegate
            {
                SoundManager.instance.PlaySound(SoundType.effect_rocket_fly);
                Delayed.Call(0.1f, particles.Play);
            });
            Call disableParticles = Call.Give(delegate
            {
            });
            var up = MoveLocalBy.Give(Vector3.up * stage.tileSize * 0.5f, animLen);

            var rotation = moveAction.GetStartingRotation();

            float ACut = rotation.eulerAngles.z;
            
            // The start angle is folded into (−180,180]. For example, 270° becomes −90° and gives
            // a spin of −450°. A view that starts unrotated ends facing the path after one full
            // turn in the same direction.
            if (ACut > 180f) ACut -= 360f;
            
            float mulRot = (ACut < 0 ? -1f : 1f);
            float addRot = 360f * mulRot;


            var Aprime = ACut + addRot;
            var spin = EaseSineInOut.Give(RotateBy.Give(new Vector3(0f, 0f, Aprime), animLen));

            var animUp = Simultaneity.Give(up, spin);

            return Sequence.Give(animPartiles, animUp, disableParticles);
        }

        /// <summary>
        /// Per-match sound and wave. A merge gives the collapse wave and the merge sound, a final
        /// balloon crash gives a burst, and anything else gives a combo sound 0.3 s later. Special
        /// swaps play nothing here.
        /// </summary>
        private void PlayEffectsOnMatch(Match match)
        {
            Match.DestroySource destroySource = match.source;
			bool swapSpecial = destroySource == Match.DestroySource.swapSpecial;
            if (swapSpecial)
            {
                return;
            }

            if (match.onMatchSpawned != null)
            {
                StageView.InstantiateWave(flexWaveCollapse, stage.GetNodeView(match.spawnCenter).transform.position);
                SoundManager.instance.PlaySound(SoundType.effect_merge);
            }
            else if (match.IsFinalCrash()) // balloons
            {
                SoundManager.instance.PlaySound(SoundType.effect_burst_single);
            }
            else
            {
                int combo = match.GetCombo();
                if (combo == 0) combo = (int) scoreCounter.C;

                // Assumes effect_combo_1 to effect_combo_7 are consecutive enum values. The combo
                // is clamped to that range, so with 7 sounds a combo of 9 plays effect_combo_7 and
                // a combo of 0 or less plays effect_combo_1.
                int comboMin = (int)SoundType.effect_combo_1;
                int comboMax = (int)SoundType.effect_combo_7;
                int comboLen = comboMax - comboMin + 1;

                combo = Mathf.Clamp(combo, 1, comboLen);

                SoundType type = (SoundType) (combo - 1 + comboMin);
                SoundManager.instance.PlaySoundAfterDelay(0.3f, type);
            }
        }


        void PlayDiamondStarModeActions()
        {
            if (diamondStarMode)
            {
                SoundManager.instance.PlaySound(SoundType.effect_bomb);
                Evt.Dispatch("shakeCamera");
            }
        }

        /// <summary>
        /// Each ordinary gem destroyed by a match adds a single burst sound. Special gems add none
        /// here.
        /// </summary>
        private void PlayEffectsOnGemDestroy(Gem gem, Match match)
        {
            if (match != null && !gem.isSpecial)
            {
                SoundManager.instance.PlaySound(SoundType.effect_burst_single);
            }
        }
    }
}
