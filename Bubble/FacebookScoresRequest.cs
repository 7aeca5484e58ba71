using System;
using System.Collections.Generic;
using Garravel;
using Garravel.Social;

/// <summary>
/// Async helper that delivers Facebook score entries to its callback.
/// </summary>
public sealed class FacebookScoresRequest : AsyncRequestHelper<List<FacebookService.ScoreEntry>>
{
	public FacebookScoresRequest(Action<List<FacebookService.ScoreEntry>> onCompleted)
		: base(onCompleted)
	{
	}
}
