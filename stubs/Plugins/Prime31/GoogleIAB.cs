// Stand-in for Prime31's Google In-App Billing plugin (GoogleIAB, GoogleIABManager): a store with the products GooglePlayStore
// lists, answered on a later frame as the plugin does. A purchase is paid only when a test paid for it (GooglePlayStore.Pay);
// any other purchase fails as cancelled by the user.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Prime31
{
	public class GooglePurchase
	{
		public string orderId;
		public string productId;
		/// <summary>The purchase as the store signed it (JSON): the receipt a server checks.</summary>
		public string originalJson;
		public string signature;
	}

	public class GoogleSkuInfo
	{
		public string productId;
		public string price;
		public long priceAmountMicros;
		public string priceCurrencyCode;
	}

	public static class GoogleIAB
	{
		/// <summary>Billing is supported once the plugin is started.</summary>
		public static void init(string publicKey)
		{
			GooglePlayStore.Later(() => {
				var supported = GoogleIABManager.billingSupportedEvent;
				if (supported != null) supported();
			});
		}

		/// <summary>Answers the owned (not yet consumed) purchases and the store's details of the asked products.</summary>
		public static void queryInventory(string[] skus)
		{
			var purchases = new List<GooglePurchase>(GooglePlayStore.owned.Values);
			var details = new List<GoogleSkuInfo>();
			foreach (var sku in skus)
			{
				GoogleSkuInfo info;
				if (GooglePlayStore.products.TryGetValue(sku, out info))
					details.Add(info);
			}
			GooglePlayStore.Later(() => {
				var handler = GoogleIABManager.queryInventorySucceededEvent;
				if (handler != null) handler(purchases, details);
			});
		}

		public static void purchaseProduct(string sku, string developerPayload)
		{
			if (!GooglePlayStore.products.ContainsKey(sku) || !GooglePlayStore.paid.Remove(sku) || GooglePlayStore.owned.ContainsKey(sku))
			{
				GooglePlayStore.Later(() => {
					var failed = GoogleIABManager.purchaseFailedEvent;
					if (failed != null) failed("User canceled", 1);
				});
				return;
			}
			string orderId = "GPA.0000-" + (++GooglePlayStore.lastOrder);
			long time = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
			var purchase = new GooglePurchase {
				orderId = orderId, productId = sku,
				originalJson = "{\"orderId\":\"" + orderId + "\",\"productId\":\"" + sku + "\",\"purchaseTime\":" + time
					+ ",\"developerPayload\":\"" + developerPayload + "\"}",
				signature = "stand-in"
			};
			GooglePlayStore.owned[sku] = purchase;
			GooglePlayStore.Later(() => {
				var succeeded = GoogleIABManager.purchaseSucceededEvent;
				if (succeeded != null) succeeded(purchase);
			});
		}

		public static void consumeProduct(string sku)
		{
			GooglePlayStore.owned.Remove(sku);
		}
	}

	public static class GoogleIABManager
	{
		public static Action billingSupportedEvent;
		public static Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
		public static Action<GooglePurchase> purchaseSucceededEvent;
		public static Action<string, int> purchaseFailedEvent;
	}

	/// <summary>
	/// Not part of the plugin: the store behind the stand-in. The first scene's Serve (as the store's console) or a test
	/// lists products here; only a test pays for a purchase.
	/// </summary>
	public static class GooglePlayStore
	{
		internal static readonly Dictionary<string, GoogleSkuInfo> products = new Dictionary<string, GoogleSkuInfo>();
		internal static readonly HashSet<string> paid = new HashSet<string>();
		internal static readonly Dictionary<string, GooglePurchase> owned = new Dictionary<string, GooglePurchase>();
		internal static int lastOrder;

		public static void AddProduct(string sku, long priceAmountMicros, string currencyCode)
		{
			products[sku] = new GoogleSkuInfo {
				productId = sku, priceAmountMicros = priceAmountMicros, priceCurrencyCode = currencyCode,
				price = (priceAmountMicros / 1000000.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + currencyCode
			};
		}

		/// <summary>The next purchase of the product is paid: the order id it will have.</summary>
		public static string Pay(string sku)
		{
			paid.Add(sku);
			return "GPA.0000-" + (lastOrder + 1);
		}

		/// <summary>Empties the store.</summary>
		public static void Clear()
		{
			products.Clear();
			paid.Clear();
			owned.Clear();
		}

		internal static void Later(Action action)
		{
			Loom.Current.Required();
			Loom.QueueOnMainThread(action);
		}
	}
}
