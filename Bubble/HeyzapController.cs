/*
 * Turns Heyzap incentivized video ads into a queue of show requests that run one at a time, with
 * an optional daily view limit for each feature key. ShowRewardedVideo checks that an ad is
 * available and under its limit, then either starts the request as currentAction or appends it to
 * actionsQueue. RunAction shows the ad and arms a 0.5 s timeout, which the SDK's "show" event
 * cancels. IncentivizedAdDelegate routes SDK events; each terminal event (complete, incomplete,
 * failed, timeout) fires one of the request's callbacks, clears currentAction and drains the
 * queue. Initialize must run before any limit check, because the two storage delegates hold the
 * saved watch timestamps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Garravel;
using Heyzap;
using CodeStage.AntiCheat.ObscuredTypes;

public static class HeyzapController
{
	const string WATCH_REWARDED_VIDEO_MAX_LIMIT_KEY = "WATCH_REWARDED_VIDEO_MAX_LIMIT";

	public static event Action onRewardedVideoAvailable;
	public static event Action onAudioStart;
	public static event Action onAudioStop;
 
	/// <summary>
	/// Maximum views per rolling 24 hours, keyed by feature key; SetLimit must be called for a key
	/// before its limit is checked, since the indexer throws KeyNotFoundException for an unset key.
	/// </summary>
	private static Dictionary<string, ObscuredInt> WATCH_REWARDED_VIDEO_MAX_LIMIT = new Dictionary<string, ObscuredInt>();
	private static Dictionary<string, int> watchCounts;
	private static Action<string, object> setAndSaveCustomData = null;
	private static Func<string, object> getCustomData = null;

	private static HeyzapAction currentAction = null;
	private static List<HeyzapAction> actionsQueue = new List<HeyzapAction>();

	private class HeyzapAction
	{
		public string featureKey = string.Empty;
		public bool handleLimits;
		public Action onResultComplete;
		public Action onResultError;
		public Action onResultCanceled;
		public ActionHolder delayedTimeout;

		public void AbortTimeout()
		{
			delayedTimeout.CancelAction();
			delayedTimeout.Cleanup();
		}
	}

	public static void Initialize(Action<string, object> setAndSaveCustomData, Func<string, object> getCustomData)
	{
		HeyzapController.setAndSaveCustomData = setAndSaveCustomData;
		HeyzapController.getCustomData = getCustomData;

		HeyzapAds.Start("YOUR_HEYZAP_PUBLISHER_ID", HeyzapAds.FLAG_NO_OPTIONS);

		HZIncentivizedAd.SetDisplayListener(IncentivizedAdDelegate);
		HZIncentivizedAd.Fetch();
	}

	public static void Cleanup()
	{
		onRewardedVideoAvailable = null;
		onAudioStart = null;
		onAudioStop = null;
		setAndSaveCustomData = null;
		getCustomData = null;
	}

	public static void SetLimit(string featureKey, int limit)
	{
		WATCH_REWARDED_VIDEO_MAX_LIMIT[featureKey] = limit;
	}

	public static void FetchRewardedVideo()
	{
		HZIncentivizedAd.Fetch();
	}

	public static bool IsVideoProbablyAvailable()
	{
		return HZIncentivizedAd.IsAvailable();
	}

	/// <summary>
	/// The stored value is a list of view timestamps in seconds. Below the limit it returns false
	/// at once without pruning. Otherwise it drops entries at least a day old and compares again.
	/// Example: limit 3, stored [now-90000, now-100, now-50]; the first is pruned, 2 &lt; 3 gives
	/// false.
	/// </summary>
	public static bool DailyRewardedVideoLimitReached(string featureKey)
	{
		var rewardedRawData = getCustomData(WATCH_REWARDED_VIDEO_MAX_LIMIT_KEY + featureKey);
		// Null stored data counts as no views yet.
		var rewardedList = rewardedRawData == null ? new List<object>() : (rewardedRawData as List<object>);

		if (rewardedList.Count < WATCH_REWARDED_VIDEO_MAX_LIMIT[featureKey])
		{
			return false;
		}

		var ts = TimeUtils.GetTimestampInSeconds();
		var needToSave = false;

		// Iterates backwards so RemoveAt does not shift entries that are still to be visited.
		for (int i = rewardedList.Count - 1; i >= 0; i--)
		{
			var time = Convert.ToInt64(rewardedList[i]);

			if (ts - time >= TimeUtils.SECONDS_IN_DAY)
			{
				rewardedList.RemoveAt(i);
				needToSave = true;
			}			
		}

		// Writes back only when something was pruned.
		if(needToSave)
		{
			setAndSaveCustomData(WATCH_REWARDED_VIDEO_MAX_LIMIT_KEY + featureKey, rewardedList);
		}

		return rewardedList.Count >= WATCH_REWARDED_VIDEO_MAX_LIMIT[featureKey];
	}

	public static void ShowRewardedVideo(Action onResultComplete, Action onResultError, Action onResultCanceled, bool muteTheme, bool handleLimits, string featureKey)
	{
		Debug.LogError("ShowRewardedVideo " + featureKey);

		// With handleLimits false the limit check is skipped entirely; a failed check calls
		// onResultError synchronously.
		if (IsVideoProbablyAvailable() && (!handleLimits || !DailyRewardedVideoLimitReached(featureKey)))
		{
			Debug.LogError("ShowRewardedVideo available");
			var action = new HeyzapAction();
			action.onResultComplete = onResultComplete;
			action.onResultError = onResultError;
			action.onResultCanceled = onResultCanceled;
			action.featureKey = featureKey;
			action.handleLimits = handleLimits;

			// Only one ad runs at a time; later requests wait and are re-checked when they are
			// dequeued.
			if (currentAction == null)
			{
				Debug.LogError("ShowRewardedVideo currentAction == null");
				currentAction = action;
				RunAction();

			}
			else
			{
				Debug.LogError("ShowRewardedVideo queue currentAction");
				actionsQueue.Add(action);
			}
		}
		else
		{
			Debug.LogError("ShowRewardedVideo not available");

			onResultError();
		}
	}



	private static void RunAction()
	{
		HZIncentivizedAd.Show();
		// Captured so the timeout cleans up the holder of the action that armed it.
		var ca = currentAction;
		currentAction.delayedTimeout.SetAction(Delayed.Call(0.5f, () =>
		{
			ca.delayedTimeout.Cleanup();
			OnIncentivizedVideoTimeout();
		}));
	}











	/// <summary>
	/// States not listed here are ignored.
	/// </summary>
	private static void IncentivizedAdDelegate(string adState, string adTag)
	{
		Debug.LogError ("IncentivizedAdDelegate adState:" + adState + ", adTag:" + adTag);
		switch (adState)
		{
		case "show":
			OnShow(adTag);
			break;

		case "hide":
			OnHide(adTag);
			break;

		case "click":
			OnClick(adTag);
			break;

		case "failed":
			OnFailed(adTag);
			break;

		case "available":
			OnAvailable(adTag);
			break;

		case "fetch_failed":
			OnFetchFailed(adTag);
			break;

		case "audio_starting":
			OnAudioStart(adTag);
			break;

		case "audio_finished":
			OnAudioFinish(adTag);
			break;

		case "incentivized_result_complete":
			OnIncentivizedVideoComplete(adTag);
			break;

		case "incentivized_result_incomplete":
			OnIncentivizedVideoIncomplete(adTag);
			break;
		}
	}

	#region Callbacks

	/// <summary>
	/// After the ad is shown the timeout is cancelled, so only a result or failure event ends the
	/// request.
	/// </summary>
	private static void OnShow(string adTag)
	{
		if (currentAction != null)
		{
			currentAction.AbortTimeout();
		}
	}

	private static void OnHide(string adTag)
	{}

	private static void OnClick(string adTag)
	{}

	private static void OnFailed(string adTag)
	{
		if (currentAction != null)
		{
			currentAction.onResultError();

			currentAction.AbortTimeout();
			currentAction = null;
		}

		TryPerformNextAction();
	}

	private static void OnAvailable(string adTag)
	{
		if(onRewardedVideoAvailable != null)
		{
			onRewardedVideoAvailable();
		}
	}

	private static void OnFetchFailed(string adTag)
	{}

	private static void OnAudioStart(string adTag)
	{
		if(onAudioStart != null)
		{
			onAudioStart();
		}
	}

	private static void OnAudioFinish(string adTag)
	{
		if(onAudioStop != null)
		{
			onAudioStop();
		}
	}

	/// <summary>
	/// Does not call AbortTimeout, because the timeout lambda has already cleaned up its holder.
	/// </summary>
	private static void OnIncentivizedVideoTimeout()
	{
		if (currentAction != null)
		{
			currentAction.onResultError();

			currentAction = null;
		}

		TryPerformNextAction();
	}

	private static void OnIncentivizedVideoComplete(string adTag)
	{
		if (currentAction != null)
		{
			// The timestamp is stored as a string; DailyRewardedVideoLimitReached parses it with
			// Convert.ToInt64. It is saved before onResultComplete runs, so a limit check made
			// inside that callback already counts this view.
			if (currentAction.handleLimits)
			{
				var key = currentAction.featureKey;
				var rewardedRawData = getCustomData(WATCH_REWARDED_VIDEO_MAX_LIMIT_KEY + key);
				var rewardedList = rewardedRawData == null ? new List<object>() : (rewardedRawData as List<object>);
				var timestampString = TimeUtils.GetTimestampInSeconds().ToString();

				rewardedList.Add(timestampString);
				setAndSaveCustomData(WATCH_REWARDED_VIDEO_MAX_LIMIT_KEY + key, rewardedList);
			}

			currentAction.onResultComplete();

			currentAction.AbortTimeout();
			currentAction = null;
		}

		TryPerformNextAction();
	}

	private static void OnIncentivizedVideoIncomplete(string adTag)
	{
		if (currentAction != null)
		{
			currentAction.onResultCanceled();

			currentAction.AbortTimeout();
			currentAction = null;
		}

		TryPerformNextAction();
	}
	
	#endregion

	/// <summary>
	/// Availability and limits are checked again for each dequeued request. Rejected requests get
	/// onResultError and the loop moves on. RunAction sets currentAction, which ends the loop once
	/// a request has started.
	/// </summary>
	private static void TryPerformNextAction()
	{
		while(actionsQueue.Count > 0 && currentAction == null)
		{
			var next = actionsQueue.PopFirst();

			if (IsVideoProbablyAvailable() && (!next.handleLimits || !DailyRewardedVideoLimitReached(next.featureKey)))
			{
				currentAction = next;
				RunAction();

			}
			else
			{
				next.onResultError();
			}
		}
	} 
}
