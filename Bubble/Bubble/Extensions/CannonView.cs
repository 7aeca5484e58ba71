using System;
using Garravel;
using UnityEngine;

namespace Bubble.Extensions
{
	/// <summary>
	/// The cannon's view: the barrel turned to the cannon's direction, the charges still needed,
	/// the unlocked look, and the shot played before the cannon's logic runs.
	/// </summary>
	public class CannonView : MonoBehaviour
	{
		public Transform barrel;
		public UILabel progressLabel;
		public GameObject unlockedLook;
		public CannonBullet bullet;
		public float shotDuration = 0.5f;

		public Func<Node, NodeView> getNodeView;
		public Func<int> getProgress;

		public void SetCannonRotation(float angle, Vector2i direction)
		{
			if (barrel)
				barrel.localRotation = Quaternion.Euler(0f, 0f, angle);
		}

		public void UpdateProgress(int left)
		{
			if (progressLabel)
				progressLabel.text = left.ToString();
		}

		public void ResetProgress(int left)
		{
			if (unlockedLook)
				unlockedLook.SetActive(false);
			UpdateProgress(left);
		}

		public void SetUnlocked()
		{
			if (unlockedLook)
				unlockedLook.SetActive(true);
			UpdateProgress(0);
		}

		/// <summary>
		/// Fires the bullet; onShot runs when it has flown.
		/// </summary>
		public void Perform(Action onShot)
		{
			if (bullet)
				bullet.StartBullet();
			Delayed.Call(shotDuration, delegate
			{
				if (this && bullet)
					bullet.StopBullet(true);
				onShot();
			});
		}

		public void OnPushInstance()
		{
			getNodeView = null;
			getProgress = null;
			ResetProgress(0);
		}
	}
}
