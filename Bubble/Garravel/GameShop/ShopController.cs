/*
 * Keeps one ShopItem per non-spinner pack. Items are rebuilt when game data changes and refreshed
 * when lives, the infinite lives buff, the purchase manager or the user changes, with an event for
 * each changed item. Purchase routes by payment method: gold is taken and the pack given at once,
 * a like locks the shop until its callback, and a store purchase locks the shop until a Paid
 * validation marks the item for confirmation. ConfirmProductPurchase then gives the pack and
 * consumes the store purchase.
 */
using System;
using System.Collections.Generic;
using Garravel.Social;

namespace Garravel.GameShop
{
	/// <summary>
	/// The shop: the game data's packs (not the spinner's) with their state for the player, and
	/// their purchase. A hard currency pack is paid in gold and given at once; a store pack is bought
	/// through the purchase manager and, once its receipt is valid, waits for confirmation, which
	/// gives the pack and consumes the store purchase. A receipt that could not be checked waits for
	/// revalidation; a Facebook like pack is given when the like is done.
	/// </summary>
	public class ShopController
	{
		/// <summary>
		/// Prefix of the user custom data key that marks a pack as bought: pack id 7 gives
		/// shop_purchased_7, which Give sets and UpdateItem reads.
		/// </summary>
		private const string KEY_PURCHASED = "shop_purchased_";

		/// <summary>
		/// Mutable item owned by the controller. Callers only see it as ReadOnlyShopItem and pass
		/// it back, and Purchase rejects any item not in items.
		/// </summary>
		private class ShopItem : ReadOnlyShopItem
		{
			/// <summary>
			/// Set by OnValidated when the last check returned NotValidated.
			/// </summary>
			public bool waitsForRevalidation;

			public ShopItem(PackData data)
				: base(data)
			{
			}

			/// <summary>
			/// True when anything changed.
			/// </summary>
			public bool Update(bool initialized, bool available, bool lockedByLives, bool promoted, bool purchased, bool confirmation, string itemPrice)
			{
				// isUnlocked and isVisible are not compared, because the first always mirrors
				// lockedByLives and the second is always set true.
				bool changed = isInitialized != initialized || isAvailable != available || lockedByMaxLives != lockedByLives
					|| isPromoted != promoted || wasPurchased != purchased || requireConfirmation != confirmation || price != itemPrice;
				isInitialized = initialized;
				isAvailable = available;
				lockedByMaxLives = lockedByLives;
				isUnlocked = !lockedByLives;
				isPromoted = promoted;
				isVisible = true;
				wasPurchased = purchased;
				requireConfirmation = confirmation;
				price = itemPrice;
				return changed;
			}
		}

		public event Action onVisibleItemListChange;
		public event Action<ReadOnlyShopItem> onAddedVisibleItem;
		public event Action<ReadOnlyShopItem> onRemovedVisibleItem;
		public event Action<ReadOnlyShopItem> onChangedItemState;
		public event Action<ReadOnlyShopItem> onPurchasedItemAwaitConfirmation;
		public event Action onLockChangeState;
		public event Action onNotEnoughHardCurrency;

		private readonly List<ShopItem> items = new List<ShopItem>();
		private readonly List<ReadOnlyShopItem> visibleItems = new List<ReadOnlyShopItem>();
		private DataLibrary dataLibrary;
		private BuffInterval buffInfiniteLifes;
		private PurchaseManager purchaseManager;
		private FacebookService facebookService;
		private GiftsController giftsController;
		/// <summary>
		/// The item whose like or store purchase is waiting for its callback; while it is set,
		/// IsLocked is true and Purchase refuses everything.
		/// </summary>
		private ShopItem purchaseInProgress;

		#region Lifecycle
		public void Initialize(DataLibrary dataLibrary, BuffInterval buffInfiniteLifes, PopupFactory popupFactory,
			PurchaseManager purchaseManager, FacebookService facebookService, GiftsController giftsController)
		{
			this.dataLibrary = dataLibrary;
			this.buffInfiniteLifes = buffInfiniteLifes;
			this.purchaseManager = purchaseManager;
			this.facebookService = facebookService;
			this.giftsController = giftsController;

			// The dependencies are stored before any subscription or BuildItems, which reads
			// gameData and initializes the purchase manager.
			dataLibrary.onGameDataWasChanged += BuildItems;
			dataLibrary.onUserWillSwitch += UnregisterFromLives;
			dataLibrary.onUserWasSwitched += OnUserWasSwitched;
			buffInfiniteLifes.onChange += UpdateItems;
			purchaseManager.onInitializationCompleted += UpdateItems;
			purchaseManager.onOwnedPurchaseFound += OnOwnedPurchaseFound;
			// Lives handlers attach to the current user here and move to the new user on each
			// switch.
			RegisterForLives();
			BuildItems();
		}

		public void Cleanup()
		{
			if (dataLibrary != null)
			{
				dataLibrary.onGameDataWasChanged -= BuildItems;
				dataLibrary.onUserWillSwitch -= UnregisterFromLives;
				dataLibrary.onUserWasSwitched -= OnUserWasSwitched;
				// Lives handlers are removed while dataLibrary is still set, because
				// UnregisterFromLives reads it.
				UnregisterFromLives();
			}
			if (buffInfiniteLifes != null)
				buffInfiniteLifes.onChange -= UpdateItems;
			if (purchaseManager != null)
			{
				purchaseManager.onInitializationCompleted -= UpdateItems;
				purchaseManager.onOwnedPurchaseFound -= OnOwnedPurchaseFound;
			}
			items.Clear();
			visibleItems.Clear();
			dataLibrary = null;
			buffInfiniteLifes = null;
			purchaseManager = null;
			facebookService = null;
			giftsController = null;
		}
		#endregion

		#region Items
		/// <summary>
		/// Locked while a purchase is in progress.
		/// </summary>
		public bool IsLocked
		{
			get { return purchaseInProgress != null; }
		}

		public bool AnyItemWaitForConfirmation
		{
			get { return items.Exists(item => item.requireConfirmation); }
		}

		public ReadOnlyList<ReadOnlyShopItem> GetVisibleItems()
		{
			return new ReadOnlyList<ReadOnlyShopItem>(visibleItems);
		}

		public List<ReadOnlyShopItem> GetItemsPendingForConfirmation()
		{
			return items.FindAll(item => item.requireConfirmation).ConvertAll(item => (ReadOnlyShopItem)item);
		}

		/// <summary>
		/// The shop is shown again, e.g. when the sale buff starts or ends.
		/// </summary>
		public void ForceAllItemsListChange()
		{
			UpdateItems();
			DataUtils.SafeCall(onVisibleItemListChange);
		}

		private void BuildItems()
		{
			// Items are rebuilt from scratch, so flags held on the old objects, such as
			// waitsForRevalidation and requireConfirmation, do not carry over.
			items.Clear();
			visibleItems.Clear();
			List<string> productIDs = new List<string>();
			foreach (PackData pack in dataLibrary.gameData.GetPacks())
			{
				if (pack.tags.Contains("spinner"))
					continue;
				ShopItem item = new ShopItem(pack);
				items.Add(item);
				visibleItems.Add(item);
				// Only store-paid packs with a resource id become product ids, and the purchase
				// manager is initialized again on each rebuild.
				if (pack.paymentMethod == PackData.PaymentMethod.NativePayment && !string.IsNullOrEmpty(pack.resourceId))
					productIDs.Add(pack.resourceId);
			}
			UpdateItems();
			purchaseManager.Initialize(productIDs.ToArray());
			DataUtils.SafeCall(onVisibleItemListChange);
		}

		private void UpdateItems()
		{
			foreach (ShopItem item in items)
			{
				if (UpdateItem(item))
					DataUtils.SafeCall(onChangedItemState, item);
			}
		}

		private bool UpdateItem(ShopItem item)
		{
			PackData pack = item.data;
			// The bought flag comes from user data, with false as the default.
			bool purchased = DataUtils.SafeToBoolean(dataLibrary.userData.GetCustomData(KEY_PURCHASED + pack.packId), false);
			bool initialized = true;
			string price = pack.price.ToString();
			// A store pack takes its price text from its product info, so with the purchase
			// manager not initialized, or no product info, the pack is unavailable. Other packs
			// show their numeric price, for example 50.
			if (pack.paymentMethod == PackData.PaymentMethod.NativePayment)
			{
				ProductInfo product = purchaseManager.GetProductInfoCopy(pack.resourceId);
				initialized = purchaseManager.IsInitialized;
				price = product != null ? product.price : null;
			}
			// A pack is also unavailable when it is once-only and already bought, when it is a
			// like pack with no Facebook service, or when it is a TwitterFollow pack, which is
			// never offered.
			bool available = initialized && price != null && !(purchased && pack.canBePurchasedOnlyOnce)
				&& (pack.paymentMethod != PackData.PaymentMethod.FacebookLike || facebookService != null)
				&& pack.paymentMethod != PackData.PaymentMethod.TwitterFollow;
			// A pack with any life element is locked while lives are full or the infinite lives
			// buff is active.
			bool lockedByLives = GivesLives(pack) && (dataLibrary.userData.lives.IsMax() || buffInfiniteLifes.isActive);
			bool promoted = pack.promoteWholeTime || pack.promoteEnd > TimeUtils.CurrentFrameTime;
			// requireConfirmation passes through unchanged; only OnValidated and
			// ConfirmProductPurchase change it.
			return item.Update(initialized, available, lockedByLives, promoted, purchased, item.requireConfirmation, price);
		}

		private static bool GivesLives(PackData pack)
		{
			foreach (PackElementData element in pack.elements)
			{
				if (element.type == PackElementData.Type.Live)
					return true;
			}
			return false;
		}

		private ShopItem FindByProduct(string productID)
		{
			// Returns the first store item whose resource id matches exactly.
			return items.Find(item => item.data.paymentMethod == PackData.PaymentMethod.NativePayment
				&& string.Equals(item.data.resourceId, productID, StringComparison.Ordinal));
		}
		#endregion

		#region Purchase
		/// <summary>
		/// Starts the purchase; false when it can't start (the shop is locked, or the item is not
		/// available or locked).
		/// </summary>
		public bool Purchase(ReadOnlyShopItem shopItem, Action<ReadOnlyShopItem> onSuccess, Action<ReadOnlyShopItem> onFail, Popup parentPopup)
		{
			ShopItem item = shopItem as ShopItem;
			// A rejected request, including an item locked by lives or waiting for confirmation,
			// still calls onFail and returns false.
			if (IsLocked || item == null || !items.Contains(item) || !item.isAvailable || !item.isUnlocked || item.requireConfirmation)
			{
				DataUtils.SafeCall(onFail, shopItem);
				return false;
			}
			PackData pack = item.data;
			switch (pack.paymentMethod)
			{
				case PackData.PaymentMethod.HardCurrency:
					Scalar gold = dataLibrary.userData.gold;
					// Gold purchases finish at once without locking; when CanSubstract refuses the
					// price, the failure is logged and onNotEnoughHardCurrency fires before
					// onFail.
					if (!gold.CanSubstract(pack.price))
					{
						MetricsBroker.TransactionFailed(pack.packId, pack.price, gold.GetValue(), MetricsBroker.TransactionFailReason.NotEnoughVirtualCurrency);
						DataUtils.SafeCall(onNotEnoughHardCurrency);
						DataUtils.SafeCall(onFail, shopItem);
						return false;
					}
					gold.Substract(pack.price);
					Give(item, null);
					DataUtils.SafeCall(onSuccess, shopItem);
					return true;

				case PackData.PaymentMethod.FacebookLike:
					SetPurchaseInProgress(item);
					facebookService.Like(pack.resourceId, () => {
						SetPurchaseInProgress(null);
						Give(item, null);
						DataUtils.SafeCall(onSuccess, shopItem);
					}, () => {
						SetPurchaseInProgress(null);
						DataUtils.SafeCall(onFail, shopItem);
					}, parentPopup);
					// True here only means the like was started; the outcome arrives through the
					// callbacks.
					return true;

				default:
					SetPurchaseInProgress(item);
					// A store purchase unlocks on its callback. Paid marks the item as waiting for
					// confirmation without giving it, and only Paid counts as success.
					purchaseManager.Purchase(pack.resourceId, (productID, result) => {
						SetPurchaseInProgress(null);
						OnValidated(item, result);
						if (result == PurchaseManager.Result.Paid)
							DataUtils.SafeCall(onSuccess, shopItem);
						else
							DataUtils.SafeCall(onFail, shopItem);
					});
					return true;
			}
		}

		/// <summary>
		/// Gives a paid store pack and consumes its purchase; false when the item doesn't wait for
		/// confirmation.
		/// </summary>
		public bool ConfirmProductPurchase(ReadOnlyShopItem shopItem, Popup parentPopup)
		{
			ShopItem item = shopItem as ShopItem;
			if (item == null || !item.requireConfirmation)
				return false;
			// The confirmation flag is cleared before giving, so the item has already left the
			// pending list when Give raises its change event.
			item.Update(item.isInitialized, item.isAvailable, item.lockedByMaxLives, item.isPromoted, item.wasPurchased, false, item.price);
			Give(item, purchaseManager.GetProductInfoCopy(item.data.resourceId));
			// The store purchase is consumed only after the pack has been given and recorded.
			purchaseManager.Consume(item.data.resourceId);
			return true;
		}

		/// <summary>
		/// Checks again the receipts that could not be checked; none asks the player anything here.
		/// </summary>
		public Popup CheckAndAskIfAnyItemWaitsForRevalidation(Popup parentPopup)
		{
			// Iterates a copy from FindAll, so validation callbacks that change the flags don't
			// disturb the loop; the method always returns null.
			foreach (ShopItem item in items.FindAll(i => i.waitsForRevalidation))
			{
				ShopItem waiting = item;
				purchaseManager.Validate(item.data.resourceId, (productID, result) => OnValidated(waiting, result));
			}
			return null;
		}

		private void OnOwnedPurchaseFound(string productID)
		{
			ShopItem item = FindByProduct(productID);
			// An owned purchase for the item being bought right now is left to that purchase's own
			// callback.
			if (item != null && purchaseInProgress != item)
				purchaseManager.Validate(productID, (id, result) => OnValidated(item, result));
		}

		private void OnValidated(ShopItem item, PurchaseManager.Result result)
		{
			// Any result other than NotValidated clears the wait; only Paid goes on to ask for
			// confirmation.
			item.waitsForRevalidation = result == PurchaseManager.Result.NotValidated;
			if (result != PurchaseManager.Result.Paid)
				return;
			item.Update(item.isInitialized, item.isAvailable, item.lockedByMaxLives, item.isPromoted, item.wasPurchased, true, item.price);
			DataUtils.SafeCall(onChangedItemState, item);
			DataUtils.SafeCall(onPurchasedItemAwaitConfirmation, item);
		}

		private void Give(ShopItem item, ProductInfo product)
		{
			PackData pack = item.data;
			giftsController.Award(pack);
			dataLibrary.userData.SetCustomData(KEY_PURCHASED + pack.packId, true);
			// UpdateItem runs after the bought flag is written, so a once-only pack turns
			// unavailable in the same call.
			dataLibrary.Synchronize(true);
			ApplicationManager app = ApplicationManager.instance;
			// The client id is passed only when the application manager and its connect object
			// exist; otherwise it is null.
			string clientId = app != null && app.quaravelConnect != null ? app.quaravelConnect.ClientId : null;
			MetricsBroker.Transaction(pack, clientId, dataLibrary.userData.unlockedLevel.GetValue(), -1, product);
			UpdateItem(item);
			DataUtils.SafeCall(onChangedItemState, item);
		}

		private void SetPurchaseInProgress(ShopItem item)
		{
			purchaseInProgress = item;
			// Every lock change, on or off, raises onLockChangeState.
			DataUtils.SafeCall(onLockChangeState);
		}

		private void OnUserWasSwitched()
		{
			// The old user's lives handlers were removed on onUserWillSwitch; the new user's
			// handlers are added before the items are refreshed.
			RegisterForLives();
			UpdateItems();
		}

		private void RegisterForLives()
		{
			// Without user data, no lives handlers are attached.
			if (dataLibrary.userData != null)
			{
				dataLibrary.userData.lives.onChange += OnLivesChange;
				dataLibrary.userData.lives.onMinMaxChange += OnLivesMinMaxChange;
			}
		}

		private void UnregisterFromLives()
		{
			if (dataLibrary.userData != null)
			{
				dataLibrary.userData.lives.onChange -= OnLivesChange;
				dataLibrary.userData.lives.onMinMaxChange -= OnLivesMinMaxChange;
			}
		}

		/// <summary>
		/// Any change to lives or their limits can flip lockedByLives, so all items are refreshed.
		/// </summary>
		private void OnLivesChange(int oldValue, int newValue, int diff)
		{
			UpdateItems();
		}

		private void OnLivesMinMaxChange(int oldMin, int newMin, int oldMax, int newMax)
		{
			UpdateItems();
		}
		#endregion
	}
}
