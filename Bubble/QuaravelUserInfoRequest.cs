/*
 * Request type whose completion callback receives a UserInfo; both arguments are optional and are
 * passed unchanged to the base.
 */
using System;
using Garravel;
using Quaravel;

public class QuaravelUserInfoRequest : AsyncRequestHelper<UserInfo>
{
	public QuaravelUserInfoRequest(
		Action<UserInfo> onCompleted = null,
		bool autoDisposeOnComplete = false):
		base(onCompleted, autoDisposeOnComplete)
	{
	}
}
