/*
 * Plays a looping tutorial clip on a UI widget. Two gems swap, gems and obstacles burst, tiles
 * refill, the whirl counter drops, and a whirlwind spins while rows of gems shift. Play stores the
 * callbacks, resets the counter, positions, blinks and reused views, then starts Step1. Each step
 * starts the next through an action callback or a delayed call. The whirl sprite and background
 * rotate through two ActionHolder fields that run apart from the step actions, and OnDestroy
 * cancels them. StepLast either hands over to a new instance of nextPrefab or restarts Play.
 */
namespace CaldaDex.Popups
{
	using UnityEngine;
	using System;
	using System.Collections.Generic;
	using Bubble;
	using Garravel;

	public class StepWhirlwindAnimation : TutorialAnimation
	{
		public GameObject whirlSprite;
		public GameObject whirlBackground;
		public Transform swapGem1;
		public Transform swapGem2;
		public Transform[] gems;
		public GemView[] destroyedGems;
		public ObstacleView[] destroyedObstacles;
		public Transform[] refill;
		public GameObject[] whirlBlink;
		public UILabel whirlCounter;
		public bool clockwise;
		public Transform[] gemsToRotate;
		public Transform[] moveLeft;
		public Transform[] moveRight;
		public Transform[] moveUp;
		public Transform[] moveDown;
		public TutorialAnimation nextPrefab;
		private UIWidget widget;

		private Vector3[] orgPositions;
		/// <summary>
		/// Kept from Play until StepLast. It is called once, with the instance that replaces this
		/// one.
		/// </summary>
		private Action<GameObject> onStop;
		private ActionHolder spriteAction;
		private ActionHolder backgroundAction;

		//===============================================================================================================
		// GRAPHICS RELATED
		//===============================================================================================================

		public override void Play(Action<GameObject> onStop, System.Action onLoopEnd)
		{
			if(this == null) return;

			this.onStop = onStop;
			this.onLoopEnd = onLoopEnd;
			
			SetWhirlLabel(true, "number.1");
			AnimateWhirlwindIdle();

			HelperReuseObjects(destroyedGems, true, true);
			HelperReuseObjects(destroyedObstacles, true, true);

			HelperSetAlpha(whirlBlink, 0f);
			HelperRestorePositions(gems, orgPositions);

			Step1();
		}
		

		//===============================================================================================================
		// UNITY METHODS
		//===============================================================================================================

		protected void Awake()
		{
			widget = GetComponent<UIWidget>();
			// The gem positions are captured once so Play can put the gems back at the start of
			// every loop.
			HelperStorePositions(gems, out orgPositions);
		}
		
		protected override void OnDestroy()
		{
			// These rotations are not passed to StoreActions, so they are cancelled here
			// explicitly.
			spriteAction.CancelAction();
			backgroundAction.CancelAction();
			base.OnDestroy();
		}

		/*
		 * Fade hint in
		 */

		private void Step1()
		{
			if(this == null) return;

			var action = HelperFadeInWidget(widget, Step2);
			StoreActions(action);
		}

		/*
		 * Move gems to simulate swap
		 */

		private void Step2()
		{
			if(this == null) return;

			// The current positions are read on each call instead of cached, so the swap starts
			// from wherever Play left the gems.
			var gem1StartPos = swapGem1.localPosition;
			var gem2StartPos = swapGem2.localPosition;
			var move1 = MoveLocalTo.Give(gem2StartPos, 0.2f);
			var move2 = Sequence.Give(
				MoveLocalTo.Give(gem1StartPos, 0.2f),
				Call.Give(Step3)
			);
			move1.Start(swapGem1.gameObject);
			move2.Start(swapGem2.gameObject);
			StoreActions(move1, move2);

		}

		private void Step3()
		{
			if(this == null) return;

			// play explosions
			var seq = Sequence.Give();
			foreach(var gem in destroyedGems)
			{
				// Copying to a local gives each closure its own gem.
				var _gemView = gem;
				seq.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				seq.AddAction(Call.Give(() =>
				{
					if(_gemView != null && _gemView.animStandard != null)
					{
						_gemView.animStandard.Play();
					}
					// Only the GemCasualExplosion and GemBasicExplosion animations play the burst
					// sound; other explosion types play silently.
					if(_gemView != null && (_gemView.animStandard is GemCasualExplosion || _gemView.animStandard is GemBasicExplosion))
					{
						SoundManager.instance.PlaySound(SoundType.effect_burst_single);
					}
				}));
			}

			// Step4 waits for the gem sequence only. It comes 0.5 s after the last gem burst, or
			// 0.5 s after start when destroyedGems is empty. The obstacle sequence below runs in
			// parallel and is not waited for.
			seq.AddAction(DelayTime.Give(0.5f));
			seq.AddAction(Call.Give(Step4));
			seq.Start(gameObject);
			StoreActions(seq);

			if(destroyedObstacles != null && destroyedObstacles.Length > 0)
			{
				var seq2 = Sequence.Give();
				foreach(var obstacle in destroyedObstacles)
				{
					var _view = obstacle;
					seq2.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
					seq2.AddAction(Call.Give(() =>
					{
						if(_view != null && _view.animDestroy != null)
						{
							_view.anim.Play(_view.animDestroy.name);
							SoundManager.instance.PlaySound(SoundType.effect_burst_single);
						}
					}));
				}
				seq2.Start(gameObject);
				StoreActions(seq2);
			}
		}

		private void Step4()
		{
			if(this == null) return;

			// Refill drops from three tile heights and passes Step5 as the continuation.
			HelperRefill(refill, UPPER_TILE_OFFSET * 3, 0.4f, Step5);
		}

		private void Step5()
		{
			if(this == null) return;

			SetWhirlLabel(false, "number.0");

			for(int i = 0, l = whirlBlink.Length; i < l; i++)
			{
				var isNotFirst = i > 0;
				var whirlAnchor = whirlBlink[i];
				BaseAction action;
				// Only the first blink carries Step6 as its completion callback, so with an empty
				// whirlBlink the clip stops at this step.
				if(isNotFirst) action = HelperPlayBlinkAction(whirlAnchor);
				else action = HelperPlayBlinkAction(whirlAnchor, Step6);
				StoreActions(action);
			}
		}

		private void Step6()
		{
			if(this == null) return;

			SoundManager.instance.PlaySound(SoundType.effect_whirlwind);
			AnimateWhirlwind();
			// The returned duration is not used. Step7 begins 0.2 s into the spin.
			StoreActions(Delayed.Call(0.2f, Step7, gameObject));
		}

		private void Step7()
		{
			HelperMoveGems(moveLeft, LEFT_TILE_OFFSET, 0.6f);
			HelperMoveGems(moveRight, RIGHT_TILE_OFFSET, 0.6f);
			HelperMoveGems(moveUp, UPPER_TILE_OFFSET, 0.6f);
			HelperMoveGems(moveDown, LOWER_TILE_OFFSET, 0.6f);
			// The gem moves last 0.6 s, but the next step starts after 0.2 s. Step8 then waits 1 s
			// more, so StepLast begins 1.2 s after these moves start.
			StoreActions(Delayed.Call(0.2f, Step8));
		}

		private void Step8()
		{
			if(this == null) return;

			StoreActions(Delayed.Call(1f, StepLast, gameObject));
		}

		private void StepLast()
		{
			if(this == null) return;

			var widgetTasks = new List<BaseAction>();
			widgetTasks.Add(
				HelperFadeOutWidget(widget, () =>
				{
					NotifyLoopEnd();
					if(nextPrefab)
					{
						// The replacement is created under the same parent and receives the same
						// callbacks. onStop then gets the new instance and is cleared, so it is
						// not called twice before this object is destroyed.
						var instance = nextPrefab.gameObject.InstantiateWithParent(transform.parent.gameObject);
						var tutorialAnimation = instance.GetComponent<TutorialAnimation>();
						if(tutorialAnimation)
						{
							tutorialAnimation.Play(onStop, onLoopEnd);
						}
						if(onStop != null)
						{
							onStop(instance);
							onStop = null;
						}

						Destroy(gameObject);
					}
					else
					{
						// Without a next prefab the clip loops on this instance, and onStop is
						// dropped.
						Play(null, onLoopEnd);
					}
				})
			);

			StoreActions(widgetTasks.ToArray());
		}

		private void SetWhirlLabel(bool visible, string text)
		{
			if(whirlCounter)
			{
				whirlCounter.gameObject.SetActive(visible);
				whirlCounter.text = text.Localize();
			}
		}

		/// <summary>
		/// An idle turn takes 11 s. Clockwise uses a negative z angle because a positive z rotation
		/// turns counterclockwise.
		/// </summary>
		private void AnimateWhirlwindIdle()
		{
			// cancel any similar action before replacing it
			spriteAction.CancelAction();
			spriteAction.StartAction
			(
				RepeatForever.Give(RotateBy.Give(Vector3.forward * 360 * (clockwise ? -1 : 1), 11f)),
				whirlSprite
			);

			// cancel any similar action before replacing it
			backgroundAction.CancelAction();
		}

		private float AnimateWhirlwind()
		{
			#region Sprite Action
			var totalDuration = 0f;
			var dir = (clockwise ? -1 : 1);

			// The sprite turns once in 0.3 s while accelerating, five times in 0.6 s, then once in
			// 0.3 s while slowing: 7 turns in 1.2 s before it returns to idle.
			var accelerateAction = EaseSine01Concave.Give(RotateBy.Give(Vector3.forward * 360 * 1.0f * dir, 0.3f));
			var rotateAction = RotateBy.Give(Vector3.forward * 360 * 5.0f * dir, 0.6f);
			var decelerateAction = EaseSine01Convex.Give(RotateBy.Give(Vector3.forward * 360 * 1.0f * dir, 0.3f));
			var idleAction = Call.Give(AnimateWhirlwindIdle);
			var action = Sequence.Give(accelerateAction, rotateAction, decelerateAction, idleAction);
			totalDuration = action.duration;

			spriteAction.CancelAction();
			spriteAction.StartAction(action, whirlSprite);
			#endregion

			#region Background Action
			var rate = 0.1f;
			// At rate 0.1 the background turns 0.7 of a revolution (252°) over 1.32 s. Its final
			// Call also runs AnimateWhirlwindIdle, which restarts the sprite idle a second time.
			var accelerateAction2 = EaseSine01Concave.Give(RotateBy.Give(Vector3.forward * 360 * 1.0f * rate * dir, 0.3f));
			var rotateAction2 = RotateBy.Give(Vector3.forward * 360 * 5.0f * rate * dir, 0.6f);
			var decelerateAction2 = EaseSine01Convex.Give(RotateBy.Give(Vector3.forward * 360 * 1.0f * rate * dir, 0.42f));
			var idleAction2 = Call.Give(AnimateWhirlwindIdle);
			var action2 = Sequence.Give(accelerateAction2, rotateAction2, decelerateAction2, idleAction2);
			totalDuration = Mathf.Max(totalDuration, action2.duration);

			backgroundAction.CancelAction();
			backgroundAction.StartAction(action2, whirlBackground);		
			#endregion

			// Returns the longer of the two sequence durations.
			return totalDuration;
		}
	}
}
