/*
 * Plays a looping tutorial clip in which two gems swap, the flash widgets blink, the listed gems
 * explode one after another while the listed obstacles run their destroy animation, replacement
 * gems pop in, the refill pieces slide into place with a bounce, and the widget fades out. Awake
 * caches the swap and refill positions, and Play restores them on every loop before it starts
 * Step1. Each step starts its actions, passes them to StoreActions and starts the next step
 * through a chained Call or Delayed.Call, so the steps run in order from Step1 to Step6. Step6
 * then either replaces this object with an instance of nextPrefab or calls Play again.
 */
using System;
using Garravel;
using Bubble;
using UnityEngine;

namespace CaldaDex.Popups
{
	[RequireComponent(typeof(UIWidget))]
	public class StepIceAnimation : TutorialAnimation
	{
		public Transform swapGem1;

		public Transform swapGem2;

		public float swapDuration = 0.2f;

		public GemView[] destroyedGems;

		public ObstacleView[] obstaclesToDestroy;

		public float obstaclesDelay;


		public UIWidget[] flashes;

		public Transform[] refill;

		public Transform[] refillPositions;

		public GemView[] nextGemsForDestroyed;

		public TutorialAnimation nextPrefab;

		private UIWidget widget;

		private Vector3[] orgPositions;

		private Vector3[] destPositions;

		private Vector3 gem1StartPos;

		private Vector3 gem2StartPos;

		private Pool customPool;

		Action<GameObject> onStop;

		/// <summary>
		/// Caches the starting local positions that Play puts back on every loop. refill, swapGem1
		/// and swapGem2 must be assigned, or this throws NullReferenceException.
		/// </summary>
		private void Awake()
		{
			widget = GetComponent<UIWidget>();
			orgPositions = new Vector3[refill.Length];
			for (int i = 0; i < refill.Length; i++)
			{
				orgPositions[i] = refill[i].localPosition;
			}
			gem1StartPos = swapGem1.localPosition;
			gem2StartPos = swapGem2.localPosition;
			// destPositions is filled only when refillPositions has one entry per refill piece.
			// Otherwise it stays null and Step5 moves each piece by UPPER_TILE_OFFSET instead.
			if (refillPositions != null && refillPositions.Length == refill.Length)
			{
				destPositions = new Vector3[refillPositions.Length];
				for (int i = 0; i < refillPositions.Length; i++)
				{
					destPositions[i] = refillPositions[i].localPosition;
				}
			}
			customPool = GetComponent<Pool>();
		}


		public override void Play(Action<GameObject> onStop, Action onLoopEnd)
		{
			// Unity's overloaded == makes this true once the component is destroyed. Every step
			// repeats this check because its callbacks can fire after Destroy.
			if (this == null)
			{
				return;
			}
			this.onStop = onStop;
			this.onLoopEnd = onLoopEnd;
			// Undoes what the previous loop's destroy animation left: each obstacle and its sprite
			// are re-activated, and alpha and scale are reset.
			foreach (ObstacleView obs in obstaclesToDestroy)
			{
				obs.gameObject.SetActive(true);
				obs.sprite.gameObject.SetActive(true);
				obs.sprite.alpha = 1f;
				obs.transform.localScale = Vector3.one;
			}
			foreach (GemView v in destroyedGems)
			{
				v.gameObject.SetActive(true);
				// Reuse is sent by name with DontRequireReceiver, so an object with no Reuse
				// handler is skipped without an error.
				v.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
			}
			// Replacement gems start hidden, and Step4 shows each one after the gem at the same
			// index explodes. Null entries are allowed here and in Step4.
			foreach (GemView v2 in nextGemsForDestroyed)
			{
				if (v2 == null)
				{
					continue;
				}
				v2.gameObject.SetActive(false);
				v2.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
			}
			for (int j = 0; j < refill.Length; j++)
			{
				refill[j].localPosition = orgPositions[j];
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
			// Starts fully transparent, fades in over 0.5 s and holds for 0.5 s, so Step2 begins 1
			// s after Play.
			widget.alpha = 0f;
			ActionInterval a1 = Sequence.Give(
				FadeUIWidgetTo.Give(1f, 0.5f),
				DelayTime.Give(0.5f),
				Call.Give(Step2)
				);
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
			// Only swapGem2's sequence carries the Step3 call. That is enough because both moves
			// use the same swapDuration.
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

			// Each flash blinks three times: six 0.1 s fades plus two 0.3 s pauses make 1.2 s per
			// sequence.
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
				// If the sequence is aborted, the flash is set back to transparent rather than
				// left part-faded.
				a.onAbort =
					()=>
					{
						flash.alpha = 0f;
					};
				a.Start(flash.gameObject);
				fls[i] = a;
			}
			StoreActions(fls);
			// Step4 is timed separately from the flashes, so it runs even when there are no
			// flashes. 1.4 s leaves 0.2 s after the 1.2 s blinks end.
			StoreActions(Delayed.Call(1.4f, Step4));
		}

		void Step4()
		{
			if (this == null)
			{
				return;
			}

			// Gem i explodes after (i + 1) × DELAY_BETWEEN_EXPLOSIONS, and Step5 follows 0.2 s
			// after the last one. With three gems, Step5 starts at 3 × DELAY_BETWEEN_EXPLOSIONS +
			// 0.2 s.
			Sequence sEx = Sequence.Give();

			for (int e = 0, n = destroyedGems.Length; e < n; e++)
			{
				// Copies the loop index so that each closure keeps its own value instead of the
				// shared loop variable.
				int _i = e;
				sEx.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				sEx.AddAction(Call.Give(() =>
					{
						if (this)
						{
							GemDestroyAnimation anim = destroyedGems[_i].animStandard;
							// Effects are drawn from the Pool found on this object, and global
							// effects are turned off.
							anim.customPoolShockwave = customPool;
							anim.customPoolSplash = customPool;
							anim.globalEffects = false;
							anim.Play();
							if (anim is GemCasualExplosion ||
								anim is GemBasicExplosion)
							{
								SoundManager.instance.PlaySound(SoundType.effect_burst_single, 1f, 1f);
							}
							// spawn replacement gem

							if (nextGemsForDestroyed != null && _i < nextGemsForDestroyed.Length)
							{
								GemView gemToSpawn = nextGemsForDestroyed[_i];
								if (gemToSpawn)
								{
									// 0.2 s after its gem explodes, the replacement is activated
									// and runs two eased 0.3 s ScaleTo actions, to 1.8 and then
									// back to 1.
									StoreActions(Delayed.Call(0.2f,
										() =>
										{
											GameObject nxt = gemToSpawn.gameObject;
											nxt.SetActive(true);
											ScaleTo s1 = ScaleTo.Give(
												// scale
												Vector3.one * 1.8f, 
												// duration
												0.3f, 
												// absolute
												false, 
												// downY
												true,
												// downXZ 
												true, 
												true); 											
											ScaleTo s2 = ScaleTo.Give(
												// scale
												Vector3.one * 1f,
												// duration
												0.3f,
												// absolute
												false,
												// downY
												true,
												// downXZ
												true,
												true);
											ActionInterval e1 = EaseSine01Concave.Give(s1);
											ActionInterval e2 = EaseSine01Convex.Give(s2);

											Sequence s = Sequence.Give(e1, e2);
											s.Start(nxt);								
											StoreActions(s);
											SoundManager.instance.PlaySound(SoundType.effect_gold_merge, 1f, 1f);
										}));
								}
							}
						}
					}));
			}
			sEx.AddAction(DelayTime.Give(0.2f));
			sEx.AddAction(Call.Give(Step5));
			sEx.Start(gameObject);
			StoreActions(sEx);

			// Obstacles run on a separate sequence alongside the gems with the same stagger, so
			// they never delay Step5.
			if (obstaclesToDestroy != null && obstaclesToDestroy.Length > 0)
			{
				Sequence sObs = Sequence.Give();
				for (int e = 0, n = obstaclesToDestroy.Length; e < n; e++)
				{
					int _i = e;
					sObs.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
					sObs.AddAction(
						Call.Give(
							() =>
							{
								// Each obstacle's destroy animation starts obstaclesDelay seconds
								// after its turn in the stagger. The if (this) check inside skips
								// it once this component is destroyed.
								Delayed.Call(obstaclesDelay, 
									() =>
									{
										if(this)
										{
											ObstacleView obstacle = obstaclesToDestroy[_i];
											if (obstacle != null && obstacle.anim != null)
											{
												obstacle.anim.Play(obstacle.animDestroy.name);
											}
										}
									});

							}));
				}
				sObs.Start(gameObject);
				StoreActions(sObs);
			}
		}
				
		void Step5()
		{
			if (this == null)
			{
				return;
			}

			// With nothing to refill, the clip goes straight to Step6 so the loop still completes.
			if (refill == null || refill.Length == 0)
			{
				Step6();
				return;
			}

			BaseAction[] ref_actions = new BaseAction[refill.Length];

			for (int r = 0, n = refill.Length; r < n; r++)
			{
				// Each piece waits a random 0 to 0.03 s so the pieces do not move in lockstep. It
				// then moves to its cached destination in 0.2 s, or by UPPER_TILE_OFFSET when
				// there are no destinations, and finishes with the bounce from GetBounceAction.
				Sequence s = null;
				if (destPositions != null)
				{
					s = Sequence.Give(
						DelayTime.Give(UnityEngine.Random.value * 0.03f),
						MoveLocalTo.Give(destPositions[r], 0.2f),
						GetBounceAction(refill[r]));
				}
				else
				{
					s = Sequence.Give(
						DelayTime.Give(UnityEngine.Random.value * 0.03f),
						MoveLocalBy.Give(UPPER_TILE_OFFSET, SINGLE_TILE_MOVE_DURATION),
						GetBounceAction(refill[r]));

				}
				

				// Step6 is attached only to the last piece's sequence.
				if (r == refill.Length - 1)
				{
					s.AddAction(Call.Give(Step6));
				}
				ref_actions[r] = s;
				s.Start(refill[r].gameObject);
			}

			StoreActions(ref_actions);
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
							// callbacks. onStop then receives the new object and is cleared so it
							// fires only once, and this object is destroyed.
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
							// Passing null clears onStop, so every later loop carries only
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
