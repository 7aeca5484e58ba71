using UnityEngine;

namespace Bubble
{
	/// <summary>
	/// Keeps a UI object over its target, at an offset in the target's space, each frame.
	/// </summary>
	public class UIFollow : MonoBehaviour
	{
		public Transform target;

		private Vector3 localOffset;

		public void SetLocalOffset(Vector3 offset)
		{
			localOffset = offset;
			LateUpdate();
		}

		private void LateUpdate()
		{
			if (target)
				transform.position = target.TransformPoint(localOffset);
		}
	}
}
