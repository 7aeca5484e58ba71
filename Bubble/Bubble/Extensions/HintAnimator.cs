/*
 * Shows a hint for one available swap after the player has been idle. The latest move list arrives
 * through the "onMovesDetect" event, while touch lock/unlock and popup show/hide events decide
 * whether a delayed timer may run: once touch is unlocked and no popup is open, AnimHint fires
 * after waitDelay seconds. AnimHint ranks the moves with CompareMoves and GetBetterMatch, lifts
 * the gem to be moved onto a top panel, wiggles it toward its target and shows a frame between the
 * two cells. A lock, a popup or a fresh start aborts both the timer and the animation, and the
 * animation's abort handler puts the gem back.
 */
using System;
using System.Collections.Generic;
using static Bubble.Extensions.MovesDetector;
using Bubble.Extensions.UberGem;
using UnityEngine;
using Garravel;

namespace Bubble.Extensions {
	[RequireComponent(typeof(StageView))]
	public class HintAnimator : MonoBehaviour {
		public const string stopEvent = "stopHintEvent";

		public GameObject hintFrame;
		/// <summary>
		/// Seconds of idle time before the hint appears; it is private, so the inspector cannot
		/// change it.
		/// </summary>
		float waitDelay = 9f;
		/// <summary>
		/// Seconds for each half of one wiggle, forward and then back.
		/// </summary>
		public float duration = 0.3f;
		/// <summary>
		/// Fraction of the distance to the target cell that the gem travels on each wiggle.
		/// </summary>
		public float rate 	= 0.4f;
		public int amount 	= 3;
		public float delay 	= 2f;
		public Vector2 animScale = new Vector2(0.8f, 1.1f);

		BaseAction waitAction, hintAction;
		/// <summary>
		/// Tokens captured when each action starts; Abort is always called with the token of the
		/// matching action.
		/// </summary>
		ulong waitActionToken, hintActionToken;
		StageView stage;
		/// <summary>
		/// Starts true, so no hint is scheduled until a "touchUnlocked" event arrives.
		/// </summary>
		bool moveLocked = true;
		List<Move> moves;
		/// <summary>
		/// Raised by OnPopupShow and lowered by OnPopupHide; any value above zero blocks the timer.
		/// </summary>
		int popups;

		UISprite hintFrameSprite;
		Transform hintFrameTransform;
		Transform hintFrameParticles;

		void Awake() {
			stage = GetComponent<StageView>();
			hintFrame.SetActive(false);
			hintFrameTransform = hintFrame.transform;
			hintFrameSprite = hintFrame.GetComponent<UISprite>();
			// The particles child is looked up by name; AnimHint rescales it for each frame
			// orientation.
			hintFrameParticles = hintFrame.FindGameObjectWithNameInChilds("particles").transform;
		}

		void OnDestroy() {
			// Aborting here runs the onAbort handlers, so a lifted gem is returned to its
			// container.
			ResetActions();
		}

		#region Evt_register/unregister
		void OnEnable() {
			EvtBase<EvtDelegate<List<Move>, float>>.Register("onMovesDetect", OnMovesDetected);
			Evt.Register("touchLocked", OnTouchLocked);
			Evt.Register("touchUnlocked", OnTouchUnlocked);
			Evt.Register("match3PopupShow", OnPopupShow);
			Evt.Register("match3PopupHide", OnPopupHide);
			Evt.Register("startBalloonFrenzyFlow", OnPopupShow);
		}

		void OnDisable() {
			EvtBase<EvtDelegate<List<Move>, float>>.Unregister("onMovesDetect", OnMovesDetected);
			Evt.Unregister("touchLocked", OnTouchLocked);
			Evt.Unregister("touchUnlocked", OnTouchUnlocked);
			Evt.Unregister("match3PopupShow", OnPopupShow);
			Evt.Unregister("match3PopupHide", OnPopupHide);
			Evt.Unregister("startBalloonFrenzyFlow", OnPopupShow);
		}
		#endregion

		void OnMovesDetected(List<Move> moves, float computeDuration) {
			// A null list is stored as an empty one, so AnimHint shows nothing.
			this.moves = moves == null ? new List<Move>() : moves;
		}

		void OnTouchLocked() {
			moveLocked = true;
			ResetActions();
		}

		void OnTouchUnlocked() {
			moveLocked = false;
			TryStartWaitAction();
		}

		void OnPopupShow() {
			popups++;
			ResetActions();
		}

		void OnPopupHide() {
			popups--;
			TryStartWaitAction();
		}

		/// <summary>
		/// Resets first, so at most one timer and one hint exist at any time; it returns without
		/// scheduling while touch is locked or a popup is open.
		/// </summary>
		void TryStartWaitAction() {
			ResetActions();		

			if(moveLocked || popups > 0)
				return;

			waitAction = Delayed.Call(waitDelay, AnimHint);
			waitActionToken = waitAction.token;

			// Aborting the timer also clears any running hint and hides the frame.
			waitAction.onAbort = delegate {
				waitAction = null;
				ResetHintAction();
			};
		}
		void AnimHint() {
			// Delayed.Call may fire after this component is destroyed; Unity's overloaded null
			// check catches that case.
			if(this == null) return;
			waitAction = null;
			if(moves != null && moves.Count > 0) {
				// Sorts in place so that the best move comes first, because CompareMoves returns
				// -1 when its first argument is better.
				moves.Sort(CompareMoves);
				Move move = moves[0];

				//Move between node nodeFrom with match which not contains target node
				Node nodeFrom = null;
				Node nodeTarget = null;
				// The node that is not in the match slides into the other node's cell. If a match
				// contains node1, node2 moves onto node1. If no match contains either node,
				// nodeFrom stays null and no hint is shown.
				foreach (Match match in move.matches) {
					if(match.match.Contains(move.node1)) {
						nodeFrom = move.node2;
						nodeTarget = move.node1;
						break;
					}
					if(match.match.Contains(move.node2)) {
						nodeFrom = move.node1;
						nodeTarget = move.node2;
						break;
					}
				}
				if(nodeFrom != null) {
					NodeView nodeView = stage.viewByNode.ContainsKey(nodeFrom) ? 
						stage.viewByNode[nodeFrom] : null;
					if(nodeView != null) {
						GemView gemView = nodeView.gemView;
						if(gemView != null) {
							// Clears any earlier hint before reparenting, so that hint's abort
							// handler restores its own gem first.
							ResetHintAction();
							// Moving the gem under gemsTopPanel draws it above the board; the
							// layer updates and MarkParentAsChanged let NGUI rebuild for the new
							// parent.
							gemView.transform.parent = stage.gemsTopPanel;
							gemView.gameObject.UpdateLayer();
							gemView.anchor.UpdateLayer();
							NGUITools.MarkParentAsChanged(gemView.gameObject);
							Vector3 position1 = gemView.transform.localPosition;
							Vector3 position2 = stage.viewByNode[nodeTarget].transform.localPosition;
							Vector3 delta = position2 - position1;
							// Orientation follows the larger axis of the offset. For example,
							// delta (80, 5) is horizontal and gives a 76x42 frame.
							bool needHorizontalAnim = Mathf.Abs(delta.x) > Mathf.Abs(delta.y);
							if(needHorizontalAnim) {
								//1 x 3
								hintFrameSprite.width = 76;
								hintFrameSprite.height = 42;
								hintFrameParticles.localScale = new Vector3(63, 38);;
							} else {
								//3 x 1
								hintFrameSprite.width = 42;
								hintFrameSprite.height = 76;
								hintFrameParticles.localScale = new Vector3(38, 63);;
							}
							// The midpoint is treated as a point in the gem's new parent space and
							// mapped into the frame parent's space.
							Vector3 center = (position1 + position2) * 0.5f;
							// convert to hint frame's parent coordinates
							hintFrameTransform.localPosition	= 
								hintFrameTransform.parent.InverseTransformPoint(
									gemView.transform.parent.TransformPoint(center));

							// The wiggle runs on the anchor child, so it offsets from zero and
							// returns to zero without touching the gem's own position.
							GameObject obj = gemView.anchor;

							// With delta (80, 0) and rate 0.4, moveDelta is (32, 0), and
							// scaleDelta is (0.8, 1.1, 1), squashing along the motion.
							Vector3 moveDelta = delta * rate;
							Vector3 scaleDelta = Mathf.Abs(moveDelta.x) > Mathf.Abs(moveDelta.y) ? new Vector3(animScale.x, animScale.y, 1f) : new Vector3(animScale.y, animScale.x, 1f);
							ActionInterval moveForward = EaseSine01Concave.Give(MoveLocalTo.Give(moveDelta, duration));
							ActionInterval moveBackward = EaseSine01Convex.Give(MoveLocalTo.Give(Vector3.zero, duration));
							ActionInterval scaleForward = EaseSine01Concave.Give(ScaleTo.Give(scaleDelta, duration));
							ActionInterval scaleBackward = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one, duration));
							// One cycle is amount wiggles of 2*duration each, followed by delay.
							// With the defaults that is 3*0.6+2 = 3.8 s. Move and scale run side
							// by side, and the cycle repeats until it is aborted.
							Sequence moveAnimationAction = Sequence.Give(
								Repeat.Give(Sequence.Give(moveForward, moveBackward), amount),
							    DelayTime.Give(delay)
							);
							Sequence scaleAnimationAction = Sequence.Give(
								Repeat.Give(Sequence.Give(scaleForward, scaleBackward), amount),
								DelayTime.Give(delay)
							);
							hintAction = RepeatForever.Give(Simultaneity.Give(moveAnimationAction, scaleAnimationAction)); 
							hintActionToken = hintAction.token;
							// Eases the anchor back over 0.1 s, undoes the isAnimating increment
							// below and returns the gem to gemsContainer. The whole handler is
							// skipped once this component is destroyed.
							hintAction.onAbort = delegate {
								if(this) {
									hintAction = null;
									MoveLocalTo.Give(Vector3.zero, 0.1f).Start(obj);
									ScaleTo.Give(Vector3.one, 0.1f).Start(obj);
									if(gemView) { 
										gemView.isAnimating--;
										gemView.transform.parent = stage.gemsContainer.transform;
										gemView.gameObject.UpdateLayer();
										gemView.anchor.UpdateLayer();
										NGUITools.MarkParentAsChanged(gemView.gameObject);
									}
								}
							};
							gemView.isAnimating++;
							hintAction.Start(obj);
							hintFrame.SetActive(true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Compares the moves.
		/// </summary>
		/// <returns>-1 if move a is better</returns>
		/// <returns>1 if move b is better</returns>
		/// <returns>0 if equal</returns>
		int CompareMoves(Move a, Move b) {
			// Ranking order: a move that spawns a special gem wins, then a swap of two plain
			// specials, then the larger spawning match, then the higher average row, then a
			// swapSpecial source, then the larger match; if still tied, the moves compare equal.
			if(a == b) return 0;
			
			// Each move's best match is first chosen without move context; the two winners are
			// then compared with their moves.
			Match match1 = null, match2 = null;
			
			foreach (Match match in a.matches) {
				match1 = GetBetterMatch(match1, match);
			}
			
			foreach (Match match in b.matches) {
				match2 = GetBetterMatch(match2, match);
			}
			
			// A move without matches sorts after the other move.
			if(match1 == null) return 1;
			if(match2 == null) return -1;
			
			Match better = GetBetterMatch(match1, match2, a, b);
			// GetBetterMatch returns its first argument on a full tie, so when swapping the
			// arguments changes the winner's id, the moves are treated as equal.
			if(better.id != GetBetterMatch(match2, match1, b, a).id) return 0;
			return better.id == match1.id ? -1 : 1;
		}
		/// <summary>
		/// Compares the two matches.
		/// </summary>
		/// <returns>the better of the two matches</returns>
		Match GetBetterMatch(Match match1, Match match2, Move a = null, Move b = null) {
			if(match1 == null) return match2;
			if(match2 == null) return match1;

			bool specialSpawn1 = false, specialSpawn2 = false;

			// A non-null answer from "gemSpawnQuerry" for the pattern name and the first gem's
			// type means the match spawns a special gem. A null pattern, an empty match or a
			// missing gem counts as no spawn.
			Gem gem1 = match1.pattern == null || match1.match.Count == 0 || match1.match[0].gem == null ? null : Querry<Gem, string, string>.Ask("gemSpawnQuerry", match1.pattern.name, match1.match[0].gem.type);
			Gem gem2 = match2.pattern == null || match2.match.Count == 0 || match2.match[0].gem == null ? null : Querry<Gem, string, string>.Ask("gemSpawnQuerry", match2.pattern.name, match2.match[0].gem.type);
			
			specialSpawn1 = gem1 != null;
			specialSpawn2 = gem2 != null;

			//Not special will be ignored
			if(specialSpawn1 && !specialSpawn2) return match1;
			if(specialSpawn2 && !specialSpawn1) return match2;
			// True only when both swapped gems are special and neither is a gift box or an uber
			// gem. A null move (the calls without moves) gives false.
			System.Func<Move, bool> IsNormalSpecialBeat = delegate(Move move) {
				if(move == null)
					return false;
				Gem gem11 = move.node1.gem;
				Gem gem22 = move.node2.gem;
				return (gem11.isSpecial && !GiftBoxProperties.GetIsGiftBox(gem11) && !UberGemProperties.GetIsUber(gem11))
					&& (gem22.isSpecial && !GiftBoxProperties.GetIsGiftBox(gem22) && !UberGemProperties.GetIsUber(gem22));
			};
			bool match1FromNormalSpecialBeat = IsNormalSpecialBeat(a);
			bool match2FromNormalSpecialBeat = IsNormalSpecialBeat(b);

			if(match1FromNormalSpecialBeat && !match2FromNormalSpecialBeat) return match1;
			if(match2FromNormalSpecialBeat && !match1FromNormalSpecialBeat) return match2;
			
			//If both spawning - first bigger beats
			if(specialSpawn1 && specialSpawn2) {
				// Size decides here only when both matches spawn.
				if(match1.match.Count > match2.match.Count) return match1;
				else if(match2.match.Count > match1.match.Count) return match2;
			}
			
			//If both not spawning - first lower beats
			float avengeRow1 = 0f;
			float avengeRow2 = 0f;
			float count1 = 0;
			float count2 = 0;
			// When both moves are known, every node of all their matches is averaged; otherwise
			// only the two matches are used. Null and locked nodes are skipped.
			if(a != null && b != null) {
				foreach(Match m in a.matches) {
					foreach(Node node in m.match) {
						if(node != null && !node.locked) {
							avengeRow1 += node.position.y;
							++count1;
						}
					}
				}
				foreach(Match m in b.matches) {
					foreach(Node node in m.match) {
						if(node != null && !node.locked) {
							avengeRow2 += node.position.y;
							++count2;
						}
					}
				}
			} else {
				foreach(Node node in match1.match) {
					if(node != null && !node.locked) {
						avengeRow1 += node.position.y;
						++count1;
					}
				}
				foreach(Node node in match2.match) {
					if(node != null && !node.locked) {
						avengeRow2 += node.position.y;
						++count2;
					}
				}
			}
			// If no node was counted, 0/0 gives NaN, both comparisons are false and the decision
			// falls through to the next rule.
			avengeRow1 /= count1;
			avengeRow2 /= count2;
			// The higher average y wins. For example, 5.0 against 3.5 returns match1.
			if(avengeRow1 > avengeRow2) return match1;
			else if(avengeRow2 > avengeRow1) return match2;
			
			//If both not spawning in same row - swap special beats
			if(match1.source == Match.DestroySource.swapSpecial && match2.source != Match.DestroySource.swapSpecial)
				return match1;
			if(match2.source == Match.DestroySource.swapSpecial && match1.source != Match.DestroySource.swapSpecial)
				return match2;
			
			//If both not spawning in same row - bigger beats
			if(match1.match.Count > match2.match.Count) return match1;
			else if(match2.match.Count > match1.match.Count) return match2;
			
			//If matches are equal - return the first
			return match1; 
		}

		void ResetActions() {
			ResetWaitAction();
			ResetHintAction();
		}

		/// <summary>
		/// The field is cleared before Abort, so the onAbort callback finds nothing left to abort
		/// again.
		/// </summary>
		void ResetWaitAction() {
			if(waitAction != null) {
				BaseAction action = waitAction;
				waitAction = null;
				action.Abort(waitActionToken);
			}
		}

		/// <summary>
		/// The frame is hidden even when no hint action exists.
		/// </summary>
		void ResetHintAction() {
			if(hintAction != null) {
				BaseAction action = hintAction;
				hintAction = null;
				action.Abort(hintActionToken);
			}
			if(hintFrame != null) {
				hintFrame.SetActive(false);
			}
		}
	}
}
