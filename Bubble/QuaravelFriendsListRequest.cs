/*
 * Sealed request type whose completion callback receives a list of QuaravelHelpers.GameUser; both
 * arguments are passed unchanged to the base constructor.
 */
using System;
using System.Collections.Generic;
using Garravel;

public sealed class QuaravelFriendsListRequest : AsyncRequestHelper<List<QuaravelHelpers.GameUser>>
{
	public QuaravelFriendsListRequest(
		Action<List<QuaravelHelpers.GameUser>> onCompleted, 
		bool autoDispose = false):
		base(onCompleted, autoDispose)
	{
	}
	
}
