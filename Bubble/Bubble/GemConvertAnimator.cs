/*
 * Replaces the view of each gem changed by a GemConvert result with a freshly instantiated one,
 * pulses it and returns the old view to the stage. Gems flagged specialRetry first get a tinted,
 * staggered special effect, while the others convert at once.
 */
namespace Bubble {

	using System.Collections.Generic;
	using Garravel;
	using UnityEngine;

	public class GemConvertAnimator : ResultAnimator<Result.GemConvert> {

		protected override HashSet<System.Type> usedResultTypes {
			get { return null; }
		}

		protected override void Play(List<Result.ResultAction> actions, EvtDelegate<int> onFinish) {
			float specialConvertDelay = 0;
			foreach(Result.ResultAction action in actions) {
				Result.GemConvert conv = action as Result.GemConvert;
				if(conv != null) {
					foreach(var node in conv.changes) {
						if(node.gem == null) {
							continue;
						}
						var gem = node.gem;
						NodeView nodeView = stage.GetNodeView(node);

						if(stage.viewByGem.ContainsKey(gem)) {
							GemView gemView = stage.viewByGem[gem];
							// Unlinks the old view before instantiating the new one for the same
							// gem, then pushes the old view back to the stage.
							System.Action convertGem = () => {
								stage.UnlinkGemView(nodeView, gemView, gem);

								var newGemView = stage.InstantiateGem(nodeView, gem);

								ActionInterval scaleUp = EaseSine01Concave.Give(ScaleTo.Give(Vector3.one * 1.8f, 0.3f));
								ActionInterval scaleBack = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * 1f, 0.3f));
								Sequence seq = Sequence.Give(scaleUp, scaleBack);
								seq.Start(newGemView.gameObject);

								stage.PushGemBack(gemView);

								MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_gold_merge, 1f, 1f);
							};
							object obj;
							if(gem.ext.TryGetValue("specialRetry", out obj) && (bool)obj) {
								// stage.anim stays raised until the delayed conversion finishes.
								stage.anim++;
								GemExplosionsFacade.instance.TintBackground();
								GemExplosionsFacade.instance.TintShadows();
								Delayed.Call(specialConvertDelay + 0.3f, () => {
									GemExplosionsFacade.instance.specialGemConvert.Play(gemView.transform);
									Delayed.Call(0.75f, () => {
										GemExplosionsFacade.instance.UntintBackground();
										GemExplosionsFacade.instance.UntintShadows();
										convertGem();
										stage.anim--;
									});
								});

								// Each special waits one second longer than the one before it (0.3
								// s, 1.3 s, 2.3 s) before its effect, then 0.75 s more before
								// converting.
								specialConvertDelay++;
							} else { //normal gem
								convertGem();
							}
						}
					}
				}
			}

			// onFinish runs through a zero-delay call without waiting for special conversions;
			// only stage.anim covers those.
			Delayed.Call(0, () => {
				onFinish(1);
			});
		}
	}
}
