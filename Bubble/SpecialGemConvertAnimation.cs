/*
 * Moves this object onto a target, spins it one full turn about the back axis over 1 second with
 * sine easing, and plays every listed particle system; a previous spin is cancelled first, and
 * disabling cancels it too.
 */
using Garravel;
using Pool = Garravel.Pool;

public class SpecialGemConvertAnimation : UnityEngine.MonoBehaviour
{
	public UnityEngine.ParticleSystem[] particleSystems;

	Garravel.ActionHolder currentAction;

	public void Play(UnityEngine.Transform target)
	{
		currentAction.CancelAction();
		transform.position = target.position;

		var action = Garravel.EaseSineInOut.Give(Garravel.RotateBy.Give(UnityEngine.Vector3.back * 360, 1));

		currentAction.StartAction(action, gameObject);

		for (int i = 0; i < particleSystems.Length; i++)
		{
			var particleSystem = particleSystems[i];
			particleSystem.Play();
		}
	}

	void OnDisable()
	{
		currentAction.CancelAction();
	}
}
