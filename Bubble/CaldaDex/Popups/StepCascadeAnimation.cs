/*
 * Plays a looping tutorial clip: the widget fades in, two gems swap, and then each cascades entry
 * in turn explodes its gems and slides its refill tiles up before the next entry starts. After the
 * last entry the widget fades out, the exploded gems are hidden, and Play runs again. Awake
 * records the refill and swap positions that Play restores. Awake also starts two endless square
 * orbits on the dsp transforms, which OnDestroy aborts by token. Every third exploded gem of an
 * entry spawns a floating score popup and adds to the score counter.
 */
using System;
using System.Collections.Generic;
using Bubble;
using Bubble.Extensions;
using Garravel;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CaldaDex.Popups
{
	[RequireComponent(typeof(UIWidget))]
	public class StepCascadeAnimation : TutorialAnimation
	{
		/// <summary>
		/// One cascade stage, holding the gems to explode and the tiles that slide up afterwards.
		/// </summary>
		[Serializable]
		public class DestroyAndRefillPair
		{
			[SerializeField]
			public GemView[] destroyedGems;
			[SerializeField]
			public Transform[] refill;
			/// <summary>
			/// Filled in Awake from refill and read back by Play; an entry stays zero where refill
			/// is null.
			/// </summary>
			[NonSerialized]
			[HideInInspector]
			public Vector3[] orgPositions;
			/// <summary>
			/// Scales the slide: depth 1 moves 32 units in 0.2 s, while depth 2 moves 64 units in
			/// 0.3 s.
			/// </summary>
			[SerializeField]
			public int refillDepth = 1;
		}

		public DestroyAndRefillPair[] cascades;
		public Transform swapGem1;
		public Transform swapGem2;
		public float swapDuration = 0.2f;
		public UIFloatingPoint floatingPointPrefab;
		public UIScoreTutorialCounter uiScoreCounter;
		public Transform[] dsp;

		private UIWidget widget;
		private Vector3 gem1StartPos;
		private Vector3 gem2StartPos;

		/// <summary>
		/// actions and actionTokens are kept index-aligned, so OnDestroy can abort each action with
		/// the token it had when started.
		/// </summary>
		private List<BaseAction> actions = new List<BaseAction>();
		private List<ulong> actionTokens = new List<ulong>();
		
		private void Awake()
		{
			widget = GetComponent<UIWidget>();
			
			foreach (var pair in cascades)
			{
				pair.orgPositions = new Vector3[pair.refill.Length];
				for (int i = 0; i < pair.refill.Length; i++)
				{
					if (pair.refill[i])
					{
						pair.orgPositions[i] = pair.refill[i].localPosition;
					}
				}
			}

			gem1StartPos = swapGem1.localPosition;
			gem2StartPos = swapGem2.localPosition;

			// Needs at least two dsp entries; each one orbits a 116-unit square once every 6 s,
			// the second in the opposite direction to the first.
			Transform gemTr1 = dsp[0];
			Transform gemTr2 = dsp[1];
			var offset = 116f;
			var duration = 1.5f;

			actions.Add(
				RepeatForever.Give(
					Sequence.Give(MoveLocalBy.Give(Vector3.right * offset, duration),
					              MoveLocalBy.Give(Vector3.down * offset, duration),
					              MoveLocalBy.Give(Vector3.left * offset, duration),
					              MoveLocalBy.Give(Vector3.up * offset, duration))).Start(gemTr1.gameObject));
			this.actionTokens.Add(actions[actions.Count - 1].token);
			
			actions.Add(RepeatForever.Give(
					Sequence.Give(MoveLocalBy.Give(Vector3.left * offset, duration),
					              MoveLocalBy.Give(Vector3.up * offset, duration),
					              MoveLocalBy.Give(Vector3.right * offset, duration),
					              MoveLocalBy.Give(Vector3.down * offset, duration))).Start(gemTr2.gameObject));
			this.actionTokens.Add(actions[actions.Count - 1].token);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			for (var i = 0; i < actions.Count; i++)
			{
				var action = actions[i];
				action.Abort(this.actionTokens[i]);
			}
			actions.Clear();
			actionTokens.Clear();
		}
		
		public override void Play(Action<GameObject> onStop, Action onLoopEnd)
		{
			if (this == null)
			{
				return;
			}
			
			this.onLoopEnd = onLoopEnd;
			
			if (uiScoreCounter)
			{
				uiScoreCounter.Reset();
			}
			
			foreach (var pair in cascades)
			{
				foreach (var gemView in pair.destroyedGems)
				{
					gemView.gameObject.SetActive(true);
					// Reactivates gems hidden at the end of the last loop and lets any component
					// with a Reuse method reset itself.
					gemView.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
				}

				for (int i = 0; i < pair.refill.Length; i++)
				{
					if (pair.refill[i])
					{
						pair.refill[i].localPosition = pair.orgPositions[i];
					}
				}
			}

			swapGem1.localPosition = gem1StartPos;
			swapGem2.localPosition = gem2StartPos;

			Step1();
		}

		private void Step1()
		{
			if (this == null)
			{
				return;
			}
			
			// Alpha is zeroed first so the 0.5 s fade always starts from fully transparent, even
			// on a replay.
			widget.alpha = 0;
			var action = Sequence.Give(
				FadeUIWidgetTo.Give(1, 0.5f),
				DelayTime.Give(0.5f),
				Call.Give(Step2));
			action.Start(gameObject);
			StoreActions(action);
		}

		private void Step2()
		{
			if(this == null)
			{
				return;
			}
			
			var action1 = MoveLocalTo.Give(gem2StartPos, swapDuration);
			// Only the second move carries the continuation; both moves last swapDuration, so they
			// end together and cascade 0 then begins.
			var action2 = Sequence.Give(
					MoveLocalTo.Give(gem1StartPos, swapDuration),
					Call.Give(()=>Step4(0))
			);
			
			action1.Start(swapGem1.gameObject);
			action2.Start(swapGem2.gameObject);
			StoreActions(action1, action2);
		}

		private void Step4(int index)
		{
			if(this == null)
			{
				return;
			}
			
			var pair = cascades[index];
			
			var destroyedGems = pair.destroyedGems;
			// Shared by all closures of this stage, so popups appear for the 1st, 4th and 7th gem
			// (counter 0, 3, 6), each worth 90 points.
			var pointCounter = 0;
			var radialAction = Sequence.Give();
			foreach (var gemView in destroyedGems)
			{
				var _gemView = gemView;
				radialAction.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
				radialAction.AddAction(Call.Give(() =>
				{
					_gemView.animStandard.Play();
					MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_burst_single);

					if (pointCounter % 3 == 0)
					{
						PlayFloatingPoint(90, _gemView.transform.position);
					}
					pointCounter++;
				}));
			}

			// After the last explosion and a 0.2 s pause, the same cascade's refill begins.
			radialAction.AddAction(DelayTime.Give(0.2f));
			radialAction.AddAction(Call.Give(()=>{Step5(index);}));
			radialAction.Start(gameObject);
			StoreActions(radialAction);
		}

		private void Step5(int index)
		{
			if(this == null)
			{
				return;
			}
			
			var pair = cascades[index];

			var refill = pair.refill;
			var refillActions = new BaseAction[refill.Length];
			for(int i = 0; i < refill.Length; i++)
			{
				var refillObject = refill[i];
				if (refillObject)
				{
					// A random start of up to 0.03 s staggers the tiles slightly, and each tile
					// bounces after sliding up.
					var refillAction = Sequence.Give(
						DelayTime.Give(UnityEngine.Random.value * 0.03f),
						MoveLocalBy.Give(Vector3.up * 32 * pair.refillDepth, 0.2f + 0.1f * (pair.refillDepth - 1)),
						GetBounceAction(refillObject)
						);
					// Only the last refill tile chains onward, so the chain stops here if that
					// last tile is unassigned.
					if (i == refill.Length - 1)
					{
						refillAction.AddAction(Call.Give(()=>{
							// Moves on to the next cascade, or to the fade-out after the final
							// one.
							if (index + 1 < cascades.Length)
							{
								Step4(index+1);
							}
							else
							{
								Step6();
							}
						}));
					}
					refillActions[i] = refillAction;
					refillAction.Start(refillObject.gameObject);
				}
			}
			
			StoreActions(refillActions);
		}

		private void Step6()
		{
			if(this == null)
			{
				return;
			}

			var fadeTime = 0.4f;
			var action = Sequence.Give(DelayTime.Give(fadeTime), FadeUIWidgetTo.Give(0, fadeTime),
				Call.Give(() =>
				{
				    // Exploded gems are hidden before Play reactivates them, so they do not show
				    // during the replay's fade-in.
				    foreach (var pair in cascades)
				    {
				        foreach (var gemView in pair.destroyedGems)
				        {
				            gemView.gameObject.SetActive(false);
				        }
				    }
				    NotifyLoopEnd();
					Play(null, onLoopEnd);
				}));
			action.Start(gameObject);
			StoreActions(action);
		}

		private void PlayFloatingPoint(int value, Vector3 position)
		{
			if (uiScoreCounter)
			{
				// Each popup is parented to the score counter, drawn at depth 100 and destroyed by
				// its own completion callback; without a counter nothing spawns and no score is
				// added.
				var fgo = floatingPointPrefab.gameObject.InstantiateWithParent(uiScoreCounter.gameObject);
				fgo.transform.position = position;
				var widget = fgo.GetComponent<UIWidget>();
				if (widget)
				{
					widget.depth = 100;
				}
				var textFloatingPoint = fgo.GetComponent<UIFloatingPoint>();
				textFloatingPoint.Play(value, new EvtDelegate(() =>
				{
					if (fgo)
					{
						Destroy(fgo);
					}
				}), Color.white);
		
				// The score is added when the popup starts, not when it finishes.
				uiScoreCounter.UpdateScores(value);
			}
		}
	}
}
