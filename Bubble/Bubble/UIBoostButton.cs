using System;
using Bubble.Extensions.Boosts;
using Garravel;
using UnityEngine;

namespace Bubble
{
	/// <summary>
	/// A booster's button on the board: shows how many the player has, and a click arms the
	/// booster on the stage (or disarms it when it is armed): one the player holds once it is
	/// unlocked, or any on the level of its tutorial.
	/// </summary>
	public class UIBoostButton : MonoBehaviour
	{
		public UILabel countLabel;
		public GameObject activeLook;

		public Action onDestroy;

		private BoostController boost;
		private bool active;

		/// <summary>
		/// Takes the booster and follows its count until the board's end releases it (onDestroy).
		/// </summary>
		public void Initialize(BoostController boost)
		{
			this.boost = boost;
			Scalar scalar = boost.scalar;
			scalar.onChange += OnCountChange;
			onDestroy = () => scalar.onChange -= OnCountChange;
			Deactivate();
		}

		private void OnCountChange(int previousValue, int newValue, int diff)
		{
			if (countLabel)
				countLabel.text = newValue.ToString();
		}

		public void OnClick()
		{
			if (boost == null || (!boost.tutorialBoostLevel && (boost.scalar == null || boost.scalar.GetValue() <= 0 || !GameUtils.IsBoosterUnlocked(boost.data.name))))
				return;

			active = !active;
			if (activeLook)
				activeLook.SetActive(active);
			Evt<BoostController, bool>.Dispatch("boostButtonActive", boost, active);
		}

		/// <summary>
		/// Back to the idle look, showing the current count.
		/// </summary>
		public void Deactivate()
		{
			active = false;
			if (activeLook)
				activeLook.SetActive(false);
			if (countLabel && boost != null && boost.scalar != null)
				countLabel.text = boost.scalar.GetValue().ToString();
		}

		public void Clean()
		{
			boost = null;
		}
	}
}
