/*
 * Sealed request type whose completion callback receives a list of LeaderboardEntry; both
 * arguments are passed unchanged to the base constructor.
 */
using System;
using System.Collections.Generic;
using Garravel;
using Quaravel;

public sealed class QuaravelLeaderBoardRequest : AsyncRequestHelper<List<LeaderboardEntry>>
{
	public QuaravelLeaderBoardRequest(
		Action<List<LeaderboardEntry>> onCompleted, 
		bool autoDispose = false):
		base(onCompleted, autoDispose)
	{
	}
}
