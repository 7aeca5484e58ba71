/*
 * Shows a mine gem's countdown and keeps sparkles emitting around it. Start finds the sibling
 * GemView and looks up two shared particle systems under the keys "mine1" and "mine2". Update then
 * polls MineProperties.GetMineTimer each frame and writes the count to the label, with a scale
 * pulse when the count goes down. While the view is enabled, a looping action fires bursts from
 * both systems at this mine. Pending actions are cancelled when the object returns to the pool or
 * is destroyed.
 */
using Garravel;
using System.Collections.Generic;
using Bubble;
using UnityEngine;
using Bubble.Extensions.Mine;

namespace Bubble.Extensions.Mine
{
	[RequireComponent(typeof(GemView))]
	public class MineView : MonoBehaviour, PoolObject.CleanCode
	{
		public UILabel timerLabel;

		private GemView gemView;

		/// <summary>
		/// Last timer value shown. It starts at 0, so a first reading of 5 is written directly, and
		/// a first reading of 0 leaves the label text untouched.
		/// </summary>
		private int previousValue;

		private float animScaleBy = 1.4f;

		private ActionHolder action;

		[System.NonSerialized]
		public List<ActionHolder> continuesParticlesActions;

		/// <summary>
		/// Taken from GemExplosionsFacade, not created here. Emit1 and Emit2 move them to this mine
		/// before each emission.
		/// </summary>
		private ParticleSystem continuesParticles1;

		private ParticleSystem continuesParticles2;

		public Transform sparklesPosition;

		private Gem gem => (!gemView) ? null : gemView.gem;

		public void OnPushInstance()
		{
			Clean();
		}

		private void Start()
		{
			gemView = gameObject.GetComponent<GemView>();
			GemExplosionsFacade instance = GemExplosionsFacade.instance;
			if (instance != null)
			{
				GameObject value = null;
				if (instance.casualParticles.dict.TryGetValue("mine1", out value))
				{
					continuesParticles1 = value.GetComponent<ParticleSystem>();
				}
				if (instance.casualParticles.dict.TryGetValue("mine2", out value))
				{
					continuesParticles2 = value.GetComponent<ParticleSystem>();
				}
			}
			UpdateTimer();
		}

		private void Update()
		{
			UpdateTimer();
		}

		private void UpdateTimer()
		{
			Gem gem = this.gem;
			if (gem == null)
			{
				return;
			}
			int mineTimer = MineProperties.GetMineTimer(gem);
			if (mineTimer != previousValue)
			{
				// A rise is written at once. Only a drop, such as 5 to 4, plays the pulse.
				if (mineTimer > previousValue)
				{
					previousValue = mineTimer;
					timerLabel.text = mineTimer.ToString();
				}
				else
				{
					previousValue = mineTimer;
					AnimateCounter(mineTimer.ToString());
				}
			}
		}

		private void AnimateCounter(string newValue)
		{
			// Cancelling first keeps quick drops from stacking pulses. The text changes at the
			// 1.4x peak, 0.2 s in, and the scale settles back over 0.4 s.
			action.CancelAction();
			action.StartAction(Sequence.Give(EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * animScaleBy, 0.2f)), Call.Give(delegate
			{
				timerLabel.text = newValue;
			}), EaseSine01Concave.Give(ScaleTo.Give(Vector3.one, 0.4f))), gemView.anchor);
		}

		private void OnDestroy()
		{
			Clean();
		}

		private void Clean()
		{
			action.CancelAction();
			action.Cleanup();
		}

		private void OnEnable()
		{
			continuesParticlesActions?.CancelAllActions();
			continuesParticlesActions = new List<ActionHolder>();
			// The last delay is drawn once per enable, so every cycle lasts a fixed 0.36 to 0.38
			// s. Each cycle emits 10, 20 and 30 particles from the first system and one from the
			// second at each step.
			continuesParticlesActions.StartAction(RepeatForever.Give(Sequence.Give(DelayTime.Give(0.02f), Call.Give(delegate
			{
				Emit1(10);
				Emit2(1);
			}), DelayTime.Give(0.2f), Call.Give(delegate
			{
				Emit1(20);
				Emit2(1);
			}), DelayTime.Give(0.1f), Call.Give(delegate
			{
				Emit1(30);
				Emit2(1);
			}), DelayTime.Give(Random.Range(0.04f, 0.06f)))), gameObject);
		}

		private void OnDisable()
		{
			continuesParticlesActions?.CancelAllActions();
			continuesParticlesActions = null;
		}

		private void Emit1(int amount)
		{
			// The this check catches a destroyed component whose queued callback still fires.
			if (this && continuesParticles1)
			{
				continuesParticles1.transform.position = (sparklesPosition ? sparklesPosition.position : base.transform.position);
				continuesParticles1.Emit(amount);
			}
		}

		private void Emit2(int amount)
		{
			if (this && continuesParticles2)
			{
				continuesParticles2.transform.position = (sparklesPosition ? sparklesPosition.position : base.transform.position);
				continuesParticles2.Emit(amount);
			}
		}
	}
}
