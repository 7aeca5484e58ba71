/*
 * Scrolls the gems camera to follow special gems flagged "uber" when they are created. Uber gems
 * are collected from the "m3ObjAw" event, and the refill animator reports the target node of each
 * uber gem view it moves into moves. At each loop end after the level has started, OnLoopEnd asks
 * WillCameraAnimate whether every tracked uber gem sits at or above the top margin. If so, it
 * takes the lowest one from GetLowestTarget, clamps a destination inside the game area and tweens
 * gemsGamera there while stage.anim is raised.
 */
namespace Bubble.Extensions.UberGem
{
	using UnityEngine;
	using System.Collections.Generic;
	using Garravel;

	[RequireComponent(typeof(StageView))]
	[RequireComponent(typeof(RefillAnimator))]
	public class FollowUberGem : MonoBehaviour {

		public Transform gemsGamera;
		StageView stage;
		RefillAnimator refill;
		List<Gem> uberGems = new List<Gem>();
		/// <summary>
		/// Latest target node for each uber gem view the refill is animating; a second animation of
		/// the same view overwrites its entry.
		/// </summary>
		Dictionary<GemView, Node> moves = new Dictionary<GemView, Node>();
		/// <summary>
		/// Set by groupWillPass and reset by nextSubLevel; while it is set, loop ends neither move
		/// the camera nor clear moves.
		/// </summary>
		bool groupwillPass;
		bool levelStarted;
		public float animTime = 1;

		const int bottomMargin = 2;
		const int topMargin = 6;

		void Awake() {
			stage = GetComponent<StageView>();
			refill = GetComponent<RefillAnimator>();

			Evt<Gem, Dictionary<string, object>>.Register("m3ObjAw", OnGemCreate);
			refill.gemAnimators += this.OnGemAnim;
		}

		void Start() {
		}

		void OnEnable() {
			Evt<Board.LoopEndState>.Register("loopEnd", OnLoopEnd);
			Evt.Register("StartLevel", OnStartLevel);
			Evt.Register("groupWillPass", OnGroupWillPass);
			Evt.Register("nextSubLevel", OnNextSubLevel);
		}

		void OnDisable() {
			Evt.Unregister("StartLevel", OnStartLevel);
			Evt<Board.LoopEndState>.Unregister("loopEnd", OnLoopEnd);
			Evt.Unregister("groupWillPass", OnGroupWillPass);
			Evt.Unregister("nextSubLevel", OnNextSubLevel);
		}

		void OnStartLevel() {
			// One-shot: the handler removes itself so only the first StartLevel sets levelStarted,
			// though OnEnable registers it again after a disable.
			Evt.Unregister("StartLevel", OnStartLevel);
			levelStarted = true;
		}

		void OnDestroy() {
			if(refill == null) {
				return;
			}
			refill.gemAnimators -= this.OnGemAnim;
			Evt<Gem, Dictionary<string, object>>.Unregister("m3ObjAw", OnGemCreate);
		}

		void OnStageInit() {
		}

		void OnGemCreate(Gem gem, Dictionary<string, object> config) {
			if(config.GetVal<bool>("uber")) {
				uberGems.Add(gem);
			}
		}

		void OnGemAnim(Gem gem, GemView gemView, Node target) {
			if(UberGemProperties.GetIsUber(gem)) {
				if(!moves.ContainsKey(gemView)) {
					moves.Add(gemView, target);
				} else {
					moves[gemView] = target;
				}
			}
		}

		/// <summary>
		/// Returns true only when no animation holds stage.anim, the area minus a lowest row of
		/// hidden nodes is taller than the view, the view is not already at its top limit, and no
		/// stored move target or resting uber gem lies under the top margin.
		/// </summary>
		bool WillCameraAnimate() {
			bool willCameraMove = false;
			if(stage.anim > 0) {
				return false;
			}
			var gameArea = stage.stage.graph.array.currentArea;
			int obstacleLowestRowSize = stage.graph.LowestRowContainsOnlyHiddenNodes() ? 1 : 0;
			if(gameArea.w + 1 - obstacleLowestRowSize <= stage.stageHeight) {
				return false;
			}
			if(stage.currentLowPosY > gameArea.y + gameArea.w - stage.stageHeight) {
				return false;
			}
			foreach(var entry in moves) {
				if(willCameraMove = NodeIsUnderTopMargin(entry.Value)) {
					break;
				}
			}
			if(!willCameraMove) {
				foreach(var gem in uberGems) {
					if(gem.isDef || gem.parent == null) {
						continue;
					}
					GemView gemView = stage.viewByGem.ContainsKey(gem) ? stage.viewByGem[gem] : null;
					if(gemView && !moves.ContainsKey(gemView)) {
						if(willCameraMove = NodeIsUnderTopMargin(gem.parent)) {
							break;
						}
					}
				}
			}
			return !willCameraMove;
		}

		bool NodeIsUnderTopMargin(Node node) {
			// Example: currentLowPosY 10 and stageHeight 12 give a limit of 10 + 12 - 1 - 6 = 15,
			// so a node on row 14 is under the margin and row 15 is not.
			return node.position.y < (stage.currentLowPosY + stage.stageHeight - 1 - topMargin);
		}

		bool NodeIsUnderBottomMargin(Node node) {
			return node.position.y < (stage.currentLowPosY + bottomMargin);
		}

		Node GetHighestTarget() {
			Node target = null;
			foreach(var gem in uberGems) {
				if(gem.isDef || gem.parent == null || UberGemProperties.GetPassed(gem)) {
					continue;
				}
				if(gem.parent.locked) {
					if(gem.parent.position.y > stage.currentLowPosY + stage.stageHeight)
						continue;
				}
				GemView gemView = stage.viewByGem.ContainsKey(gem) ? stage.viewByGem[gem] : null;
				if(gemView && !moves.ContainsKey(gemView)) {
					if(target != null) {
						if(gem.parent.position.y <= target.position.y) {
							continue;
						}
					}
					target = gemView.parent.node;
				}
			}
			foreach(var move in moves) {
				if(target != null) {
					if(move.Value.position.y <= target.position.y) {
						continue;
					}
				}
				target = move.Value;
			}
			return target;
		}

		/// <summary>
		/// Takes the lowest row among resting uber gems that have a view and no stored move, then
		/// among move targets; on equal rows the first one found is kept.
		/// </summary>
		Node GetLowestTarget() {
			Node target = null;
			foreach(var gem in uberGems) {
				if(gem.isDef || gem.parent == null) {
					continue;
				}
				GemView gemView = stage.viewByGem.ContainsKey(gem) ? stage.viewByGem[gem] : null;
				if(gemView && !moves.ContainsKey(gemView)) {
					if(target != null) {
						if(gem.parent.position.y >= target.position.y) {
							continue;
						}
					}
					target = gemView.parent.node;
				}
			}
			foreach(var move in moves) {
				if(target != null) {
					if(move.Value.position.y >= target.position.y) {
						continue;
					}
				}
				target = move.Value;
			}
			return target;
		}

		/// <summary>
		/// True only if at least one live, unpassed uber gem exists and every such gem sits on a
		/// locked node; with none it returns false.
		/// </summary>
		bool NoUnlockedUbers() {
			bool hasUbersToPop = false;

			foreach(var gem in uberGems) {
				if(gem.isDef || gem.parent == null || UberGemProperties.GetPassed(gem)) {
					continue;
				}
				hasUbersToPop = true;
				if(!gem.parent.locked) {
					return false;
				}
			}

			return hasUbersToPop;
		}

		void OnGroupWillPass() {
			groupwillPass = true;
		}

		void OnNextSubLevel() {
			groupwillPass = false;
		}

		void OnLoopEnd(Board.LoopEndState state) {
			if(!levelStarted) {
				return;
			}
			// Acts only when no other handler consumed this loop end and either uber gems moved
			// this loop or all remaining ones are stuck on locked nodes.
			if(!state.consumed && (moves.Count > 0 || NoUnlockedUbers())) {
				if(!groupwillPass) {
					if(WillCameraAnimate()) {
						state.consumed = true;
						var gameArea = stage.stage.graph.array.currentArea;

						// calculate destination
						Node target = this.GetLowestTarget();
						if(target == null) {
							return;
						}
						// Example: a target on row 20 gives destinationY 18; with stageHeight 12
						// the desired end is 30, and an area at y 0 with w 25 ends at 26, so
						// destinationY drops by 4 to 14 and end becomes true.
						int destinationY = target.position.y - bottomMargin;

						// calculate camera end
						int desiredCameraEnd = destinationY + stage.stageHeight;
						int gameAreaEnd = gameArea.y + gameArea.w + 1;
						bool end = false;

						if(desiredCameraEnd >= gameAreaEnd) {
							destinationY -= (desiredCameraEnd - gameAreaEnd);
							end = true;
						} else {
							// Otherwise the bottom is clamped to the area start, one row higher
							// when the lowest row holds only hidden nodes.
							int obstacleLowestRowSize = stage.graph.LowestRowContainsOnlyHiddenNodes() ? 1 : 0;
							if(destinationY < gameArea.y + obstacleLowestRowSize) {
								destinationY = gameArea.y + obstacleLowestRowSize;
							}
						}

						// Raising stage.anim makes WillCameraAnimate refuse further moves until
						// the tween's closing call lowers it.
						stage.anim++;
						// Centres the area horizontally: for x 0, stageWidth 9 and z 6 the offset
						// is 0 - (9 - 6 - 1) * 0.5 = -1 tiles.
						float areaXPos = (float)gameArea.x - (stage.stageWidth - gameArea.z - 1) * 0.5f;
						Vector3 localPos = (Vector3.up * (float)(destinationY) * stage.tileSize) + (Vector3.right * areaXPos * stage.tileSize);
						// Measured before the tween starts, so listeners get the full vertical
						// travel.
						float distance = localPos.y - gemsGamera.transform.localPosition.y;
						Sequence.Give(
							EaseSineInOut.Give(MoveLocalTo.Give(localPos, animTime)),
							Call.Give(() => {
								// The component may be destroyed before the tween ends; this check
								// skips the callback in that case.
								if(this) {
									stage.gameObject.SendMessage("OnEndMoveCamera", false);
									stage.anim--;
								}
							})
							).Start(gemsGamera.gameObject);

						var prop = new Dictionary<string, object>();
						prop.Add("distance", new Vector2(0, distance));
						prop.Add("destinationY", destinationY);
						prop.Add("end", end);
						// The receiver puts an "onTween" delegate into prop; it is read back straight
						// after this call and stepped beside the camera move.
						this.gameObject.SendMessage("OnMoveCameraTo", prop);

						UpdateValue.UpdateValueDelegate onTween = prop.GetVal<UpdateValue.UpdateValueDelegate>("onTween");

						EaseSineInOut.Give(UpdateValue.Give(0f, 1f, animTime, onTween)).Start(stage.gameObject);
					}
					// Cleared even when WillCameraAnimate refused, so moves only ever holds
					// targets from the latest loop.
					moves.Clear();
				}
			}
		}
	}
}
