/*
 * Animates the exchange of two gems after the game logic reports a swap and its outcome. Play
 * reads the swap and the outcome action and picks one path: forward a tap, bounce the gems back,
 * hand a special-gem pair to a configured combo animation, run the staged boost swap, or run a
 * plain swap. While they move, gem views are reparented onto the stage's top panels so they draw
 * above the board, then returned to the gems container. Once the chosen animation's time has
 * passed, the caller's callback gets 1; it gets 0 when the gem views are missing or the tap path
 * is taken. A per-view dictionary of glow actions is shared by the highlight methods and the boost
 * path, and lets a later call cancel a glow.
 */
using Garravel;
using System.Collections.Generic;
using UnityEngine;
using System;
using Bubble.Extensions.Mine;
using Bubble.Extensions.SpecialGems;
using Bubble.Extensions.Fish;

namespace Bubble
{
    /// <summary>
    /// Consumes a Swap result together with one of the outcome types in usedResultTypes, and drives
    /// tweens, pooled effects and sounds for it.
    /// </summary>
    public class SwapAnimator : ResultAnimator<Result.Swap>
    {

        /// <summary>
        /// Seconds for one leg of a plain or fake swap; the plain swap takes this long, and the
        /// fake swap takes twice this (0.4 s with the default) because its gems go out and come
        /// back.
        /// </summary>
        public float duration = 0.2f;
        /// <summary>
        /// Seconds for the final curved exchange in the boost swap, which runs after a 1 s staged
        /// build-up, so the boost callback fires at 1.6 s with the defaults.
        /// </summary>
        public float boostSwapDuration = 0.6f;
        /// <summary>
        /// Used as the rainbow stretch time, the rainbow fade-out time, the scale reset at boost
        /// start and the first boost delay.
        /// </summary>
        public const float durationOfRainbowExpand = 0.2f;
        /// <summary>
        /// Delay between the later boost stages; it is used twice, between the two rainbows and
        /// before the first gem plays its animation.
        /// </summary>
        public const float durationOfFirstGlowBeginning = 0.2f;
        /// <summary>
        /// Used as the last boost delay, as the half-period of rainbow vibration, and as the lowest
        /// alpha of the pulsing highlight glow.
        /// </summary>
        public const float durationOfSecondGlowBeginning = 0.4f;
        /// <summary>
        /// Starting X scale of a boost rainbow and the upper end of its uniform vibration scale.
        /// </summary>
        public const float rainbowScaleXFrom = 0.6f;
        /// <summary>
        /// Lower end of rainbow vibration, and also a time fraction: duration * 0.3 gives 0.06 s
        /// squash steps in the plain and fake swaps.
        /// </summary>
        public const float rainbowScaleXTo = 0.3f;

        /// <summary>
        /// Divisor that turns the distance between two gems into the rainbow's Y scale: a 150-unit
        /// gap gives 1, a 75-unit gap gives 0.5.
        /// </summary>
        public float rainbowLength = 150f;

        /// <summary>
        /// Fallback combo animation for any special pair that no dedicated branch in SwapGems
        /// handles, such as two bombs.
        /// </summary>
        public SwapSpecialAnimation specialAnimation;

        /// <summary>
        /// Each of these components plays one mixed special pair; SwapGems sets its isNotImportant
        /// predicate and position just before Play.
        /// </summary>
        public SwapSpecialAnimationMulti bombAndLineAnimation;
        public SwapSpecialAnimationMulti bombAndFishAnimation;
        public SwapSpecialAnimationMulti lineAndFishAnimation;
        public SwapSpecialAnimationMulti prismAndSomething;

        /// <summary>
        /// Takes the node views themselves rather than gem views, unlike the other combo
        /// animations.
        /// </summary>
        public SwapTwoFishes twoFishesAnimation;
        public SwapSpecialAnimation twoLinesAnimation;
        public SwapSpecialAnimationMulti twoPrismsAnimation;
        /// <summary>
        /// Searched in Start for a child named SwapPrismPlusPrism when twoPrismsAnimation is left
        /// unassigned.
        /// </summary>
        public GameObject twoPrismsAnimationContainer;

        public AnimationClip boostSwapAnimation;
        public GameObject boostSwapRainbow;
        public GameObject boostGlow;


        /// <summary>
        /// Outcome types this animator takes along with the Swap; Play expects actions[1] to be one
        /// of them.
        /// </summary>
        HashSet<Type> _types = new HashSet<Type>() { typeof(Result.SwapNotAvailable), typeof(Result.MatchNotFound), typeof(Result.MatchFound) };
        /// <summary>
        /// Glow actions per node view; a view's list is made once and reused, and entries are never
        /// removed, so repeated highlights of one view share a list.
        /// </summary>
        Dictionary<NodeView, List<ActionHolder>> highlightActions = new Dictionary<NodeView, List<ActionHolder>>();

        protected override HashSet<Type> usedResultTypes
        {
            get { return _types; }
        }

        /// <summary>
        /// Fills twoPrismsAnimation from the container only when no reference was assigned, so an
        /// assigned one wins.
        /// </summary>
        void Start()
        {
            if (twoPrismsAnimation == null)
            {
                twoPrismsAnimation = twoPrismsAnimationContainer.FindGameObjectWithNameInChilds("SwapPrismPlusPrism").GetComponent<SwapSpecialAnimationMulti>();
            }
        }

        /// <summary>
        /// actions[0] must be the Swap and actions[1] its outcome; the five branches split on
        /// outcome type and its force flag, and if none matches, onFinish is not called.
        /// </summary>
        protected override void Play(List<Result.ResultAction> actions, EvtDelegate<int> onFinish)
        {
            Result.Swap action = actions[0] as Result.Swap;
            Result.ResultAction match = actions[1];
            Result.SwapNotAvailable swapNotAvailable = match as Result.SwapNotAvailable;
            Result.MatchNotFound matchNotFound = match as Result.MatchNotFound;
            Result.MatchFound matchFound = match as Result.MatchFound;
            // A refused swap that is not forced just passes a click on the second node to the
            // click detector, so the tap acts like a plain selection, and finishes with 0.
            if (swapNotAvailable != null && !swapNotAvailable.force)
            {
                stage.clickDetector.OnNodeClick(stage.GetNodeView(action.node2));
                onFinish(0);
            }
            else if (matchNotFound != null && !matchNotFound.force)
            {
                // No match and not forced: the gems bounce toward each other and back, and the
                // board keeps its gems.
                SwapGemsFake(stage.GetNodeView(action.node1), stage.GetNodeView(action.node2), onFinish);
            }
            else if (matchFound != null)
            {
                // A real match uses the Swap's nodes and passes the match on so SwapGems can pick
                // a combo animation.
                SwapGems(stage.GetNodeView(action.node1), stage.GetNodeView(action.node2), onFinish, matchFound.match);
            }
            else if (swapNotAvailable != null && swapNotAvailable.force)
            {
                // Forced outcomes take their nodes from the outcome action and set boost, which
                // leads to the staged boost swap since match is null.
                SwapGems(stage.GetNodeView(swapNotAvailable.node1), stage.GetNodeView(swapNotAvailable.node2), onFinish, null, true);
            }
            else if (matchNotFound != null && matchNotFound.force)
            {
                SwapGems(stage.GetNodeView(matchNotFound.node1), stage.GetNodeView(matchNotFound.node2), onFinish, null, true);
            }
        }

        /// <summary>
        /// Bounces both gems past each other's place and back without calling NodeView.Swap, so the
        /// node-to-gem link stays as it was.
        /// </summary>
        private void SwapGemsFake (NodeView view1, NodeView view2, EvtDelegate<int> callback)
        {

			// With a missing view the method returns without ever calling the callback.
			if(view1 == null || view2 == null) return;
            // Stops tweens still running on either view so the new ones start from where the views
            // are now.
            view1.CancelTween();
            view2.CancelTween();
			if(view1.gemView && view2.gemView)
			{
				
			    // move is the gap from view1 to view2 in the shared local frame; move2 points back
			    // from view2 to view1.
			    Vector3 move = view2.transform.localPosition - view1.transform.localPosition;
			    Vector3 move2 = -move;
			    // view2's gem goes to gemsTopPanel2 if it is a mine, otherwise to gemsTopPanel,
			    // and view1's gem goes to whichever panel view2's did not, so the two gems are
			    // always on different panels; the layer update and NGUI parent-change notice make
			    // the widgets join their new panel.
			    view2.gemView.transform.parent = view2.gemView.gem.GetIsMine() ? stage.gemsTopPanel2 : stage.gemsTopPanel; UITools.UpdateLayer(view2.gemView.gameObject); NGUITools.MarkParentAsChanged(view2.gemView.gameObject);
			    view1.gemView.transform.parent = view2.gemView.transform.parent == stage.gemsTopPanel2 ? stage.gemsTopPanel : stage.gemsTopPanel2; UITools.UpdateLayer(view1.gemView.gameObject); NGUITools.MarkParentAsChanged(view1.gemView.gameObject);

			    // Queued at the end of each gem's sequence to put the gem back into the board
			    // container once it has landed.
			    Call callView1ToGemsContainer = Call.Give(() => { view1.gemView.transform.parent = stage.gemsContainer.transform; UITools.UpdateLayer(view1.gemView.gameObject); NGUITools.MarkParentAsChanged(view1.gemView.gameObject); });
			    Call callView2ToGemsContainer = Call.Give(() => { view2.gemView.transform.parent = stage.gemsContainer.transform; UITools.UpdateLayer(view2.gemView.gameObject); NGUITools.MarkParentAsChanged(view2.gemView.gameObject); });

			    // Each gem overshoots by 1.2 times the gap, then returns: for a gap of (100,0),
			    // view1's gem goes to +120 and back in 0.2 s each way.
			    var moveForwardView1 = MoveLocalTo.Give(view1.transform.localPosition + move * 1.2f, duration);
			    var moveBackView1 = MoveLocalTo.Give(view1.transform.localPosition, duration);
			    // With duration 0.2, view1's scale steps take 0.06 + 0.14 + 0.1 + 0.1 = 0.4 s, the
			    // same as the move, so squash and motion end together.
			    var scaleForwardView1 = ScaleTo.Give(new Vector3(1.4f, 1.15f, 1f), duration * rainbowScaleXTo);
			    var scaleForwardView1_1 = ScaleTo.Give(new Vector3(0.85f, 1.85f, 1f), duration * 0.7f);
			    var scaleBackView1 = ScaleTo.Give(new Vector3(1.4f, 1.15f, 1f), duration * 0.5f);
			    var scaleBackView1_1 = ScaleTo.Give(new Vector3(1f, 1f, 1f), duration * 0.5f);
			    var seqView1Move = Sequence.Give(moveForwardView1, moveBackView1);
			    var seqView1Scale = Sequence.Give(scaleForwardView1, scaleForwardView1_1, scaleBackView1, scaleBackView1_1);
			    // Move and scale run side by side, and only then does the Call return the gem to
			    // the container.
			    var simView1 = Simultaneity.Give(seqView1Move, seqView1Scale);
			    Sequence seqView1 = Sequence.Give(simView1, callView1ToGemsContainer);

			    seqView1.Start(view1.gemView.gameObject);

			    var moveForwardView2 = MoveLocalTo.Give(view2.transform.localPosition + move2 * 1.2f, duration);
			    var moveBackView2 = MoveLocalTo.Give(view2.transform.localPosition, duration);
			    // view2's squash steps take 0.14 + 0.06 + 0.14 + 0.06 = 0.4 s, also matching its
			    // two 0.2 s moves.
			    var scaleForwardView2 = ScaleTo.Give(new Vector3(0.9f, 0.8f, 1f), duration * 0.7f);
			    var scaleBackView2 = ScaleTo.Give(new Vector3(0.9f, 1.15f, 1f), duration * rainbowScaleXTo);
			    var scaleForwardView2_1 = ScaleTo.Give(new Vector3(0.9f, 0.8f, 1f), duration * 0.7f);
			    var scaleBackView2_1 = ScaleTo.Give(new Vector3(1f, 1f, 1f), duration * rainbowScaleXTo);
			    var seqView2Move = Sequence.Give(moveForwardView2, moveBackView2);
			    var seqView2Scale = Sequence.Give(scaleForwardView2, scaleBackView2, scaleForwardView2_1, scaleBackView2_1);
			    var simView2 = Simultaneity.Give(seqView2Move, seqView2Scale);
			    Sequence seqView2 = Sequence.Give(simView2, callView2ToGemsContainer);

			    seqView2.Start(view2.gemView.gameObject);

			    // Reports 1 once both 0.2 s legs have passed, when the gems are back in place.
			    Delayed.Call(duration * 2f, () => { callback(1); });

			    MonoSingleton<SoundManager>.instance.PlaySoundAfterDelay(0.05f, SoundType.effect_swap_gems_fake);
			}
			else
			{
				// With no gem on one side the callback still goes through Delayed.Call, with zero
				// delay, instead of being called inline.
				Delayed.Call(0f, () => { callback(0); });
			}
        }

        /// <summary>
        /// Chooses the swap animation; special combos are used only when the match came from a
        /// special swap whose first node is view1's node, and otherwise the boost flag chooses the
        /// boost or plain swap.
        /// </summary>
        private void SwapGems(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match, bool boost = false)
        {

			if(view1 == null || view2 == null) return;
            view1.CancelTween();
            view2.CancelTween();
			if(view1.gemView && view2.gemView)
			{
                if (match != null && match.source == Match.DestroySource.swapSpecial && match.swap1 == view1.node)
                {
                    Gem view1gem = view1.gemView.gem, view2gem = view2.gemView.gem;
                    // The order of tests matters: mixed pairs are checked before same pairs, and a
                    // prism with any non-prism wins over the line test, so prism plus line goes to
                    // SwapGemsPrismAndSomething.
                    if (view1.gemView.gem.GetIsBomb() && view2.gemView.gem.GetIsLineDestroyer() || view1.gemView.gem.GetIsLineDestroyer() && view2.gemView.gem.GetIsBomb())
                    {
                        SwapGemsBombAndLine(view1, view2, callback, match);
                    }
                    else if (view1.gemView.gem.GetIsFish() && view2.gemView.gem.GetIsFish())
                    {
                        SwapTwoFishes(view1, view2, callback, match);
                    }
                    else if (view1.gemView.gem.GetIsBomb() && view2.gemView.gem.GetIsFish() || view1.gemView.gem.GetIsFish() && view2.gemView.gem.GetIsBomb())
                    {
                        SwapGemsBombAndFish(view1, view2, callback, match);
                    }
                    else if (view1.gemView.gem.GetIsLineDestroyer() && view2.gemView.gem.GetIsFish() || view1.gemView.gem.GetIsFish() && view2.gemView.gem.GetIsLineDestroyer())
                    {
                        SwapGemsLineAndFish(view1, view2, callback, match);
                    }
                    else if (view1.gemView.gem.GetIsPrism() && !view2.gemView.gem.GetIsPrism() || view2.gemView.gem.GetIsPrism() && !view1.gemView.gem.GetIsPrism())
                    {
                        SwapGemsPrismAndSomething(view1, view2, callback, match);
                    }
                    else if (view1gem.GetIsLineDestroyer() && view2gem.GetIsLineDestroyer())
                    {
                        SwapTwoLines(view1, view2, callback, match);
                    }
                    else if (view1gem.GetIsPrism() && view2gem.GetIsPrism())
                    {
                        SwapTwoPrisms(view1, view2, callback, match);
                    }
                    else
                    {
                        // Reached by pairs no branch above covers; two bombs, for example, fail
                        // every test and end here.
                        SwapGemsSpecial(view1, view2, callback, match);
                    }
                }
                else
                {
                    if (boost)
                    {
                        SwapGemsBoost(view1, view2, callback, match);
                    }
                    else
                    {
                        SwapGemsNormal(view1, view2, callback, match);
                    }
                }
			}
			else
			{
				// Same deferred 0 result as the fake swap when a gem view is missing.
				Delayed.Call(0f, () => { callback(0); });
			}
        }

        /// <summary>
        /// Moves each gem onto the other's place in duration seconds, with a short squash, then
        /// exchanges the gems on the node views.
        /// </summary>
        private void SwapGemsNormal(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match)
        {
            Vector3 move = view2.transform.localPosition - view1.transform.localPosition;
            Vector3 move2 = -move;
            view2.gemView.transform.parent = view2.gemView.gem.GetIsMine() ? stage.gemsTopPanel2 : stage.gemsTopPanel; UITools.UpdateLayer(view2.gemView.gameObject); NGUITools.MarkParentAsChanged(view2.gemView.gameObject);
            view1.gemView.transform.parent = view2.gemView.transform.parent == stage.gemsTopPanel2 ? stage.gemsTopPanel : stage.gemsTopPanel2; UITools.UpdateLayer(view1.gemView.gameObject); NGUITools.MarkParentAsChanged(view1.gemView.gameObject);

            Call callView1ToGemsContainer = Call.Give(() => { view1.gemView.transform.parent = stage.gemsContainer.transform; UITools.UpdateLayer(view1.gemView.gameObject); NGUITools.MarkParentAsChanged(view1.gemView.gameObject); });
            Call callView2ToGemsContainer = Call.Give(() => { view2.gemView.transform.parent = stage.gemsContainer.transform; UITools.UpdateLayer(view2.gemView.gameObject); NGUITools.MarkParentAsChanged(view2.gemView.gameObject); });
            
            // Unlike the fake swap the move is the full gap, so for a gap of (100,0) view1's gem
            // ends at +100.
            var moveForwardView1 = MoveLocalTo.Give(view1.transform.localPosition + move, duration);
			// view1's gem stretches to 1.5 x 1.15 for 0.06 s and eases back for 0.14 s, 0.2 s in
			// all, matching the move.
			var scaleRainbowView1 = ScaleTo.Give(new Vector3(1.5f, 1.15f, 1), duration * rainbowScaleXTo);
			var normalRainbowView1 = ScaleTo.Give(new Vector3(1f, 1f, 1f), duration * 0.7f);
			var seqRainbowView1 = Sequence.Give(scaleRainbowView1, normalRainbowView1);
			var simView1 = Simultaneity.Give(moveForwardView1, seqRainbowView1);
            Sequence seqView1 = Sequence.Give(simView1, callView1ToGemsContainer);

            seqView1.Start(view1.gemView.gameObject);

            var moveForwardView2 = MoveLocalTo.Give(view2.transform.localPosition + move2, duration);
			var scaleRainbowView2 = ScaleTo.Give(new Vector3(0.9f, 0.85f, 1), duration * 0.7f);
			var normalRainbowView2 = ScaleTo.Give(new Vector3(1f, 1f, 1f), duration * rainbowScaleXTo);
			var seqRainbowView2 = Sequence.Give(scaleRainbowView2, normalRainbowView2);
			var simView2 = Simultaneity.Give(moveForwardView2, seqRainbowView2);
            Sequence seqView2 = Sequence.Give(simView2, callView2ToGemsContainer);

            seqView2.Start(view2.gemView.gameObject);
            // Swap runs after both tweens start; their targets were already fixed above, so
            // changing which gem each view holds does not change the motion.
            view1.Swap(view2);

            // The callback waits the full move time so the next step sees gems at rest.
            Delayed.Call(duration, () => { callback(1); });

            MonoSingleton<SoundManager>.instance.PlaySoundAfterDelay(0.05f, SoundType.effect_swap_gems);
        }

        /// <summary>
        /// Plays the general combo animation at view1's place and waits for whatever length it
        /// returns; the local duration hides the field of the same name.
        /// </summary>
        private void SwapGemsSpecial(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match = null)
        {
            specialAnimation.transform.localPosition = view1.transform.localPosition;
            float duration = specialAnimation.Play(view1.gemView, view2.gemView, match);
            view1.Swap(view2);
            Delayed.Call(duration, () =>
            {
                callback(1);
            });
        }

        private void SwapGemsLineAndFish(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match = null)
        {
            // Exactly one gem is a fish on this path, so the other view holds the line gem.
            GemView gemViewFish = view1.gemView.gem.GetIsFish() ? view1.gemView : view2.gemView;
            GemView gemViewOther = gemViewFish == view1.gemView ? view2.gemView : view1.gemView;

            // The line direction comes from grid positions: nodes (3,5) and (4,5) give a
            // difference of (-1,0), so |x| > |y| and the line is set horizontal; a vertical
            // neighbour gives lineV.
            Vector2i positionDifference = view1.node.position - view2.node.position;
            bool directionIsHorizontal = Math.Abs(positionDifference.x) > Math.Abs(positionDifference.y);

            // Marks the line gem for the combo animation through its isNotImportant predicate.
            lineAndFishAnimation.isNotImportant =
            (gem) =>
            {
                return gem.GetIsLineDestroyer();
            };

            // Places the effect at the fish's node: when view1 holds the line, the fish is at
            // view2.
            lineAndFishAnimation.transform.localPosition = view1.gemView.gem.GetIsLineDestroyer() ? view2.transform.localPosition : view1.transform.localPosition;

            Gem otherGem = gemViewOther.gem;
            // The line direction is written to the gem before the animation starts, so the fish
            // conversion in the callback sees the new direction.
            otherGem.SetLineDirection(directionIsHorizontal ? Match.DestroyType.lineH : Match.DestroyType.lineV);
            // The callback passed to Play turns the fish into a special fish that carries the
            // other gem.
            float duration = lineAndFishAnimation.Play(stage, view1.gemView, view2.gemView, match, () =>
            {
                FishView fishView = gemViewFish.GetComponent<FishView>();
                fishView.SwapToSpecialFish(otherGem, gemViewOther);
            }, true);
            
            view1.Swap(view2);

            Delayed.Call(duration, () =>
            {
                callback(1);
            });
        }

        /// <summary>
        /// Stops prism particles, plays the prism combo at the prism's node, then spins and grows
        /// the prism gem's anchor.
        /// </summary>
        private void SwapGemsPrismAndSomething(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match = null)
        {
            // Both sides are tested separately, though on this path only one gem is a prism.
            if (view1.gemView.gem.GetIsPrism())
            {
                PlayParticles pp = view1.gemView.GetComponent<PlayParticles>();
                if (pp)
                {
                    pp.StopParticleSystems();
                }
            }

            if (view2.gemView.gem.GetIsPrism())
            {
                PlayParticles pp = view2.gemView.GetComponent<PlayParticles>();
                if (pp)
                {
                    pp.StopParticleSystems();
                }
            }

            // The predicate marks every non-prism gem for the combo animation.
            prismAndSomething.isNotImportant = (gem) =>
            {
                return !gem.GetIsPrism();
            };

            // When view1 is not the prism the effect goes to view2's place, so it always sits on
            // the prism's node.
            prismAndSomething.transform.localPosition = !view1.gemView.gem.GetIsPrism() ? view2.transform.localPosition : view1.transform.localPosition;

            float duration = prismAndSomething.Play(stage, view1.gemView, view2.gemView, match, null);

            view1.Swap(view2);

            Delayed.Call(duration, () =>
            {
                callback(1);
            });

            // Picks whichever view now holds the prism, which still finds it after Swap has
            // changed the gem views, since exactly one gem is a prism.
            GemView gemView = view1.gemView.gem.GetIsPrism() ? view1.gemView : view2.gemView;
            GameObject anchor = gemView.anchor;
            // Ten turns of 360 degrees at 0.2 s each spin the anchor for 2 s; the scale to 1.6
            // takes 2 * 0.33 = 0.66 s, both eased.
            float f = 0.2f;
            int times = 10;
            ActionInterval rot = EaseSine01Concave.Give(RotateBy.Give(new Vector3(0, 0, 360 * times), f * times));
            rot.Start(anchor);
            ActionInterval scale = EaseSine01Concave.Give(ScaleTo.Give(Vector3.one * 1.6f, f * times * 0.33f));
            scale.Start(anchor);
        }

        private void SwapGemsBombAndFish(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match = null)
        {
            // The fish and the bomb are found the same way as in the line-and-fish case.
            GemView gemViewFish = view1.gemView.gem.GetIsFish() ? view1.gemView : view2.gemView;
            GemView gemViewOther = gemViewFish == view1.gemView ? view2.gemView : view1.gemView;

            bombAndFishAnimation.isNotImportant =
            (gem) =>
            {
                return gem.GetIsBomb();
            };

            // When view1 holds the bomb the effect sits at view2, so it is always placed on the
            // fish.
            bombAndFishAnimation.transform.localPosition = view1.gemView.gem.GetIsBomb() ? view2.transform.localPosition : view1.transform.localPosition;

            Gem otherGem = gemViewOther.gem;
            // The fish becomes a special fish carrying the bomb gem once the animation calls back.
            float duration = bombAndFishAnimation.Play(stage, view1.gemView, view2.gemView, match, () =>
            {
                FishView fishView = gemViewFish.GetComponent<FishView>();
                fishView.SwapToSpecialFish(otherGem, gemViewOther);
            }, false);
            view1.Swap(view2);

            Delayed.Call(duration, () =>
            {
                callback(1);
            });
        }

        /// <summary>
        /// The bomb is marked unimportant, and the effect is placed on the line gem's node.
        /// </summary>
        private void SwapGemsBombAndLine(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match = null)
        {
            bombAndLineAnimation.isNotImportant =
            (gem) =>
            {
                return gem.GetIsBomb();
            };

            bombAndLineAnimation.transform.localPosition = view1.gemView.gem.GetIsBomb() ? view2.transform.localPosition : view1.transform.localPosition;

            float duration = bombAndLineAnimation.Play(stage, view1.gemView, view2.gemView, match, null, true);
            view1.Swap(view2);

            Delayed.Call(duration, () =>
            {
                callback(1);
            });
        }

        /// <summary>
        /// Stops both prisms' particles, then plays the two-prism animation from the left or lower
        /// prism.
        /// </summary>
        private void SwapTwoPrisms(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match = null)
        {
            PlayParticles pp = view1.gemView.GetComponent<PlayParticles>();
            if (pp)
            {
                pp.StopParticleSystems();
            }

            pp = view2.gemView.GetComponent<PlayParticles>();
            if (pp)
            {
                pp.StopParticleSystems();
            }

            // Only view1's gem is marked unimportant here, compared by reference.
            twoPrismsAnimation.isNotImportant =
            (gem) =>
            {
                return gem == view1.gemView.gem;
            };

            Vector2i view1Position = view1.node.position;
            Vector2i view2Position = view2.node.position;

            // If the x values differ the prisms sit side by side and the left one is chosen;
            // otherwise the one with smaller y: (2,4) and (3,4) choose x = 2, while (5,1) and
            // (5,2) choose y = 1.
            int horizontalDifference = Mathf.Abs(view1Position.x - view2Position.x);

            twoPrismsAnimation.transform.localPosition = ((horizontalDifference > 0) ? ((view1Position.x < view2Position.x) ? view1 : view2) : (view1Position.y < view2Position.y ? view1 : view2)).transform.localPosition;

            float duration = twoPrismsAnimation.Play(stage, view1.gemView, view2.gemView, match, null);
            view1.Swap(view2);

            Delayed.Call(duration, () =>
            {
                callback(1);
            });
        }

        private void SwapTwoFishes(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match = null)
        {
            // Gets the node views rather than gem views and returns its own length, which sets the
            // callback delay.
            float duration = twoFishesAnimation.Play(view1, view2, match);
            view1.Swap(view2);
            Delayed.Call(duration, () =>
            {
                callback(1);
            });
        }

        private void SwapTwoLines(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match = null)
        {
            // Anchored at view1's place whatever the direction of the swap.
            twoLinesAnimation.transform.localPosition = view1.transform.localPosition;
            float duration = twoLinesAnimation.Play(view1.gemView, view2.gemView, match);
            view1.Swap(view2);

            Delayed.Call(duration, () =>
            {
                callback(1);
            });
        }

        /// <summary>
        /// Public entry that always restores the gem to the board container when the glow is
        /// cancelled.
        /// </summary>
        public void HighLightGem(NodeView view)
        {
            HighLightGemPrivate(view);
        }

        /// <summary>
        /// Pulses a pooled glow on the view and lifts its gem to the top panel; both actions are
        /// kept in the view's list so UnHighlightGem can cancel them.
        /// </summary>
        private void HighLightGemPrivate(NodeView view, bool dontChangeParentOnCancell = false)
        {
            List<ActionHolder> actions = null;
            if (!highlightActions.ContainsKey(view))
            {
                highlightActions.Add(view, actions = new List<ActionHolder>(2));
            }
			else {
				actions = highlightActions[view];
			}
            // Each call takes a new glow from the pool, so highlighting a view twice without
            // cancelling shows two glows.
            GameObject gemGlow = GemExplosionsFacade.instance.gems_1_pool.PopInstance(boostGlow, GemExplosionsFacade.instance.gems_1_pool.gameObject);
            gemGlow.transform.position = view.transform.position;
            UIWidget glowWidget = gemGlow.GetComponent<UIWidget>();
            glowWidget.alpha = 0;
            float time = 1f;
            GemView gemView = view.gemView;
			gemView.transform.parent = stage.gemsTopPanel; UITools.UpdateLayer(gemView.gameObject); NGUITools.MarkParentAsChanged(gemView.gameObject);

            // The glow fades between alpha 0.4 and 1 and its scale pulses between 1.3 and 1, each
            // leg 1 s, repeating until cancelled.
            BaseAction glowAction = RepeatForever.Give (Sequence.Give (FadeUIWidgetTo.Give (durationOfSecondGlowBeginning, time), FadeUIWidgetTo.Give (1f, time)));
            BaseAction glowScaleAction = RepeatForever.Give (Sequence.Give (ScaleTo.Give (Vector3.one*1.3f, time), ScaleTo.Give (Vector3.one*1f, time)));
            
            // Only the scale action's abort frees the glow back to the pool and, unless told not
            // to, puts the gem back in the container; the boost swap sets the flag because it
            // reparents the gems itself after its exchange.
            glowScaleAction.onAbort += () => {
				if(!dontChangeParentOnCancell) {
                	gemView.transform.parent = stage.gemsContainer.transform; UITools.UpdateLayer(gemView.gameObject); NGUITools.MarkParentAsChanged(gemView.gameObject);
				}
				GemExplosionsFacade.instance.gems_1_pool.PushInstance(boostGlow, gemGlow);
            };

            actions.StartAction(glowAction, gemGlow);
            actions.StartAction(glowScaleAction, gemGlow);
        }

        /// <summary>
        /// Cancels every glow action stored for the view; a view that was never highlighted is
        /// ignored.
        /// </summary>
        public void UnHighlightGem(NodeView view)
        {
            if (highlightActions.ContainsKey(view))
            {
                highlightActions[view].CancelAllActions();
            }
        }

        /// <summary>
        /// Builds the boost swap in timed stages: after 0.2, 0.4, 0.6 and 1.0 s with the default
        /// delays, then the curved exchange over boostSwapDuration, so the callback fires at 1.6 s.
        /// </summary>
        private void SwapGemsBoost(NodeView view1, NodeView view2, EvtDelegate<int> callback, Match match)
        {
            GemView gemView1 = view1.gemView;
            GemView gemView2 = view2.gemView;
            GameObject go1 = gemView1.gameObject;
            GameObject go2 = gemView2.gameObject;

            // Resets both gems to unit scale over the rainbow expand time, from whatever scale
            // they had.
            ScaleTo.Give(Vector3.one, durationOfRainbowExpand).Start(go1);
            ScaleTo.Give(Vector3.one, durationOfRainbowExpand).Start(go2);

            GemExplosionsFacade.instance.TintBackground();
            MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_shuffle);

            // Cleanup steps gathered as the stages run and all executed once, just before the gems
            // move.
            List<System.Action> beforeSwap = new List<System.Action>();
            HighLightGemPrivate(view1, true);

            beforeSwap.Add(() =>
            {
                UnHighlightGem(view1);
            });

            // The first rainbow starts at gem 1, is turned toward gem 2 and begins as a thin
            // sliver of scale (0.6, 0.01).
            GameObject rainbowGo = GemExplosionsFacade.instance.gems_1_pool.PopInstance(boostSwapRainbow, GemExplosionsFacade.instance.gems_1_pool.gameObject);
            rainbowGo.GetComponent<UIWidget>().alpha = 1;
            rainbowGo.transform.position = go1.transform.position;
            Vector3 direction = go2.transform.localPosition - go1.transform.localPosition;
            rainbowGo.transform.localRotation = Quaternion.Euler(0, 0, Vector3Extensions.Angle2(direction));
            rainbowGo.transform.localScale = new Vector3(rainbowScaleXFrom, 0.01f, 1);

            // Stretches the rainbow so its Y scale is distance over rainbowLength, for example 100
            // / 150 = 0.67, while it slides to the midpoint of the two gems.
            EaseSineInOut.Give(ScaleTo.Give(new Vector3(1f, direction.magnitude / rainbowLength, 1), durationOfRainbowExpand, false, false, true, false)).Start(rainbowGo);
            EaseSineInOut.Give(MoveLocalTo.Give((go2.transform.localPosition + go1.transform.localPosition) * 0.5f, durationOfRainbowExpand, false)).Start(rainbowGo);

            float vibrateTime = durationOfSecondGlowBeginning;
            // Vibrates the rainbow toward scale 0.3 and back toward 0.6, 0.4 s each way, repeated
            // ten times.
            Repeat.Give(Sequence.Give(EaseSineInOut.Give(ScaleTo.Give(Vector3.one * rainbowScaleXTo, vibrateTime, false, true, false, false)), EaseSineInOut.Give(ScaleTo.Give(Vector3.one * rainbowScaleXFrom, vibrateTime, false, true, false, false))), Mathf.CeilToInt(10f)).Start(rainbowGo);

            // The rainbow fades over 0.2 s before being pushed back to the pool, so it is not cut
            // off at once.
            beforeSwap.Add(() =>
            {
                Sequence.Give(FadeUIWidgetTo.Give(0, durationOfRainbowExpand), Call.Give(() =>
                {
                    GemExplosionsFacade.instance.gems_1_pool.PushInstance(boostSwapRainbow, rainbowGo);
                })).Start(rainbowGo);
            });

            // At 0.2 s, gem 2 plays the boost clip and gets its own glow.
            Delayed.Call(durationOfRainbowExpand, () =>
            {
                go2.GetComponent<Animation>().Play(boostSwapAnimation.name);
                HighLightGemPrivate(view2, true);

                beforeSwap.Add(() =>
                {
                    UnHighlightGem(view2);
                });

                // At 0.4 s a second rainbow runs from gem 2 back toward gem 1; direction is the
                // variable the outer code set, reassigned here.
                Delayed.Call(durationOfFirstGlowBeginning, () =>
                {
                    GameObject secondRainbowGo = GemExplosionsFacade.instance.gems_1_pool.PopInstance(boostSwapRainbow, GemExplosionsFacade.instance.gems_1_pool.gameObject);
                    secondRainbowGo.GetComponent<UIWidget>().alpha = 1;
                    secondRainbowGo.transform.position = go2.transform.position;
                    direction = go1.transform.localPosition - go2.transform.localPosition;
                    secondRainbowGo.transform.localRotation = Quaternion.Euler(0, 0, Vector3Extensions.Angle2(direction));
                    secondRainbowGo.transform.localScale = new Vector3(rainbowScaleXFrom, 0.01f, 1);

                    EaseSineInOut.Give(ScaleTo.Give(new Vector3(1f, direction.magnitude / rainbowLength, 1), durationOfRainbowExpand, false, false, true, false)).Start(secondRainbowGo);
                    EaseSineInOut.Give(MoveLocalTo.Give((go2.transform.localPosition + go1.transform.localPosition) * 0.5f, durationOfRainbowExpand, false)).Start(secondRainbowGo);

                    vibrateTime = durationOfSecondGlowBeginning;
                    Repeat.Give(Sequence.Give(EaseSineInOut.Give(ScaleTo.Give(Vector3.one * rainbowScaleXTo, vibrateTime, false, true, false, false)), EaseSineInOut.Give(ScaleTo.Give(Vector3.one * rainbowScaleXFrom, vibrateTime, false, true, false, false))), Mathf.CeilToInt(10f)).Start(secondRainbowGo);
                    beforeSwap.Add(() =>
                    {
                        Sequence.Give(FadeUIWidgetTo.Give(0, durationOfRainbowExpand), Call.Give(() =>
                        {
                            GemExplosionsFacade.instance.gems_1_pool.PushInstance(boostSwapRainbow, secondRainbowGo);
                        })).Start(secondRainbowGo);
                    });

                    // At 0.6 s gem 1 plays the boost clip; its glow was started at the beginning.
                    Delayed.Call(durationOfFirstGlowBeginning, () =>
                    {
                        go1.GetComponent<Animation>().Play(boostSwapAnimation.name);

                        beforeSwap.Add(() =>
                        {
                            UnHighlightGem(view1);
                        });

                        // At 1.0 s the swap proper begins, but only if this component has not been
                        // destroyed during the delays, as Unity's overloaded null test reports.
                        Delayed.Call(durationOfSecondGlowBeginning, () =>
                        {
                            if(this != null)
                            {
                                GemExplosionsFacade.instance.UntintBackground();

                                // Runs the gathered cleanups first, so glows and rainbows are
                                // released before the gems leave their places.
                                beforeSwap.ExecuteAll();

                                float time = boostSwapDuration;
                                Transform t1 = view1.transform;
                                Transform t2 = view2.transform;
                                ActionInterval r1 = null, r2 = null;
                                Vector3 pos1 = t1.localPosition;
                                Vector3 pos2 = t2.localPosition;
                                Vector3 avgPos = (t1.position + t2.position) * 0.5f;
                                Vector3 avgPosLocal = (pos1 + pos2) * 0.5f;
                                // Each path goes from a gem's place, through a bent middle point,
                                // to the other gem's place, with the end point repeated.
                                Vector3[] path1 = { pos1, pos2, pos2 };
                                Vector3[] path2 = { pos2, pos1, pos1 };
                                // Turning both views 90 degrees about their midpoint gives a
                                // direction across the swap line; the bend point lies 20 units
                                // from the midpoint along it, and then the positions are set back.
                                // With the views at (0,0) and (100,0) and an unrotated parent, the
                                // bend points are (50,20) and (50,-20), so the gems arc past each
                                // other on opposite sides.
                                t1.RotateAround(avgPos, Vector3.forward, 90);
                                t2.RotateAround(avgPos, Vector3.forward, 90);
                                path1[1] = avgPosLocal + (avgPosLocal - t1.localPosition).normalized * 20f;
                                path2[1] = avgPosLocal + (avgPosLocal - t2.localPosition).normalized * 20f;
                                t1.localPosition = pos1;
                                t2.localPosition = pos2;

                                r1 = MoveLocalThroughPoints.Give(path1, time);
                                r2 = MoveLocalThroughPoints.Give(path2, time);

                                // After an exponential ease-out move, each gem goes back into the
                                // board container, checked again for a destroyed component.
                                Sequence seq1 = Sequence.Give(EaseExponentialOut.Give(r1), Call.Give(() =>
                                {
                                    if (this)
                                    {
                                        gemView1.transform.parent = stage.gemsContainer.transform; UITools.UpdateLayer(gemView1.gameObject); NGUITools.MarkParentAsChanged(go1);
                                    }
                                }));
                                Sequence seq2 = Sequence.Give(EaseExponentialOut.Give(r2), Call.Give(() =>
                                {
                                    if (this)
                                    {
                                        gemView2.transform.parent = stage.gemsContainer.transform; UITools.UpdateLayer(gemView2.gameObject); NGUITools.MarkParentAsChanged(go2);
                                    }
                                }));

                                seq1.Start(view1.gemView.gameObject);
                                seq2.Start(view2.gemView.gameObject);

                                // The node views exchange gems right after the moves start, as in
                                // the plain swap, and the callback waits the full exchange time.
                                view1.Swap(view2);
                                Delayed.Call(time, () =>
                                {
                                    callback(1);
                                });

                                MonoSingleton<SoundManager>.instance.PlaySoundAfterDelay(0.05f, SoundType.effect_swap_gems);
                            }
                        });
                    });

                });
            });
        }
    }
}
