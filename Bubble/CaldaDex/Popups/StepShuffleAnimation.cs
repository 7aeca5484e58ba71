/*
 * Loops a shuffle tutorial. The widget fades in, and a finger sprite rises onto touchGem, switches
 * sprite to show a tap and fades out. Every gem then flies through a point near the board's centre
 * to another gem's starting spot before the widget fades out and Play restarts. Timing comes from
 * Delayed.Call with summed durations instead of chaining each action to the next.
 */
using UnityEngine;
using Garravel;

namespace CaldaDex.Popups
{
	[RequireComponent(typeof(UIWidget))]
	public class StepShuffleAnimation : TutorialAnimation
	{
		public float swapDuration = 0.2f;
		public Transform[] gems;
		public Transform touchGem;
		public string finger0SpriteName;
		public string finger1SpriteName;
		public UISprite fingerSprite;
		public Transform fingerTransform;
		private UIWidget widget;
		private Vector3[] orgPositions;
		private Vector3 mediumPos;
		/// <summary>
		/// A permutation of gem indices computed once in Awake, so every loop shuffles into the
		/// same final layout.
		/// </summary>
		private int[] randomIndices;

		void Awake()
		{
			widget = GetComponent<UIWidget>();
			fingerSprite.alpha = 0;
			orgPositions = new Vector3[gems.Length];
			randomIndices = new int[this.gems.Length];
			for (int i = 0; i < gems.Length; i++)
			{
				orgPositions[i] = gems[i].localPosition;
				randomIndices[i] = i;
			}
			// Performs 2n swaps whose index pairs depend only on i, so the order is fixed and
			// never uses Random. Since it only swaps entries, each index still appears exactly
			// once.
			for (int i = 0; i < gems.Length * 2; i++)
			{
				var index1 = ((i+75)*9301 + 49297) % 233280 % gems.Length;
				var index2 = ((i+17)*9301 + 49297) % 233280 % gems.Length;
				var r = randomIndices[index1];
				randomIndices[index1] = randomIndices[index2];
				randomIndices[index2] = r;
			}
		}

		public override void Play(System.Action<GameObject> onStop, System.Action onLoopEnd)
		{
			if (this == null)
			{
				return;
			}
			this.onLoopEnd = onLoopEnd;

			// The average of the start positions, e.g. (0,0,0) and (100,0,0) give (50,0,0), which
			// every gem passes near.
			mediumPos = Vector3.zero;
			for (int i = 0; i < gems.Length; i++)
			{
				var pos = orgPositions[i];
				gems[i].localPosition = pos;
				mediumPos += pos;
			}
			mediumPos /= gems.Length;
			Step1();
		}

		void Step1()
		{
			if (this == null)
			{
				return;
			}
			widget.alpha = 0;
			var fadeInAction = Sequence.Give(
				FadeUIWidgetTo.Give(1f, 0.5f),
				DelayTime.Give(0.5f),
				Call.Give(Step2)
			);
			fadeInAction.Start(gameObject);
			StoreActions(fadeInAction);
		}

		void Step2()
		{
			if (this == null)
			{
				return;
			}

			var fingerMove1Duration = 0.5f;
			var duration = 0.2f;

			fingerSprite.alpha = 0;
			fingerSprite.SetSprite(finger0SpriteName);
			var fadeInAction = FadeUISpriteTo.Give(1f, fingerMove1Duration);
			fadeInAction.onAbort += delegate
			{
				fingerSprite.alpha = 0;
			};
			StoreActions(fadeInAction.Start(fingerSprite.gameObject));

			// The finger starts 50 units below the gem and rises onto it over 0.5s while fading
			// in.
			fingerTransform.localPosition = touchGem.localPosition.Translate(Vector3.down * 50);
			var moveFingerAction = EaseSineInOut.Give(MoveLocalTo.Give(touchGem.localPosition, fingerMove1Duration));
			StoreActions(moveFingerAction.Start(fingerTransform.gameObject));

			// The sprite switches to the pressed image at 0.6s and back 0.2s later, then fades out
			// from 0.8s to 1.3s.
			StoreActions(
				Delayed.Call(fingerMove1Duration + 0.1f, ()=> {
						if (this && fingerSprite) {fingerSprite.SetSprite(finger1SpriteName);}
					}, null)
					.AddAction(DelayTime.Give(duration))
					.AddAction(Call.Give(delegate
					{
						fingerSprite.SetSprite(finger0SpriteName);
						var fadeOutAction = FadeUISpriteTo.Give(0, fingerMove1Duration);
						fadeOutAction.onAbort += delegate
						{
							fingerSprite.alpha = 0;
						};
						StoreActions(fadeOutAction.Start(fingerSprite.gameObject));
					}))
			);

			// Fires at 0.5·2 + 0.1 + 0.2·2 = 1.5s, 0.2s after the finger has faded out.
			StoreActions(
				Delayed.Call(fingerMove1Duration * 2f + 0.1f + duration * 2, Step5, null));

		}

		void Step5()
		{
			if (this == null)
			{
				return;
			}
			SoundManager.instance.PlaySound(SoundType.effect_shuffle);
			for (int i = 0; i < gems.Length; i++)
			{
				StoreActions(MoveLocalThroughPoints.Give(
					new Vector3[]
					{
						gems[i].localPosition,
						mediumPos + Vector3.one * Random.Range(-10f, 10f),
						orgPositions[randomIndices[i]]
					},
					0.5f + Random.Range(-0.1f, 0.1f)
				).Start(gems[i].gameObject));
			}
			// Each move lasts at most 0.6s, so 1.1s leaves every gem settled before the fade-out.
			StoreActions(Delayed.Call(1.1f, Step6, null));
		}

		void Step6()
		{
			if (this == null)
			{
				return;
			}
			var fadeOutAction = Sequence.Give(
				DelayTime.Give(0.4f),
				FadeUIWidgetTo.Give(0f, 0.4f),
				Call.Give(delegate
				{
					NotifyLoopEnd();
					Play(null, onLoopEnd);
				})
			);
			fadeOutAction.Start(gameObject);
			StoreActions(fadeOutAction);
		}
	}
}
