/*
 * Shows the shop controller's visible items as item views spread over tabs, and handles buying,
 * restoring and confirming purchases. Awake caches the application services, hides the item
 * templates and subscribes to lock and hard-currency events for the object's lifetime. OnEnable
 * subscribes to item-list changes and builds the views; OnDisable destroys them and unsubscribes.
 * Each item goes to the first tab whose tags match and is laid out by a sort on its generated
 * name. A purchase or restore sets a local lock flag, which UpdateLock combines with the
 * controller's lock to show the processing overlay and block input through IgnoreInput.
 */
using System;
using System.Collections.Generic;
using Garravel;
using Garravel.GameShop;
using UnityEngine;

namespace CaldaDex.Popups
{
	public class ShopPopup : Garravel.Popup
	{
		[NotEmptyReference]
		public UIButton closeButton;

		[NotEmptyReference]
		public UIButton restoreButton;

		[NotEmptyReference]
		public GameObject processingRequestNotification;

		[NotEmptyReference]
		public GameObject itemPrefabNormal;

		[NotEmptyReference]
		public GameObject itemPrefabPromoted;

		[NotEmptyReference]
		public GameObject itemPrefabPromotedNoTimeLimit;

		/// <summary>
		/// Array order matters: GetMatchingTab and SetActiveTab(string) both take the first
		/// matching tab.
		/// </summary>
		public ShopPopupTab[] tabs;

		/// <summary>
		/// Receives every item whose tags match no tab in the array.
		/// </summary>
		[NotEmptyReference]
		public ShopPopupTab tabForNotMachingItemsAnywhere;

		/// <summary>
		/// This event and onPurchaseFail are raised only after this popup has started at least one
		/// purchase.
		/// </summary>
		public event PopupAction onPurchaseSuccess;

		public event PopupAction onPurchaseFail;

		private DataLibrary dataLibrary;

		private PopupFactory popupFactory;

		private PurchaseManager purchaseManager;

		private ShopController shopController;

		private Scheduler scheduler;

		/// <summary>
		/// The lock state last applied to the overlay; UpdateLock compares the freshly computed
		/// state against it.
		/// </summary>
		private bool isLocked;

		/// <summary>
		/// Lets Awake skip its default of tab 0 when SetActiveTab ran first.
		/// </summary>
		private bool tabSelected;

		private bool lockForPurchasesRestore;
		
		private bool lockForPurchase;

		/// <summary>
		/// Set by the first BuyItem and never cleared.
		/// </summary>
		private bool anyPurchaseTriggered;

		/// <summary>
		/// Not reset on hide, so the same instance does not repeat the check when shown again.
		/// </summary>
		private bool revalidationChecked;	// Check only once (on popup show)

		/// <summary>
		/// Picks the first tab whose tag set contains the tag; with no match it logs an error and
		/// leaves the tabs unchanged.
		/// </summary>
		public void SetActiveTab(string tag)
		{
			int tabCount = tabs.Length;
			for (int i = 0; i < tabCount; ++i)
			{
				if (tabs[i].matchingTagsHash.Contains(tag))
				{
					SetActiveTab(i);
					return;
				}
			}

			Debug.LogError("Any tab doesn't match for tag '" + tag + "'.");
		}

		/// <summary>
		/// Enables only the tab at the index, so an out-of-range index disables every tab.
		/// </summary>
		public void SetActiveTab(int index)
		{
			tabSelected = true;

			int tabCount = tabs.Length;
			for (int i = 0; i < tabCount; ++i)
			{
				tabs[i].IsEnabled = (i == index);
			}
		}

		#region Lifecycle

		public override void OnPrepareToShow()
		{
			base.OnPrepareToShow();
		}

		public override void OnShowed()
		{
			base.OnShowed();

			// Runs on every show, unlike the revalidation check below.
			ConfirmAllPendingShopItems();

			if (shopController != null && !revalidationChecked)
			{
				revalidationChecked = true;
				// ReSharper disable once UnusedVariable
				var request = shopController.CheckAndAskIfAnyItemWaitsForRevalidation(this);
			}
		}

		protected override void OnEscapeButton()
		{
			OnCloseClick();
		}

		protected override void Awake()
		{
			base.Awake();

			var app = ApplicationManager.instance;
			dataLibrary = app.dataLibrary;
			popupFactory = app.popupFactory;
			purchaseManager = app.purchaseManager;
			shopController = app.shopController;
			scheduler = Scheduler.Instance;

			scheduler.Required();

			// The templates stay inactive, so Instantiate yields inactive copies that CreateItem
			// activates only after setup.
			itemPrefabNormal.SetActive(false);
			itemPrefabPromoted.SetActive(false);
			itemPrefabPromotedNoTimeLimit.SetActive(false);

			restoreButton.gameObject.SetActive(purchaseManager.SupportsRestoreOnDemand);

			// These two subscriptions last from Awake to OnDestroy, unlike the ones made in
			// OnEnable.
			if (shopController != null)
			{
				shopController.onLockChangeState += OnShopLockChangeState;
				shopController.onNotEnoughHardCurrency += OnNotEnoughHardCurrency;
			}

			if (!tabSelected)
			{
				SetActiveTab(0);
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			if (closeButton)
			{
				EventDelegate.Add(closeButton.onClick, OnCloseClick);
			}

			if (restoreButton)
			{
				EventDelegate.Add(restoreButton.onClick, OnRestoreClick);
			}

			int tabCount = tabs.Length;
			for (int i = 0; i < tabCount; ++i)
			{
				var tabItem = tabs[i];
				if (tabItem.activator)
				{
					EventDelegate.Add(tabItem.activator.onClick, OnTabSelected);
				}
			}

			if (shopController != null)
			{
				shopController.onVisibleItemListChange += OnShopVisibleItemListChange;
				shopController.onAddedVisibleItem += OnShopAddedVisibleItem;
				shopController.onRemovedVisibleItem += OnShopRemovedVisibleItem;
				shopController.onPurchasedItemAwaitConfirmation += OnShopPurchasedItemAwaitConfirmation;
			}

			if (purchaseManager != null)
			{
				purchaseManager.onInitializationCompleted += OnPurchaseManagerInitialized;
			}

			// The forced lock update makes the overlay match the current state even if isLocked
			// looks unchanged.
			GenerateAllItems(false);

			UpdateLock(false, true);
		}

		protected override void OnDisable()
		{
			// Non-animated, so every view is destroyed right away rather than after a tween.
			CleanupAllItems(false);

			if (shopController != null)
			{
				shopController.onVisibleItemListChange -= OnShopVisibleItemListChange;
				shopController.onAddedVisibleItem -= OnShopAddedVisibleItem;
				shopController.onRemovedVisibleItem -= OnShopRemovedVisibleItem;
				shopController.onPurchasedItemAwaitConfirmation -= OnShopPurchasedItemAwaitConfirmation;
			}

			if (purchaseManager != null)
			{
				purchaseManager.onInitializationCompleted -= OnPurchaseManagerInitialized;
			}

			if (closeButton)
			{
				EventDelegate.Remove(closeButton.onClick, OnCloseClick);
			}

			if (restoreButton)
			{
				EventDelegate.Remove(restoreButton.onClick, OnRestoreClick);
			}

			int tabCount = tabs.Length;
			for (int i = 0; i < tabCount; ++i)
			{
				var tabItem = tabs[i];
				if (tabItem.activator)
				{
					EventDelegate.Remove(tabItem.activator.onClick, OnTabSelected);
				}
			}

			if (scheduler)
			{
				// Drops any confirmation pass still scheduled by
				// OnShopPurchasedItemAwaitConfirmation.
				scheduler.UnscheduleAllForTarget(this);
			}

			base.OnDisable();
		}

		protected override void OnDestroy()
		{
			if (shopController != null)
			{
				shopController.onLockChangeState -= OnShopLockChangeState;
				shopController.onNotEnoughHardCurrency -= OnNotEnoughHardCurrency;
			}

			dataLibrary = null;
			popupFactory = null;
			purchaseManager = null;
			shopController = null;
			scheduler = null;

			base.OnDestroy();
		}

		#endregion

		#region Handlers

		private void OnCloseClick()
		{
			if (IgnoreInput) return;

			Close();
		}

		private void OnRestoreClick()
		{
			if (IgnoreInput) return;

			// The flag is set before the call so the overlay covers the restore; the success and
			// fail callbacks both clear it.
			lockForPurchasesRestore = true;
			purchaseManager.Restore(OnRestoreSuccess, OnRestoreFail);
			UpdateLock(true);
		}

		private void OnRestoreSuccess()
		{
			lockForPurchasesRestore = false;
			UpdateLock(true);
		}

		private void OnRestoreFail()
		{
			lockForPurchasesRestore = false;
			UpdateLock(true);
		}

		private void OnBuyClick(ShopPopupItem item)
		{
			if (IgnoreInput) return;

			BuyItem(item.shopItem);
		}

		private void OnInfoClick(ShopPopupItem item)
		{
			if (IgnoreInput) return;

			var shopItem = item.shopItem;

			var popup = (PurchaseItemInfoPopup) popupFactory.Show("ShopItemInfo", this);
			popup.Initialize(item.shopItem, dataLibrary, shopController);
			// The popup may be destroyed before the info popup's buy click, hence Unity's
			// destroyed-object check in the lambda.
			popup.onBuyClick += (p) =>
			{
				if (this == null)
					return;

				BuyItem(shopItem);
			};
		}

		private void OnTabSelected()
		{
			if (IgnoreInput) return;

			// UIButton.current is the button whose click is being handled; it is matched against
			// each tab's activator.
			var button = UIButton.current;
			int tabCount = tabs.Length;
			for (int i = 0; i < tabCount; ++i)
			{
				var tab = tabs[i];
				if (tab.activator == button)
				{
					SetActiveTab(i);
					return;
				}
			}
		}

		/// <summary>
		/// Destroys and recreates the view so the new promotion state picks a different prefab and
		/// name prefix.
		/// </summary>
		private void OnItemPromoStateChange(ShopPopupItem item)
		{
			FindAndDestroyItem(item.shopItem, true, true);
			CreateItem(item.shopItem, true, true);
		}

		private void OnPurchaseSuccess(ReadOnlyShopItem item)
		{
			// Purchase callbacks can arrive after the popup is destroyed.
			if (this == null)
				return;

			lockForPurchase = false;
			UpdateLock(true);

			if (anyPurchaseTriggered && onPurchaseSuccess != null) {
				onPurchaseSuccess(this);
			}
		}

		private void OnPurchaseFail(ReadOnlyShopItem item)
		{
			if (this == null)
				return;

			lockForPurchase = false;
			UpdateLock(true);

			if (anyPurchaseTriggered && onPurchaseFail != null) {
				onPurchaseFail(this);
			}
		}

		#endregion

		private void BuyItem(ReadOnlyShopItem item)
		{
			// Only one purchase is in flight at a time; clicks during it are ignored.
			if (lockForPurchase) return;
			
			anyPurchaseTriggered = true;
			
			lockForPurchase = true;

			// ReSharper disable once UnusedVariable
			var request = shopController.Purchase(item, OnPurchaseSuccess, OnPurchaseFail, this);
			
			UpdateLock(true);
		}

		private void UpdateLock(bool animated, bool forceUpdate = false)
		{
			// The expression is true when isLocked differs from the new state: with isLocked false
			// and the controller locked, the new state is true and false == !true holds, so the
			// state changed.
			bool lockStateChanged = (isLocked == !(shopController.IsLocked || lockForPurchasesRestore || lockForPurchase));
			if (lockStateChanged || forceUpdate)
			{
				isLocked = (shopController.IsLocked || lockForPurchasesRestore || lockForPurchase);
				// isLocked is recorded even while inactive, but the visuals update only when
				// active; the forced update in OnEnable catches up.
				if (isActiveAndEnabled)
				{
					UpdateRestoreButton();

					// Running tweens are stopped first so an earlier fade cannot fight the new
					// one.
					nGUIGameObjectHelpers.DisableUITweens(processingRequestNotification, true);
					float alpha = isLocked ? 1f : 0f;
					if (animated)
					{
						var tween = TweenAlpha.Begin(processingRequestNotification, 0.3f, alpha);
						// When locking, the overlay is activated and fades in; when unlocking, it
						// fades out and is deactivated only once the fade ends, in
						// OnLockFadeComplete.
						if (isLocked)
						{
							processingRequestNotification.SetActive(true);
						}
						else
						{
							EventDelegate.Add(tween.onFinished, OnLockFadeComplete);
						}
					}
					else
					{
						nGUIGameObjectHelpers.SetUIAlpha(processingRequestNotification, alpha);
						processingRequestNotification.SetActive(isLocked);
					}
				}
			}
		}

		private void UpdateRestoreButton()
		{
			if (restoreButton == null)
				return;

			// Restore stays disabled until the purchase manager is initialized, and while anything
			// holds the lock.
			restoreButton.isEnabled = purchaseManager.IsInitialized && !isLocked;
		}

		private void GenerateAllItems(bool animated)
		{
			var items = shopController.GetVisibleItems();
			int itemCount = items.Count;
			// Items are created without a per-item refresh; each tab is laid out once afterwards.
			for (int i = 0; i < itemCount; ++i)
			{
				var item = items[i];

				CreateItem(item, animated, false);
			}

			int tabCount = tabs.Length;
			for (int i = 0; i < tabCount; ++i)
			{
				RefreshList(tabs[i], animated);
			}
		}

		private void CleanupAllItems(bool animated)
		{
			int tabCount = tabs.Length;
			for (int i = 0; i < tabCount; ++i)
			{
				bool anyRemovedWithoutAnimation = false;

				var tab = tabs[i];

				if (tab == null) continue;

				var items = tab.items;
				var itemCount = items.Count;
				for (int j = 0; j < itemCount; ++j)
				{
					var popupItem = items[j];

					if (popupItem == null) continue;

					var itemGO = popupItem.gameObject;

					popupItem.onBuyClick -= OnBuyClick;
					popupItem.onInfoClick -= OnInfoClick;
					popupItem.onPromoStateShouldChange -= OnItemPromoStateChange;

					nGUIGameObjectHelpers.DisableUITweens(itemGO, true);

					// Animated views shrink first and are destroyed in the tween callback, which
					// then refreshes that tab's layout.
					if (animated)
					{
						var tween = TweenScale.Begin(itemGO, 0.3f, Vector3.one * 0.01f);
						EventDelegate.Add(tween.onFinished, () =>
						{
							if (this == null)
								return;

							items.Remove(popupItem);
							popupItem.Cleanup();

							Destroy(itemGO);

							RefreshList(tab, animated);
						});
					}
					else
					{
						anyRemovedWithoutAnimation = true;

						popupItem.Cleanup();

						Destroy(itemGO);
					}
				}
				// The tab's list is emptied at once in both modes, so newly generated items can be
				// added straight away.
				items.Clear();

				if (anyRemovedWithoutAnimation)
				{
					RefreshList(tab, animated);
				}
			}
		}

		private void ConfirmAllPendingShopItems()
		{
			var items = shopController.GetItemsPendingForConfirmation();
			if (items.Count > 0)
			{
				// Iterates a copy so the loop does not rely on the controller's collection staying
				// unchanged while confirmations are requested.
				var copyToProcess = new List<ReadOnlyShopItem>(items);
				int itemCount = copyToProcess.Count;
				for (int i = 0; i < itemCount; ++i)
				{
					// ReSharper disable once UnusedVariable
					var request = shopController.ConfirmProductPurchase(copyToProcess[i], this);
				}
			}
		}

		private void OnLockFadeComplete()
		{
			if (this == null)
				return;

			processingRequestNotification.SetActive(false);
		}

		private void OnShopLockChangeState()
		{
			UpdateLock(true);
		}

		private void OnNotEnoughHardCurrency()
		{
			var popup = (GenericPopupWithOneButton) popupFactory.Show("generic_1_button_without_hint", this);
			popup.SetTitleLocalizationKey("shop_popup_not_enough_hc.title");
			popup.SetMessageLocalizationKey("shop_popup_not_enough_hc.message");
			popup.SetButton1LabelLocalizationKey("shop_popup_not_enough_hc.ok_button");
			popup.SetButton1Enabled(true);
			popup.autoCloseOnAnyButtonClick = true;
			popup.deatachOnParentClose = false;
			popup.onButton1Click += (p) =>
			{
				if (this == null)
					return;

				// Switches to the tab carrying the "hc" tag once the notice is acknowledged.
				SetActiveTab("hc");
			};
		}

		private void OnShopVisibleItemListChange()
		{
			// A full animated rebuild: old views shrink away while new ones grow in.
			CleanupAllItems(true);
			GenerateAllItems(true);
		}

		private void OnShopAddedVisibleItem(ReadOnlyShopItem item)
		{
			CreateItem(item, true, true);
		}

		private void OnShopRemovedVisibleItem(ReadOnlyShopItem item)
		{
			FindAndDestroyItem(item, true, true);
		}

		private void CreateItem(ReadOnlyShopItem item, bool animated, bool refreshList)
		{
			var itemTab = GetMatchingTab(item);

			if (itemTab == null)
			{
				Debug.LogError("Any tab doesn't match '" + item.data.packId + "' item.");

				return;
			}

			GameObject itemPrefab;
			if (item.isPromoted)
			{
				itemPrefab = item.data.promoteWholeTime ? itemPrefabPromotedNoTimeLimit : itemPrefabPromoted;
			}
			else
			{
				itemPrefab = itemPrefabNormal;
			}
			var itemGO = (GameObject) Instantiate(itemPrefab);

			// The name drives the layout sort: promoted items get "0" and sort before normal "1".
			// Subtracting Int32.MinValue makes the priority non-negative so D10 gives a fixed
			// width; a promoted item with priority 3, index 7 and pack "gems" is named
			// "shop_item.0.2147483651.0000000007.gems".
			var gameobjectName = item.isPromoted ? "0" : "1";
			var priorityFix = item.data.priority - (long) Int32.MinValue;
			itemGO.name = string.Format("shop_item.{0}.{1}.{2}.{3}",
				gameobjectName, priorityFix.ToString("D10"),
				item.data.index.ToString("D10"), item.data.packId);

			var popupItem = itemGO.GetComponent<ShopPopupItem>();
			var itemTransform = itemGO.transform;

			popupItem.Setup(dataLibrary, shopController, item);
			popupItem.onBuyClick += OnBuyClick;
			popupItem.onInfoClick += OnInfoClick;
			popupItem.onPromoStateShouldChange += OnItemPromoStateChange;

			itemTab.items.Add(popupItem);

			// Passing false keeps the prefab's local values under the tab's container.
			itemTransform.SetParent(itemTab.itemsContainer, false);

			if (animated)
			{
				// Animated items grow from near zero scale to full size.
				itemTransform.localScale = Vector3.one * 0.01f;

				TweenScale.Begin(itemGO, 0.3f, Vector3.one);
			}
			else
			{
				itemGO.transform.localScale = Vector3.one;
			}

			itemGO.SetActive(true);

			if (refreshList)
			{
				RefreshList(itemTab, animated);
			}
		}

		private void FindAndDestroyItem(ReadOnlyShopItem item, bool animated, bool refreshList)
		{
			// Matches on pack id, ordinally, in every tab, and also prunes null entries along the
			// way.
			int len = tabs.Length;
			for (int i = 0; i < len; ++i)
			{
				var tab = tabs[i];
				int anyRemovedWithoutAnimation = 0;
				var items = tab.items;
				int itemsCount = items.Count;
				for (int j = 0; j < itemsCount; ++j)
				{
					var popupItem = items[j];
					if (popupItem == null)
					{
						items.RemoveAt(j);
						j--;
						itemsCount--;
						continue;
					}
					var data = popupItem.shopItem.data;
					if (String.Equals(data.packId, item.data.packId, StringComparison.Ordinal))
					{
						popupItem.onBuyClick -= OnBuyClick;
						popupItem.onInfoClick -= OnInfoClick;
						popupItem.onPromoStateShouldChange -= OnItemPromoStateChange;
						var itemGO = popupItem.gameObject;

						nGUIGameObjectHelpers.DisableUITweens(itemGO, true);

						// Animated removals stay in the list until their tween ends; non-animated
						// ones are removed now and the loop index is stepped back to compensate.
						if (animated)
						{
							var tween = TweenScale.Begin(itemGO, 0.3f, Vector3.one * 0.01f);
							EventDelegate.Add(tween.onFinished, () =>
							{
								if (this == null)
									return;

								items.Remove(popupItem);
								itemGO.SetActive(false);

								popupItem.Cleanup();

								Destroy(itemGO);

								RefreshList(tab, animated);
							});

						}
						else
						{
							anyRemovedWithoutAnimation++;

							popupItem.Cleanup();
							itemGO.SetActive(false);
							Destroy(itemGO);
							items.RemoveAt(j);

							j--;
							itemsCount--;
						}
					}
				}
				// Only non-animated removals refresh here; animated ones refresh from their own
				// tween callbacks.
				if (anyRemovedWithoutAnimation > 0 && refreshList)
				{
					RefreshList(tab, animated);
				}
			}
		}

		private void RefreshList(ShopPopupTab tab, bool animated)
		{
			if (tab == null)
				return;

			UpdateItemPositions(tab, animated);

			var itemsScrollView = tab.scrollView;
			if (itemsScrollView)
			{
				itemsScrollView.InvalidateBounds();
				itemsScrollView.RestrictWithinBounds(false);
			}
		}

		/// <summary>
		/// Lays the container's children out in a line at -cellSize times their sorted position.
		/// With cellSize 200 and vertical orientation, the third item sits at (0, -400).
		/// </summary>
		private void UpdateItemPositions(ShopPopupTab tab, bool animated)
		{
			var cellSize = tab.itemCellSize;
			var orientationHorizontal = tab.itemOrientationHorizontal;

			var container = tab.itemsContainer;
			int childCount = container.childCount;
			// copy all children
			var children = new List<Transform>(childCount);
			for (int i = 0; i < childCount; ++i)
			{
				children.Add(container.GetChild(i));
			}
			// and sort in case of natural order
			children.Sort(CompareTransformByNameNatural);
			for (int i = 0; i < childCount; ++i)
			{
				var itemTransform = children[i];
				var itemGO = itemTransform.gameObject;
				var popupItem = itemTransform.GetComponent<ShopPopupItem>();
				var distanceFromStart = -cellSize * i;
				var itemPosition = orientationHorizontal ? new Vector2(distanceFromStart, 0f) : new Vector2(0f, distanceFromStart);
				// Views that already have a position tween to the new one; first-time views snap
				// there, with any leftover TweenPosition stopped and its callbacks cleared.
				if (animated && popupItem.positionAssigned)
				{
					TweenPosition.Begin(itemGO, 0.3f, itemPosition);
				}
				else
				{
					popupItem.positionAssigned = true;
					var tween = itemGO.GetComponent<TweenPosition>();
					if (tween)
					{
						tween.onFinished.Clear();
						tween.enabled = false;
					}
					itemTransform.localPosition = itemPosition;
				}
			}
		}

		private static int CompareTransformByNameNatural(Transform a, Transform b)
		{
			return TextUtils.CompareNaturalAscendingCaseInsensitive(a.name, b.name);
		}

		/// <summary>
		/// Tab order takes precedence over the order of the item's tags.
		/// </summary>
		private ShopPopupTab GetMatchingTab(ReadOnlyShopItem item)
		{
			for (int i = 0, len = tabs.Length; i < len; i++)
			{
				var tab = tabs[i];
				var tags = item.data.tags;
				for (int j = 0, tagsCount = tags.Count; j < tagsCount; j++)
				{
					if (tab.matchingTagsHash.Contains(tags[j]))
					{
						return tab;
					}
				}
			}

			return tabForNotMachingItemsAnywhere;
		}

		private void OnShopPurchasedItemAwaitConfirmation(ReadOnlyShopItem item)
		{
			if (scheduler)
			{
				// Unscheduling first collapses several notifications into a single pending
				// confirmation pass.
				scheduler.Unschedule(ConfirmAllPendingShopItems);
				scheduler.Schedule(ConfirmAllPendingShopItems, 0f);
			}
		}

		private void OnPurchaseManagerInitialized()
		{
			UpdateRestoreButton();
		}

		/// <summary>
		/// Input counts only while the shop is unlocked and fully shown.
		/// </summary>
		private bool IgnoreInput
		{
			get { return isLocked || popupState != PopupState.Showed; }
		}
	}
}
