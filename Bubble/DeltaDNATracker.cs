/*
 * Builds analytics payloads for ad use, level results, gate unlocks, challenges, gifts, invites
 * and purchases as string-keyed dictionaries, some holding nested dictionaries and lists, and
 * passes them to TrackEvent. TrackEvent records the latest name and payload in currentEventName
 * and currentArguments, then calls the callback given to the constructor unless storeArguments is
 * set. The PackData overload of Transaction reads ApplicationManager.instance and MetricsBroker's
 * validated-receipt cache, and registers a MetricsBroker.afterEvent handler. It may return without
 * tracking anything. TransactionFailed does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Forwards analytics events to the callback given at construction; with storeArguments set it only
/// records the last event name and arguments instead of sending them.
/// </summary>
public sealed class DeltaDNATracker : MetricsBroker.iTracker, MetricsBroker.iTrackerAd, 
	MetricsBroker.iTrackerGameplay, MetricsBroker.iTrackerSocial, MetricsBroker.iTrackerTransactions
{
	#region Ad
	/// <summary>
	/// Private, unlike the other event-name constants, so code outside this class cannot name it.
	/// </summary>
	private const string EVENT_AD_USE = "adUse";
	#endregion
	
	#region Gameplay
	/// <summary>
	/// Both LevelPlayedWithSuccess and LevelPlayedWithFail send this event name, so receivers tell
	/// them apart by the levelSuccess and levelQuit fields.
	/// </summary>
	public const string evtLevelPlayed = "levelPlayed";
	public const string evtGateUnlocked = "gateUnlocked";
	public const string evtChallengeCompleted = "challengeCompleted";
	#endregion

	#region Social
	public const string evtFbInvite = "fbInvite";
	public const string evtGiftSent = "giftSent";
	public const string evtGiftReceived = "giftReceived";
	/// <summary>
	/// Also used as a payload key in ConnectedToQuaravel, where it carries the connected flag.
	/// </summary>
	public const string evtConnectedToQuaravel = "connectedToQuaravel";
	#endregion

	#region Transactions
	public const string evtTransaction = "transaction";
	#endregion

	/// <summary>
	/// TrackEvent calls this without a null check whenever storeArguments is false, so it must be
	/// non-null unless storing is switched on before the first event.
	/// </summary>
	private System.Action<string, Dictionary<string, object>> sendGameEvent;

	/// <summary>
	/// Never read or assigned anywhere in this class.
	/// </summary>
	private static Dictionary<string, int> lookupCache = null;

	/// <summary>
	/// storeArguments starts false, so every event sent from a new instance goes straight to the
	/// callback.
	/// </summary>
	public DeltaDNATracker(System.Action<string, Dictionary<string, object>> sendGameEvent)
	{
		this.sendGameEvent = sendGameEvent;
	}

	/// <summary>
	/// Only TrackEvent reads this, and it is checked on each call, so toggling it affects only
	/// later events.
	/// </summary>
	public bool storeArguments { private get; set; }

	/// <summary>
	/// Holds the same dictionary instance the event method built, including any movesLeft entry the
	/// Transaction methods add before calling TrackEvent.
	/// </summary>
	public Dictionary<string, object> currentArguments { get; private set; }

	/// <summary>
	/// Null until the first TrackEvent call.
	/// </summary>
	public string currentEventName { get; private set; }

	/// <summary>
	/// The last event name and arguments are recorded even when sending is suppressed, so a caller
	/// can inspect what would have been sent.
	/// </summary>
	public void TrackEvent(string eventName, Dictionary<string, object> arguments)
	{
		currentEventName = eventName;
		currentArguments = arguments;
		// When storing is on, the previous event's name and arguments are overwritten and no send
		// happens.
		if (!storeArguments)
			sendGameEvent(eventName, arguments);
	}

	#region Ad
	public void AdUse(string source, MetricsBroker.AdUseResult result)
	{
		// result.ToString() sends the enum member name, not its numeric value.
		Dictionary<string, object> arguments =
			new Dictionary<string, object>() { { "adConnectSource", source }, { "adOutcome", result.ToString() } };

		TrackEvent(EVENT_AD_USE, arguments);
	}
	#endregion Ad

	#region Gameplay
	public void LevelPlayedWithSuccess(int movesLeft, int level, int secondsPlayed, 
		int autoShufflesCount, int shuffleBoostersUsed, int giftedShuffleBoostersUsed,
		int removeBoostersUsed, int giftedRemoveBoostersUsed, int swapBoostersUsed, int giftedSwapBoostersUsed,
		int extraMovesUsed, int usedGastank, int score, 
		string levelName, int levelVersion, int usedSpecials, int createdCombinations,
		int deployNumber, int balloonsDestroyed)
	{
		// The orientation is read from the screen size at call time. For example, 1920x1080
		// reports Horizontal. A square screen, where x equals y, reports Vertical.
		Dictionary<string, object> arguments =
			new Dictionary<string, object>()
		{
			{ "levelSuccess", true }, { "levelQuit", false }, { "movesLeft", movesLeft },
			{ "extraMovesUsed", extraMovesUsed }, { "usedGastank", usedGastank },
			{ "level", level }, { "secondsPlayed", secondsPlayed },
			{ "shuffles", autoShufflesCount }, { "shuffleBoostersUsed", shuffleBoostersUsed },
			{ "giftedShuffleBoostersUsed", giftedShuffleBoostersUsed },
			{ "removeBoostersUsed", removeBoostersUsed }, { "giftedRemoveBoostersUsed", giftedRemoveBoostersUsed },
			{ "swapBoostersUsed", swapBoostersUsed }, { "giftedSwapBoostersUsed", giftedSwapBoostersUsed },
			{ "score", score }, { "levelName", levelName }, { "levelVersion", levelVersion },
			{ "usedSpecials", usedSpecials }, { "createdCombinations", createdCombinations },
			{ "deployNumber", deployNumber },
			{ "displayOrientation", (NGUITools.screenSize.x > NGUITools.screenSize.y) ? "Horizontal" : "Vertical" }
		};

		TrackEvent(evtLevelPlayed, arguments);
	}
	
	/// <summary>
	/// Same payload as the success event, plus one objective ratio keyed by objective type.
	/// </summary>
	public void LevelPlayedWithFail(bool quit, int movesLeft,
		int objectiveRatio, string objectiveType, int level, int secondsPlayed,
		int autoShufflesCount, int shuffleBoostersUsed, int giftedShuffleBoostersUsed,
		int removeBoostersUsed, int giftedRemoveBoostersUsed, int swapBoostersUsed, int giftedSwapBoostersUsed,
		int extraMovesUsed, int usedGastank, int score, 
		string levelName, int levelVersion, int usedSpecials, int createdCombinations,
		int deployNumber, int balloonsDestroyed)
	{
		// An objectiveType outside the list leaves the key as an empty string, so the ratio is
		// still sent under the key "".
		string objectiveName = string.Empty;
		// Matching is exact and case-sensitive, so "Ice" or a null objectiveType matches no case.
		// For example, "crate" stores objectiveRatio under objectiveRatio4.
		switch(objectiveType)
		{
		case "uber" 	: objectiveName = "objectiveRatio1";  break;
		case "ice"  	: objectiveName = "objectiveRatio2";  break;
		case "cotton" 	: objectiveName = "objectiveRatio3";  break;
		case "crate"	: objectiveName = "objectiveRatio4";  break;
		case "steel"	: objectiveName = "objectiveRatio5";  break;			
		case "net"		: objectiveName = "objectiveRatio6";  break;								
		case "mine"     : objectiveName = "objectiveRatio7";  break;								
		case "color"    : objectiveName = "objectiveRatio8";  break;								
		case "crystal"  : objectiveName = "objectiveRatio9";  break;								
		case "bats"     : objectiveName = "objectiveRatio10"; break;
		case "lolloon"  : objectiveName = "objectiveRatio11"; break;
		case "giftbox"  : objectiveName = "objectiveRatio12"; break;
		}


		// The dictionary initializer throws on a duplicate key, so objectiveName must never equal
		// any of the fixed keys below.
		Dictionary<string, object> arguments =
			new Dictionary<string, object>()
		{
			{ "levelSuccess", false }, { "levelQuit", quit }, { "movesLeft", movesLeft },
			{ "extraMovesUsed", extraMovesUsed }, { "usedGastank", usedGastank },
			{ objectiveName, objectiveRatio }, { "level", level }, { "secondsPlayed", secondsPlayed },
			{ "shuffles", autoShufflesCount }, { "shuffleBoostersUsed", shuffleBoostersUsed },
			{ "giftedShuffleBoostersUsed", giftedShuffleBoostersUsed },
			{ "removeBoostersUsed", removeBoostersUsed }, { "giftedRemoveBoostersUsed", giftedRemoveBoostersUsed },
			{ "swapBoostersUsed", swapBoostersUsed }, { "giftedSwapBoostersUsed", giftedSwapBoostersUsed },
			{ "score", score }, { "levelName", levelName }, { "levelVersion", levelVersion },
			{ "usedSpecials", usedSpecials }, { "createdCombinations", createdCombinations },
			{ "deployNumber", deployNumber },
			{ "displayOrientation", (NGUITools.screenSize.x > NGUITools.screenSize.y) ? "Horizontal" : "Vertical" }
		};

		// Same event name as the success case. levelSuccess false and the quit flag distinguish
		// the two.
		TrackEvent(evtLevelPlayed, arguments);
	}

	public void GateUnlocked(int gateNumber, int hardCurrency, int maxLevel, int numFriends,
			int hcSpent, GateData.RequirementType gateUnlockMethod)
	{
		// Any hard currency spent overrides the gate's own requirement type, e.g. hcSpent 5
		// reports BOUGHT_WITH_HARD_CURRENCY whatever gateUnlockMethod was; otherwise the
		// requirement type is cast straight to GateUnlockMethod, so the two enums must keep
		// matching values.
		DeltaDNAMetricsParameters.GateUnlockMethod method = (DeltaDNAMetricsParameters.GateUnlockMethod)((hcSpent > 0) ? (int)DeltaDNAMetricsParameters.GateUnlockMethod.hc : (int)(gateUnlockMethod));
		// method.ToString() yields the member name, or a bare number if the cast value has no
		// named member in GateUnlockMethod.
		Dictionary<string, object> arguments =
			new Dictionary<string, object>()
			{
				{ "gateNumber", gateNumber }, { "hardCurrency", hardCurrency }, { "maxLevel", maxLevel },
				{ "numFriends", numFriends }, { "gateUnlockMethod", method.ToString() }
			};

		TrackEvent(evtGateUnlocked, arguments);
	}

	public void ChallengeCompleted(string challengeName, int userContribution, string tierReached)
	{
		// The values are passed through unchanged, so a null challengeName or tierReached is sent
		// as a null value.
		Dictionary<string, object> arguments =
			new Dictionary<string, object>()
			{
				{ "challengeName", challengeName }, { "userContribution", userContribution },
				{ "tierReached", tierReached }
			};

		TrackEvent(evtChallengeCompleted, arguments);
	}
	#endregion Gameplay

	#region Social
	public void GiftSent(string giftType, int numGiftsSent, int maxLevel)
	{
		// GiftSent and GiftReceived share giftType and maxLevel and differ only in the count key.
		Dictionary<string, object> arguments =
			new Dictionary<string, object>()
			{
				{ "giftType", giftType }, { "numGiftsSent", numGiftsSent }, { "maxLevel", maxLevel }
			};

		TrackEvent(evtGiftSent, arguments);
	}

	public void GiftReceived(string giftType, int numGiftsReceived, int maxLevel)
	{
		Dictionary<string, object> arguments =
			new Dictionary<string, object>()
			{
				{ "giftType", giftType }, { "numGiftsReceived", numGiftsReceived }, { "maxLevel", maxLevel }
			};

		TrackEvent(evtGiftReceived, arguments);
	}

	public void ConnectedToQuaravel(bool connected, int maxLevel, string userID, string gameUniqueID, int collectedStars, int diamondStars)
	{
		// The player's user and game identifiers are sent as quaravelID and quaravelGameUniqueID
		// alongside the star counts.
		Dictionary<string, object> arguments =
			new Dictionary<string, object>()
			{
				{ evtConnectedToQuaravel, connected }, { "maxLevel", maxLevel }, { "quaravelID", userID }, { "quaravelGameUniqueID", gameUniqueID },
				{ "numStars", collectedStars }, { "numDiamondStars", diamondStars }
			};

		TrackEvent(evtConnectedToQuaravel , arguments);
	}

	public void FacebookInvite(bool success, DeltaDNAMetricsParameters.InviteSource source)
	{
		// source.ToString() sends the InviteSource member name.
		Dictionary<string, object> arguments = new Dictionary<string, object>() { { "fbInviteSuccess", success }, { "fbInviteSource", source.ToString() } };
		TrackEvent(evtFbInvite, arguments);
	}
	#endregion Social

	#region EconomyManager
	/// <summary>
	/// Records a hard-currency purchase: cost is spent as premium currency and amount of the
	/// product is received.
	/// </summary>
	public void Transaction(string productPurchased, string clientId, int amount, int cost, int maxLevel, int movesLeft)
	{
		Debug.LogError("Transaction " + productPurchased);
		// Payload shape: productsSpent.virtualCurrencies holds one hardCurrency entry of cost, and
		// productsReceived.items holds one item of amount. For example, ("lives", id, 5, 10, …)
		// spends 10 hardCurrency, receives 5 "lives" and is named "internal transaction - lives".
		Dictionary<string, object> arguments = new Dictionary<string, object>() { 
			{ "userLevel", maxLevel },
			{ "transactionName", "internal transaction - " + productPurchased },
			{ "transactorID", clientId },
			{ "transactionType", DeltaDNAMetricsParameters.TransactionType.PURCHASE.ToString() },
			{ "productsSpent",
				new Dictionary<string, object>() {
					{ "virtualCurrencies",
						new List<object>() {
							new Dictionary<string, object>() {
								{ "virtualCurrency",
									new Dictionary<string, object>() {
										{ "virtualCurrencyName", "hardCurrency" },
										{ "virtualCurrencyAmount", cost },
										{ "virtualCurrencyType", DeltaDNAMetricsParameters.VirtualCurrencyType.PREMIUM.ToString() }
									}
								}
							}
						}
					}
				}
			},
			{ "productsReceived",
				new Dictionary<string, object>() {
					{ "items",
						new List<object>() {
							new Dictionary<string, object>() {
								{ "item",
									new Dictionary<string, object>() {
										{ "itemName", productPurchased },
										{ "itemType", productPurchased },
										{ "itemAmount", amount }
									}
								}
							}
						}
					}
				}
			}
		};

		// A negative movesLeft means no level is in progress, so the field is left out.
		if(movesLeft >= 0)
			arguments.Add("movesLeft", movesLeft);


		TrackEvent(evtTransaction, arguments);
	}

	/// <summary>
	/// Store purchases are reported only when the pack grants a positive amount of hard currency
	/// and a validated receipt is cached for the product; hard-currency packs go to the overload
	/// above with an amount of 1.
	/// </summary>
	public void Transaction(PackData pack, string clientId, int maxLevel, int movesLeft, Garravel.ProductInfo productInfo = null)
	{
		// A missing application or purchase manager returns before the pack is inspected, so a
		// null pack then goes unlogged.
		ApplicationManager app = ApplicationManager.instance;
		if(app == null)
			return;

		Garravel.PurchaseManager purchaseManager = app.purchaseManager;
		if(purchaseManager == null)
			return;

		if(pack == null)
		{
			Debug.LogError("pack is null");
			return;
		}

		Debug.LogError("Transaction,  pack=" + pack.packId);

		// Packs whose payment method is neither NativePayment nor HardCurrency fall through both
		// branches and send nothing.
		if(pack.paymentMethod == PackData.PaymentMethod.NativePayment)
		{
			Debug.LogError("Transaction native payment");
			// Product info is looked up by resourceId, while the receipt cache below is keyed by
			// the product's productID.
			Garravel.ProductInfo productPurchased = purchaseManager.GetProductInfoCopy(pack.resourceId);
			if(productPurchased == null)
			{
				Debug.LogError("productPurchased is null");
				return;
			}

			Garravel.ReadOnlyList<PackElementData> packElements = pack.elements;
			// For example, HC elements of 100, -5 and 20 give 120. A pack with no HC elements, or
			// only non-positive counts, sends nothing.
			int hardCurrencyAmount = 0;
			bool atLEastOneHCReward = false;
			for(int i = 0, iCount = packElements.Count; i < iCount; ++i)
			{
				PackElementData packElement = packElements[i];
				if(packElement.type == PackElementData.Type.HC)
				{
					atLEastOneHCReward = true;
					// Negative counts are clamped so they cannot reduce the total.
					hardCurrencyAmount += Mathf.Max(0, packElement.count);
				}
			}
			Debug.LogError("atLEastOneHCReward: " + atLEastOneHCReward + ", hardCurrencyAmount: " + hardCurrencyAmount);
			if(atLEastOneHCReward && hardCurrencyAmount > 0)
			{
				// Without a cached validated receipt for this productID the purchase is not
				// reported at all.
				bool validated = MetricsBroker.validatedTransactionMetricsInfoCache.ContainsKey(productPurchased.productID);
				Debug.LogError("validated = " + validated);

				if(validated)
				{
					ValidatedTransactionMetricsInfo transactionInfo = MetricsBroker.validatedTransactionMetricsInfoCache[productPurchased.productID] as ValidatedTransactionMetricsInfo;
					// The pair's Key is sent as transactionID and its Value as transactionReceipt.
					// A null result sends nothing and registers no removal.
					System.Collections.Generic.KeyValuePair<string, string>? transaction = transactionInfo.GetOne();
					// The receipt is removed only after the event is dispatched, so the same
					// receipt is not reused by a later purchase of this product.
					if(transaction != null)
						MetricsBroker.afterEvent += () => { transactionInfo.Remove(transaction.Value.Key); };

					Debug.LogError("transaction = " + ((transaction == null)?"(null)":transaction.Value.Key));
					if(transaction != null)
					{
						// The real price is sent in hundredths, rounded to the nearest integer.
						// For example, a priceNumber of 4.99 becomes 499. The received side is the
						// summed hard-currency amount from the loop above.
						Dictionary<string, object> arguments =
							new Dictionary<string, object>() { 
								{ "userLevel", maxLevel },
								{ "transactionName", pack.resourceId },

								{ "transactionID", transaction.Value.Key},
								{ "transactorID", clientId },
								{ "productID", productPurchased.productID },
								{ "transactionServer", "GOOGLE" },
								{ "transactionReceipt", transaction.Value.Value },

								{ "transactionType", DeltaDNAMetricsParameters.TransactionType.PURCHASE.ToString() },
								{ "productsSpent",
									new Dictionary<string, object>() {
										{ "realCurrency",
											new Dictionary<string, object>() {
												{ "realCurrencyAmount", Mathf.RoundToInt(productPurchased.priceNumber * 100f) },
												{ "realCurrencyType", DeltaDNAMetricsParameters.ValidateRealCurrencyType(productPurchased.priceCurrency) }
											}
										}
									}
								},
								{ "productsReceived",
									new Dictionary<string, object>() {
										{ "virtualCurrencies",
											new List<object>() {
												new Dictionary<string, object>() {
													{ "virtualCurrency",
														new Dictionary<string, object>() {
															{ "virtualCurrencyName", "hardCurrency" },
															{ "virtualCurrencyAmount", hardCurrencyAmount },
															{ "virtualCurrencyType", DeltaDNAMetricsParameters.VirtualCurrencyType.PREMIUM.ToString() }
														}
													}
												}
											}
										}
									}
								}
							};

						if(movesLeft >= 0)
							arguments.Add("movesLeft", movesLeft);

						// The afterEvent handler registered above still holds this receipt's key
						// when the event goes through TrackEvent, including when storeArguments
						// suppresses the send.
						TrackEvent(evtTransaction, arguments);
					}
				}
			}
		}
		else if(pack.paymentMethod == PackData.PaymentMethod.HardCurrency)
		{
			// pack.packId becomes both the product name and the item type, and pack.price becomes
			// the hard-currency cost. For example, a pack priced 30 spends 30 hardCurrency and
			// receives 1 of that pack.
			Transaction(pack.packId, clientId, 1, pack.price, maxLevel, movesLeft);
		}
	}

	/// <summary>
	/// Failed transactions produce no event and leave currentEventName and currentArguments
	/// unchanged.
	/// </summary>
	public void TransactionFailed(string itemName, int price, int availableHC, MetricsBroker.TransactionFailReason reason)
	{
	}
	#endregion EconomyManager
}
