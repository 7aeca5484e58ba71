/*
 * Animates one refill step. Each Path in a Result.Refill carries a gem from its first node to its
 * last, possibly through portals, and ends with a bounce. Play first rebinds or creates the gem
 * views for all paths, then starts each path's tween through AnimateThroughPath and GetTween.
 * After the longest path's time it dispatches animStop and passes reserveRefill to onFinish.
 * EstimatePaths predicts that same time beforehand. animLut collects landing cells so that a gem's
 * wave effect is skipped when the cell at y+1 also received a gem.
 */
using System.Collections.Generic;
using Bubble.Extensions;
using Garravel;
using UnityEngine;

namespace Bubble {
	/// <summary>
	/// Анимирует заполнение пропущенных гемов.
	/// </summary>
	public class RefillAnimator : ResultAnimator <Result.Refill>, ITimeEstimator {
		/// <summary>
		/// Subscribers get each moving gem with its view and destination node, before its path
		/// animation starts.
		/// </summary>
		public delegate void GemAnimator(Gem gem, GemView gemView, Node target);
		public event GemAnimator gemAnimators;

		public const string animStart = "presentationAnimStart";
		public const string animStop = "presentationAnimStop";

		protected override HashSet<System.Type> usedResultTypes {
			get {
				return null;
			}
		}
		/// <summary>
		/// Seconds per tile step; every path duration and delay in this class scales by it.
		/// </summary>
		public float animOneTileDuration
			= 0.2f;
		/// <summary>
		/// Extra seconds added before animStop and onFinish, and also added to EstimatePaths.
		/// </summary>
		public float evtDurationOffset;
		public float bounceRate = 0.15f;
		public float bounceInDuration = 0.15f;
		public float bounceOutDuration = 0.25f;
		public Vector2 bounceScale = new Vector2(0.75f, 1.25f);
		/// <summary>
		/// Range for a random per-gem pause at the start of its animation.
		/// </summary>
		public Vector2 startDelay = new Vector2(0.05f, 0.1f);
		public GameObject flexWaveBounce;

		/// <summary>
		/// Longest path in tiles, including its startDelay tiles.
		/// </summary>
		private int maxLength;
		 
		private HashSet<Vector2i> animLut = new HashSet<Vector2i>();

		protected override void Play(List<Result.ResultAction> actions, EvtDelegate<int> onFinish) {
			
			Evt.Dispatch(animStart);

			// Only the first action is used, and it is cast to Result.Refill.
			var refillAction = actions[0] as Result.Refill;
			maxLength = 0;

			//Pre-view refilled entities to avoid popping
			List<EvtDelegate> prepareGemViews = new List<EvtDelegate>(refillAction.paths.Count);
			foreach (Path path in refillAction.paths)
			{
				var gem = path.gem;
				var oldNodeView = stage.GetNodeView(path.list[0]);
				var newNodeView = stage.GetNodeView(path.list[path.list.Count - 1]);
				GemView gemView = stage.viewByGem.ContainsKey(gem) ? stage.viewByGem[gem] : null;

				// Every old node is unlinked in this loop, before any delegate runs. Suppose gem A
				// goes from n2 to n3 and gem B from n1 to n2. In a single loop, handling A after B
				// would clear n2's link to B.
				oldNodeView.gemView = null;

				// An existing view is moved under its destination node. A missing view is created
				// there with alpha 0. Either way the view is placed at the start node's position
				// with z 0.
				EvtDelegate prepareGemView = delegate
				{
					if (gemView != null)
					{
						gemView.parent = newNodeView;
						newNodeView.gemView = gemView;
					}
					else
					{
						gemView = stage.InstantiateGem(newNodeView, gem);

						var widget = gemView.anchor.GetComponent<UIWidget>();

						if (widget) widget.alpha = 0;
					}

					var localPosition = oldNodeView.transform.localPosition;
					localPosition.z = 0f;

					gemView.transform.localPosition = localPosition;
				};
				prepareGemViews.Add(prepareGemView);
			}


			foreach (EvtDelegate refiller in prepareGemViews)
			{
				refiller();
			}
			
			foreach (var path in refillAction.paths) {
				var gem = path.gem;

				if (gem.ext.ContainsKey("switch"))
					Evt<Gem, bool>.Dispatch("SwitchGem", gem, false);

				// The prepare pass above has ensured a view exists for every gem.
				var gemView = stage.viewByGem[gem];

				if (gemAnimators != null) gemAnimators(gem, gemView, path.list[path.list.Count - 1]);

				int length = AnimateThroughPath(gemView, path);
				
				if (length > maxLength) maxLength = length;
			}

			// For example, a longest path of 4 tiles gives 0.2 * 4 = 0.8 s.
			var totalDuration = animOneTileDuration * maxLength;

			Delayed.Call(totalDuration + evtDurationOffset, delegate {
				Evt.Dispatch(animStop);
				onFinish(refillAction.reserveRefill);
			});
		}

		public float TimeFromFlashToAllDestroysFinish(ICollection<Match> destroyed, Gem gem) { 
			return 0f;
		}

		public float TotalDestroyTime(ICollection<Match> destoryed) {
			return 0;
		}

		/// <summary>
		/// Longest path in steps, ignoring startDelay; no paths gives 0.
		/// </summary>
		public int CountTotal(ICollection<Path> paths) {
			int maxLength = 0;

			foreach (var path in paths) {
				int length = path.list.Count - 1;

				if (length > maxLength)
					maxLength = length;
			}

			return maxLength;
		}

		/// <summary>
		/// Uses the same tile count that AnimateThroughPath returns. For example, startDelay 2 with
		/// 4 nodes gives 5 tiles, that is 1.0 s plus evtDurationOffset.
		/// </summary>
		public float EstimatePaths(ICollection<Path> paths) {
			var maxLength = 0;

			foreach (var path in paths) {
				int length = path.startDelay + path.list.Count - 1;

				if (length > maxLength)
					maxLength = length;
			}

			var time = animOneTileDuration * maxLength;

			return time + evtDurationOffset;
		}

		/// <summary>
		/// Builds and starts the tween sequence for one path and returns its length in tiles. It
		/// returns 0 without animating when the view has no gem.
		/// </summary>
		private int AnimateThroughPath(GemView gemView, Path path) {
			var gemObj = gemView.gameObject;
			
			if (gemView.gem == null)
				return 0;

			var action = Sequence.Give();

			action.AddAction(DelayTime.Give(Random.Range(this.startDelay.x, this.startDelay.y)));

			var points = new List<Vector3>()
			{
				stage.GetNodeView(path.list[0]).transform.localPosition
			};

			int startDelay = path.startDelay;
			NodeView lastNodeView = stage.GetNodeView(path.list[path.list.Count - 1]);

			// The gem waits startDelay tiles. If it is inactive, it is switched on when that wait
			// ends, or at once when there is no wait.
			if (startDelay > 0) {
				action.AddAction(DelayTime.Give(startDelay * animOneTileDuration));

				if (!gemObj.activeSelf) {
					action.AddAction(Call.Give(delegate {
						gemObj.SetActive(true);
					}));
				}
			}
			else if (!gemObj.activeSelf) {
				gemObj.SetActive(true);
			}
			
			// Counts the tiles used so far; after a portal it delays the copy that continues the
			// path.
			int tweenDelay = startDelay;

			for (int i = 1; i < path.list.Count; i++) {
				
				var node = path.list[i];
				var pnode = path.list[i - 1];

				Node nA = null, nB = null;
				bool lastNode = i == path.list.Count - 1;
				bool firstNode = i == 1;
				// The gem tweens to nA's cell, fading over the last tile, and is then destroyed. A
				// new view of the same gem, placed at nB's position, fades in and continues from
				// node onward in a fresh sequence.
				if(pnode.LinkedByPortal(node, ref nA, ref nB)) {
					NodeView nodeViewEntrance = stage.GetNodeView(node);
					NodeView nodeViewExit = stage.GetNodeView(nA);
					NodeView nodeViewSecondExit = stage.GetNodeView(nB);
					GemView gemViewSecondExit = stage.InstantiateGem(lastNodeView, gemView.gem);
					Vector3 portalSecondExitPosition	= nodeViewSecondExit.transform.localPosition;
					portalSecondExitPosition.z			= 0f;
					gemViewSecondExit.transform.localPosition = portalSecondExitPosition;
					gemView.parent	= null;
					//from nodeViewEntrance through
					Move(points, nodeViewExit, lastNode, firstNode);
					GameObject gemViewObject = gemView.gameObject;
					action.AddAction(GetTween(points, gemView, startDelay, true));
					action.AddAction(Call.Give(delegate {
						Object.Destroy(gemViewObject);
					}));
					//fade off gem from first entrance node view
					UIWidget gemViewWidget	= gemView.anchor.GetComponent<UIWidget>();
					if(gemViewWidget) {
						GameObject gemViewAnchor = gemView.anchor;
						// action.duration already includes the random delay and startDelay, so the
						// fade begins one tile before the first leg ends.
						Delayed.Call(action.duration - animOneTileDuration, delegate {
							if (this != null && gemViewAnchor) {
								FadeUIWidgetTo.Give(0f, animOneTileDuration * 0.85f).Start(gemViewAnchor);
							}	
						});
					}
					action.Start(gemView.gameObject);
					//second entrance node view to portal entrance node view
					action = Sequence.Give();
					points = new List<Vector3>(){portalSecondExitPosition};
					action.AddAction(DelayTime.Give(tweenDelay * animOneTileDuration));
					
					gemView	= gemViewSecondExit;
					Move(points, nodeViewEntrance, lastNode, firstNode);
					UIWidget gemViewSecondWidget = gemView.anchor.GetComponent<UIWidget>();
					if(gemViewSecondWidget) {
						gemViewSecondWidget.alpha = 0;
						GameObject gemViewAnchor = gemView.anchor;
						action.AddAction(Call.Give(delegate{
							FadeUIWidgetTo.Give(1f, animOneTileDuration).Start(gemViewAnchor);
						}));
					}
					//from portal entrance node view through
					tweenDelay++;
					continue;
				}
				//Just move
				Move(points, stage.GetNodeView(node), lastNode, firstNode);
				tweenDelay++;
			}
			
			var firstNodeInPath = path.list[0];
			
			// A gem coming from a spawner starts invisible and fades in over half a tile once its
			// delays are over.
			if (firstNodeInPath.spawner) {
				var widget = gemView.anchor.GetComponent<UIWidget>();

				if (widget) {
					widget.alpha = 0;
					var dur = animOneTileDuration * 0.5f;

					action.AddAction(Call.Give(delegate {
						FadeUIWidgetTo.Give(1f, dur).Start(gemView.anchor);
					}));
				}
			}
			action.AddAction(GetTween(points, gemView, startDelay));

			action.Start(gemView.gameObject);

			// The landing cell is recorded so the wave check in GetTween can see which cells
			// received gems.
			Node landingNode = gemView.gem.parent;
			if(landingNode != null)
				animLut.Add(landingNode.position);

			return startDelay + path.list.Count - 1;
		}

		/// <summary>
		/// Move time is (points-1) tiles; for example, 4 points at 0.2 s give 0.6 s. The portal leg
		/// asks for the move alone, without the bounce.
		/// </summary>
		private ActionInterval GetTween(List<Vector3> points, GemView gemView, int delays, bool withoutBounce = false) {
			var duration = (points.Count - 1) * animOneTileDuration;

			var move = EaseSineInOut.Give(MoveLocalThroughPoints.Give(points.ToArray(), duration));

			if (withoutBounce) return move;

			var point = points[points.Count - 1];

			// The bounce is vertical, tileSize*bounceRate high, so the squash scale is
			// (bounceScale.y, bounceScale.x) = (1.25, 0.75).
			Vector3 bounceDelta = Vector3.up * stage.tileSize * bounceRate;

			float bounceInDu = bounceInDuration;
			float bounceOutDu = bounceOutDuration;

			Vector3 bounceScaleDelta = Mathf.Abs (bounceDelta.x) > Mathf.Abs (bounceDelta.y) ? new Vector3 (bounceScale.x, bounceScale.y, 1f) : new Vector3 (bounceScale.y, bounceScale.x, 1f);

			var bounce1 = EaseSine01Convex.Give(MoveLocalTo.Give(point + bounceDelta, bounceInDu));
			var bounce2 = EaseSine01Convex.Give(MoveLocalTo.Give(point - bounceDelta, bounceOutDu));
			var bounce3 = EaseSine01Convex.Give(MoveLocalTo.Give(point, bounceOutDu));
			var bounce11 = EaseSine01Convex.Give(ScaleTo.Give(bounceScaleDelta, bounceInDu));
			var bounce22 = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one, bounceOutDu));

			var bounceSequence = Sequence.Give(bounce1, bounce2, bounce3);
			var scaleSequence = Sequence.Give(bounce11, bounce22);

			var bounceMove = Simultaneity.Give(bounceSequence, scaleSequence);

			Gem gemObj = gemView != null ? gemView.gem : null;
			// Runs after the move. It spawns a wave 0.45 tile up in the gem's frame, but only when
			// the cell at y+1 is absent from animLut, and then sends "OnRefillEnd" to the gem.
			var wave = Call.Give (delegate {
				if (this != null && gemView != null) {
					if (flexWaveBounce && gemObj != null && gemObj.parent != null) {
						Vector2i lutPos = gemObj.parent.position;

						lutPos.y++;

						if (!animLut.Contains(lutPos))
						{
							StageView.InstantiateWave(flexWaveBounce,
								gemView.transform.position + gemView.transform.localToWorldMatrix.MultiplyVector(Vector3.up * stage.tileSize * 0.45f));
						}
					}
					gemView.gameObject.SendMessage("OnRefillEnd", SendMessageOptions.DontRequireReceiver);
				}
			});

			return Sequence.Give(move, wave, bounceMove);
		}

		/// <summary>
		/// Appends the node view's local position as the next waypoint.
		/// </summary>
		private void Move(List<Vector3> points, NodeView nodeView, bool last, bool first) {
			points.Add(nodeView.transform.localPosition);
		}
	}
}
