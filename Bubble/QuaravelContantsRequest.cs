/*
 * Request type whose completion callback receives a list of Quaravel User objects; the callback
 * and the auto-dispose flag go straight to the base.
 */
using System;
using System.Collections.Generic;
using Garravel;
using Quaravel;

public class QuaravelContantsRequest : AsyncRequestHelper<List<User>>
{
	public QuaravelContantsRequest(
		Action<List<User>> onComplete,
		bool autoDisposeOnComplete) : 
		base(onComplete, autoDisposeOnComplete)
	{
	}
}
