/*
 * Plays a looping tutorial clip in which two special gems swap and merge into a rocket. The rocket
 * takes off, flies a spline to a target, and explodes gems and obstacles before refill gems drop
 * in. Awake snapshots positions and components, and Play resets every piece before Step1. Steps
 * chain through sequence callbacks and timed calls. At the end the clip either replays itself or
 * hands over to nextPrefab, which is created under the same parent and given the stored callbacks,
 * and then this object is destroyed.
 */
using UnityEngine;
using Bubble;
using Garravel;

namespace CaldaDex.Popups
{
	[RequireComponent(typeof(UIWidget))]
	public class StepMergeSpecialAnimation : TutorialAnimation 
	{
		public float swapDuration = 0.2f;
		public Animation swapAnimation;
		public GameObject swap1;
		public GameObject swap2;
		
		public GameObject rocket;
		public GameObject rocketTarget;
		public GemView[] destroyedGems;
		public ObstacleView[] obstaclesToDestroy;
		public float obstaclesDelay;
		public Vector3 takeoffOffset = new Vector3(0, 36, 0);
		
		public UIWidget[] flashes;
		
		public Transform[] refill;
		public Transform[] refillPositions;
		
		private UIWidget widget;
		private Vector3[] orgPositions;
		private Vector3[] destPositions;
		
		private ISprite sprite1;
		private ISprite sprite2;
		
		private Vector3 rocketStartPos;

		void Awake()
		{
			widget = GetComponent<UIWidget> ();
			
			orgPositions = new Vector3[refill.Length];
			for(int i=0; i<refill.Length; i++)
			{
				orgPositions[i] = refill[i].localPosition;
			}
			
			// Target positions exist only when refillPositions pairs one-to-one with refill.
			// Otherwise destPositions stays null and Step6 drops each gem by a fixed relative
			// offset instead.
			if (refillPositions !=null && refillPositions.Length == refill.Length)
			{
				destPositions = new Vector3 [refillPositions.Length];
				for(int i=0; i<refillPositions.Length; i++)
				{
					destPositions[i] = refillPositions[i].localPosition;
				}
			}
			
			sprite1 = swap1.GetISprite();
			sprite2 = swap2.GetISprite();
			
			rocketStartPos = rocket.transform.localPosition;

			// Explosion effects from the rocket and the destroyed gems are routed to this Pool.
			customPool = GetComponent<Pool>();
		}

		/// <summary>
		/// Kept so Step7 can pass it to the next clip and report the new object through it.
		/// </summary>
		private System.Action<GameObject> onStop;

		public override void Play (System.Action<GameObject> onStop, System.Action onLoopEnd)
		{
			if (ReferenceEquals(this, null)) { return; }
			
			this.onStop = onStop;
			this.onLoopEnd = onLoopEnd;

			for(int i=0; i<obstaclesToDestroy.Length; i++)
			{
				obstaclesToDestroy[i].gameObject.SetActive(true);
				obstaclesToDestroy[i].sprite.gameObject.SetActive(true);
				obstaclesToDestroy[i].sprite.alpha = 1.0f;
				obstaclesToDestroy[i].transform.localScale = Vector3.one;
			}
			
			for(int i=0; i<destroyedGems.Length; i++)
			{
				destroyedGems[i].gameObject.SetActive(true);
				// Gives each gem's components a chance to reset after the previous loop's
				// explosion. A missing receiver is allowed.
				destroyedGems[i].gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
			}
			
			for(int i=0; i<refill.Length; i++)
			{
				refill[i].localPosition = orgPositions[i];
			}
			
			rocket.transform.localPosition = rocketStartPos;
			rocket.transform.localScale = Vector3.one;
			rocket.transform.localRotation = Quaternion.identity;
			// The rocket is reset to its start pose and hidden until the merge in Step4.
			rocket.SetActive(false);

			Step1();
		}
		
		void Step1()
		{
			if (ReferenceEquals(null, this)) { return; }

			widget.alpha = 0f;
			// Both swap sprites are reset to fully visible at the start of every loop.
			sprite1.alpha = 1f;
			sprite2.alpha = 1f;
			
			ActionInterval fadeIn = Sequence.Give
					(
						FadeUIWidgetTo.Give(1f, 0.5f),
						DelayTime.Give(0.5f),
						Call.Give(Step2)
					);
			fadeIn.Start(this.gameObject);
			StoreActions(fadeIn);
		}
		
		void Step2()
		{
			if (ReferenceEquals(null, this)) { return; }
			
			BaseAction[] actions = new BaseAction[flashes.Length];
			for(int i=0; i<flashes.Length; i++)
			{
				UIWidget flash = flashes[i];
				Sequence s = Sequence.Give
					(
						FadeUIWidgetTo.Give(1f, 0.1f),
						FadeUIWidgetTo.Give(0f, 0.1f),
						DelayTime.Give(0.3f),
						FadeUIWidgetTo.Give(1f, 0.1f),
						FadeUIWidgetTo.Give(0f, 0.1f),
						DelayTime.Give(0.3f),
						FadeUIWidgetTo.Give(1f, 0.1f),
						FadeUIWidgetTo.Give(0f, 0.1f)
					);
				s.onAbort = () => { flash.alpha = 0f; };
				s.Start(flash.gameObject);
				actions[i] = s;
			}
			
			StoreActions(actions);
			
			StoreActions(Delayed.Call(1.4f, Step3));
		}
		
		void Step3()
		{
			if (ReferenceEquals(null, this)) { return; }

			swapAnimation.Play();
			// The swap clip gets a fixed 0.4s before the rocket appears; nothing waits for the
			// animation itself to end.
			StoreActions(Delayed.Call(0.4f, Step4));
		}

		private Pool customPool;
		
		void Step4()
		{
			if (ReferenceEquals(null, this)) { return; }
			
			rocket.SetActive(true);
			var view = rocket.GetComponent<GemView>();
			view.anchor.transform.localScale = Vector3.one;
			
			view.anchor2.transform.localScale = Vector3.one;
			view.anchor3.transform.localScale = Vector3.one;
			var triggerAnimation = rocket.GetComponent<RocketTriggerAnimation>();
			triggerAnimation.force_animateLineExplosion = true;
			triggerAnimation.lineExplosion.customPoolShockwave = 
				triggerAnimation.lineExplosion.customPoolSplash = GetComponent<Pool>();
			
			// The path starts at the rocket's start position plus takeoffOffset, because the
			// takeoff jump moves the rocket by exactly that offset before the spline move begins.
			var path = PathForFish(rocketTarget.transform.localPosition, rocket.transform.localPosition + takeoffOffset);
			var flight = FlyWithPath(path, 1f);
			flight.AddAction(Call.Give(() =>
				{
					// The Unity-object check skips the rest if this component has been destroyed
					// during the flight.
					if (this)
					{
						triggerAnimation.engineParticles.Stop();
						
						Step5();
					}
				}));
				
			flight.Start(rocket);

			StoreActions(flight);
		}
		
		void Step5()
		{
			if (ReferenceEquals(null, this)) { return; }
			
			Sequence seq = Sequence.Give();
			for (int i = 0; i < destroyedGems.Length; i++) {
				// Each closure needs its own copy of the index; capturing i would leave every
				// callback with the final loop value.
				int _i = i;
				seq.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				seq.AddAction(Call.Give(() =>
					{
						var animDestroy = destroyedGems[_i].animStandard;
						animDestroy.customPoolSplash = animDestroy.customPoolShockwave = customPool;
						animDestroy.globalEffects = false;
						animDestroy.Play();
					}));
			}
			
			seq.AddAction(DelayTime.Give(0.2f));
			// Only the gem sequence leads on to Step6. The obstacle sequence runs alongside it and
			// chains nothing.
			seq.AddAction(Call.Give(Step6));
			
			Sequence seq2 = Sequence.Give();
			for (int i = 0; i < obstaclesToDestroy.Length; i++) {
				int _i = i;
				seq2.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				seq2.AddAction(Call.Give(() =>
					{
						// Each obstacle's destruction is pushed back a further obstaclesDelay.
						// This inner timer is not stored with the other actions, so it re-checks
						// that the component still exists.
						Delayed.Call(obstaclesDelay, () =>
						{
							if (this) {
								var obstacle = obstaclesToDestroy[_i];
								if (obstacle != null && obstacle.anim != null)
								{
									obstacle.anim.Play(obstacle.animDestroy.name);
								}
							}
						});
					}));
			}
			
			seq.Start(gameObject);
			seq2.Start(gameObject);
			
			StoreActions(seq, seq2);
		}
		
		void Step6()
		{
			if (ReferenceEquals(null, this)) { return; }
			
			// With no refill gems there is nothing to drop, so the clip goes straight to its
			// ending.
			if (refill == null || refill.Length == 0)
			{
				Step7();
				return;
			}
			
			BaseAction[] actions = new BaseAction[refill.Length];
			for(int i=0; i<refill.Length; i++)
			{
				Sequence s = null;
				if(destPositions != null)
				{
					s = Sequence.Give
						(
							DelayTime.Give(Random.value * 0.03f),
							MoveLocalTo.Give(destPositions[i], 0.2f),
							GetBounceAction(refill[i])
						);
				}
				else
				{
					s = Sequence.Give
						(
							DelayTime.Give(Random.value * 0.03f),
							MoveLocalBy.Give(UPPER_TILE_OFFSET, SINGLE_TILE_MOVE_DURATION),
							GetBounceAction(refill[i])
						);
				}
				
				// The last refill gem's sequence is the one that chains Step7.
				if(i == refill.Length - 1) s.AddAction(Call.Give(Step7));
				actions[i] = s;
				s.Start(refill[i].gameObject);
			}
			
			StoreActions(actions);
		}

		void Step7()
		{
			if (ReferenceEquals(null, this)) { return; }
			
			ActionInterval end = Sequence.Give
					(
						DelayTime.Give(0.4f),
						FadeUIWidgetTo.Give(0f, 0.4f),
						Call.Give(() =>
					{
						foreach (var g in destroyedGems) {
							g.gameObject.SetActive(false);
						}
						this.NotifyLoopEnd();
						// With a follow-up clip, the new instance receives onStop and onLoopEnd.
						// onStop is called once with the new object and then cleared, and this
						// object is destroyed. Without one, the clip loops.
						if (nextPrefab) {
							var obj = nextPrefab.gameObject.InstantiateWithParent(transform.parent.gameObject);
							var sm = obj.GetComponent<TutorialAnimation>();
							if (sm) {
								sm.Play(onStop, onLoopEnd);
							}
							if (onStop != null) {
								onStop(obj);
								onStop = null;
							}
							Object.Destroy(gameObject);
						}
						else {
							this.Play(null, onLoopEnd);
						}
					})
					);
			end.Start(this.gameObject);
			
			StoreActions(end);
		}
		
		public TutorialAnimation nextPrefab;
		
		private BezierSplineCubic PathForFish(Vector3 targetPos, Vector3 srcPos)
		{
			// Builds the flight spline from srcPos to targetPos, with a side direction
			// perpendicular to the travel axis that is passed to the spline setup.
			var middle = (targetPos + srcPos) * 0.5f;
			var distance = targetPos - srcPos;

			var axis = distance.normalized;
			var originMid = middle;
			var pyth = MathUtils.CastOnRay(srcPos, axis, originMid);
			var toOriginMiddle = (originMid - pyth).normalized;

			// When the side vector's squared length falls below this threshold, one side is picked
			// at random: the axis rotated a quarter turn in the XY plane, one way or the other.
			if (toOriginMiddle.sqrMagnitude < 1.435e-42f)
			{
				if (Random.Range(0f, 1f) < 0.5f)
				{
					toOriginMiddle = new Vector3(-axis.y, axis.x, axis.z);
				}
				else 
				{
					toOriginMiddle = new Vector3( axis.y, -axis.x, axis.z);
				}
			}


			var path = new BezierSplineCubic();

			var len = distance.magnitude;
			// If source and target coincide there is no axis to fly along, so an in-place path is
			// used.
			if (len > float.Epsilon)
			{
				FishPaths.PrepareSplineForBarrel1(path, srcPos, targetPos, toOriginMiddle, 0);
			}
			else
			{
				FishPaths.PrepareSplineForInPlaceBarrel(path, srcPos);
			}

			return path;
		}
		
		private Sequence FlyWithPath(BezierSplineCubic path, float time)
		{
			// The returned sequence runs in order: takeoff jump, then firing the trigger animation
			// toward the path end, then the 'time'-second spline move.
			var s = BezierSplineLocalMoveCubic.Give(path, time, true);
			
			var takeoffAction = GetRocketTakeoffAnimation(s);
			
			var triggerAnimation = rocket.GetComponent<RocketTriggerAnimation>();
			var trigger = Call.Give(() =>
				{
					if (triggerAnimation)
					{
						triggerAnimation.Play(null, rocket.GetComponent<GemView>(), null, null, path.End);
					}
				});
			// The target transform is assigned when the flight is built, before the trigger call
			// runs.
			triggerAnimation.rocketTarget = rocketTarget.transform;
			return Sequence.Give(takeoffAction, trigger, s);
		}
		
		private ActionInterval GetRocketTakeoffAnimation(BezierSplineLocalMoveCubic moveAction)
		{
			var triggerAnimation = rocket.GetComponent<RocketTriggerAnimation>();
			var engineParticles = triggerAnimation.engineParticles;

			var jumpDuration = 0.8f;
			// The fly sound plays as the takeoff starts, and the engine particles start 0.1s
			// later.
			var sndAction = Call.Give(() =>
				{
					SoundManager.instance.PlaySound(SoundType.effect_rocket_fly);
					Delayed.Call(0.1f, engineParticles.Play);
				});
			var callback = Call.Give(() => { });
			var takeoff = MoveLocalBy.Give (takeoffOffset, jumpDuration);
			var startRotation = moveAction.GetStartingRotation();
			var zRotation = startRotation.eulerAngles.z;
			// Maps z into (-180, 180] and adds a full turn in the same direction. A start of 270
			// becomes -90, giving RotateBy -90 - 360 = -450. A start of 30 gives 390.
			if (zRotation > 180) { zRotation -= 360; }
			var zRotationSign = zRotation < 0 ? -1 : 1;
			var rotationAmount = 360 * zRotationSign;
			var targetRotation = zRotation + rotationAmount;
			var rotation = EaseSineInOut.Give (RotateBy.Give(new Vector3 (0, 0, targetRotation), jumpDuration));
			var move = Simultaneity.Give (takeoff, rotation);
			return Sequence.Give (sndAction, move, callback);
		}
	}
}
