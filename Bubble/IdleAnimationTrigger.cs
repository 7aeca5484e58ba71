/*
 * Plays an idle clip on request from WindManager, which it registers with in Start. On Stop it
 * eases anchor3 of the sibling GemView back to rest over 0.15 s.
 */
using Garravel;
using UnityEngine;
using Bubble;

public class IdleAnimationTrigger : MonoBehaviour
{
	private WindManager windManager;

	private Animation myAnim;

	public AnimationClip idleAnim;

	private GameObject anchor;

	public GemView gemView
	{
		get;
		protected set;
	}

	private void Start()
	{
		myAnim = GetComponent<Animation>();
		windManager = WindManager.currentInstance;
		if (windManager)
		{
			windManager.RegisterIdleAnimationTrigger(this);
		}
		gemView = GetComponent<GemView>();
		anchor = gemView.anchor3;
	}

	/// <summary>
	/// Returns the clip length when playback starts. Returns 0 when the clip is missing or an
	/// animation is already running.
	/// </summary>
	public float Play()
	{
		if (myAnim && idleAnim && !myAnim.isPlaying)
		{
			myAnim.Stop();
			myAnim.Play(idleAnim.name);
			return idleAnim.length;
		}
		return 0f;
	}

	public void Stop()
	{
		if (myAnim && myAnim.isPlaying)
		{
			myAnim.Stop();
			FiniteTimeAction scaleBack = ScaleTo.Give(Vector3.one, 15F / 100F);
			FiniteTimeAction rotateBack = RotateQuaternionSpherically.Give(Quaternion.identity, 15F / 100F);
			FiniteTimeAction moveBack = MoveLocalTo.Give(Vector3.zero, 15F / 100F);
			Simultaneity.Give(scaleBack, rotateBack, moveBack).Start(anchor);
		}
	}

	private void OnEnable()
	{
		// OnEnable runs before Start, so the first enable finds no manager and is not reported.
		if (windManager)
		{
			windManager.OnIdleAnimTriggerEnable(this);
		}
	}

	private void OnDisable()
	{
		if (windManager)
		{
			windManager.OnIdleAnimTriggerDisable(this);
		}
	}
}
