/*
 * Plays a looping tutorial clip on a UI widget. Two gems swap, three gems burst one after another,
 * flashes blink, refill tiles drop in, and the uber gem grows, flies off and fades. Awake caches
 * the starting positions once. Play restores those positions and the uber gem's anchor state, then
 * starts Step1. Each step queues timed actions whose last callback, or a delayed call, starts the
 * next step, so the steps always run in numeric order. Step8 restarts Play, which makes the clip
 * loop.
 */
using System;
using UnityEngine;
using Bubble;
using Garravel;

namespace CaldaDex.Popups
{
	[RequireComponent(typeof(UIWidget))]
	public class StepUberGemAnimation : TutorialAnimation
	{
		public Transform swapGem1;
		public Transform swapGem2;
		public GemView[] destroyedGems;
		public UIWidget[] flashes;
		public Transform[] refill;
		public UberGemView uberGem;
		public float swapDuration = 0.2f;

		private UIWidget widget;
		/// <summary>
		/// Local positions of the refill tiles, captured in Awake before any animation moves them.
		/// Play copies them back, so the slots match refill index for index.
		/// </summary>
		private Vector3[] orgPositions;

		private Vector3 gem1StartPos;
		private Vector3 gem2StartPos;
		private Vector3 uberGemStartPos;

		//===============================================================================================================
		// UNITY METHODS
		//===============================================================================================================

		void Awake()
		{
			// Awake caches the positions once, so the restore in Play always returns to the
			// scene's authored layout and not to wherever the previous loop ended.
			widget = GetComponent<UIWidget>();

			orgPositions = new Vector3[refill.Length];
			for(var i = 0; i < refill.Length; i++)
			{
				orgPositions[i] = refill[i].localPosition;
			}

			gem1StartPos = swapGem1.localPosition;
			gem2StartPos = swapGem2.localPosition;
			uberGemStartPos = uberGem.transform.localPosition;
		}

		//===============================================================================================================
		// GRAPHICS RELATED
		//===============================================================================================================

		public override void Play(Action<GameObject> onStop, Action onLoopEnd)
		{
			// The comparison uses Unity's overloaded null check, so it is true once the component
			// is destroyed. Every step repeats it because a step can be called back after
			// destruction.
			if(this == null) return;

			this.onLoopEnd = onLoopEnd;

			var gemView = uberGem.GetComponent<GemView>();
			var anchor = gemView.anchor;
			var anchorWidget = anchor.GetComponent<UIWidget>();
			// This undoes the previous loop: Step6 raised the depth to 11, Step6 scaled the anchor
			// to 2 and Step7 faded it to 0.
			anchorWidget.depth = 0;
			anchorWidget.alpha = 1;
			anchorWidget.SetDirty();
			anchor.transform.localScale = Vector3.one;

			// set the gems at proper pre animation position
			foreach(var gem in destroyedGems)
			{
				gem.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
			}

			for(var i = 0; i < refill.Length; i++)
			{
				refill[i].localPosition = orgPositions[i];
			}

			swapGem1.localPosition = gem1StartPos;
			swapGem2.localPosition = gem2StartPos;
			uberGem.transform.localPosition = uberGemStartPos;

			Step1();
		}

		/*
		 * Fade hint in
		 */

		private void Step1()
		{
			if(this == null) return;

			// The widget starts hidden so the fade reaches full opacity after 0.5 s. Step8 leaves
			// it at alpha 0 anyway.
			widget.alpha = 0;
			var action = Sequence.Give(
				FadeUIWidgetTo.Give(1.0f, 0.5f),
				DelayTime.Give(0.5f),
				Call.Give(Step2)
			);
			action.Start(gameObject);
			StoreActions(action);
		}

		/*
		 * Move gems to simulate swap
		 */

		private void Step2()
		{
			if(this == null) return;

			// Each gem moves to the other's cached start position. Only the second move continues
			// to Step3, and both moves take the same swapDuration, so they finish together.
			var move1 = MoveLocalTo.Give(gem2StartPos, swapDuration);
			var move2 = Sequence.Give(
				MoveLocalTo.Give(gem1StartPos, swapDuration),
				Call.Give(Step3)
			);
			move1.Start(swapGem1.gameObject);
			move2.Start(swapGem2.gameObject);
			StoreActions(move1, move2);
		}

		/*
		 * Destroy gems
		 */

		private void Step3()
		{
			if(this == null) return;

			// Play explosion on first gem
			var actionCrush = Sequence.Give(
				DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS),
				Call.Give(() =>
				{
					destroyedGems[0].animStandard.Play();
					SoundManager.instance.PlaySound(SoundType.effect_burst_single);
				}),
				DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS),
				Call.Give(() =>
				{
					destroyedGems[1].animStandard.Play();
					SoundManager.instance.PlaySound(SoundType.effect_burst_single);
				}),
				DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS),
				Call.Give(() =>
				{
					destroyedGems[2].animStandard.Play();
					SoundManager.instance.PlaySound(SoundType.effect_burst_single);
				}),
				DelayTime.Give(0.2f),
				Call.Give(Step4)
			);
			actionCrush.Start(gameObject);
			StoreActions(actionCrush);
		}

		/*
		 * Play fireworks
		 */

		private void Step4()
		{
			if(this == null) return;

			var flashFades = new BaseAction[flashes.Length];
			for(var i = 0; i < flashes.Length; i++)
			{
				var flash = flashes[i];
				// Flash i waits i × DELAY_BETWEEN_EXPLOSIONS, which staggers the flashes like the
				// bursts. It then blinks three times, each blink a 0.1 s fade in and a 0.1 s fade
				// out, with 0.3 s gaps between blinks.
				var flashFade = Sequence.Give(
					DelayTime.Give(i * DELAY_BETWEEN_EXPLOSIONS),
					FadeUIWidgetTo.Give(1, 0.1f),
					FadeUIWidgetTo.Give(0, 0.1f),
					DelayTime.Give(0.3f),
					FadeUIWidgetTo.Give(1, 0.1f),
					FadeUIWidgetTo.Give(0, 0.1f),
					DelayTime.Give(0.3f),
					FadeUIWidgetTo.Give(1, 0.1f),
					FadeUIWidgetTo.Give(0, 0.1f)
				);
				// If the sequence is aborted mid-blink, this hides the flash so it does not stay
				// lit into the next loop.
				flashFade.onAbort = () =>
				{
					flash.alpha = 0;
				};
				flashFade.Start(flash.gameObject);

				flashFades[i] = flashFade;
			}
			StoreActions(flashFades);

			// Step5 follows after a fixed 1.4 s, whatever the number of flashes.
			StoreActions(
				Delayed.Call(1.4f, Step5)
			);
		}

		/*
		 * Refill
		 */

		private void Step5()
		{
			if(this == null) return;

			var length = refill.Length;
			var actions = new BaseAction[length];
			for(var i = 0; i < length; i++)
			{
				var action = Sequence.Give(
					DelayTime.Give(UnityEngine.Random.value * 0.03f),
					MoveLocalBy.Give(UPPER_TILE_OFFSET, SINGLE_TILE_MOVE_DURATION),
					GetBounceAction(refill[i])
				);
				// Scheduling on the last index registers Step6 exactly once, 0.16 s from now,
				// instead of waiting for the tiles to settle. With no tiles the loop never runs,
				// so the check after the loop calls Step6 directly.
				if(i == length - 1)
				{
					StoreActions(Delayed.Call(0.16f, Step6));
				}
				actions[i] = action;
				action.Start(refill[i].gameObject);
			}
			StoreActions(actions);
			if(length == 0)
			{
				Step6();
			}
		}

		private void Step6()
		{
			if(this == null) return;

			var gemView = uberGem.GetComponent<GemView>();
			var anchor = gemView.anchor;
			var anchorWidget = anchor.GetComponent<UIWidget>();
			// Depth 11 draws the growing gem above its neighbours. Play sets it back to 0.
			anchorWidget.depth = 11;
			anchorWidget.SetDirty();

			StoreActions((ScaleTo.Give(Vector3.one * 2, 1.5f).EaseElasticIn()).Start(anchor));

			// Play particles on the gem at the right moment in the animation
			var particlesDelay = 1.5f * 0.85f;
			// The particles start at 1.5 × 0.85 = 1.275 s into the 1.5 s elastic scale. Stop
			// before Play restarts them if they are already running.
			StoreActions(Delayed.Call(particlesDelay, () =>
			{
				if(this)
				{
					uberGem.particles.Stop();
					uberGem.particles.Play();
				}
			}));

			// Play MOVE animation on the gem after the particles took effect
			var moveDelay = 1.5f * 0.90f;
			// Step7 starts at 1.35 s, shortly after the particles and before the scale finishes.
			StoreActions(Delayed.Call(moveDelay, Step7));
		}

		/*
		 * Play MOVE animation
		 */

		private void Step7()
		{
			if(this == null) return;

			uberGem.loopParticles.Stop();
			uberGem.loopParticles.Play();

			// Play fly sound
			SoundManager.instance.PlaySound(SoundType.effect_uber_fly);

			var anchor = uberGem.GetComponent<GemView>().anchor;
			var moveDuration = 1.5f;

			// The move is (-200, 100, 0) local units over 1.5 s, up and to the left.
			var moveBy =
				MoveLocalBy.Give((Vector3.left * 2 + Vector3.up) * 100, moveDuration)
					.EaseSine01Concave();

			StoreActions(
				Delayed.Call(moveDuration * 0.5f, Step8)              // start before the end, looks better
			);

			StoreActions(
				FadeUIWidgetTo.Give(0, moveDuration).Start(anchor)  // fade out by the end
			);

			StoreActions(
				moveBy.Start(uberGem.gameObject)
			);
		}

		/*
		 * Step back
		 */

		private void Step8()
		{
			if(this == null) return;

			// Stopping both particle systems keeps them from trailing into the restarted loop.
			uberGem.particles.Stop();
			uberGem.loopParticles.Stop();

			var delayedStepBackAction = Sequence.Give(
				DelayTime.Give(0.4f),
				FadeUIWidgetTo.Give(0, 0.4f),
				Call.Give(() =>
				{
					NotifyLoopEnd();
					// The restart passes onStop as null. onLoopEnd is kept, so it fires once per
					// loop.
					Play(null, onLoopEnd);
				})
			);
			delayedStepBackAction.Start(gameObject);
			StoreActions(delayedStepBackAction);
		}
	}
}
