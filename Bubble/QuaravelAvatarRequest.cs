/*
 * Request type whose completion callback receives a Quaravel.TextureContainer; both constructor
 * arguments go unchanged to the base.
 */
using System;
using Garravel;

public class QuaravelAvatarRequest : AsyncRequestHelper<Quaravel.TextureContainer>
{
	public QuaravelAvatarRequest(
		Action<Quaravel.TextureContainer> onCompleted = null,
		bool autoDisposeOnComplete = false) : 
		base(onCompleted, autoDisposeOnComplete)
	{
	}
}
