/*
 * Plays whirl results one after another: Play collects the WhirlResult actions, starts the first
 * at once, schedules each later one, then calls onFinish after all have had time to run. Each
 * whirl starts its view rotating and, after the delay StartRotating returns, plays the sound and
 * eases each carried gem and its obstacle views to their node positions over moveDuration.
 */
using System;
using System.Collections.Generic;
using Garravel;
using UnityEngine;
using Bubble.Extensions;
using Bubble.Extensions.Obstacles;
using static Bubble.Extensions.WhirlController;

namespace Bubble
{
	public class WhirlAnimator:ResultAnimator<WhirlResult>
	{
		const float moveDuration = 0.6f;

		protected override HashSet<Type> usedResultTypes
		{
			get
			{
				return null;
			}
		}

		protected override void Play(List<Result.ResultAction> actions, EvtDelegate<int> onFinish)
		{
			List<WhirlResult> whirlResults = new List<WhirlResult>();

			foreach(var action in actions)
			{
				WhirlResult whirlResult = action as WhirlResult;

				if(whirlResult != null)whirlResults.Add(whirlResult);
			}

			float time = 0;

			foreach(var whirlAction in whirlResults)
			{
				var _whirlAction = whirlAction;

				if(time == 0)
				{
					PerformWhirlAction(_whirlAction);
				}
				else
				{
					// Later whirls start 0.1 s early: the second at 0.5 s, the third at 1.1 s.
					Garravel.Delayed.Call(time - 0.1f, () => PerformWhirlAction(_whirlAction));
				}

				time += moveDuration;
			}

			// With two whirls onFinish fires at 2 × 0.6 + 0.32 = 1.52 s.
			Garravel.Delayed.Call(whirlResults.Count * moveDuration + 0.3f + 0.02f, ()=>
			{
				onFinish(0);
			});
		}

		void PerformWhirlAction(WhirlResult whirlAction)
		{
			var whirl = whirlAction.whirl;
			var whirlView = stage.viewByNodeObject[whirl].GetComponent<WhirlView>();

			Garravel.Delayed.Call(whirlView.StartRotating(), ()=>
			{
				Garravel.Delayed.Call(moveDuration, ()=>
				{
					whirlView.animated = true;
					whirlView.StopRotating();
				});

				Garravel.MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_whirlwind, 1, 1);


				// nodes, gems and obstacles are indexed in parallel; a null gem skips its entry.
				for(var j = 0; j < whirlAction.nodes.Count; j++)
				{
					var exNode = whirlAction.nodes[j];
					var exGem = whirlAction.gems[j];

					if(exGem != null)
					{
						var exObstacles = whirlAction.obstacles[j];

						var exNodeView = stage.GetNodeView(exNode);

						GemView exGemView = stage.viewByGem.ContainsKey(exGem)?stage.viewByGem[exGem]:null;
						// Set even when the gem has no view, leaving the node view's gemView null.
						exNodeView.gemView = exGemView;

						if(exGemView)
						{
							exGemView.parent = exNodeView;
							EaseSineInOut.Give(MoveLocalTo.Give(exNodeView.transform.localPosition, moveDuration, false)).Start(exGemView.gameObject);
							ActionManager.AbortTarget(exGemView.gameObject);

							exGemView.gameObject.transform.localScale = Vector3.one;

							foreach(var obstacle in exObstacles)
							{
								var obj = obstacle as BubbleObjectBase;

								GameObject objView;

								// Obstacles without a view are skipped.
								if(stage.viewByNodeObject.TryGetValue(obj, out objView))
								{
									EaseSineInOut.Give(MoveLocalTo.Give(exNodeView.transform.localPosition, moveDuration, false)).Start(objView);
									ActionManager.AbortTarget(objView);
									objView.transform.localScale = Vector3.one;
								}

							}
						}
					}
				}
			});
		}
	}
}
