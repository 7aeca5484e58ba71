/*
 * Turns game metrics calls into flat, string-keyed events and hands them to the send delegate
 * given at construction. Every path goes through TrackEvent, which records the last event name and
 * arguments and, unless storeArguments is set, converts each argument to a string and forwards it.
 * Spending, free packs and not-enough-currency failures become fixed event names. Native store
 * purchases are reported only when MetricsBroker's cache holds a validated receipt for the
 * product, and that receipt is consumed after the event.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

using Garravel;
using Prime31;
using Object = System.Object;

public sealed class AppsFlyerTracker : MetricsBroker.iTracker, MetricsBroker.iTrackerTransactions {

	private Action<String,Dictionary<String,String>> sendGameEvent;

	public AppsFlyerTracker( Action<String,Dictionary<String,String>> sendGameEvent ) {
		this.sendGameEvent = sendGameEvent;
	}

	#region public members
	/// <summary>
	/// When true, TrackEvent only records currentEventName and currentArguments and sends nothing;
	/// outside code can set it but not read it.
	/// </summary>
	public bool storeArguments { private get; set; }

	public Dictionary<string, object> currentArguments { get; private set; }

	public string currentEventName { get; private set; }
	#endregion

	public void TrackEvent(string eventName, Dictionary<string, object> arguments) {

		currentEventName = eventName;
		currentArguments = arguments;

		if (!storeArguments) {

			// Every value is turned into a string: strings pass through and anything else uses
			// ToString, so an int 5 becomes "5". Values must not be null, since ToString is called
			// on them.
			var afArguments = new Dictionary<String,String>( arguments.Count );
			foreach (var keyArg in arguments) {
				if ( keyArg.Value is string ) {
					afArguments.Add( keyArg.Key, (string)keyArg.Value );
				} else {
					afArguments.Add( keyArg.Key, keyArg.Value.ToString() );
				}
			}

			sendGameEvent( eventName, afArguments );
		}

	}

	public void Transaction(string productPurchased, string clientId, int amount, int cost, int maxLevel, int movesLeft) {
		// Spending of zero or less is not reported. For an amount of 3 of a product "x" costing
		// 10, the event carries price "10" and content id "x_3".
		if (cost > 0) {
			var arguments = new Dictionary<String, Object> {
				{ "af_price", cost.ToString() },
				{ "af_content_type", productPurchased },
				{ "af_content_id", productPurchased + "_" + amount.ToString() }
			};
			TrackEvent("af_spent_credits", arguments);
		}
	}

	public void Transaction(PackData pack, string clientId, int maxLevel, int movesLeft, ProductInfo productPurchased = null) {
		// Payment methods not listed in this switch send no event.
		switch(pack.paymentMethod) {
			case PackData.PaymentMethod.FacebookLike:
			{
				var arguments = new Dictionary<String, Object> {
					{ "af_price", "0" },
					{ "af_content_type", pack.packId },
					{ "af_content_id", pack.packId }
				};
				TrackEvent("af_spent_credits", arguments);
				break;
			}
			case PackData.PaymentMethod.HardCurrency:
			{
				var arguments = new Dictionary<String, Object> {
					{ "af_price", pack.price.ToString() },
					{ "af_content_type", pack.packId },
					{ "af_content_id", pack.packId }
				};
				TrackEvent("af_spent_credits", arguments);
				break;
			}
			case PackData.PaymentMethod.NativePayment:
			{
				// The pack id goes in as the content type and the resource id as the content id.
				TrackNativePayment(pack.packId, pack.resourceId, productPurchased);
				break;
			}
			case PackData.PaymentMethod.TwitterFollow:
			{
				var arguments = new Dictionary<String, Object> {
					{ "af_price", "0" },
					{ "af_content_type", pack.packId },
					{ "af_content_id", pack.packId }
				};
				TrackEvent("af_spent_credits", arguments);
				break;
			}
		}
	}

	public void TransactionFailed(string itemName, int price, int availableHC, MetricsBroker.TransactionFailReason reason)
	{
		switch(reason) {
			case MetricsBroker.TransactionFailReason.NotEnoughVirtualCurrency:
			{
				var arguments = new Dictionary<String, Object> {
					{ "item_name", itemName },
					{ "price", price.ToString() },
					{ "available_hc", availableHC.ToString() }
				};
				TrackEvent("not_enough_hc", arguments);
				break;
			}
			// A cancel sends no event, and neither does any reason not listed here.
			case MetricsBroker.TransactionFailReason.UserCanceled:
			{
				break;
			}
		}
	}

	private void TrackNativePayment (string contentType, string contentId, ProductInfo productPurchased)
	{
		if (productPurchased == null) {
			Debug.LogError("productPurchased is null");
			return;
		}

		if (MetricsBroker.validatedTransactionMetricsInfoCache.ContainsKey( productPurchased.productID ) ) {
			ValidatedTransactionMetricsInfo transactionInfo = MetricsBroker.validatedTransactionMetricsInfoCache[productPurchased.productID] as ValidatedTransactionMetricsInfo;
			// GetOne yields one cached validated transaction as a key paired with its receipt, or
			// null when none is left.
			KeyValuePair<string,string>? transaction = transactionInfo.GetOne();

			if( transaction.HasValue ) {
				// Removal waits for MetricsBroker.afterEvent, so the receipt is still cached while
				// this event is tracked; each reported native purchase consumes one cached
				// receipt.
				MetricsBroker.afterEvent += delegate {
					transactionInfo.Remove( transaction.Value.Key );
				};
			}
			else {
				// No validated receipt is left for this purchase; as in DeltaDNATracker, it is not reported.
				return;
			}

			string revenue = productPurchased.priceNumber.ToString();
			// A currency code that is unknown or malformed is sent as USD.
			string currency = DeltaDNAMetricsParameters.ValidateRealCurrencyType( productPurchased.priceCurrency );
			var arguments = new Dictionary<String, Object> {
				{ "af_revenue", revenue },
				{ "af_content_type", contentType },
				{ "af_content_id", contentId },
				{ "af_currency", currency },
				{ "af_quantity", "1" },
				{ "af_validated", "true" },
				{ "af_receipt_id", transaction.Value.Value }
			};
			TrackEvent("af_purchase", arguments);
		}
	}
}
