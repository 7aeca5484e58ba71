/*
 * Extends the height tween so it also shifts the object, and optionally its box collider, by half
 * of each height change, making growth go one way instead of equally both ways.
 */
using UnityEngine;

public class TweenHeightStatic : TweenHeight
{
	public BoxCollider aCollider;
	public bool expandDownward = true;
	public bool updateCollider = true;

	protected override void OnUpdate( float factor, bool isFinished )
	{
		float oldHeightValue = value;

		base.OnUpdate( factor, isFinished );
		// A value going from 100 to 140 gives 20, which moves the object down 20 when
		// expandDownward is set.
		float deltaHeight = ( value - oldHeightValue ) / 2f;

		Vector3 p = transform.localPosition;
		p.y += expandDownward ? -deltaHeight : deltaHeight;
		transform.localPosition = p;

		if ( updateCollider )
		{
			if ( aCollider == null )
				aCollider = GetComponent<BoxCollider>();

			if ( aCollider != null )
			{
				Vector3 s = aCollider.size;
				s.y += ( value - oldHeightValue );
				aCollider.size = s;

				p = aCollider.center;
				p.y += expandDownward ? -deltaHeight : deltaHeight;
				aCollider.center = p;
			}
		}
	}

	public void Reset()
	{
		tweenFactor = 0f;
		OnUpdate( 0f, true );
	}
}
