/*
 * Plays frenzy conversions one gem at a time. Each gem of every FrenzyConvert result is scheduled
 * convertDelay after the previous one and gets a scale pulse, its conversion callback, a rising
 * combo sound and a floating score. onFinish fires totalDelay after the last gem.
 */
namespace Bubble {

	using System.Collections.Generic;
	using Bubble.Extensions;
	using Garravel;
	using UnityEngine;

	public class FrenzyConvertAnimator : ResultAnimator<Result.FrenzyConvert> {

		public AnimationClip animClip;
		public UIFloatingPointManager floatingPointManager;
		public float convertDelay = 0.23f;
		public float totalDelay = 0.7f;

		protected override HashSet<System.Type> usedResultTypes {
			get { return null; }
		}

		protected override void Play(List<Result.ResultAction> actions, EvtDelegate<int> onFinish) {
			int count = 0;
			int startCombo = (int)SoundType.effect_combo_1;
			int lastCombo = (int)SoundType.effect_combo_7;
			int amountCombo = lastCombo - startCombo;

			foreach(Result.ResultAction action in actions) {
				Result.FrenzyConvert conv = action as Result.FrenzyConvert;
				if(conv != null) {
					foreach(var gem in conv.gems) {
						var _gem = gem;
						// combo is the gem's zero-based order; clamped to amountCombo, it makes
						// the sound climb from effect_combo_1 and then stay on effect_combo_7 for
						// later gems.
						int combo = count;
						count++;

						// count has already been incremented, so the first gem waits one
						// convertDelay (0.23 s by default) and the second waits two.
						Delayed.Call(count * convertDelay, () => {
							if(this == null) {
								return;
							}
							// Gems flagged spawn get a new view; the others are switched through
							// SwitchGem and keep their existing view.
							bool spawn = (bool)_gem.ext["spawn"];
							EvtDelegate onConvertAction = _gem.ext["onConvertAction"] as EvtDelegate;

							if(!spawn) {
								Evt<Gem, bool>.Dispatch("SwitchGem", _gem, true);
							}
							var gemView = spawn ?
								stage.InstantiateGem(stage.GetNodeView(_gem.parent), _gem) : stage.viewByGem[_gem];

							ActionInterval shrink = EaseSine01Concave.Give(ScaleTo.Give(Vector3.one * 0.7f, 0.1f));
							ActionInterval grow = EaseSine01Concave.Give(ScaleTo.Give(Vector3.one * 1.4f, 0.2f));
							ActionInterval scaleBack = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * 1f, 0.2f));
							Sequence.Give(shrink, grow, scaleBack).Start(gemView.anchor);

							Delayed.Call(0.2f, gemView.GetComponent<GemStubView>().RemoveStub);

							onConvertAction.Invoke();
							
							SoundType soundType = (SoundType)(Mathf.Clamp(combo / 1, 0, amountCombo) + startCombo);
							MonoSingleton<SoundManager>.instance.PlaySoundAfterDelay(0.1f, soundType, 1f, 1f);
							int amount = ScoreCounterProperties.GetIndividualBalloonFrenzyScore(_gem);
							if(amount > 0) {
								floatingPointManager.Play(
									amount,
									stage.GetNodeView(_gem.parent),
									_gem
								);
							}
						});
					}
				}
			}

			// Example with the defaults and three gems: the last gem converts at 0.69 s and
			// onFinish(1) runs at 1.39 s.
			Delayed.Call(count * convertDelay + totalDelay, () => {
				onFinish(1);
			});
		}
	}
}
