/*
 * Shows a shop pack's contents in a popup. It fills a grid with one element per pack entry and
 * turns on the layout that suits that entry count. It keeps the buy button's enabled state and
 * label in step with the shop item. OnEnable and OnDisable attach and detach the button clicks and
 * the shop controller's item-state event. Initialize can run while the popup is visible, in which
 * case it moves that subscription itself.
 */
using System.Collections.Generic;
using Garravel;
using Garravel.GameShop;
using CaldaDex.Popups;
using UnityEngine;

public class PurchaseItemInfoPopup : Popup
{
	[NotEmptyReference]
	public UIButton closeButton;
	[OptionalReference]
	public UIButton okButton;
	[OptionalReference]
	public UIButton buyButton;

	[NotEmptyReference]
	public PurchaseItemInfoPopupElement itemPrefab;
	[NotEmptyReference]
	public UIGrid itemsGrid;

	[NotEmptyReference]
	public UILabel promoValue;
	[OptionalReference]
	public UILabel buyButtonLabel;

	[NotEmptyReference]
	public GameObject promoContainer;

	[NotEmptyReference]
	public GameObjectDictionary iconsDictionary;

	/// <summary>
	/// Awake sorts this list ascending by maxItemsOnList, and InitializeList depends on that order
	/// to pick the smallest layout that fits.
	/// </summary>
	public List<LayoutConfig> layouts;

	[System.Serializable]
	public class LayoutConfig
	{
		public int maxItemsOnList;
		public GameObject layoutGO;
	}

	public event PopupAction onBuyClick;

	private ShopController shopController;
	private ReadOnlyShopItem item;

	/// <summary>
	/// Element instances created by this popup; they are destroyed on each re-initialize and in
	/// OnDestroy.
	/// </summary>
	private readonly List<PurchaseItemInfoPopupElement> items = new List<PurchaseItemInfoPopupElement>();

	public void Initialize(ReadOnlyShopItem item, DataLibrary dataLibrary, ShopController shopController)
	{
		// When the popup is active, OnEnable has already subscribed to the old controller, so that
		// handler is removed before the field is replaced and added back afterwards. When
		// inactive, the next OnEnable registers instead.
		bool isPopupActive = isActiveAndEnabled;

		if (isPopupActive)
		{
			UnregisterShopEvents();
		}

		this.item = item;
		this.shopController = shopController;
		InitializeList(item.data, dataLibrary);
		
		if (isPopupActive)
		{
			RegisterShopEvents();
			UpdateBuyButton();
		}
	}

	private void InitializeList(PackData pack, DataLibrary dataLibrary)
	{
		// Only a positive promoValue counts as a promo; zero hides the promo container.
		bool isEventPack = pack.promoValue > 0;
		
		if (promoContainer)
		{
			promoContainer.SetActive(isEventPack);
		}
		if (promoValue && isEventPack)
		{
			promoValue.SetLocalizationKey("common.promo_value", pack.promoValue);
		}

		// destroy old items
		RemoveOldItems();
		
		// initialize new ones
		if (itemsGrid != null)
		{
			ReadOnlyList<PackElementData> elements = pack.elements;
			for (int index = 0, count = elements.Count; index < count; index++)
			{
				CreateItem(elements[index], index, dataLibrary);
			}

			itemsGrid.repositionNow = true;

			// Example with layouts for 3, 6 and 9 items: 5 elements leave the 3 layout off, turn
			// the 6 layout on and set layoutSet, so the 9 layout stays off. With 12 elements
			// nothing fits, and the last, largest layout is activated.
			if (layouts != null && layouts.Count > 0)
			{
				bool layoutSet = false;
				int itemsCount = elements.Count;

				for (int index = 0, count = layouts.Count; index < count; index++)
				{
					LayoutConfig layout = layouts[index];
					bool arrangementIsSuitableForCount = itemsCount <= layout.maxItemsOnList;

					layout.layoutGO.SetActive(arrangementIsSuitableForCount && !layoutSet);

					if (arrangementIsSuitableForCount)
					{
						layoutSet = true;
					}
				}

				if (!layoutSet)
				{
					layouts[layouts.Count - 1].layoutGO.SetActive(true);
				}
			}
		}
	}

	private void CreateItem(PackElementData element, int index, DataLibrary dataLibrary)
	{
		if (itemPrefab == null)
		{
			return;
		}

		// The prefab was deactivated in Awake, so the clone starts inactive and is shown only
		// after it is parented.
		GameObject go = Instantiate(itemPrefab.gameObject);
		PurchaseItemInfoPopupElement itemInfo = go.GetComponent<PurchaseItemInfoPopupElement>();

		items.Add(itemInfo);

		go.name = string.Format("item_{0}", index);
		go.transform.SetParent(itemsGrid.transform, worldPositionStays: false);
		go.SetActive(true);

		if (iconsDictionary != null)
		{
			GameObject icon;
			// When no icon is keyed by the element type, TryGetValue leaves icon null and SetIcon
			// receives null.
			iconsDictionary.dict.TryGetValue(element.type.ToString(), out icon);
			itemInfo.SetIcon(icon);
		}

		LocalisedValueData value = LocalizationHelper.LocalizePackElementShort(element, dataLibrary.userData.lives.GetMaxValue());
		itemInfo.value.SetLocalizationData(value);
	}

	private void RemoveOldItems()
	{
		for (int index = 0, count = items.Count; index < count; index++)
		{
			PurchaseItemInfoPopupElement item = items[index];
			if (item)
			{
				Destroy(item.gameObject);
			}
		}

		items.Clear();
	}

	private void RegisterShopEvents()
	{
		if (shopController != null)
		{
			shopController.onChangedItemState += OnChangedItemState;
		}
	}

	private void UnregisterShopEvents()
	{
		if (shopController != null)
		{
			shopController.onChangedItemState -= OnChangedItemState;
		}
	}

	private void UpdateBuyButton()
	{
		ReadOnlyShopItem item = this.item;
		UIButton button = buyButton;

		if (item == null || button == null)
		{
			return;
		}

		// Clicks are allowed only when the item is available, initialized and unlocked all at
		// once.
		button.isEnabled = item.isAvailable && item.isInitialized && item.isUnlocked;

		if (buyButtonLabel)
		{
			const string prefix = "pack_info_poup.buy_button";

			// The first matching check wins, so an uninitialized item shows "initializing" even if
			// it is also unavailable or locked.
			string state;
			if (!item.isInitialized)
			{
				state = "initializing";
			}
			else if (!item.isAvailable)
			{
				state = "unavailable";
			}
			else if (item.isUnlocked)
			{
				state = "unlocked";
			}
			else if (item.lockedByUserLevel)
			{
				state = "locked_by_level";
			}
			else if (item.lockedByMaxLives)
			{
				state = "locked_by_max_lives";
			}
			else
			{
				state = "locked";
			}

			string paymentMethod = item.data.paymentMethod.ToString();
			// Builds keys shaped like pack_info_poup.buy_button.<paymentMethod>.<state>.
			string fullKey = string.Format("{0}.{1}.{2}", prefix, paymentMethod, state);

			LocalisedValueData value;

			if (item.lockedByUserLevel)
			{
				int levelRequired = item.levelRequiredToUnlock;
				// A level lock passes the previous and the required level, for example 4 and 5
				// when level 5 unlocks the pack.
				int previousLevel = levelRequired - 1;

				value = fullKey.Localize(previousLevel, levelRequired);
			}
			else
			{
				value = fullKey.Localize(item.price);
			}

			buyButtonLabel.SetLocalizationData(value);
		}
	}

	private void OnChangedItemState(ReadOnlyShopItem item)
	{
		// Compares by reference, so state changes of other shop items are ignored.
		if (this.item != item)
		{
			return;
		}

		UpdateBuyButton();
	}

	protected override void Awake()
	{
		base.Awake();

		// Keeps the template itself from showing up among the grid's children.
		itemPrefab.gameObject.SetActive(false);

		if (layouts != null)
		{
			layouts.Sort(CompareByMaxItemsOnList);
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if (closeButton)
		{
			EventDelegate.Add(closeButton.onClick, OnCloseClick);
		}
		if (okButton)
		{
			EventDelegate.Add(okButton.onClick, OnCloseClick);
		}
		if (buyButton)
		{
			EventDelegate.Add(buyButton.onClick, OnBuyClick);
		}

		RegisterShopEvents();
		UpdateBuyButton();
	}

	protected override void OnDisable()
	{
		UnregisterShopEvents();

		if (closeButton)
		{
			EventDelegate.Remove(closeButton.onClick, OnCloseClick);
		}
		if (okButton)
		{
			EventDelegate.Remove(okButton.onClick, OnCloseClick);
		}
		if (buyButton)
		{
			EventDelegate.Remove(buyButton.onClick, OnBuyClick);
		}

		base.OnDisable();
	}

	protected override void OnDestroy()
	{
		RemoveOldItems();
		base.OnDestroy();
	}

	private void OnCloseClick()
	{
		Close();
	}

	private void OnBuyClick()
	{
		// Acts only while the popup is fully shown. Setting ignoreInput stops repeated clicks
		// during the close from raising onBuyClick again.
		if (popupState != PopupState.Showed || ignoreInput)
		{
			return;
		}
		ignoreInput = true;

		if (onBuyClick != null)
		{
			onBuyClick(this);
		}

		Close();
	}

	/// <summary>
	/// Orders ascending by maxItemsOnList and returns 0 for equal values, which List.Sort may leave
	/// in either order.
	/// </summary>
	private static int CompareByMaxItemsOnList(LayoutConfig a, LayoutConfig b)
	{
		int sizeA = a.maxItemsOnList;
		int sizeB = b.maxItemsOnList;

		if (sizeA != sizeB)
		{
			return sizeA < sizeB ? -1 : 1;
		}
		return 0;
	}
}
