/*
 * Animates cotton obstacles eating gems for each EatGem result. For every eaten node that has a
 * Cotton child and is marked as eaten by cotton, the old cotton view is replaced by a new one that
 * fades in above the gems. Any eaten gem is detached and tucked just under the cotton. When the
 * fade ends, the gem view goes back to the stage and the cotton returns to the gems container.
 */
namespace Bubble {

	using System.Collections.Generic;
	using Bubble.Extensions;
	using Bubble.Extensions.Obstacles;
	using Garravel;
	using UnityEngine;

	public class GemEatAnimator : ResultAnimator<Result.EatGem> {

		public const string instantiateObstacleEvent = "instantiateCottonView";

		protected override HashSet<System.Type> usedResultTypes {
			get { return null; }
		}

		protected override void Play(List<Result.ResultAction> actions, EvtDelegate<int> onFinish) {
			foreach(Result.ResultAction action in actions) {
				Result.EatGem eat = action as Result.EatGem;
				if(eat != null) {
					foreach(Node eatNode in eat.eatGems) {
						Cotton cotton = eatNode.GetChild<Cotton>();
						if(cotton == null || !eatNode.GetEatByCotton()) {
							continue;
						}

						var cottonView = stage.viewByNodeObject.ContainsKey(cotton) ? stage.viewByNodeObject[cotton] : null;
						if(cottonView != null) {
							Destroy(cottonView);
						}

						// Balanced by the decrement in finishCall, so stage.anim stays raised for
						// the 0.3 s fade.
						stage.anim++;
						cottonView = stage.InstantiateNodeObject(stage.GetNodeView(eatNode), cotton);
						// Parented to the top panel during the fade so it draws over the gems.
						cottonView.transform.parent = stage.gemsTopPanel;
						Evt.Dispatch(instantiateObstacleEvent);

						Gem gem = eatNode.GetEatGem();
						NodeView nodeView = null;
						GemView gemView = null;
						UIWidget gemWidget = null;
						int gemWidgetOrgDepth = 0;
						if(gem != null) {
							// The gem leaves the node and loses its parent here, but its view
							// stays on screen until the fade ends.
							eatNode.SetEatGem(null);
							nodeView = stage.GetNodeView(eatNode);
							gemView = stage.viewByGem[gem];
							gem.parent = null;
							gemWidget = gemView.anchor.GetComponent<UIWidget>();
						}

						UIWidget widget = cottonView.GetComponent<UIWidget>();
						if(gemWidget) {
							gemWidgetOrgDepth = gemWidget.depth;
							// One depth below the cotton widget, so the cotton draws over the gem
							// as it fades in.
							gemWidget.depth = widget.depth - 1;
						}
						widget.alpha = 0;

						FadeUIWidgetTo fadeInCotton = FadeUIWidgetTo.Give(1f, 0.3f);
						Call finishCall = Call.Give(() => {
							if(this) {
								if(gem != null) {
									ObstacleView obstacleView = cottonView.GetComponent<ObstacleView>();
									// The obstacle's under sprite takes the eaten gem's sprite
									// name so the gem shows inside the cotton; with no gem it is
									// hidden instead.
									if(obstacleView && obstacleView.underSprite) {
										UISprite gemSprite = gemView.anchor.GetComponent<UISprite>();
										if(gemSprite) {
											obstacleView.underSprite.SetSprite(gemSprite.spriteName);
										}
									}
									gemWidget.depth = gemWidgetOrgDepth;
									//animate gem out
									stage.UnlinkGemView(nodeView, gemView, gem);
									stage.PushGemBack(gemView);
								} else {
									ObstacleView obstacleView = cottonView.GetComponent<ObstacleView>();
									if(obstacleView && obstacleView.underSprite) {
										obstacleView.underSprite.gameObject.SetActive(false);
									}
								}

								// Moving back into the gems container and its layer ends the
								// top-panel drawing, and MarkParentAsChanged lets NGUI find the
								// widget's new panel.
								cottonView.transform.parent = stage.gemsContainer.transform;
								cottonView.layer = stage.gemsContainer.layer;

								NGUITools.MarkParentAsChanged(cottonView.gameObject);
								stage.anim--;
							}
						});
						Sequence.Give(fadeInCotton, finishCall).Start(cottonView.gameObject);

						GemExplosionsFacade.instance.ShowCottonEatParticles(cottonView.transform);
						MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_popcorn_grow, 1f, 1f);
					}
				}
			}

			// onFinish runs through a zero-delay call without waiting for the fades; stage.anim
			// covers those.
			Delayed.Call(0f, () => {
				onFinish(1);
			});
		}
	}
}
