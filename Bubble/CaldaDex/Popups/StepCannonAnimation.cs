/*
 * Plays a looping tutorial clip in which two gems swap, a match blinks and explodes, the charged
 * cannon glows, a finger taps it, and its bullet clears a second set of gems before the board
 * refills. Each StepN starts its actions and names the next step as the final callback, so control
 * runs Step1 through StepLast in a fixed order, with the three timers of Step8 running side by
 * side. Awake records the gem positions that Play restores, so every replay starts from the same
 * board. StepLast either hands the callbacks to a newly created nextPrefab and destroys this
 * object, or calls Play again to loop.
 */
using Garravel;
using UnityEngine;

namespace CaldaDex.Popups
{
	public class StepCannonAnimation : TutorialAnimation
	{
		public Transform swapGem1;
		public Transform swapGem2;
		/// <summary>
		/// Positions of these transforms are captured once in Awake into orgPositions and written
		/// back on every Play.
		/// </summary>
		public Transform[] gems;
		public Bubble.GemView[] destroyedGems;
		public Bubble.GemView[] destroyedGemsAfterCannonShot;
		public Bubble.ObstacleView[] destroyedObstacles;
		public Transform[] refillShort;
		public Transform[] refillAfterCannonShot;
		/// <summary>
		/// Each entry is faded to alpha 0 on Play and then blinked in Step3.
		/// </summary>
		public GameObject[] blinkingMatch;

		public UILabel cannonProgress;
		public GameObject cannonActiveContainer;
		public GameObject cannonBulletContainer;
		public GameObject cannonGlow;
		public GameObject fingerContainer;
		public GameObject fingerUp;
		public GameObject fingerDown;
		public Vector3 fingerPositionStart;
		public Vector3 fingerPositionTarget;
		
		public Vector3 cannonBulletPositionStart;
		public Vector3 cannonBulletPositionEnd;

		public float fingerMoveDuration;
		public float cannonBulletFlyDuration;
		public float delayToBulletFire;
		public float delayToFirstDestroyByBullet;
		public float delayBetweenDestroyedGemsByBullet;
		public float delayToSecondRefill;

		public Animation cannonAnimation;
		public ParticleSystem shotEmitter;

		public TutorialAnimation nextPrefab;

		private UIWidget widget;
		private Vector3[] orgPositions;
		/// <summary>
		/// Kept until StepLast hands it over to the next prefab's object, then cleared so it fires
		/// at most once.
		/// </summary>
		private System.Action<GameObject> onStop;

		/// <summary>
		/// Tracks the repeating tint on cannonGlow so SetCannonGlow can avoid starting it twice and
		/// can cancel it.
		/// </summary>
		private ActionHolder glowAnimation;
		
		public override void Play(System.Action<GameObject> onStop, System.Action onLoopEnd)
		{
			// Unity's overloaded equality makes a destroyed component compare equal to null, so
			// this guard stops delayed callbacks from touching a destroyed object.
			if (this == null)
			{
				return;
			}

			this.onStop = onStop;
			this.onLoopEnd = onLoopEnd;

			// The emitter and cannon animation are cleared and rewound so a replay does not keep
			// particles or frames from the previous loop.
			shotEmitter.Clear();
			cannonAnimation.Stop();
			cannonAnimation.Rewind();

			SetFingerState(false, false);
			SetCannonProgress(true, "number.1");
			SetCannonActive(false);
			SetCannonBullet(false);
			SetCannonGlowOff();
			// Gems and obstacles destroyed in the previous loop are brought back before the
			// sequence starts again.
			HelperReuseObjects(destroyedGems, true, true);
			HelperReuseObjects(destroyedObstacles, true, true);
			HelperReuseObjects(destroyedGemsAfterCannonShot, true, true);
			HelperSetAlpha(blinkingMatch, 0.0f);
			HelperRestorePositions(gems, orgPositions);

			Step1();
		}


		protected void Awake()
		{
			widget = GetComponent<UIWidget>();
			// Must run before the first Play, since Play restores gem positions from this array.
			HelperStorePositions(gems, out orgPositions);
		}

		private void Step1()
		{
			if (this == null)
			{
				return;
			}

			var action = HelperFadeInWidget(widget, Step2);
			StoreActions(action);
		}

		private void Step2()
		{
			if (this == null)
			{
				return;
			}

			// Each gem moves to the other's starting spot over 0.2 s; both moves share one
			// duration, so only the second carries the Step3 callback.
			var origPosGem1 = swapGem1.localPosition;
			var origPosGem2 = swapGem2.localPosition;
			var swapAction1 = MoveLocalTo.Give(origPosGem2, 0.2f);
			var swapAction2 = Sequence.Give(
				MoveLocalTo.Give(origPosGem1, 0.2f),
				Call.Give(Step3));
					
			swapAction1.Start(swapGem1.gameObject);
			swapAction2.Start(swapGem2.gameObject);
			StoreActions(swapAction1, swapAction2);
		}

		private void Step3()
		{
			if (this == null)
			{
				return;
			}

			var count = blinkingMatch.Length;
			for (var i = 0; i < count; i++)
			{
				// Only the blink for index 0 continues to Step4, so Step4 starts once however many
				// matches blink, and not at all if blinkingMatch is empty.
				var isNotFirst = i > 0;
				var match = blinkingMatch[i];
				var action = isNotFirst
					? HelperPlayBlinkAction(match)
					: HelperPlayBlinkAction(match, Step4);

				StoreActions(action);
			}
		}

		private void Step4()
		{
			if (this == null)
			{
				return;
			}
			
			var radialAction = Sequence.Give();
			foreach (var gemView in destroyedGems)
			{
				var _gemView = gemView;
				// Each gem waits DELAY_BETWEEN_EXPLOSIONS before exploding, so with three gems
				// Step5 starts after three delays plus 0.5 s.
				radialAction.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				radialAction.AddAction(Call.Give(() =>
				{
					if (_gemView != null && _gemView.animStandard != null)
					{
						_gemView.animStandard.Play();

						// The burst sound plays only for the two explosion types checked here;
						// other animations play silently.
						if (_gemView.animStandard is Bubble.GemCasualExplosion || _gemView.animStandard is Bubble.GemBasicExplosion)
						{
							MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_burst_single);
						}
					}
				}));
			}
			radialAction.AddAction(DelayTime.Give(0.5f));
			radialAction.AddAction(Call.Give(Step5));

			radialAction.Start(gameObject);
			StoreActions(radialAction);
			
			// Obstacles explode on their own parallel sequence, and Step5 is not tied to its end.
			if (destroyedObstacles != null && destroyedObstacles.Length > 0)
			{
				var obstacleAction = Sequence.Give();
				foreach (var view in destroyedObstacles)
				{
					var _view = view;
					obstacleAction.AddAction(DelayTime.Give (DELAY_BETWEEN_EXPLOSIONS));
					obstacleAction.AddAction(Call.Give(()=>{
						if(_view != null && _view.animDestroy != null)
						{
							_view.anim.Play(_view.animDestroy.name);
						}
					}));
				}

				obstacleAction.Start(gameObject);
				StoreActions(obstacleAction);
			}
		}

		private void Step5()
		{
			if(this == null)
			{
				return;
			}

			SetCannonGlowOn();
			SetCannonActive(true);
			SetCannonProgress(false, "number.0");
			// The cannon shows as charged and the counter is hidden before the first refill drops
			// the new tiles in from UPPER_TILE_OFFSET.
			HelperRefill(refillShort, UPPER_TILE_OFFSET, 0.2f, Step6);
		}

		private void Step6()
		{
			if (this == null)
			{
				return;
			}

			StoreActions(Delayed.Call(0.3f, Step7));
		}

		private void Step7()
		{
			if (this == null)
			{
				return;
			}

			var posStart = fingerPositionStart;
			var posEnd = fingerPositionTarget;
			
			// The finger is made invisible and placed at its start point before SetFingerUp
			// activates it, so it fades in rather than popping in.
			nGUIGameObjectHelpers.SetUIAlpha(fingerContainer, 0.0f);
			fingerContainer.transform.localPosition = posStart;

			SetFingerUp();

			// Fade in, glide to the target, press, release, then Step8 runs before the 0.2 s
			// fade-out, so the cannon fires while the finger is still fading away.
			var fingerAction = Sequence.Give(
				FadenGUIObject.Give(1f, 0.2f),
				EaseSineInOut.Give(MoveLocalTo.Give(posEnd, fingerMoveDuration)),
				DelayTime.Give(0.2f),
				Call.Give(SetFingerDown),
				DelayTime.Give(0.2f),
				Call.Give(SetFingerUp),
				DelayTime.Give(0.1f),
				Call.Give(Step8),
				FadenGUIObject.Give(0f, 0.2f),
				Call.Give(SetFingerOff)
			);
			fingerAction.Start(fingerContainer);
			StoreActions(fingerAction);
		}

		private void Step8()
		{
			if (this == null)
			{
				return;
			}
			
			SetCannonGlowOff();

			// All three timers start from this moment, so the order of bullet, gem destruction and
			// Step9 refill follows only from the three delay values set in the inspector.
			var action = Delayed.Call(delayToBulletFire, FireBullet);
			
			
			// Stop and Rewind before Play make the cannon clip restart from its first frame on
			// every loop.
			cannonAnimation.Stop();
			cannonAnimation.Rewind();
			cannonAnimation.Play();
			
			StoreActions(action);

			StoreActions(Delayed.Call(delayToFirstDestroyByBullet, DestroyGemsByBullet));

			StoreActions(Delayed.Call(delayToSecondRefill, Step9));
		}

		private void FireBullet()
		{
			if (this == null)
			{
				return;
			}

			MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_cannon_shot);

			// The bullet is reset to its start point and the charged cannon hidden, so the shot
			// reads as leaving the barrel.
			shotEmitter.Emit(10);
			cannonBulletContainer.transform.localPosition = cannonBulletPositionStart;
			SetCannonActive(false);
			SetCannonBullet(true);
			var action = Sequence.Give(
				MoveLocalTo.Give(cannonBulletPositionEnd, cannonBulletFlyDuration),
				Call.Give(SetCannonBulletOff));
			action.Start(cannonBulletContainer);
		}

		private void DestroyGemsByBullet()
		{
			if (this == null)
			{
				return;
			}

			var radialAction = Sequence.Give();
			foreach (var gemView in destroyedGemsAfterCannonShot)
			{
				var _gemView = gemView;
				// The gems hit by the bullet explode one by one, spaced by
				// delayBetweenDestroyedGemsByBullet, each with a burst sound.
				radialAction.AddAction(DelayTime.Give(delayBetweenDestroyedGemsByBullet));
				radialAction.AddAction(Call.Give(() =>
				{
					if (_gemView != null && _gemView.animStandard != null)
					{
						_gemView.animStandard.Play();
						MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_burst_single);
					}
				}));
			}

			radialAction.Start(gameObject);
			StoreActions(radialAction);
		}

		private void Step9()
		{
			if (this == null)
			{
				return;
			}

			HelperRefill(refillAfterCannonShot, UPPER_TILE_OFFSET, 0.2f, Step10);
		}

		private void Step10()
		{
			if (this == null)
			{
				return;
			}

			StoreActions(Delayed.Call(0.5f, StepLast, gameObject));
		}

		private void StepLast()
		{
			if (this == null)
			{
				return;
			}

			// After the fade-out, the loop end is always reported before the next prefab or the
			// replay begins.
			var fade = HelperFadeOutWidget(widget, () =>
			{
				NotifyLoopEnd();
				if (nextPrefab)
				{
					// The next clip is created under the same parent and started with the same
					// callbacks, so the caller keeps receiving loop-end notices.
					var go = nextPrefab.gameObject.InstantiateWithParent(transform.parent.gameObject);
					var anim = go.GetComponent<TutorialAnimation>();
					if (anim)
					{
						anim.Play(onStop, onLoopEnd);
					}
					// onStop receives the new object so the caller can track the replacement, then
					// this object destroys itself.
					if (onStop != null)
					{
						onStop(go);
						onStop = null;
					}
					Destroy(gameObject);
				}
				else
				{
					// With no next prefab, this object loops by calling Play again with a null
					// onStop.
					Play(null, onLoopEnd);
				}
			});
			StoreActions(fade);
		}

		private void SetCannonProgress(bool visible, string valueKey)
		{
			if (cannonProgress)
			{
				cannonProgress.gameObject.SetActive(visible);
				cannonProgress.text = valueKey.Localize();
			}
		}

		private void SetCannonBulletOff()
		{
			if (this == null)
			{
				return;
			}

			SetCannonBullet(false);
		}

		private void SetCannonActive(bool visible)
		{
			if (cannonActiveContainer)
			{
				cannonActiveContainer.SetActive(visible);
			}
		}

		private void SetCannonGlowOn()
		{
			if (this == null)
			{
				return;
			}

			SetCannonGlow(true);
		}

		private void SetCannonGlowOff()
		{
			if(this == null)
			{
				return;
			}

			SetCannonGlow(false);
		}

		private void SetCannonGlow(bool visible)
		{
			if (cannonGlow)
			{
				cannonGlow.SetActive(visible);

				if(visible)
				{
					// A new tint loop is built only when the holder has no action or its action's
					// token no longer matches the recorded one, so repeated glow-on calls do not
					// stack loops.
					if (glowAnimation.Action == null || glowAnimation.Action.token != glowAnimation.ActionToken)
					{
						var action = RepeatForever.Give(Sequence.Give(TintTo.Give(Color.gray, 0.4f), TintTo.Give(Color.white, 0.4f)));
						var uiSprite=cannonGlow.GetComponent<UISprite>();
						// The sprite is reset to white so each tint cycle starts from the same
						// colour.
						uiSprite.color = Color.white;
						glowAnimation.StartAction(action, cannonGlow);
						StoreActions(action);
					}
				}
			}
			// The tint is cancelled on every glow-off call, even when cannonGlow is unassigned.
			if(!visible)
			{
				glowAnimation.CancelAction();
			}
		}

		private void SetCannonBullet(bool visible)
		{
			if (cannonBulletContainer)
			{
				cannonBulletContainer.SetActive(visible);
			}
		}

		private void SetFingerDown()
		{
			if (this == null)
			{
				return;
			}
			
			SetFingerState(true, true);
		}

		private void SetFingerUp()
		{
			if (this == null)
			{
				return;
			}

			SetFingerState(true, false);
		}

		private void SetFingerOff()
		{
			if (this == null)
			{
				return;
			}

			SetFingerState(false, false);
		}

		/// <summary>
		/// The down and up sprites are set as opposites, so exactly one of them is active whenever
		/// fingerDown and fingerUp are both assigned.
		/// </summary>
		private void SetFingerState(bool visible, bool touchDown)
		{
			if (fingerContainer)
			{
				fingerContainer.SetActive(visible);
			}
			if (fingerDown)
			{
				fingerDown.SetActive(touchDown);
			}
			if (fingerUp)
			{
				fingerUp.SetActive(!touchDown);
			}
		}
	}
}
