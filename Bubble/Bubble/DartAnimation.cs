using Garravel;
using UnityEngine;

namespace Bubble
{
	/// <summary>
	/// The pin booster's dart: it flies to its target and plays its animation there; the caller
	/// waits for the returned duration before the pin takes effect.
	/// </summary>
	public class DartAnimation : MonoBehaviour
	{
		public float duration = 0.5f;

		public float PlayWithTarget(NodeView view, StageView stage)
		{
			var parent = transform.parent;
			var target = view.transform.position;
			return PlayWithTarget(parent ? parent.InverseTransformPoint(target) : target, true);
		}

		/// <summary>
		/// Flies to localPosition (in the dart's parent); hideWhenDone hides the dart on arrival.
		/// </summary>
		public float PlayWithTarget(Vector3 localPosition, bool hideWhenDone)
		{
			gameObject.SetActive(true);
			var animation = GetComponent<Animation>();
			if (animation)
				animation.Play();
			Sequence.Give(MoveLocalTo.Give(localPosition, duration), Call.Give(delegate
			{
				if (hideWhenDone && this)
					gameObject.SetActive(false);
			})).Start(gameObject);
			return duration;
		}
	}
}
