/*
 * Plays a looping tutorial clip of a basic match in which two gems swap, the flash widgets blink
 * three times, the matched gems explode one after another, the refill pieces slide by
 * UPPER_TILE_OFFSET with a bounce, and the widget fades out. Awake caches the refill and swap
 * positions that Play restores on every loop before it starts Step1. Each step passes its actions
 * to StoreActions and starts the next step through a chained Call or Delayed.Call. Step6 either
 * replaces this object with an instance of nextPrefab or calls Play again.
 */
using Garravel;
using Bubble;
using UnityEngine;
using System;

namespace CaldaDex.Popups
{
	/// <summary>
	/// Match3 tutorial animation.
	/// </summary>
	[RequireComponent(typeof(UIWidget))]
	public class StepMatch3Animation : TutorialAnimation
	{
		public Transform swapGem1;

		public Transform swapGem2;

		public float swapDuration = 0.2f;

		public GemView[] destroyedGems;

		public UIWidget[] flashes;	

		public Transform[] refill;

		public TutorialAnimation nextPrefab;

		private UIWidget widget;

		private Vector3[] orgPositions;
		
		private Vector3 gem1StartPos;
		
		private Vector3 gem2StartPos;

		private Pool customPool;

		Action<GameObject> onStop;

		/// <summary>
		/// Must run before Play. refill, swapGem1 and swapGem2 must be assigned, or this throws
		/// NullReferenceException.
		/// </summary>
		private void Awake ()
		{
			widget = GetComponent<UIWidget>();
			orgPositions = new Vector3[refill.Length];
			for (int i = 0; i < refill.Length; i++)
			{
				orgPositions[i] = refill[i].localPosition;
			}
			gem1StartPos = swapGem1.localPosition;
			gem2StartPos = swapGem2.localPosition;
			customPool = GetComponent<Pool>();
		}

		public override void Play(Action<GameObject> onStop, Action onLoopEnd)
		{
			if (this == null)
			{
				return;
			}
			this.onStop = onStop;
			this.onLoopEnd = onLoopEnd;

			foreach(GemView v in destroyedGems)
			{
				// Re-activates the gems that Step6 hid. Reuse is sent by name with
				// DontRequireReceiver, so an object without a handler is skipped.
				v.gameObject.SetActive(true);
				v.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
			}
			
			for (int i = 0; i < refill.Length; i++)
			{
				refill[i].localPosition = orgPositions[i];
			}
			swapGem1.localPosition = gem1StartPos;
			swapGem2.localPosition = gem2StartPos;
			Step1();
		}
				
		void Step1()
		{
			if (this == null)
			{
				return;
			}

			// Starts transparent, fades in over 0.5 s and holds for 0.5 s, so Step2 begins 1 s
			// after Play.
			widget.alpha = 0f;
			ActionInterval a1 = Sequence.Give(
				FadeUIWidgetTo.Give(1f, 0.5f),
				DelayTime.Give(0.5f),
				Call.Give(Step2));
			a1.Start(gameObject);
			StoreActions(a1);
		}
		
		void Step2()
		{
			if (this == null)
			{
				return;
			}

			ActionInterval a1 = MoveLocalTo.Give(gem2StartPos, swapDuration);
			// Only swapGem2's sequence calls Step3. That works because both moves share
			// swapDuration.
			ActionInterval a2 = Sequence.Give(MoveLocalTo.Give(gem1StartPos, swapDuration),
				Call.Give(Step3));		
			a1.Start(swapGem1.gameObject);
			a2.Start(swapGem2.gameObject);
			StoreActions(a1, a2);

		}
		
		void Step3()
		{
			if (this == null)
			{
				return;
			}
			// Each flash blinks three times: six 0.1 s fades plus two 0.3 s pauses make 1.2 s.
			BaseAction[] fls = new BaseAction[flashes.Length];
			for (int i = 0, n = flashes.Length; i < n; i++)
			{
				UIWidget flash = flashes[i];
				ActionInterval a = Sequence.Give(
					FadeUIWidgetTo.Give(1f, 0.1f),
					FadeUIWidgetTo.Give(0f, 0.1f),
					DelayTime.Give(0.3f),
					FadeUIWidgetTo.Give(1f, 0.1f),
					FadeUIWidgetTo.Give(0f, 0.1f),		
					DelayTime.Give(0.3f),
					FadeUIWidgetTo.Give(1f, 0.1f),
					FadeUIWidgetTo.Give(0f, 0.1f));
				// If the sequence is aborted, the flash is set back to transparent.
				a.onAbort =
					()=>
					{
						flash.alpha = 0f;
					};
				a.Start(flash.gameObject);
				fls[i] = a;
			}
			StoreActions(fls);
			// Step4 starts 0.2 s after the 1.2 s blinks end, whether or not there are any flashes.
			StoreActions(Delayed.Call(1.4f, Step4));
		}
		
		void Step4()
		{
			if (this == null)
			{
				return;
			}
			// Gem i explodes after (i + 1) × DELAY_BETWEEN_EXPLOSIONS, drawing its effects from
			// this object's Pool. Step5 follows 0.2 s after the last explosion.
			Sequence s = Sequence.Give();
			foreach(var v in destroyedGems)
			{
				var _gemView = v;
				s.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				s.AddAction(Call.Give(() =>
					{
						_gemView.animStandard.customPoolShockwave = customPool;
						_gemView.animStandard.customPoolSplash = customPool;
						_gemView.animStandard.Play();
						if (_gemView.animStandard is GemCasualExplosion ||
							_gemView.animStandard is GemBasicExplosion)
						{
							SoundManager.instance.PlaySound(SoundType.effect_burst_single, 1f, 1f);
						}
					}));
				
			}
			s.AddAction(DelayTime.Give(0.2f));
			s.AddAction(Call.Give(Step5));
			s.Start(gameObject);
			StoreActions(s);
		}
				
		void Step5()
		{
			if (this == null)
			{
				return;
			}
		
			
			BaseAction[] ref_actions = new BaseAction[refill.Length];
			for (int r = 0, n = refill.Length; r < n; r++)
			{
				// A random 0 to 0.03 s start delay keeps the pieces from moving in lockstep, and
				// the bounce from GetBounceAction ends each move.
				Sequence s = Sequence.Give(
					DelayTime.Give(UnityEngine.Random.value * 0.03f),
					MoveLocalBy.Give(UPPER_TILE_OFFSET, SINGLE_TILE_MOVE_DURATION),
					GetBounceAction(refill[r]));
				// Step6 is chained to the last piece only; with zero pieces it is called directly
				// below.
				if (r == refill.Length - 1)
				{
					s.AddAction(Call.Give(Step6));
				}
				ref_actions[r] = s;
				s.Start(refill[r].gameObject);
			}
			StoreActions(ref_actions);
			if (refill.Length == 0)
			{
				Step6();
			}
		}
		
		void Step6()
		{
			if (this == null)
			{
				return;
			}

			// Holds for 0.4 s and fades out over 0.4 s, then hides the exploded gems and calls
			// NotifyLoopEnd.
			ActionInterval e1 = Sequence.Give(
				DelayTime.Give(0.4f),
				FadeUIWidgetTo.Give(0f, 0.4f),
				Call.Give(
					() =>
					{
						foreach (var v in destroyedGems)
						{
							v.gameObject.SetActive(false);
						}
						NotifyLoopEnd();					
						if (nextPrefab)
						{
							// The next clip is created under the same parent and given both
							// callbacks. onStop receives it and is cleared so it fires once, and
							// this object is destroyed.
							GameObject g = GameObjectExtensions.InstantiateWithParent(nextPrefab.gameObject, transform.parent.gameObject);
							TutorialAnimation t = g.GetComponent<TutorialAnimation>();
							if (t)
							{
								t.Play(onStop, onLoopEnd);
							}
							if (onStop != null)
							{
								onStop(g);
								onStop = null;
							}
							Destroy(gameObject);
						}
						else
						{
							// Passing null clears onStop, so every later loop keeps only
							// onLoopEnd.
							Play(null, onLoopEnd);
						}
					}
					));
			e1.Start(gameObject);
			StoreActions(e1);
		}
	}
}
