/*
 * Plays a looping tutorial clip that shows two gems swapping, the matched gems collapsing into a
 * rocket, and new gems falling in to refill the board. Awake snapshots the gem, refill and swap
 * positions, and Play restores that snapshot before every run, so Awake must have run first. Each
 * step starts its actions and chains the next step from the end of one of them or from a timed
 * call: fade-in, swap, flashes, collapse into the rocket, refill, fade-out. The last step calls
 * Play again, which makes the clip loop.
 */
using UnityEngine;
using Garravel;

namespace CaldaDex.Popups
{
	[RequireComponent(typeof(UIWidget))]
	public class StepMatchRocketAnimation : TutorialAnimation 
	{
		public float swapDuration = 0.2f;
		public Transform swapGem1;
		public Transform swapGem2;
		public Transform spawned;
		public Transform[] collapsedGems;
		
		public UIWidget[] flashes;
		
		public Transform[] refill;
		public Transform[] refillPositions;
		public Transform[] allGems;
		
		private UIWidget widget;
		/// <summary>
		/// Starting local positions of allGems, same indices as allGems, used by Play to undo the
		/// previous loop's moves.
		/// </summary>
		private Vector3[] orgPositions;
		/// <summary>
		/// Resting local positions of the refill gems, matched by index to refill.
		/// </summary>
		private Vector3[] refillDest;
		
		private Vector3 gem1StartPos;
		private Vector3 gem2StartPos;
		
		void Awake()
		{
			widget = GetComponent<UIWidget> ();
			
			orgPositions = new Vector3[allGems.Length];
			for(int i=0; i<allGems.Length; i++)
			{
				orgPositions[i] = allGems[i].localPosition;
			}
			
			refillDest = new Vector3 [refillPositions.Length];
			for(int i=0; i<refillPositions.Length; i++)
			{
				refillDest[i] = refillPositions[i].localPosition;
			}
			
			gem1StartPos = swapGem1.localPosition;
			gem2StartPos = swapGem2.localPosition;
		}
		
		public override void Play (System.Action<GameObject> onStop, System.Action onLoopEnd)
		{
			// Only the loop-end callback is kept; onStop is not used by this class.
			if (ReferenceEquals(this, null)) { return; }
			
			this.onLoopEnd = onLoopEnd;
			
			for(int i=0; i<allGems.Length; i++)
			{
				allGems[i].localPosition = orgPositions[i];
				allGems[i].localScale = Vector3.one;
				allGems[i].gameObject.SetActive(true);
			}
			
			// The rocket stays hidden until the collapse step reveals it.
			spawned.gameObject.SetActive(false);

			Step1();
		}

		void Step1()
		{
			if (ReferenceEquals(null, this)) { return; }

			widget.alpha = 0f;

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
			
			// The two gems trade places: gem1 moves to gem2's start and gem2 to gem1's. Both moves
			// last swapDuration, so chaining Step3 only after gem2's move is enough.
			ActionInterval acEnd = MoveLocalTo.Give(gem2StartPos, swapDuration, false);
			ActionInterval acEnd2 = Sequence.Give
				(
					MoveLocalTo.Give(gem1StartPos, swapDuration, false),
					Call.Give(Step3)
				);

			acEnd.Start(swapGem1.gameObject);
			acEnd2.Start(swapGem2.gameObject);

			StoreActions(acEnd, acEnd2);
		}
		
		void Step3()
		{
			if (ReferenceEquals(null, this)) { return; }
			
			// Each flash blinks three times, taking 6 × 0.1 + 2 × 0.3 = 1.2s in all.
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
				// An aborted flash is forced back to invisible instead of freezing partly lit.
				s.onAbort = () => { flash.alpha = 0f; };
				s.Start(flash.gameObject);
				actions[i] = s;
			}
			
			StoreActions(actions);
			
			// Step4 runs on its own 1.4s timer, not from the end of the flashes, so it comes 0.2s
			// after they finish.
			StoreActions(Delayed.Call(1.4f, Step4));
		}

		void Step4()
		{
			if (ReferenceEquals(null, this)) { return; }
			
			float delay = 0.3f;
			// One slot per collapsing gem plus a last slot for the rocket's reveal sequence.
			BaseAction[] actions = new BaseAction[collapsedGems.Length + 1];
			for (int i = 0, len = collapsedGems.Length; i < len; ++i) {
				var gem = collapsedGems[i];
				var moveToRocket = EaseSine01Concave.Give(MoveLocalTo.Give(spawned.localPosition, delay));
				var scaleToZero = ScaleTo.Give(Vector3.one * 0.5f, delay);
				var seq = Sequence.Give(Simultaneity.Give(moveToRocket, scaleToZero),
					Call.Give(() => gem.gameObject.SetActive(false)));
				actions[i] = seq;
				seq.Start(gem.gameObject);
			}
			
			SoundManager.instance.PlaySound(SoundType.effect_rocket_merge);
			SoundManager.instance.PlaySound(SoundType.effect_merge);
			
			// The rocket appears once the gems reach it (after delay) at 0.6 scale, pops to 1.2
			// and settles at 1. Step5 therefore starts about 0.6s after Step4.
			var nextStep = Sequence.Give(DelayTime.Give(delay),
				Call.Give(() => { spawned.gameObject.SetActive(true); spawned.localScale = Vector3.one * 0.6f; }),
				ScaleTo.Give(Vector3.one * 1.2f, 0.2f),
				ScaleTo.Give(Vector3.one * 1f, 0.1f),
				Call.Give(Step5));
			actions[actions.Length - 1] = nextStep;
			nextStep.Start(spawned.gameObject);

			StoreActions(actions);
		}
		
		void Step5()
		{
			if (ReferenceEquals(null, this)) { return; }

			float height = 34f;
			float duration = 0.2f;
			
			BaseAction[] actions = new BaseAction[refill.Length];
			for(int i=0; i<refill.Length; i++)
			{
				Vector3 from = refill[i].localPosition; 
				Vector3 to = refillDest[i];
				Sequence s = Sequence.Give
					(
						DelayTime.Give(Random.value * 0.03f),
						MoveLocalTo.Give(to, (to-from).magnitude/height * duration),
						GetBounceAction(refill[i])
					);
				// Only the last refill gem chains Step6. Because of the random start delay, it may
				// not be the last one to land.
				if(i == refill.Length -1) s.AddAction(Call.Give(Step6));
				actions[i] = s;
				s.Start(refill[i].gameObject);
			}
			
			StoreActions(actions);
		}

		void Step6()
		{
			if (ReferenceEquals(null, this)) { return; }

			ActionInterval end = Sequence.Give
					(
						DelayTime.Give(0.4f),
						FadeUIWidgetTo.Give(0f, 0.4f),
						Call.Give(() => { NotifyLoopEnd(); Play(null, onLoopEnd); })
					);

			end.Start(this.gameObject);
			
			StoreActions(end);
		}
	}
}
