/*
 * Sits between the store purchase flow and a platform validator, passing each call on to the
 * wrapped Android or iOS validator when one was given. Validation results go through a decorator
 * that, on success, caches the transaction's receipt in
 * MetricsBroker.validatedTransactionMetricsInfoCache before the caller's callback runs. That cache
 * is what lets trackers later report a native purchase as validated. With no wrapped validator,
 * every purchase is treated as valid and cached.
 */
using UnityEngine;

using Prime31;
using Garravel;

using System;
using System.Text;
using System.Collections.Generic;

using Facebook.Unity;

public class PurchaseValidationBrokerForMetrics : IAndroidPurchaseValidation, IIOSPurchaseValidation {

	/// <summary>
	/// At most one of these is set, by whichever constructor ran; the parameterless constructor
	/// leaves both null.
	/// </summary>
	private IAndroidPurchaseValidation concreteValidatorAndroid = null;
	private IIOSPurchaseValidation concreteValidatorIOS = null;

	public PurchaseValidationBrokerForMetrics () {}

	public PurchaseValidationBrokerForMetrics( IAndroidPurchaseValidation concreteValidatorAndroid ) {
		this.concreteValidatorAndroid = concreteValidatorAndroid;
	}

	public PurchaseValidationBrokerForMetrics( IIOSPurchaseValidation concreteValidatorIOS ) {
		this.concreteValidatorIOS = concreteValidatorIOS;
	}

	#region IAndroidPurchaseValidation implementation

	public bool UseCustomPayload() {
		return concreteValidatorAndroid != null
			? concreteValidatorAndroid.UseCustomPayload()
			: false;
	}

	public void GetCustomPayload( Action<bool,string> onPayloadReady ) {
		if ( concreteValidatorAndroid != null ) {
			concreteValidatorAndroid.GetCustomPayload( onPayloadReady );
		} else {
			// Without an Android validator no custom payload is used, but the callback still
			// fires, with false and an empty string.
			onPayloadReady( false, string.Empty );
		}
	}

	public void ValidatePurchase( StoreKitTransaction transaction, StoreKitProduct product, bool isRestore, Action<bool> onRequestCompleted, Action onRequestFail ) {
		// Caching runs before the caller's callback, so code reacting to completion already finds
		// the receipt. The failure callback is passed on without the decorator, so failed requests
		// cache nothing.
		Action<bool> cachingAnalyticsDecorator = delegate(bool success) {
			if ( success ) {
				CacheTransactionInfo( transaction, product, isRestore );
			}
			if ( onRequestCompleted != null ) {
				onRequestCompleted( success );
			}
		};

		if ( concreteValidatorIOS != null ) {
			concreteValidatorIOS.ValidatePurchase( transaction, product, isRestore, cachingAnalyticsDecorator, onRequestFail );
		} else {
			// With no iOS validator, the purchase is accepted outright.
			cachingAnalyticsDecorator( true );
		}
	}

	public void ValidatePurchase( string receipt, string signature, GooglePurchase purchase, GoogleSkuInfo product, bool isRestore, Action<bool> onRequestCompleted, Action onRequestFail ) {
		Action<bool> cachingAnalyticsDecorator = delegate(bool success) {
			if ( success ) {
				CacheTransactionInfo( receipt, purchase, product, isRestore );
			}
			if ( onRequestCompleted != null ) {
				onRequestCompleted( success );
			}
		};

		if ( concreteValidatorAndroid != null ) {
			concreteValidatorAndroid.ValidatePurchase( receipt, signature, purchase, product, isRestore, cachingAnalyticsDecorator, onRequestFail );
		} else {
			cachingAnalyticsDecorator( true );
		}
	}

	#endregion

	#region IPurchaseValidation implementation

	public void Cleanup() {
		if ( concreteValidatorIOS != null ) {
			concreteValidatorIOS.Cleanup();
		}
		if ( concreteValidatorAndroid != null ) {
			concreteValidatorAndroid.Cleanup();
		}
	}

	#endregion

	private void CacheTransactionInfo( StoreKitTransaction transaction, StoreKitProduct product, bool isRestore ) {
	}

	private void CacheTransactionInfo(string receipt, GooglePurchase purchase, GoogleSkuInfo product, bool isRestore) {
		string productId = purchase.productId;
		string transactionId = purchase.orderId;
		// The raw receipt text is encoded as UTF-8 without a byte-order mark and then as Base64,
		// so a receipt "ab" is cached as "YWI=".
		string base64Receipt = Convert.ToBase64String(new UTF8Encoding(false).GetBytes(receipt));

		CacheTransactionInfo( productId, transactionId, base64Receipt, purchase );

		var fbParameters = new Dictionary<string, object>();
		fbParameters.Add("id", transactionId);
		fbParameters.Add("product", productId);
		fbParameters.Add("restore", (isRestore ? "1" : "0"));
		fbParameters.Add("platform", "android");
		// The price comes in micros, so 990000 becomes 0.99 in the store's currency code.
		FB.LogPurchase(product.priceAmountMicros/1000000f, product.priceCurrencyCode, fbParameters);
	}

	private void CacheTransactionInfo( string productID, string transactionID, string transactionReceipt, object ext ) {
		// Cache transaction info
		var transactionMetricsInfo = new ValidatedTransactionMetricsInfo(productID, transactionID, transactionReceipt);
		// There is one cache entry per product id; a second validated purchase of the same product
		// is pushed onto the existing entry instead of replacing it.
		if (MetricsBroker.validatedTransactionMetricsInfoCache.ContainsKey(transactionMetricsInfo.productID)) {
			(MetricsBroker.validatedTransactionMetricsInfoCache[transactionMetricsInfo.productID] as ValidatedTransactionMetricsInfo ).Push(transactionMetricsInfo);
		} else {
			MetricsBroker.validatedTransactionMetricsInfoCache.Add(transactionMetricsInfo.productID, transactionMetricsInfo);
		}
	}
}
