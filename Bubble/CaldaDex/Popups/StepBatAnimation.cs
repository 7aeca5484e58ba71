/*
 * Plays a looping two-round tutorial on a mock board. Each round swaps two gems, blinks flash
 * widgets, explodes a set of gems and slides refill objects into the gaps; the bat flies only in
 * the first round, and the obstacle plays its destroy animation only in the second. Each step
 * starts its actions, registers them with StoreActions, and ends with a Call to the next step, so
 * control runs Step1 through Step5, then Step2b through Step6. Awake caches every start position
 * once, and Play restores those positions before each loop. Step6 fades out and either hands off
 * to a new instance of nextPrefab and destroys itself, or replays.
 */
using UnityEngine;
using Garravel;

namespace CaldaDex.Popups 
{

	/// <summary>
	/// Step1 fades this UIWidget in and Step6 fades it out. Awake also reads a Pool from the same
	/// object, and GetComponent leaves customPool null if there is none.
	/// </summary>
	[RequireComponent(typeof(UIWidget))]
	public class StepBatAnimation : TutorialAnimation
	{
		/// <summary>
		/// The destroy animation plays only when this view and its animDestroy are both set.
		/// </summary>
		public Bubble.ObstacleView obstacleView;
		public Bubble.BatView batView;
		/// <summary>
		/// Only this transform's local position, read once in Awake, is used, as the bat's
		/// destination in Step4.
		/// </summary>
		public Transform batTarget;

		/// <summary>
		/// The _a fields feed the first round and the _b fields the second; each pair swaps by
		/// moving each gem to the other's start position.
		/// </summary>
		public Transform swapGem1_a;
		public Transform swapGem2_a;
		public Transform swapGem1_b;
		public Transform swapGem2_b;
		public UIWidget[] flashes_a;
	 	public UIWidget[] flashes_b;
		/// <summary>
		/// These are reactivated in Play, exploded in array order, and hidden again in Step6.
		/// </summary>
		public Bubble.GemView[] destroyedGems_a;
		public Bubble.GemView[] destroyedGems_b;
		/// <summary>
		/// The arrays are paired by index: refillObjects_a[i] moves to refillTo_a[i], so each
		/// refillTo array must be at least as long as its refillObjects array.
		/// </summary>
		public Transform[] refillObjects_a;
		public Transform[] refillTo_a;
		public Transform[] refillObjects_b;
		public Transform[] refillTo_b;

		/// <summary>
		/// Given to each exploded gem's standard animation as the pool for its shockwave and
		/// splash.
		/// </summary>
		Pool customPool;

		UIWidget widget;
		/// <summary>
		/// Captured once in Awake and restored in Play, so every loop starts from the authored
		/// layout.
		/// </summary>
		Vector3 gem1StartPos_a;
		Vector3 gem2StartPos_a;
		Vector3 gem1StartPos_b;
		Vector3 gem2StartPos_b;
		Vector3[] orgPositions_a;
		Vector3[] orgPositions_b;
		Vector3[] refillToPositions_a;
		Vector3[] refillToPositions_b;
		Vector3 batTargetPosition;
		Vector3 batOrgPosition;

		public TutorialAnimation nextPrefab;
		public float swapDuration = 0.2f;
		Vector3[] orgPositions;

		/// <summary>
		/// Receives the next animation's object at handoff in Step6, then is cleared so it fires at
		/// most once.
		/// </summary>
		System.Action<GameObject> onStop = null;

		/// <summary>
		/// Play calls Awake directly, so without this flag a second call made after objects had
		/// moved would capture moved positions as the start positions.
		/// </summary>
		bool awake = false;

		void Awake()
		{
			if(awake == false)
			{
				awake = true;
				widget = GetComponent<UIWidget>();
				customPool = GetComponent<Pool>();
				gem1StartPos_a = swapGem1_a.localPosition;
				gem2StartPos_a = swapGem2_a.localPosition;
				gem1StartPos_b = swapGem1_b.localPosition;
				gem2StartPos_b = swapGem2_b.localPosition;
				
				refillToPositions_a = new Vector3[refillTo_a.Length];
				refillToPositions_b = new Vector3[refillTo_b.Length];
				
				for(int i = 0; i < refillTo_a.Length; i++)
				{
					refillToPositions_a[i] = refillTo_a[i].localPosition;
				}
				for(int i = 0; i < refillTo_b.Length; i++)
				{
					refillToPositions_b[i] = refillTo_b[i].localPosition;
				}
				
				orgPositions_a = new Vector3[refillObjects_a.Length];
				orgPositions_b = new Vector3[refillObjects_b.Length];
				
				for(int i = 0; i < refillObjects_a.Length; i++)
				{
					orgPositions_a[i] = refillObjects_a[i].localPosition;
				}
				for(int i = 0; i < refillObjects_b.Length; i++)
				{
					orgPositions_b[i] = refillObjects_b[i].localPosition;
				}
				
				batTargetPosition = batTarget.localPosition;
				batOrgPosition = batView.transform.localPosition;
			}
		}

		public override void Play(System.Action<GameObject> onStop, System.Action onLoopEnd)
		{
			// Unity's overloaded equality makes a destroyed component compare equal to null, so
			// this guard and the same guard in every step stop delayed callbacks from touching a
			// destroyed object.
			if(this == null)
			{
				return;
			}

			Awake();
			
			this.onStop = onStop;
			this.onLoopEnd = onLoopEnd;
			
			foreach(Bubble.GemView gemView in destroyedGems_a)
			{
				gemView.gameObject.SetActive(true);
				// Gems with a Reuse handler can reset their state for the new loop; with
				// DontRequireReceiver, gems without one raise no error.
				gemView.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
			}
			foreach(Bubble.GemView gemView in destroyedGems_b)
			{
				gemView.gameObject.SetActive(true);
				gemView.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
			}

			for(int i = 0; i < refillObjects_a.Length; i++)
			{
				refillObjects_a[i].localPosition = orgPositions_a[i];
			}
			for(int i = 0; i < refillObjects_b.Length; i++)
			{
				refillObjects_b[i].localPosition = orgPositions_b[i];
			}
			swapGem1_a.localPosition = gem1StartPos_a;
			swapGem2_a.localPosition = gem2StartPos_a;
			swapGem1_b.localPosition = gem1StartPos_b;
			swapGem2_b.localPosition = gem2StartPos_b;
			
			// Step4 moves and animates the bat, so its position, alpha and scale are reset here.
			batView.transform.localPosition = batOrgPosition;
			batView.mainWidget.alpha = 1;
			batView.transform.localScale = Vector3.one;

			Step1();
		}

		void Step1()
		{
			if(this == null)
			{
				return;
			}
			
			// The widget starts transparent and fades in over 0.5 s; after a further 0.5 s wait,
			// Step2 runs about 1 s after Play.
			widget.alpha  = 0;
			ActionInterval action = 
				Sequence.Give(
					FadeUIWidgetTo.Give(1, 0.5f),
					DelayTime.Give(0.5f), 
					Call.Give(Step2));
			
			action.Start(gameObject);
			
			StoreActions(action);
		}

		void Step2()
		{
			if(this == null)
			{
				return;
			}
			
			ActionInterval swap1 = 
				MoveLocalTo.Give(gem2StartPos_a, swapDuration);
			
			// Only the second gem's sequence calls the next step, since both moves share
			// swapDuration and end together.
			ActionInterval swap2 =
				Sequence.Give(
					MoveLocalTo.Give(gem1StartPos_a, swapDuration),
					Call.Give(Step3));
			
			swap1.Start(swapGem1_a.gameObject);
			swap2.Start(swapGem2_a.gameObject);
			StoreActions(swap1, swap2);
		}

		void Step3()
		{
			if(this == null)
			{
				return;
			}
			
			// Each flash makes three 0.2 s pulses separated by 0.3 s waits, 1.2 s in all.
			BaseAction[] blinkActions = new BaseAction[flashes_a.Length];
			
			for(int i = 0; i < flashes_a.Length; i++)
			{
				UIWidget flash = flashes_a[i];
				
				ActionInterval action = 
					Sequence.Give(
						FadeUIWidgetTo.Give(1, 0.1f),
						FadeUIWidgetTo.Give(0, 0.1f),
						DelayTime.Give(0.3f),
						FadeUIWidgetTo.Give(1, 0.1f),
						FadeUIWidgetTo.Give(0, 0.1f),
						DelayTime.Give(0.3f),
						FadeUIWidgetTo.Give(1, 0.1f),
						FadeUIWidgetTo.Give(0, 0.1f)
						);
				
				// An aborted blink would otherwise leave its flash partly visible.
				action.onAbort = () => {
					flash.alpha = 0;
				};
				
				action.Start(flash.gameObject);
				blinkActions[i] = action;
			}
			
			StoreActions(blinkActions);
			
			// Step4 is timed separately from the blinks, 0.2 s after they end, so the chain
			// continues even with no flashes.
			StoreActions(Delayed.Call(1.4f, Step4));
		}

		void Step4()
		{
			if(this == null)
			{
				return;
			}
			
			batView.StartFly();
			
			// The bat reaches its target in 0.2 s with sine easing while the explosion sequence
			// begins.
			BaseAction moveAction = EaseSineInOut.Give(MoveLocalTo.Give(batTargetPosition, 0.2f)).Start(batView.gameObject);
			StoreActions(moveAction);
			
			// Each gem's explosion is preceded by one DELAY_BETWEEN_EXPLOSIONS wait: with three
			// gems they burst at one, two and three times that delay, and 0.2 s after the last
			// burst the bat stops and Step5 runs.
			Sequence explodeAction = Sequence.Give();
			
			foreach(Bubble.GemView gemView in destroyedGems_a)
			{
				// The lambda captures this per-iteration copy, so each Call plays its own gem.
				var _gemView = gemView;
				
				explodeAction
					.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS))
					.AddAction(Call.Give(() => {
						_gemView.animStandard.customPoolShockwave = customPool;
						_gemView.animStandard.customPoolSplash = customPool;
						_gemView.animStandard.Play();
						MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_burst_single, 1, 1);
					}));
			}
			
			explodeAction
				.AddAction(DelayTime.Give(0.2f))
				.AddAction(Call.Give(() => {
					batView.StopFly();
					Step5();
				}));
			
			explodeAction.Start(gameObject);
					
			StoreActions(explodeAction);
		}

		void Step5()
		{
			if(this == null)
			{
				return;
			}
			
			// Each refill object waits a random 0 to 0.03 s, moves to its target over 0.2 s, then
			// plays the bounce from GetBounceAction.
			BaseAction[] refillActions = new BaseAction[refillObjects_a.Length];
			for(int i = 0; i < refillObjects_a.Length; i++)
			{
				Sequence moveAction = Sequence.Give(
					DelayTime.Give(UnityEngine.Random.value * 0.03f),
					MoveLocalTo.Give(refillToPositions_a[i], 0.2f), 
					GetBounceAction(refillObjects_a[i])
					);
				// Only the last refill object continues the chain. Its random start delay is at
				// most 0.03 s, so the others have nearly finished when the next step runs. With
				// zero refill objects, Step2b is called directly below.
				if(i == refillObjects_a.Length - 1)
				{
					moveAction.AddAction(Call.Give(Step2b));
				}
				refillActions[i] = moveAction;
				moveAction.Start(refillObjects_a[i].gameObject);
			}
			StoreActions(refillActions);
			if(refillObjects_a.Length == 0)
			{
				Step2b();
			}
		}

		void Step2b()
		{
			if(this == null)
			{
				return;
			}
			
			ActionInterval swap1 = 
				MoveLocalTo.Give(gem2StartPos_b, swapDuration);
			
			ActionInterval swap2 =
				Sequence.Give(
					MoveLocalTo.Give(gem1StartPos_b, swapDuration),
					Call.Give(Step3b));
			
			swap1.Start(swapGem1_b.gameObject);
			swap2.Start(swapGem2_b.gameObject);
			StoreActions(swap1, swap2);
		}

		void Step3b()
		{
			if(this == null)
			{
				return;
			}
			
			BaseAction[] blinkActions = new BaseAction[flashes_b.Length];
			
			for(int i = 0; i < flashes_b.Length; i++)
			{
				UIWidget flash = flashes_b[i];
				
				ActionInterval action = 
					Sequence.Give(
						FadeUIWidgetTo.Give(1, 0.1f),
						FadeUIWidgetTo.Give(0, 0.1f),
						DelayTime.Give(0.3f),
						FadeUIWidgetTo.Give(1, 0.1f),
						FadeUIWidgetTo.Give(0, 0.1f),
						DelayTime.Give(0.3f),
						FadeUIWidgetTo.Give(1, 0.1f),
						FadeUIWidgetTo.Give(0, 0.1f)
						);
				
				action.onAbort = () => {
					flash.alpha = 0;
				};
				
				action.Start(flash.gameObject);
				blinkActions[i] = action;
			}
			
			StoreActions(blinkActions);
			
			StoreActions(Delayed.Call(1.4f, Step4b));
		}

		void Step4b()
		{
			if(this == null)
			{
				return;
			}
			// The obstacle is destroyed 0.5 s into this step, alongside the explosions; the inner
			// check skips it if the object was destroyed during the wait.
			StoreActions(Delayed.Call(0.5f, () => {
				if(this)
				{
					if(obstacleView != null && obstacleView.animDestroy != null)
					{
						obstacleView.anim.Play(obstacleView.animDestroy.name);
					}
				}
			}));
			
			Sequence explodeAction = Sequence.Give();
			
			foreach(Bubble.GemView gemView in destroyedGems_b)
			{
				var _gemView = gemView;
				
				explodeAction
					.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS))
					.AddAction(Call.Give(() => {
						_gemView.animStandard.customPoolShockwave = customPool;
						_gemView.animStandard.customPoolSplash = customPool;
						_gemView.animStandard.Play();
					}));
			}
			
			explodeAction
				.AddAction(DelayTime.Give(0.2f))
				.AddAction(Call.Give(Step5b));
			
			explodeAction.Start(gameObject);
			StoreActions(explodeAction);
		}

		void Step5b()
		{
			if(this == null)
			{
				return;
			}
			
			// Same refill as Step5; when there are no objects, Step6 runs at once.
			if(refillObjects_b.Length > 0)
			{
				BaseAction[] refillActions = new BaseAction[refillObjects_b.Length];
				for(int i = 0; i < refillObjects_b.Length; i++)
				{
					Sequence moveAction = Sequence.Give(
						DelayTime.Give(UnityEngine.Random.value * 0.03f),
						MoveLocalTo.Give(refillToPositions_b[i], 0.2f),
						GetBounceAction(refillObjects_b[i])
					);
					if(i == refillObjects_b.Length - 1)
					{
						moveAction.AddAction(Call.Give(Step6));
					}
					refillActions[i] = moveAction;
					moveAction.Start(refillObjects_b[i].gameObject);
				}
				StoreActions(refillActions);
			}
			else
			{
				Step6();
			}
		}

		void Step6()
		{
			if(this == null)
			{
				return;
			}

			// After a 0.4 s pause the whole tutorial fades out over 0.4 s before the loop ends.
			ActionInterval action = Sequence.Give(
				DelayTime.Give(0.4f),
				FadeUIWidgetTo.Give(0, 0.4f),
				Call.Give(
				() => {
					foreach(Bubble.GemView gemView in destroyedGems_a)
					{
						gemView.gameObject.SetActive(false);
					}
					foreach(Bubble.GemView gemView in destroyedGems_b)
					{
						gemView.gameObject.SetActive(false);
					}
					// Listeners hear the loop end before any handoff or replay.
					NotifyLoopEnd();

					if(nextPrefab)
					{
						// The new animation is placed under the same parent and inherits both
						// callbacks; onStop gets the new object so the caller can track it, and
						// this object is then destroyed.
						GameObject nextAnimObj = nextPrefab.gameObject.InstantiateWithParent(transform.parent.gameObject);
						TutorialAnimation animComponent = nextAnimObj.GetComponent<TutorialAnimation>();
						if(animComponent)
						{
						animComponent.Play(onStop, onLoopEnd);
						}
						
						if(onStop != null)
						{
							onStop(nextAnimObj);
							onStop = null;
						}
						Destroy(gameObject);
					}
					else
					{
						// Replaying passes null, so the caller's onStop is dropped after the first
						// loop and only onLoopEnd keeps firing.
						Play(null, onLoopEnd);
					}
				}
				)
			);
			
			action.Start(gameObject);
			StoreActions(action);
		}
	}
}
