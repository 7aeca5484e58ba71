/*
 * Plays a looping two-move tutorial on a gem board. It fades the widget in, swaps a gem pair,
 * bursts the first set of destroyed gems one after another, swaps the left counter for a bumping
 * checkmark and drops refill gems, then repeats with the second pair, burst set and right
 * checkmark before fading out. Each step starts the next through a Call action queued at the end
 * of its own actions, and all actions are handed to StoreActions. Once a loop ends, it either
 * spawns nextPrefab as a sibling, passes on the callbacks and destroys itself, or calls Play
 * again.
 */
using UnityEngine;
using Garravel;

namespace CaldaDex.Popups
{
	[RequireComponent(typeof(UIWidget))]
	public class StepObjectiveColorAnimation : TutorialAnimation
	{
		public float swapDuration = 0.2f;
		public Transform[] gems;
		public Transform swapGem1;
		public Transform swapGem2;
		public Bubble.GemView[] destroyedGems1;
		public Transform[] refill1;
		public Transform swap2Gem1;
		public Transform swap2Gem2;
		public Bubble.GemView[] destroyedGems2;
		public Transform[] refill2;

		public GameObject counterLeft;
		public GameObject counterRight;
		public GameObject checkmarkLeft;
		public GameObject checkmarkRight;

		public TutorialAnimation nextPrefab;

		private UIWidget widget;
		/// <summary>
		/// Index-aligned with gems and captured once in Awake, so Play can put every gem back where
		/// the loop started.
		/// </summary>
		private Vector3[] orgPositions;
		private Pool customPool;
		/// <summary>
		/// Read from the left checkmark only, but used as the resting scale for both checkmark
		/// bumps.
		/// </summary>
		private Vector3 checkMarkOrgScale;
		private System.Action<GameObject> onStop;

		void Awake()
		{
			widget = GetComponent<UIWidget>();
			orgPositions = new Vector3[gems.Length];
			// Awake needs gems and checkmarkLeft to be assigned, or it throws before the pool is
			// fetched.
			checkMarkOrgScale = checkmarkLeft.transform.localScale;
			for (int i = 0; i < gems.Length; i++)
			{
				orgPositions[i] = gems[i].localPosition;
			}
			customPool = GetComponent<Pool>();
		}

		public override void Play(System.Action<GameObject> onStop, System.Action onLoopEnd)
		{
			// Unity's overloaded equality makes this true once the object is destroyed, so
			// callbacks still queued after Destroy do nothing.
			if (this == null)
			{
				return;
			}
			this.onStop = onStop;
			this.onLoopEnd = onLoopEnd;

			// Reset states
			HelperReuseObjects<Bubble.GemView>(destroyedGems1, true, true);
			HelperReuseObjects<Bubble.GemView>(destroyedGems2, true, true);
			for (int i = 0; i < gems.Length; i++)
			{
				// The swaps and refill moves shift gems, so positions must be restored before each
				// new loop.
				gems[i].localPosition = orgPositions[i];
			}
			counterLeft.SetActive(true);
			counterRight.SetActive(true);
			checkmarkLeft.SetActive(false);
			checkmarkRight.SetActive(false);
			Step1();
		}

		void Step1()
		{
			if (this == null)
			{
				return;
			}
			var fadeInAction = HelperFadeInWidget(widget, Step2, null);
			StoreActions(fadeInAction);
		}

		void Step2()
		{
			if (this == null)
			{
				return;
			}
			var pos1 = swapGem1.localPosition;
			var pos2 = swapGem2.localPosition;
			// Both moves use the same duration, so chaining Step3 to only the second gem still
			// starts the bursts once the swap is finished.
			var swap1Action = MoveLocalTo.Give(pos2, swapDuration);
			var swap2Action = Sequence.Give(
				MoveLocalTo.Give(pos1, swapDuration),
				Call.Give(Step3)
			);
			swap1Action.Start(swapGem1.gameObject);
			swap2Action.Start(swapGem2.gameObject);
			StoreActions(swap1Action, swap2Action);
		}

		void Step3()
		{
			if (this == null)
			{
				return;
			}
			var destroySequence = Sequence.Give();
			foreach (var gem in destroyedGems1)
			{
				var _gemView = gem;
				// The delay comes before each burst, so three gems burst at 1, 2 and 3 times
				// DELAY_BETWEEN_EXPLOSIONS, and Step4 follows 0.2s after the last one.
				destroySequence.AddAction (DelayTime.Give (DELAY_BETWEEN_EXPLOSIONS));
				destroySequence.AddAction(Call.Give(
					() =>
					{
						// Shockwave and splash effects come from this object's own Pool component
						// rather than a shared one.
						_gemView.animStandard.customPoolShockwave = customPool;
						_gemView.animStandard.customPoolSplash = customPool;
						_gemView.animStandard.Play();
						SoundManager.instance.PlaySound(SoundType.effect_burst_single, 1, 1);
					}
				));
			}
			destroySequence.AddAction (DelayTime.Give (0.1f));
			destroySequence.AddAction(Call.Give(
				() =>
				{
					// This closure runs later from the sequence, so it checks again whether the
					// object still exists.
					if (this == null)
					{
						return;
					}
					checkmarkLeft.SetActive(true);
					counterLeft.SetActive(false);
					var action = CreateBumpAction(checkMarkOrgScale);
					StoreActions(action);
					action.Start(checkmarkLeft);
				}
			));
			destroySequence.AddAction (DelayTime.Give (0.1f));
			destroySequence.AddAction(Call.Give(Step4));
			destroySequence.Start(gameObject);
			StoreActions(destroySequence);
		}

		void Step4()
		{
			if (this == null)
			{
				return;
			}
			var refillActions = new BaseAction[refill1.Length];
			for (int i = 0; i < refill1.Length; i++)
			{
				// A random start delay of up to 0.03s staggers the falling gems slightly.
				var sequence = Sequence.Give(
					DelayTime.Give (Random.value * 0.03f),
					MoveLocalBy.Give(UPPER_TILE_OFFSET, 0.2f),
					GetBounceAction(refill1 [i])
				);
				// Only the last refill gem moves on to Step5; with an empty refill1 array, Step5
				// is called directly below.
				if (i == refill1.Length - 1)
				{
					sequence.AddAction(Call.Give(Step5));
				}
				refillActions[i] = sequence;
				sequence.Start(refill1[i].gameObject);
			}
			StoreActions(refillActions);
			if (refill1.Length == 0)
			{
				Step5();
			}
		}

		void Step5()
		{
			if (this == null)
			{
				return;
			}
			var pos1 = swap2Gem1.localPosition;
			var pos2 = swap2Gem2.localPosition;
			var swap1Action = MoveLocalTo.Give(pos2, swapDuration);
			var swap2Action = Sequence.Give (
				MoveLocalTo.Give(pos1, swapDuration),
				Call.Give(Step6)
			);
			swap1Action.Start(swap2Gem1.gameObject);
			swap2Action.Start(swap2Gem2.gameObject);
			StoreActions(swap1Action, swap2Action);
		}

		void Step6()
		{
			if (this == null)
			{
				return;
			}
			var destroySequence = Sequence.Give();
			foreach (var gem in destroyedGems2)
			{
				var _gemView = gem;
				destroySequence.AddAction (DelayTime.Give (DELAY_BETWEEN_EXPLOSIONS));
				destroySequence.AddAction(Call.Give(
					() =>
					{
						_gemView.animStandard.customPoolShockwave = customPool;
						_gemView.animStandard.customPoolSplash = customPool;
						_gemView.animStandard.Play();
						SoundManager.instance.PlaySound(SoundType.effect_burst_single, 1, 1);
					}
				));
			}
			destroySequence.AddAction (DelayTime.Give (0.1f));
			destroySequence.AddAction(Call.Give(
				() =>
				{
					counterRight.SetActive(false);
					checkmarkRight.SetActive(true);
					var action = CreateBumpAction(checkMarkOrgScale);
					StoreActions(action);
					action.Start(checkmarkRight);
				}
			));
			destroySequence.AddAction (DelayTime.Give (0.1f));
			destroySequence.AddAction(Call.Give(Step7));
			destroySequence.Start(gameObject);
			StoreActions(destroySequence);
		}

		void Step7()
		{
			if (this == null)
			{
				return;
			}
			var refillActions = new BaseAction[refill2.Length];
			for (int i = 0; i < refill2.Length; i++)
			{
				var sequence = Sequence.Give(
					DelayTime.Give (Random.value * 0.03f),
					MoveLocalBy.Give(UPPER_TILE_OFFSET * 3f, 0.4f),
					GetBounceAction(refill2 [i])
				);
				if (i == refill2.Length - 1)
				{
					sequence.AddAction(Call.Give(Step8));
				}
				refillActions[i] = sequence;
				sequence.Start(refill2[i].gameObject);
			}
			StoreActions(refillActions);
			if (refill2.Length == 0)
			{
				Step8();
			}
		}

		void Step8()
		{
			if (this == null)
			{
				return;
			}
			var fadeOutAction = HelperFadeOutWidget(widget,
				delegate
				{
					// Hides the second burst set while the widget is invisible, before the next
					// loop or prefab takes over.
					foreach (var gem in destroyedGems2)
					{
						gem.gameObject.SetActive(false);
					}
					NotifyLoopEnd();
					if (nextPrefab)
					{
						// The next animation is parented beside this one and receives the same
						// onStop and onLoopEnd callbacks.
						var nextGO = nextPrefab.gameObject.InstantiateWithParent(transform.parent.gameObject);
						var nextGO_Anim = nextGO.GetComponent<TutorialAnimation>();
						if (nextGO_Anim)
						{
							nextGO_Anim.Play(onStop, onLoopEnd);
						}
						if (onStop != null)
						{
							// onStop is handed the new object once and then cleared, because this
							// object is destroyed next.
							onStop(nextGO);
							onStop = null;
						}
						Destroy(gameObject);
					}
					else
					{
						// Replaying passes null, so onStop is dropped and only onLoopEnd carries
						// over into later loops.
						Play(null, onLoopEnd);
					}
				},
				null
			);
			StoreActions(fadeOutAction);
		}

		/// <summary>
		/// Scales up to 1.3 times the rest scale over 0.2s and back over 0.2s, so a scale of 1 goes
		/// 1 → 1.3 → 1 in 0.4s.
		/// </summary>
		static BaseAction CreateBumpAction(Vector3 orgScale)
		{
			return Sequence.Give(
				EaseSinIn.Give(ScaleTo.Give(orgScale * 1.3f, 0.2f)),
				EaseSinOut.Give(ScaleTo.Give(orgScale, 0.2f))
			);
		}

	}
}
