using System;
using System.Collections.Generic;
using Prime31;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Buys store products through Google Play billing. A paid purchase stays owned until it is
	/// consumed; before that its receipt is checked by the Android purchase validator.
	/// </summary>
	public class PurchaseManager : MonoBehaviour
	{
		public enum Result
		{
			/// <summary>Paid, and the validator accepted the receipt.</summary>
			Paid,
			/// <summary>Not bought, or the receipt was refused.</summary>
			NotPaid,
			/// <summary>Paid, but the receipt could not be checked yet.</summary>
			NotValidated,
		}

		private class Log : GameLogGeneric<Log> {}

		public string googlePublicKey;

		public event Action onInitializationCompleted;

		/// <summary>
		/// A paid purchase the store still holds (e.g. from an earlier session), to be validated
		/// and consumed.
		/// </summary>
		public event Action<string> onOwnedPurchaseFound;

		private readonly Dictionary<string, GoogleSkuInfo> products = new Dictionary<string, GoogleSkuInfo>();
		private readonly Dictionary<string, GooglePurchase> owned = new Dictionary<string, GooglePurchase>();
		private string[] productIDs = new string[0];
		private string purchaseInProgress;
		private Action<string, Result> onPurchaseResult;
		private Action onRestoreSuccess;
		private bool subscribed;

		public IAndroidPurchaseValidation AndroidPurchaseValidator { get; set; }

		public bool IsInitialized { get; private set; }

		/// <summary>
		/// Google Play gives the owned purchases back by itself.
		/// </summary>
		public bool SupportsRestoreOnDemand
		{
			get { return false; }
		}

		/// <summary>
		/// Starts billing and asks the store for the products.
		/// </summary>
		public void Initialize(string[] productIDs)
		{
			this.productIDs = productIDs;
			if (!subscribed)
			{
				subscribed = true;
				GoogleIABManager.billingSupportedEvent += OnBillingSupported;
				GoogleIABManager.queryInventorySucceededEvent += OnQueryInventorySucceeded;
				GoogleIABManager.purchaseSucceededEvent += OnPurchaseSucceeded;
				GoogleIABManager.purchaseFailedEvent += OnPurchaseFailed;
			}
			GoogleIAB.init(googlePublicKey);
		}

		public ProductInfo GetProductInfoCopy(string productID)
		{
			GoogleSkuInfo info;
			if (productID == null || !products.TryGetValue(productID, out info))
				return null;
			return new ProductInfo
			{
				productID = info.productId,
				price = info.price,
				priceNumber = info.priceAmountMicros / 1000000f,
				priceCurrency = info.priceCurrencyCode
			};
		}

		/// <summary>
		/// One purchase at a time; the result comes once, after the receipt was checked.
		/// </summary>
		public void Purchase(string productID, Action<string, Result> onResult)
		{
			if (!IsInitialized || purchaseInProgress != null || !products.ContainsKey(productID))
			{
				onResult(productID, Result.NotPaid);
				return;
			}
			purchaseInProgress = productID;
			onPurchaseResult = onResult;
			IAndroidPurchaseValidation validator = AndroidPurchaseValidator;
			if (validator != null && validator.UseCustomPayload())
			{
				validator.GetCustomPayload((ready, payload) => GoogleIAB.purchaseProduct(productID, ready ? payload : string.Empty));
			}
			else
			{
				GoogleIAB.purchaseProduct(productID, string.Empty);
			}
		}

		/// <summary>
		/// Checks the receipt of an owned purchase.
		/// </summary>
		public void Validate(string productID, Action<string, Result> onResult)
		{
			GooglePurchase purchase;
			if (!owned.TryGetValue(productID, out purchase))
			{
				onResult(productID, Result.NotPaid);
				return;
			}
			if (AndroidPurchaseValidator == null)
			{
				onResult(productID, Result.Paid);
				return;
			}
			GoogleSkuInfo product;
			products.TryGetValue(productID, out product);
			AndroidPurchaseValidator.ValidatePurchase(purchase.originalJson, purchase.signature, purchase, product ?? new GoogleSkuInfo(), false,
				valid => onResult(productID, valid ? Result.Paid : Result.NotPaid),
				() => onResult(productID, Result.NotValidated));
		}

		/// <summary>
		/// Uses up an owned purchase, once its goods were given.
		/// </summary>
		public void Consume(string productID)
		{
			if (owned.Remove(productID))
				GoogleIAB.consumeProduct(productID);
		}

		public void Restore(Action onSuccess, Action onFail)
		{
			if (!IsInitialized)
			{
				DataUtils.SafeCall(onFail);
				return;
			}
			onRestoreSuccess += onSuccess;
			GoogleIAB.queryInventory(productIDs);
		}

		private void OnDestroy()
		{
			if (subscribed)
			{
				GoogleIABManager.billingSupportedEvent -= OnBillingSupported;
				GoogleIABManager.queryInventorySucceededEvent -= OnQueryInventorySucceeded;
				GoogleIABManager.purchaseSucceededEvent -= OnPurchaseSucceeded;
				GoogleIABManager.purchaseFailedEvent -= OnPurchaseFailed;
			}
			if (AndroidPurchaseValidator != null)
				AndroidPurchaseValidator.Cleanup();
		}

		private void OnBillingSupported()
		{
			GoogleIAB.queryInventory(productIDs);
		}

		private void OnQueryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
		{
			foreach (GoogleSkuInfo sku in skus)
				products[sku.productId] = sku;

			bool wasInitialized = IsInitialized;
			IsInitialized = true;
			if (!wasInitialized)
				DataUtils.SafeCall(onInitializationCompleted);

			foreach (GooglePurchase purchase in purchases)
			{
				if (!owned.ContainsKey(purchase.productId))
				{
					owned[purchase.productId] = purchase;
					DataUtils.SafeCall(onOwnedPurchaseFound, purchase.productId);
				}
			}

			Action restored = onRestoreSuccess;
			onRestoreSuccess = null;
			DataUtils.SafeCall(restored);
		}

		private void OnPurchaseSucceeded(GooglePurchase purchase)
		{
			owned[purchase.productId] = purchase;
			if (purchase.productId != purchaseInProgress)
				return;
			Validate(purchase.productId, EndPurchase);
		}

		private void OnPurchaseFailed(string error, int response)
		{
			Log.Log("Purchase failed: " + error);
			if (purchaseInProgress != null)
				EndPurchase(purchaseInProgress, Result.NotPaid);
		}

		private void EndPurchase(string productID, Result result)
		{
			Action<string, Result> onResult = onPurchaseResult;
			purchaseInProgress = null;
			onPurchaseResult = null;
			if (onResult != null)
				onResult(productID, result);
		}
	}
}
