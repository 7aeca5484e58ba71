using UnityEngine;
using Garravel;

/// <summary>
/// A dart that flies from where it stands to a target in its parent's space, turned to point at
/// it; with fromStart it first goes back to the place it stood when it awoke.
/// </summary>
public class DartAnimation : MonoBehaviour
{
	public float flightDuration = 0.3f;

	Vector3 startPosition;
	ActionHolder flight;

	void Awake()
	{
		startPosition = transform.localPosition;
	}

	public void PlayWithTarget(Vector3 target, bool fromStart)
	{
		if (fromStart) transform.localPosition = startPosition;
		transform.localRotation = Quaternion.Euler(0f, 0f, MathUtils.GetAngleFromUp(target - transform.localPosition));
		flight.StartAction(EaseSinIn.Give(MoveLocalTo.Give(target, flightDuration)), gameObject);
	}

	void OnDisable()
	{
		flight.CancelAction();
	}
}
