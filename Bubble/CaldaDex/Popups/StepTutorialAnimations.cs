/*
 * Three tutorial animations run as chains of steps. Each step starts timed actions, registers them
 * through StoreActions, and names the next step as the callback that fires when they finish. Play
 * resets the scene and starts Step1. The last step fades out, calls NotifyLoopEnd and then calls
 * Play again to loop. The one exception is StepCrystalAnimation when it has a nextPrefab: it
 * instantiates that prefab, hands over its callbacks and destroys itself. StepGastankAnimation
 * also walks a list of cascades and fills a gauge as gems burst.
 */
namespace CaldaDex.Popups
{
	using UnityEngine;
	using System;
	using System.Collections.Generic;
	using Garravel;
	using Bubble;

	/// <summary>
	/// Swaps two gems, blinks the match, bursts gems and obstacles, refills, then fades out and
	/// either loops or hands off to nextPrefab.
	/// </summary>
	public class StepCrystalAnimation : TutorialAnimation
	{
		public Transform[] gems;
		public Transform swapGem1;
		public Transform swapGem2;
		public GemView[] destroyedGems;
		public ObstacleView[] destroyedObstacles;
		public Transform[] refill1;
		public GameObject[] blinkingMatch;
		public TutorialAnimation nextPrefab;

		UIWidget widget;
		/// <summary>
		/// Captured from gems once in Awake and restored on every Play, so a replay starts from the
		/// layout as placed, not from where the last run left the gems.
		/// </summary>
		Vector3[] orgPositions;
		/// <summary>
		/// Kept only so StepLast can pass it to the next prefab. It is cleared after being invoked
		/// so it fires once.
		/// </summary>
		Action<GameObject> onStop;


		public override void Play(Action<GameObject> onStop, Action onLoopEnd)
		{
			// Unity's overloaded equality makes this true once the object is destroyed, so a step
			// reached from a pending callback after destruction does nothing.
			if (this == null)
			{
				return;
			}

			// This is a bit hackish place to store an action to invoke, but it will
			// allow to re-use 100% of code to create new animations, there is a need to
			// notify this step, that's where this animation ought to be destroyed (this isn't)
			this.onStop = onStop;
			this.onLoopEnd = onLoopEnd;

			// reset structure to potentially re-use animation (could be part of the recycling process)
			HelperReuseObjects<GemView>(destroyedGems);
			HelperReuseObjects<ObstacleView>(destroyedObstacles);

			// Blinking highlights start hidden and only appear in Step3.
			HelperSetAlpha(blinkingMatch, 0);
			HelperRestorePositions<Transform>(gems, orgPositions);

			Step1();
		}


		protected void Awake()
		{
			widget = GetComponent<UIWidget>();

			HelperStorePositions(gems, out orgPositions);
		}


		void Step1()
		{
			if (this == null)
			{
				return;
			}

			var fadeIn = HelperFadeInWidget(widget, Step2);
			StoreActions(fadeIn);
		}


		void Step2()
		{
			if (this == null)
			{
				return;
			}

			var pos1 = swapGem1.localPosition;
			var pos2 = swapGem2.localPosition;
			// Each gem moves to the other's current position over 0.2s. Both moves have the same
			// duration, so attaching Step3 to move2 alone is enough to continue once the swap is
			// done.
			var move1 = MoveLocalTo.Give(pos2, 0.2f, false);
			var move2 = Sequence.Give(
				MoveLocalTo.Give(pos1, 0.2f, false),
				Call.Give(Step3)
			);
			move1.Start(swapGem1.gameObject);
			move2.Start(swapGem2.gameObject);
			StoreActions(new BaseAction[] { move1, move2 });
		}


		void Step3()
		{
			if (this == null)
			{
				return;
			}

			for (int i = 0, count = blinkingMatch.Length; i < count; ++i)
			{
				var isNotFirst = i > 0;
				var go = blinkingMatch[i];
				BaseAction blinkBlock;

				// Only the first blink carries Step4 and the rest run alongside it with no
				// callback, so Step4 fires once whatever the count. If blinkingMatch is empty,
				// nothing reaches Step4.
				if (isNotFirst)
				{
					blinkBlock = HelperPlayBlinkAction(go, null);
				}
				else
				{
					blinkBlock = HelperPlayBlinkAction(go, Step4);
				}

				StoreActions(blinkBlock);
			}
		}


		void Step4()
		{
			if (this == null)
			{
				return;
			}

			// Bursts are spaced by DELAY_BETWEEN_EXPLOSIONS. With three gems, Step5 runs after
			// three delays plus 0.2s.
			var sequence = Sequence.Give();
			foreach (var gem in destroyedGems)
			{
				var _gemView = gem;
				sequence.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				sequence.AddAction(Call.Give(() =>
				{
					// A null entry or one without animStandard is skipped, but it still uses up
					// one delay slot.
					if (_gemView != null && _gemView.animStandard != null)
					{
						_gemView.animStandard.Play(null, null, null, null, null, null);
						SoundManager.instance.PlaySound(SoundType.effect_burst_single);
					}
				}));
			}
			sequence.AddAction(DelayTime.Give(0.2f));
			sequence.AddAction(Call.Give(Step5));
			sequence.Start(gameObject);

			StoreActions(new BaseAction[] { sequence });

			// Obstacles burst in parallel on the same spacing, but this sequence carries no
			// continuation, so the timing of Step5 depends only on the gem count.
			var ss = Sequence.Give();
			foreach (var obstacle in destroyedObstacles)
			{
				var _view = obstacle;
				ss.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				ss.AddAction(Call.Give(() => {
					if (_view != null && _view.animDestroy != null) {
						_view.anim.Play(_view.animDestroy.name);
					}
				}));
			}
			ss.Start(gameObject);

			StoreActions(new BaseAction[] { ss });
		}


		void Step5()
		{
			if (this == null)
			{
				return;
			}

			// Step6 is passed to the refill helper as its continuation.
			HelperRefill<Transform>(refill1, UPPER_TILE_OFFSET, 0.2f, Step6);
		}


		void Step6()
		{
			if (this == null)
			{
				return;
			}

			// Holds the finished board for 0.5s before the exit fade.
			var delayedCall = Delayed.Call(0.5f, StepLast, gameObject);
			StoreActions(delayedCall);
		}


		void StepLast()
		{
			if (this == null)
			{
				return;
			}

			// exit anim
			var fadeOut = HelperFadeOutWidget(
				widget,
				delegate()
				{
					// Runs before both branches, so listeners hear about the end of every pass,
					// whether it hands off or loops.
					NotifyLoopEnd();

					if (nextPrefab) {
						// The next animation is created under the same parent and started with the
						// same callbacks. onStop then receives the new object, and this one is
						// destroyed.
						var go = nextPrefab.gameObject.InstantiateWithParent(transform.parent.gameObject);
						var next = go.GetComponent<TutorialAnimation>();
						// If the prefab has no TutorialAnimation, nothing plays, but onStop and
						// the destroy still happen.
						if (next) {
							next.Play(onStop, onLoopEnd);
						}
						if (onStop != null)
						{
							onStop(go);
							onStop = null;
						}
						Destroy(gameObject);
					} else {
						// This should be the very last action that's invoked, make sure it's the last
						// call after all other behaviors are done.
						Play(null, onLoopEnd);
					}
				},
				null
			);

			StoreActions(new BaseAction[] { fadeOut });
		}
	}

	/// <summary>
	/// Shows a finger tap on a gem, fires a dart at a target, bursts that gem, refills the column,
	/// then fades out and loops.
	/// </summary>
	[RequireComponent(typeof(UIWidget))]
	public class StepDartAnimation : TutorialAnimation
	{
		public float swapDuration = 0.2f;
		public GemView[] destroyedGems;
		public UIWidget[] flashes;
		public Transform[] refill;
		public DartAnimation dartAnim;
		public Transform dartAnimTarget;
		public string finger0SpriteName;
		public string finger1SpriteName;
		public UISprite fingerSprite;
		public Transform fingerTransform;

		UIWidget widget;
		Vector3[] orgPositions;
		Vector3 gem1StartPos;
		Vector3 gem2StartPos;

		void Awake()
		{
			widget = GetComponent<UIWidget>();

			// Refill positions are captured once here so Play can put them back before each pass.
			orgPositions = new Vector3[refill.Length];
			for (int i = 0; i < refill.Length; i += 1)
			{
				orgPositions[i] = refill[i].localPosition;
			}

			fingerSprite.alpha = 0;
		}


		public override void Play(Action<GameObject> onStop, Action onLoopEnd)
		{
			if (this == null)
			{
				return;
			}

			this.onLoopEnd = onLoopEnd;

			foreach (GemView gem in destroyedGems)
			{
				// DontRequireReceiver lets gems without a Reuse handler pass silently.
				gem.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
			}

			for (int i = 0; i < refill.Length; ++i)
			{
				refill[i].localPosition = orgPositions[i];
			}

			Step1();
		}


		void Step1()
		{
			if (this == null)
			{
				return;
			}
			// Alpha is forced to 0 so the 0.5s fade-in and 0.5s hold start from invisible.
			widget.alpha = 0;
			var action = Sequence.Give(
				FadeUIWidgetTo.Give(1, 0.5f),
				DelayTime.Give(0.5f),
				Call.Give(Step2)
			);
			action.Start(gameObject);
			StoreActions(action);
		}


		void Step2()
		{
			if (this == null)
			{
				return;
			}

			// show hand swipe
			float fingerMove1Duration = 0.5f;
			float fingerDelayDuration = 0.2f;

			fingerSprite.alpha = 0;
			fingerSprite.SetSprite(finger0SpriteName);

			var fingerAnim = FadeUISpriteTo.Give(1, fingerMove1Duration);
			// If the fade is aborted, the finger is hidden rather than left partly visible.
			fingerAnim.onAbort += (() => {
				fingerSprite.alpha = 0;
			});
			StoreActions(
				fingerAnim.Start(fingerSprite.gameObject)
			);
			// The finger starts offset 50 units down from the first destroyed gem and moves onto
			// it over fingerMove1Duration. This needs at least one entry in destroyedGems.
			fingerTransform.localPosition = destroyedGems[0].transform.localPosition.Translate(Vector3.down * 50f);

			var move1 = MoveLocalTo.Give(destroyedGems[0].transform.localPosition, fingerMove1Duration, false)
				.EaseSineInOut();
			StoreActions(
				move1.Start(fingerTransform.gameObject)
			);

			// Timeline: at 0.6s the finger switches to the pressed sprite, and at 0.8s it switches
			// back and starts a 0.5s fade-out.
			StoreActions(
				Delayed.Call(fingerMove1Duration + 0.1f, () =>
				{
					// Unity's bool conversion is false for destroyed objects, so the sprite is not
					// touched after teardown.
					if (this && fingerSprite)
					{
						fingerSprite.SetSprite(finger1SpriteName);
					}
				})
				.AddAction(DelayTime.Give(fingerDelayDuration))
				.AddAction(Call.Give(() =>
				{
					fingerSprite.SetSprite(finger0SpriteName);

					var fadeOutAnim = FadeUISpriteTo.Give(0, fingerMove1Duration);
					fadeOutAnim.onAbort += (() => {
						fingerSprite.alpha = 0;
					});
					StoreActions(
						fadeOutAnim.Start(fingerSprite.gameObject)
					);
				}))
			);

			// Step3 runs at 0.8s, the same moment the finger starts lifting, so the dart appears
			// as the tap ends.
			StoreActions(
				Delayed.Call(fingerMove1Duration + 0.1f + fingerDelayDuration, Step3)
			);
		}

		void Step3()
		{
			if (this == null) {
				return;
			}

			dartAnim.gameObject.SetActive(true);
			// After 1s Step4 runs, and the dart is hidden 0.2s after that.
			dartAnim.PlayWithTarget(dartAnimTarget.localPosition, true);

			StoreActions(
				Delayed.Call(1, () =>
				{
					if (this)
					{
						StoreActions(
							Delayed.Call(0.2f, () =>
							{
								if (this)
								{
									dartAnim.gameObject.SetActive(false);
								}
							})
						);
						
						Step4();
					}
				})
			);
		}

		void Step4()
		{
			if (this == null)
			{
				return;
			}

			var action = Sequence.Give(
				DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS),
				Call.Give(() =>
				{
					// Only the first destroyed gem bursts in this animation.
					destroyedGems[0].animStandard.Play(null, null, null, null, null, null);
				}),
				DelayTime.Give(0.2f),
				Call.Give(Step5)
			);
			action.Start(gameObject);

			StoreActions(new BaseAction[] { action });
		}


		void Step5()
		{
			if (this == null)
			{
				return;
			}

			BaseAction[] refillActions = new BaseAction[refill.Length];
			for (int i = 0; i < refill.Length; ++i)
			{
				// Each refill gem waits a random 0 to 0.03s, drops by UPPER_TILE_OFFSET and
				// bounces. Because of the random wait, the gem carrying Step6 may land up to 0.03s
				// before the others.
				var refillAction = Sequence.Give(
					DelayTime.Give(UnityEngine.Random.value * 0.03f),
                    MoveLocalBy.Give(UPPER_TILE_OFFSET, SINGLE_TILE_MOVE_DURATION),
                    GetBounceAction(refill[i])
                );

                // Only the last refill gem triggers Step6. With an empty refill array, Step6 is
                // called directly below.
                if (i == (refill.Length - 1)) {
                    refillAction.AddAction(Call.Give(Step6));
                }

				refillActions[i] = refillAction;
				refillAction.Start(refill[i].gameObject);
			}

			StoreActions(refillActions);
			if (refill.Length == 0)
			{
				Step6();
			}
        }

        void Step6() {
            if (this == null)
            {
                return;
            }

            // Holds 0.4s, fades out over 0.4s, then loops.
            var action = Sequence.Give(
                DelayTime.Give(0.4f),
                FadeUIWidgetTo.Give(0, 0.4f),
                Call.Give(() => {
                    NotifyLoopEnd();

                    // This should be the very last action that's invoked, make sure it's the last
                    // call after all other behaviors are done.
                    Play(null, onLoopEnd);
                })
            );
            action.Start(gameObject);

            StoreActions(new BaseAction[] { action });
        }
    }

	/// <summary>
	/// Swaps two gems and runs each cascade's burst and refill in order while a gauge fills. A
	/// gastank then moves to a target, flashes, and its gas bursts extra gems before it leaves, and
	/// the scene fades and loops.
	/// </summary>
	[RequireComponent(typeof(UIWidget))]
	public class StepGastankAnimation : TutorialAnimation
	{
		/// <summary>
		/// One cascade: gems that burst, and the gems that drop in after them.
		/// </summary>
		[Serializable]
		public class DestroyAndRefillPair
		{
			[SerializeField]
			public GemView[] destroyedGems;
			[SerializeField]
			public Transform[] refill;
			[NonSerialized]
			[HideInInspector]
			public Vector3[] orgPositions;
			[SerializeField]
			public int refillDepth = 1;
		}

		public DestroyAndRefillPair[] cascades;

		public Transform swapGem1;
		public Transform swapGem2;
		public float swapDuration = 0.2f;

		public UIFloatingPoint floatingPointPrefab;

		public UIGastankTutorial uiGastank;
		public Transform gastankTarget;
		public UIWidget[] flashes;
		public GemView[] destroyedByGastank;

		/// <summary>
		/// Left empty, no event is dispatched on disable.
		/// </summary>
		public string dispatchEventOnAnimationClose = string.Empty;
		public UIPanel gemsPanel;

		UIWidget widget;
		Vector3 gem1StartPos;
		Vector3 gem2StartPos;
		int totalGems;
		int amountDestroyedGems;
		/// <summary>
		/// Taken from this GameObject in Awake and given to gas-burst gems as the pool for their
		/// shockwave and splash effects.
		/// </summary>
		Pool customPool;

		void Awake()
		{
			widget = GetComponent<UIWidget>();
			foreach (DestroyAndRefillPair pair in cascades)
			{
				pair.orgPositions = new Vector3[pair.refill.Length];
				for (int i = 0; i < pair.refill.Length; i += 1)
				{
					if (pair.refill[i])
					{
						pair.orgPositions[i] = pair.refill[i].localPosition;
					}
				}
			}

			customPool = gameObject.GetComponent<Pool>();

			// Fixed start positions. Step2 swaps toward these stored values and Play restores
			// them, so repeated loops do not drift.
			gem1StartPos = swapGem1.localPosition;
			gem2StartPos = swapGem2.localPosition;

			// Counts non-null gems across all cascades. UpdateGastank divides by this count.
			totalGems = 0;
			amountDestroyedGems = 0;
			foreach (DestroyAndRefillPair pair in cascades)
			{
				foreach (GemView gem in pair.destroyedGems)
				{
					if (gem != null) {
						++totalGems;
					}
				}
			}

			UpdateGastank();
		}


		List<BaseAction> actions = new List<BaseAction>();
		List<ulong> actionTokens = new List<ulong>();


		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Each action is aborted with the token at the same index, so both lists must grow
			// together.
			for (int i = 0; i < actions.Count; ++i)
			{
				var action = actions[i];
				action.Abort(actionTokens[i]);
			}

			actions.Clear();
			actionTokens.Clear();
		}


		protected override void OnDisable()
		{
			base.OnDisable();

			// Fires on every disable, including the one that precedes destruction.
			if (!string.IsNullOrEmpty(dispatchEventOnAnimationClose))
			{
				Evt.Dispatch(dispatchEventOnAnimationClose);
			}
		}


		public override void Play(Action<GameObject> onStop, Action onLoopEnd)
		{
			if (this == null)
			{
                return;
            }

			this.onLoopEnd = onLoopEnd;

			if (uiGastank) {
				uiGastank.Reset();
			}

			foreach (DestroyAndRefillPair pair in cascades)
			{
				foreach (GemView gem in pair.destroyedGems)
				{
					// Reactivated here because Step8 deactivates them before looping.
					gem.gameObject.SetActive(true);
					gem.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
				}

				for (int i = 0; i < pair.refill.Length; ++i)
				{
					if (pair.refill[i])
					{
						pair.refill[i].localPosition = pair.orgPositions[i];
					}
				}
			}

			foreach (GemView gem in destroyedByGastank)
			{
				// Undoes the 1.7x scale that Step7 applies before the gas bursts.
				gem.anchor3.transform.localScale = Vector3.one;
				gem.gameObject.SetActive(true);
				gem.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
			}

			swapGem1.localPosition = gem1StartPos;
			swapGem2.localPosition = gem2StartPos;

			amountDestroyedGems = 0;
			// With no gems destroyed, the gauge returns to 0.8.
			UpdateGastank();

			Step1();
        }


        void Step1() {
			if (this == null)
			{
				return;
			}

			widget.alpha = 0;
			var action = Sequence.Give(
				FadeUIWidgetTo.Give(1, 0.5f),
				DelayTime.Give(0.5f),
				Call.Give(Step2)
			);
			action.Start(gameObject);
			StoreActions(action);
		}


		void Step2()
		{
			if (this == null) {
				return;
			}

			var move1 = MoveLocalTo.Give(gem2StartPos, swapDuration, false);
			var move2 = Sequence.Give(
				MoveLocalTo.Give(gem1StartPos, swapDuration, false),
				Call.Give(() => {
					// The swap continues straight into cascade 0, so cascades needs at least one
					// entry.
					Step4(0);
				})
			);

			move1.Start(swapGem1.gameObject);
			move2.Start(swapGem2.gameObject);

			StoreActions(new BaseAction[] { move1, move2 });
		}


		void Step4(int index)
		{
			if (this == null)
			{
				return;
			}

			DestroyAndRefillPair pair = cascades[index];

			GemView[] destroyedGems = pair.destroyedGems;

			var sequence = Sequence.Give();
			foreach (var gem in destroyedGems)
			{
				var _gemView = gem;
				sequence.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				sequence.AddAction(Call.Give(() =>
				{
					_gemView.animStandard.Play(null, null, null, null, null, null);
					SoundManager.instance.PlaySound(SoundType.effect_burst_single);

					// Each burst raises the count and updates the gauge, so it climbs step by step
					// toward 1.
					++amountDestroyedGems;
					UpdateGastank();
				}));
			}
			sequence.AddAction(DelayTime.Give(0.2f));
			sequence.AddAction(Call.Give(() => {
				Step5(index);
			}));
			sequence.Start(gameObject);

			StoreActions(new BaseAction[] { sequence });
		}


		void Step5(int index)
		{
			if (this == null)
			{
				return;
			}

			DestroyAndRefillPair pair = cascades[index];
			Transform[] refill = pair.refill;

			BaseAction[] refillActions = new BaseAction[refill.Length];
			for (int i = 0; i < refill.Length; ++i)
			{
				var refillTR = refill[i];
				if (refillTR) {
					var refillAction = Sequence.Give(
						DelayTime.Give(UnityEngine.Random.value * 0.03f),
						MoveLocalBy.Give(Vector3.up * 32 * pair.refillDepth, 0.2f + 0.1f * (pair.refillDepth - 1)),
						GetBounceAction(refillTR)
					);

					// The last refill slot drives the chain, going to the next cascade or, after
					// the final one, to Step6. If that slot is null or refill is empty, no
					// continuation is attached.
					if (i == (refill.Length - 1))
					{
						refillAction.AddAction(Call.Give(() => {
							if (index + 1 < cascades.Length) {
								Step4(index + 1);
							} else {
								Step6();
							}
						}));
					}

					refillActions[i] = refillAction;
					refillAction.Start(refillTR.gameObject);
				}
			}

			StoreActions(refillActions);
		}


		void Step6()
		{
			if (this == null)
			{
				return;
			}

			// Waits uiGastank.rotateDuration, then blinks each flash three times. Each blink is
			// 0.1s up and 0.1s down with 0.3s between, 1.2s in all, and Step7 follows 1.4s after
			// the blinks start.
			uiGastank.RotateAndMove(gastankTarget);

			StoreActions( new BaseAction[] {
				Delayed.Call(uiGastank.rotateDuration, () => {
					if (this == null)
					{
						return;
					}

					BaseAction[] actions = new BaseAction[flashes.Length];
					for (int i = 0; i < flashes.Length; ++i)
					{
						var flash = flashes[i];
						var action = Sequence.Give(
							FadeUIWidgetTo.Give(1, 0.1f),
							FadeUIWidgetTo.Give(0, 0.1f),
							DelayTime.Give(0.3f),
							FadeUIWidgetTo.Give(1, 0.1f),
							FadeUIWidgetTo.Give(0, 0.1f),
							DelayTime.Give(0.3f),
							FadeUIWidgetTo.Give(1, 0.1f),
							FadeUIWidgetTo.Give(0, 0.1f)
						);
						// Assigned rather than added, so this replaces any earlier abort handler
						// and leaves the flash hidden if interrupted.
						action.onAbort = (() => {
							flash.alpha = 0;
						});
						action.Start(flash.gameObject);
						actions[i] = action;
					}

					StoreActions(actions);

					StoreActions(
						Delayed.Call(1.4f, Step7)
					);
				})
			});
		}


		void Step7()
		{
			if (this == null)
			{
				return;
			}

			uiGastank.EmitGasParticles();

			foreach (GemView gem in destroyedByGastank)
			{
				var _gemView = gem;
				// Each gas target swells to 1.7x over 1s with sine easing, then bursts using
				// customPool.
				var scale = ScaleTo.Give(Vector3.one * 1.7f, 1) as FiniteTimeAction;
				scale = scale.EaseSine01Convex();
				scale = Sequence.Give(
					scale,
					Call.Give(() => {
						if (this == null)
						{
							return;
						}

						_gemView.animStandard.customPoolShockwave = customPool;
						_gemView.animStandard.customPoolSplash = customPool;
						_gemView.animStandard.Play(null, null, null, null, null, null);
						SoundManager.instance.PlaySound(SoundType.effect_burst_single);
					})
				);
				StoreActions(
					scale.Start(gem.anchor3)
				);
			}

			// The gastank leaves 1.7s after the gas starts, and Step8 follows 0.5s later.
			StoreActions(
				Delayed.Call(1.7f, () => {
					if (this == null)
					{
						return;
					}

					uiGastank.RotateAndMoveOut();
					StoreActions(
						Delayed.Call(0.5f, Step8)
					);
				})
			);
		}


		void Step8()
		{
			if (this == null)
			{
				return;
			}

			var action = Sequence.Give(
				DelayTime.Give(0.4f),
				FadeUIWidgetTo.Give(0, 0.4f),
				Call.Give(() => {
					// Cascade gems are hidden before looping, and Play reactivates them.
					foreach (DestroyAndRefillPair pair in cascades)
					{
						foreach (GemView gem in pair.destroyedGems)
						{
							gem.gameObject.SetActive(false);
						}
					}

					NotifyLoopEnd();

					// This should be the very last action that's invoked, make sure it's the last
					// call after all other behaviors are done.
					Play(null, onLoopEnd);
				})
			);

			action.Start(gameObject);

			StoreActions(new BaseAction[] { action });
		}


		void UpdateGastank()
		{
			if (uiGastank)
			{
				// Maps progress into 0.8 to 1. For example, 5 of 10 gems gives 0.8 + 0.2 × 5 / 10
				// = 0.9. The math is in float, so a totalGems of zero does not throw.
				float normalized = 0.8f + 0.2f * amountDestroyedGems / totalGems;

				uiGastank.SetProgress(normalized);
			}
		}
	}
}
