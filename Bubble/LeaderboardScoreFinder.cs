/*
 * Command that finds one user's entry on an all-time leaderboard. Execute may run once; it
 * requests a page of up to 1000 entries at the current offset and arms a 60 s timeout. OnScores
 * matches GameUniqueIdentifier ordinally and reports success with the entry, or success with null
 * when the user is absent. A null list or the timeout reports failure. Cleanup sets cleanedup,
 * which makes late responses and timeout registration no-ops.
 */
using System;
using System.Collections.Generic;
using Quaravel;
using Garravel;
using QuaravelPrivate;
using UnityEngine;

public class LeaderboardScoreFinder : Command
{
	// Based on available data server provide fixed number of records per page.
	private const int ENTRIES_FOR_PAGE = 1000;

	/// <summary>
	/// The result leaderboard entry.
	/// Can be null, if required user can not be found.
	/// </summary>
	public LeaderboardEntry wantedEntry;

	private QuaravelHelpers quaravelHelpers;
	private Scheduler scheduler;
	private readonly string userGameUniqueID;
	private readonly string leaderboardID;
	private int offset;
	private bool isRunning;

	private bool cleanedup;

	public LeaderboardScoreFinder(QuaravelHelpers quaravelHelpers, string userGameUniqueID, string leaderboardID)
	{
		if (quaravelHelpers == null)
		{
			throw new ArgumentNullException("quaravelHelpers");
		}

		if (String.IsNullOrEmpty(userGameUniqueID))
		{
			throw new ArgumentException("Invalid userGameUniqueID.");
		}

		if (String.IsNullOrEmpty(leaderboardID))
		{
			throw new ArgumentException("Invalid leaderboardID.");
		}

		this.quaravelHelpers = quaravelHelpers;
		this.userGameUniqueID = userGameUniqueID;
		this.leaderboardID = leaderboardID;
	}

	#region Command

	public override void Execute()
	{
		if (isRunning)
		{
			throw new InvalidOperationException("Command was executed.");
		}

		isRunning = true;
		FetchScoresPage();
	}

	protected override void Cleanup()
	{
		RegisterForTimeout(false);
		quaravelHelpers = null;
		cleanedup = true;

		base.Cleanup();
	}

	#endregion

	private void FetchScoresPage()
	{
		RegisterForTimeout(true);

		quaravelHelpers.GetLeaderboardScores(leaderboardID, LeaderboardViewType.Alltime, offset, ENTRIES_FOR_PAGE, OnScores);
	}

	/// <summary>
	/// A non-null scheduler marks the timeout as registered. Calls that would not change that state
	/// return early, as does any call after cleanup. For example, unregistering twice does nothing
	/// the second time.
	/// </summary>
	private void RegisterForTimeout(bool register)
	{
		bool registered = scheduler != null;

		if (cleanedup || registered == register)
		{
			return;
		}

		if (register)
		{
			var instanceForTime = Scheduler.Instance;
			instanceForTime.Schedule(OnTimeout, 60f);

			scheduler = instanceForTime;

		}
		else
		{
			scheduler.Unschedule(OnTimeout);
			scheduler = null;
		}
	}

	private void OnTimeout()
	{
		wantedEntry = null;

		NotifyCommandFailAndCleanup();
	}
	
	/// <summary>
	/// A response arriving after cleanup, such as after the timeout, is ignored.
	/// </summary>
	private void OnScores(List<LeaderboardEntry> list)
	{
		if (cleanedup)
		{
			return;
		}

		RegisterForTimeout(false);

		if (list == null)
		{
			wantedEntry = null;
			NotifyCommandFailAndCleanup();
			return;
		}

		for (int i = 0, count = list.Count; i < count; i++)
		{
			var entry = list[i];

			if (String.Equals(entry.User.GameUniqueIdentifier, userGameUniqueID, StringComparison.Ordinal))
			{
				wantedEntry = entry;
				NotifyCommandSuccessAndCleanup();
				return;
			}
		}

		wantedEntry = null;
		NotifyCommandSuccessAndCleanup();
	}
}
