/*
 * Plays a looping tutorial clip in which two gems swap, the matched pieces blink, gems and
 * obstacles explode on staggered timers, two groups of pieces drop in from different heights, and
 * the widget fades out. Play resets state through the base class helpers and starts Step1, and
 * each step then starts the next one. StepLast either hands off to an instance of nextPrefab or
 * restarts through Play.
 */
using System;
using Garravel;
using Bubble;
using UnityEngine;

namespace CaldaDex.Popups
{
	public class StepLolloonAnimation : TutorialAnimation
	{

		public Transform[] gems;
		
		public Transform swapGem1;
		
		public Transform swapGem2;
		
		public GemView[] destroyedGems;

		public ObstacleView[] destroyedObstacles;

		public Transform[] refillShort;

		public Transform[] refillLong;

		public GameObject[] blinkingMatch;

		public TutorialAnimation nextPrefab;

		private UIWidget widget;

		private Vector3[] orgPositions;

		Action<GameObject> onStop;

		protected void Awake ()
		{
			widget = GetComponent<UIWidget>();

			// The positions of gems are cached once so that Play can restore them on every loop.
			HelperStorePositions(gems, out orgPositions);
		}

		public override void Play(Action<GameObject> onStop, Action onLoopEnd)
		{
			if (this == null)
			{
				return;
			}

			this.onStop = onStop;
			this.onLoopEnd = onLoopEnd;

			HelperReuseObjects(destroyedGems);

			HelperReuseObjects(destroyedObstacles);

			HelperSetAlpha(blinkingMatch, 0f);
			
			HelperRestorePositions(gems, orgPositions);

			Step1();
		}

		void Step1()
		{
			if (this == null)
			{
				return;
			}

			FiniteTimeAction t = HelperFadeInWidget(widget, Step2);
			StoreActions(t);
		}

		void Step2()
		{
			if (this == null)
			{
				return;
			}

			// Start positions are read at the moment of the swap. They match the clip's start only
			// if gems includes both swap gems, so that Play has put them back.
			Vector3 gem1StartPos = swapGem1.localPosition;
			Vector3 gem2StartPos = swapGem2.localPosition;

			ActionInterval a1 = MoveLocalTo.Give(gem2StartPos, 0.2f);
			ActionInterval a2 = Sequence.Give(MoveLocalTo.Give(gem1StartPos, 0.2f),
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

			int n = blinkingMatch.Length;
			for (int i = 0; i < n; i++)
			{
				bool isNotFirst = i > 0;
				GameObject obj = blinkingMatch[i];
				BaseAction t = null;
				// Only the first blink carries Step4, so the clip advances exactly once. If
				// blinkingMatch is empty, Step4 is never reached.
				if (isNotFirst)
				{
					t = HelperPlayBlinkAction(obj, null);
				}
				else
				{
					t = HelperPlayBlinkAction(obj, Step4);
				}

				StoreActions(t);
			}
		}

		void Step4()
		{
			if (this == null)
			{
				return;
			}

			Sequence sEx = Sequence.Give();
			foreach(var v in destroyedGems)
			{
				var _gemView = v;
				// Gem i explodes after (i + 1) × DELAY_BETWEEN_EXPLOSIONS. Null views, or views
				// without animStandard, are skipped silently.
				sEx.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				sEx.AddAction(Call.Give(() =>
				{
					if (_gemView != null &&
						_gemView.animStandard != null)
					{
						_gemView.animStandard.Play();
						SoundManager.instance.PlaySound(SoundType.effect_burst_single, 1f, 1f);
					}
				}));
			}
			// Step5 runs 0.5 s after the last explosion.
			sEx.AddAction(DelayTime.Give(0.5f));
			sEx.AddAction(Call.Give(Step5));
			sEx.Start(gameObject);
			StoreActions(sEx);

			// Obstacles run in parallel with the gems on the same stagger and do not delay Step5.
			if (destroyedObstacles != null && destroyedObstacles.Length > 0)
			{
				Sequence s = Sequence.Give();
				foreach (var v in destroyedObstacles)
				{
					var _view = v;
					s.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
					s.AddAction(Call.Give(() =>
						{
							if (_view != null &&
								_view.animDestroy != null)
							{
								_view.anim.Play(_view.animDestroy.name);
							}
						}));
				}
				s.Start(gameObject);
				StoreActions(s);
			}
		}

		void Step5()
		{
			if (this == null)
			{
				return;
			}
			
			// Both groups start together. refillShort gets one tile offset, 0.2 s and Step6 as its
			// callback, while refillLong gets twice the offset and 0.32 s with no callback, so
			// Step6 does not wait for the long group.
			this.HelperRefill(refillShort, UPPER_TILE_OFFSET, 0.2f, Step6, null);

			this.HelperRefill(refillLong, UPPER_TILE_OFFSET * 2f, 0.32f, null, null);
		}

		void Step6()
		{
			if (this == null)
			{
				return;
			}

			// StepLast follows 0.5 s after the short refill completes.
			StoreActions(Delayed.Call(0.5f, StepLast, gameObject));
		}

		void StepLast()
		{
			if (this == null)
			{
				return;
			}

			FiniteTimeAction t = HelperFadeOutWidget(widget,
				delegate
				{
					NotifyLoopEnd();
					// The next clip is created under the same parent with both callbacks. onStop
					// receives it and is cleared, and this object is destroyed. Without
					// nextPrefab, Play(null, ...) restarts the loop and drops onStop.
					if (nextPrefab)
					{
						GameObject g = GameObjectExtensions.InstantiateWithParent(nextPrefab.gameObject, transform.parent.gameObject);
						TutorialAnimation tutorial = g.GetComponent<TutorialAnimation>();
						if (tutorial)
						{
							tutorial.Play(onStop, onLoopEnd);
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
						Play(null, onLoopEnd);
					}				
				});
			StoreActions(t);
		}
	}
}
