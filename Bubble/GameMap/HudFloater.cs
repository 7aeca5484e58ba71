/*
 * Shows a signed change as a label that rises by floatOffset while fading out after a delay, then
 * hides. Awake records the label's rest position and keeps it hidden until the first float.
 */
using UnityEngine;
using Garravel;

namespace GameMap
{
	/// <summary>
	/// Floats a hud's change ("+5", "-1") up from the hud after the given delay and fades it out.
	/// </summary>
	public sealed class HudFloater : MonoBehaviour
	{
		[NotEmptyReference]
		public UILabel floatLabel;

		public Vector3 floatOffset = new Vector3(0, 60, 0);
		public float floatDuration = 1f;

		int diff;
		Vector3 startPosition;

		void Awake()
		{
			startPosition = floatLabel.transform.localPosition;
			floatLabel.gameObject.SetActive(false);
		}

		public void Play(int diff, float delay)
		{
			if (diff == 0) return;
			this.diff = diff;
			// A new Play before the delay ends replaces the pending float, so the latest diff is
			// shown; a diff of zero never floats.
			CancelInvoke("Float");
			Invoke("Float", delay);
		}

		void Float()
		{
			// Positive values get a plus sign, so 5 shows as +5, while -1 keeps its own minus.
			floatLabel.text = diff > 0 ? "+" + diff : diff.ToString();
			floatLabel.alpha = 1f;
			floatLabel.transform.localPosition = startPosition;
			floatLabel.gameObject.SetActive(true);
			TweenPosition.Begin(floatLabel.gameObject, floatDuration, startPosition + floatOffset);
			var fade = TweenAlpha.Begin(floatLabel.gameObject, floatDuration, 0f);
			// Clearing onFinished first stops hide callbacks from earlier floats piling up on the
			// reused tween.
			fade.onFinished.Clear();
			EventDelegate.Add(fade.onFinished, () => floatLabel.gameObject.SetActive(false));
		}
	}
}
