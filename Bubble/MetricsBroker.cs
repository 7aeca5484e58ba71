/*
 * Sends each metric call to every registered tracker that implements the matching interface: ad,
 * gameplay, social or transaction. Each public metric method loops over Trackers<T>(), which
 * filters the registered set by type and, once the loop finishes, fires the one-shot afterEvent.
 * Trackers can also keep their last event's arguments. currentMetricsData collects these under
 * JSON keys naming the tracker type and event, and TrackData replays such a dictionary by routing
 * each entry back to trackers with that type name.
 */
using System;
using System.Collections.Generic;
using Garravel;
using JsonFx.Json;

public static class MetricsBroker
{
	public interface iTracker
	{
		/// <summary>
		/// Write-only; the broker pushes its own flag to each tracker.
		/// </summary>
		bool storeArguments{ set; }
		/// <summary>
		/// currentMetricsData reads this and skips trackers where it is null.
		/// </summary>
		Dictionary<string,object> currentArguments { get; }
		string currentEventName { get; }
		void TrackEvent(string eventName, Dictionary<string, object> arguments) ;  
	}

	public interface iTrackerAd : iTracker
	{
		void AdUse(string source, AdUseResult result);
	}
		
	public interface iTrackerGameplay : iTracker
	{
		void LevelPlayedWithSuccess(int movesLeft, int level, int secondsPlayed, int autoShufflesCount, int shuffleBoostersUsed,
			int giftedShuffleBoostersUsed, int removeBoostersUsed, int giftedRemoveBoostersUsed, int swapBoostersUsed, int giftedSwapBoostersUsed, int extraMovesUsed, int usedGastank,
			int score, string levelName, int levelVersion, int usedSpecials, int createdCombinations, int deployNumber, int balloonsDestroyed);

		void LevelPlayedWithFail(bool quit, int movesLeft, int objectiveRatio, string objectiveType, int level, int secondsPlayed,  
			int autoShufflesCount, int shuffleBoostersUsed, int giftedShuffleBoostersUsed, int removeBoostersUsed, int giftedRemoveBoostersUsed, int swapBoostersUsed, int giftedSwapBoostersUsed, int extraMovesUsed, int usedGastank,
			int score, string levelName, int levelVersion, int usedSpecials, int createdCombinations, int deployNumber, int balloonsDestroyed);

		void GateUnlocked(int gateNumber, int hardCurrency, int maxLevel, int numFriends, int hcSpent, GateData.RequirementType gateUnlockMethod);

		void ChallengeCompleted(string challengeName, int userContribution, string tierReached);
	}

	public interface iTrackerSocial : iTracker
	{
		void GiftSent(string giftType, int numGiftsSent, int maxLevel);
		void GiftReceived(string giftType, int numGiftsReceived, int maxLevel);
		void ConnectedToQuaravel(bool connected, int maxLevel, string userID, string gameUniqueID, int collectedStars, int diamondStars);
		void FacebookInvite(bool success, DeltaDNAMetricsParameters.InviteSource source);
	}

	public interface iTrackerTransactions : iTracker
	{
		void Transaction(string productPurchased, string clientId, int amount, int cost, int maxLevel, int movesLeft);
		void Transaction(PackData pack, string clientId, int maxLevel, int movesLeft, ProductInfo productInfo = null);
		void TransactionFailed(string itemName, int price, int availableHC, TransactionFailReason reason);
	}

	#region Tracker 

	/// <summary>
	/// A set, so registering the same tracker twice has no effect; iteration order is not defined.
	/// </summary>
	private static HashSet<iTracker> trackers = new HashSet<iTracker>();

	/// <summary>
	/// One-shot: it is cleared after it fires, so a handler runs once, at the end of the next fully
	/// iterated broadcast.
	/// </summary>
	public static event Action afterEvent = null;

	public static void RegisterTracker(iTracker tracker)
	{
		trackers.Add(tracker);
	}

	public static void UnregisterTracker(iTracker tracker)
	{
		trackers.Remove(tracker);
	}

	public static void UnregisterAll()
	{
		trackers.Clear();
	}

	private static bool _storeArguments = false;
	public static bool storeArguments
	{
		get { return _storeArguments; } 
		set
		{
			// Only trackers registered now receive the value; RegisterTracker does not pass it to
			// trackers added later.
			foreach (var t in trackers)
			{
				t.storeArguments =  value;
			}
			_storeArguments = value;
		}
	}

	public static Dictionary<string, Dictionary<string, object>> currentMetricsData
	{
		get
		{
			// Each key is a JSON object holding one pair, tracker type name to event name, for
			// example {"SomeTracker":"levelEnd"}. Two trackers with the same type name and event
			// name make Add throw on the duplicate key.
			var ret = new Dictionary<string, Dictionary<string, object>>();
			foreach (var t in trackers)
			{
				if (t.currentArguments != null)
				{
					ret.Add(
						new Dictionary<string, string> { { t.GetType().Name, t.currentEventName } }.ToJSON(),
						t.currentArguments
					);
				}
			}
			return ret;
		}
	}
    
	/// <summary>
	/// Reverse of currentMetricsData: each key is parsed back into a tracker type name and an event
	/// name. The stored arguments go to every registered tracker whose runtime type name matches.
	/// </summary>
	public static void TrackData(Dictionary<string, Dictionary<string, object>> metricsData)
	{
		foreach (KeyValuePair<string, Dictionary<string, object>> keyValuePair in metricsData)
		{
			string eventName = null;
			string trackerName = null;
			EventNameAndTypeFromKey(keyValuePair.Key, out eventName, out trackerName);

			// Keys missing either part are skipped.
			if (!string.IsNullOrEmpty(eventName) && !string.IsNullOrEmpty(trackerName))
			{
				foreach (var tracker in trackers)
				{
					if (tracker.GetType().Name == trackerName)
					{
						tracker.TrackEvent(eventName, keyValuePair.Value);
					}
				}
			}
		}
	}

	private static void EventNameAndTypeFromKey(string key, out string eventName, out string type)
	{
		// Only the first pair of the parsed object is used; an empty object leaves both outputs
		// null.
		Dictionary<string, string> result = JsonReader.Deserialize<Dictionary<string, string>>(key);

		eventName = null;
		type = null;
        
		foreach (var returnType in result)
		{
			type = returnType.Key;
			eventName = returnType.Value;
			break;
		}
	}

	/// <summary>
	/// Yields every registered tracker of type T, then raises the afterEvent event once.
	/// </summary>
	private static IEnumerable<T> Trackers<T>() where T : iTracker
	{
		foreach (var tracker in trackers)
		{

			if (tracker is T)
			{
				yield return (T)tracker;
			}
		}
        
		// The iterator resumes only when the caller asks for the next item, so this runs after the
		// caller's loop has handled the last tracker, even when no tracker matched. A loop left
		// early or a tracker that throws skips it.
		AfterEvent();
	}

	private static void AfterEvent()
	{
		if (afterEvent != null)
		{
			afterEvent();
			// Cleared after invoking, so handlers must subscribe again for the next broadcast.
			afterEvent = null;
		}
	}

	#endregion

	#region Metrics Implementation

	public enum AdUseResult
	{
		Success,
		Failure,
		Cancelled
	}

	public enum TransactionFailReason
	{
		NotEnoughVirtualCurrency,
		UserCanceled
	}

	/// <summary>
	/// Each metric method below goes only to trackers of one interface. Ads go here, gameplay
	/// trackers get level, gate and challenge events, social trackers get gifts, connection and
	/// invites, and transaction trackers get purchases.
	/// </summary>
	public static void AdUse(string source, AdUseResult result)
	{
		foreach (var t in Trackers<iTrackerAd>())
		{
			t.AdUse(source, result);
		}
	}

	/// <summary>
	/// Arguments pass through unchanged, in the same order as the interface method.
	/// </summary>
	public static void LevelPlayedWithSuccess(int movesLeft, int level, int secondsPlayed, int autoShufflesCount, int shuffleBoostersUsed,
		int giftedShuffleBoostersUsed, int removeBoostersUsed, int giftedRemoveBoostersUsed, int swapBoostersUsed, int giftedSwapBoostersUsed, int extraMovesUsed, int usedGastank,
		int score, string levelName, int levelVersion, int usedSpecials, int createdCombinations, int deployNumber, int balloonsDestroyed)
	{
		foreach (var t in Trackers<iTrackerGameplay>())
		{
			t.LevelPlayedWithSuccess(movesLeft, level, secondsPlayed, autoShufflesCount, shuffleBoostersUsed, giftedShuffleBoostersUsed, removeBoostersUsed,
				giftedRemoveBoostersUsed, swapBoostersUsed, giftedSwapBoostersUsed, extraMovesUsed, usedGastank, score, levelName, levelVersion, usedSpecials, createdCombinations, deployNumber, balloonsDestroyed);
		}
	}
    
	public static void LevelPlayedWithFail(bool quit, int movesLeft, int objectiveRatio, string objectiveType, int level, int secondsPlayed,
		int autoShufflesCount, int shuffleBoostersUsed, int giftedShuffleBoostersUsed, int removeBoostersUsed, int giftedRemoveBoostersUsed, int swapBoostersUsed, int giftedSwapBoostersUsed, int extraMovesUsed, int usedGastank,
		int score, string levelName, int levelVersion, int usedSpecials, int createdCombinations, int deployNumber, int balloonsDestroyed)
	{
		foreach (var t in Trackers<iTrackerGameplay>())
		{
			t.LevelPlayedWithFail(quit, movesLeft, objectiveRatio, objectiveType, level, secondsPlayed, autoShufflesCount,
				shuffleBoostersUsed, giftedShuffleBoostersUsed, removeBoostersUsed, giftedRemoveBoostersUsed, swapBoostersUsed, giftedSwapBoostersUsed, extraMovesUsed, usedGastank,
				score, levelName, levelVersion, usedSpecials, createdCombinations, deployNumber, balloonsDestroyed);
		}
	}

	public static void GateUnlocked(int gateNumber, int hardCurrency, int maxLevel, int numFriends, int hcSpent, GateData.RequirementType gateUnlockMethod)
	{
		foreach (var t in Trackers<iTrackerGameplay>())
		{
			t.GateUnlocked(gateNumber, hardCurrency, maxLevel, numFriends, hcSpent, gateUnlockMethod);
		}
	}

	public static void ChallengeCompleted(string challengeName, int userContribution, string tierReached)
	{
		foreach (var t in Trackers<iTrackerGameplay>())
		{
			t.ChallengeCompleted(challengeName, userContribution, tierReached);
		}
	}

	public static void GiftSent(string giftType, int numGiftsSent, int maxLevel)
	{
		foreach (var t in Trackers<iTrackerSocial>())
		{
			t.GiftSent(giftType, numGiftsSent, maxLevel);
		}
	}

	public static void GiftReceived(string giftType, int numGiftsReceived, int maxLevel)
	{
		foreach (var t in Trackers<iTrackerSocial>())
		{
			t.GiftReceived(giftType, numGiftsReceived, maxLevel);
		}
	}

	public static void ConnectedToQuaravel(bool connected, int maxLevel, string userID, string gameUniqueID, int collectedStars, int diamondStars)
	{
		foreach (var t in Trackers<iTrackerSocial>())
		{
			t.ConnectedToQuaravel(connected, maxLevel, userID, gameUniqueID, collectedStars, diamondStars);
		}
	}

	public static void FacebookInvite(bool success, DeltaDNAMetricsParameters.InviteSource source)
	{
		foreach (var t in Trackers<iTrackerSocial>())
		{
			t.FacebookInvite(success, source);
		}
	}

	public static void Transaction(string productPurchased, string clientId, int amount, int cost, int maxLevel, int movesLeft)
	{
		foreach (var t in Trackers<iTrackerTransactions>())
		{
			t.Transaction(productPurchased, clientId, amount, cost, maxLevel, movesLeft);
		}
	}

	/// <summary>
	/// productInfo stays null when omitted and is passed to trackers as is.
	/// </summary>
	public static void Transaction(PackData pack, string clientId, int maxLevel, int movesLeft, ProductInfo productInfo = null)
	{
		foreach (var t in Trackers<iTrackerTransactions>())
		{
			t.Transaction(pack, clientId, maxLevel, movesLeft, productInfo);
		}
	}
        
	/// <summary>
	/// Also fires afterEvent at the end, like every other metric method.
	/// </summary>
	public static void TransactionFailed(string itemName, int price, int availableHC, TransactionFailReason reason)
	{
		foreach (var t in Trackers<iTrackerTransactions>())
		{
			t.TransactionFailed(itemName, price, availableHC, reason);
		}
	}

	public static Dictionary<string, object> validatedTransactionMetricsInfoCache = new Dictionary<string, object>();
	#endregion
}
