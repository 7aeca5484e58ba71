/*
 * Drives one entry in the shop popup. Setup binds it to a shop item and the shop controller, and
 * UpdateAll then draws the icon, the localized descriptions, the promo stickers and the buy
 * button. It listens to the controller's item-state event and redraws only when the changed item
 * is its own. When the promoted flag flips, it raises onPromoStateShouldChange. While it is
 * enabled and the item is promoted, the scheduler calls UpdateLabels so the time-to-promo-end text
 * keeps changing. Localization keys and arguments are cached per key prefix and rebuilt on state
 * changes. Cleanup detaches everything that Setup attached.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;
using Garravel.GameShop;

namespace CaldaDex.Popups
{
    public class ShopPopupItem : MonoBehaviour
    {
        /// <summary>
        /// Each event passes the item itself, so one owner handler can serve many items.
        /// </summary>
        public event System.Action<ShopPopupItem> onBuyClick;
        public event System.Action<ShopPopupItem> onInfoClick;
        /// <summary>
        /// Raised only from OnShopItemStateChange, and only when the item's isPromoted value
        /// differs from the last one this item saw.
        /// </summary>
        public event System.Action<ShopPopupItem> onPromoStateShouldChange;

        [Garravel.OptionalReference]
        public UILabel description1Label;
        [Garravel.OptionalReference]
        public UILabel description2Label;
        [Garravel.NotEmptyReference]
        public UILabel buyButtonLabel;
        [Garravel.NotEmptyReference]
        public UIButton buyButton;
        [Garravel.NotEmptyReference]
        public UIButton infoButton;
        [Garravel.NotEmptyReference]
        public Transform iconContainer;
        [Garravel.NotEmptyReference]
        public GameObjectDictionary iconDictionary;
        public PromoSticker regularPromoSticker;
        public PromoSticker buffPromoSticker;
        /// <summary>
        /// Distance from the container centre, in local units, at which UpdateIcon places each icon
        /// when it lays out several element icons in a circle.
        /// </summary>
        public float iconContainerRadius;

        /// <summary>
        /// Key prefixes for LocalizeLabel; the full keys are built from prefix, state and packId.
        /// </summary>
        public string description1LocalizationKey;
        public string description2LocalizationKey;
        public string buyButtonLocalizationKey;

        /// <summary>
        /// Not serialized and reset by Setup, so every rebinding starts unplaced.
        /// </summary>
        [System.NonSerialized]
        public bool positionAssigned = false;

        public ReadOnlyShopItem shopItem { get; private set; }
        public bool IsPromoted { get { return promoted; } }

        private DataLibrary dataLibrary;
        private ShopController shopController;
        private Garravel.Scheduler scheduler;

        /// <summary>
        /// Last seen isPromoted; comparing the new state with it is how promotion flips are
        /// detected.
        /// </summary>
        private bool promoted = false;
        private bool initialized = false;
        /// <summary>
        /// Keyed by localization prefix, so each label builds its key variants and argument array
        /// once per item state.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> localizationCache = new Dictionary<string, CacheEntry>();

        /// <summary>
        /// UpdateAll draws only if the object is active; otherwise OnEnable draws it later.
        /// </summary>
        public void Setup(DataLibrary dataLibrary, ShopController shopController, ReadOnlyShopItem shopItem)
        {
            this.dataLibrary = dataLibrary;
            this.shopController = shopController;
            this.shopItem = shopItem;
            promoted = shopItem.isPromoted;
            shopController.onChangedItemState += OnShopItemStateChange;

            positionAssigned = false;
            UpdateAll();
        }

        /// <summary>
        /// The null check covers Cleanup running when Setup never did.
        /// </summary>
        public void Cleanup()
        {
            if (shopController != null)
            {
                shopController.onChangedItemState -= OnShopItemStateChange;
            }
            UnscheduleUpdates();
            onBuyClick = null;
            onPromoStateShouldChange = null;
            dataLibrary = null;
            shopController = null;
            shopItem = null;
        }

        /// <summary>
        /// The full UpdateAll here also rebuilds the icon, which the state-change path never
        /// touches.
        /// </summary>
        protected void OnEnable()
        {
            if (buyButton)
            {
                EventDelegate.Add(buyButton.onClick, OnBuyClick);
            }
            if (infoButton)
            {
                EventDelegate.Add(infoButton.onClick, OnInfoClick);
            }
            ScheduleUpdates();
            UpdateAll();
        }

        protected void OnDisable()
        {
            if (buyButton)
            {
                EventDelegate.Remove(buyButton.onClick, OnBuyClick);
            }
            if (infoButton)
            {
                EventDelegate.Remove(infoButton.onClick, OnInfoClick);
            }
            UnscheduleUpdates();
        }

        /// <summary>
        /// Other items share the controller event, so a reference check skips them. Clearing the
        /// cache makes state-dependent keys rebuild.
        /// </summary>
        private void OnShopItemStateChange(ReadOnlyShopItem shopItem)
        {
            if (this.shopItem != shopItem)
            {
                return;
            }
            localizationCache.Clear();

            UpdateDescriptions();
            UpdateSticker();
            UpdateBuyButton();

            if (promoted != shopItem.isPromoted)
            {
                promoted = shopItem.isPromoted;
                // UnscheduleUpdates runs first because ScheduleUpdates returns early while a
                // scheduler is held. Resetting lets it re-read isPromoted and start or stop the
                // periodic refresh.
                if (isActiveAndEnabled)
                {
                    UnscheduleUpdates();
                    ScheduleUpdates();
                }
                if (onPromoStateShouldChange != null)
                {
                    onPromoStateShouldChange(this);
                }
            }
        }

        private void OnBuyClick()
        {
            if (onBuyClick != null)
            {
                onBuyClick(this);
            }
        }

        private void OnInfoClick()
        {
            if (onInfoClick != null)
            {
                onInfoClick(this);
            }
        }

        /// <summary>
        /// Clears the cache so that a new shopItem from Setup never reuses the previous item's
        /// keys.
        /// </summary>
        private void UpdateAll()
        {
            if (isActiveAndEnabled == true && shopItem != null)
            {
                localizationCache.Clear();
                UpdateIcon();
                UpdateDescriptions();
                UpdateSticker();
                UpdateBuyButton();
            }
        }

        private void UpdateBuyButton()
        {
            UpdateBuyButtonLabel();
            if (buyButton)
            {
                var item = shopItem;
                // The button is enabled only when the item is unlocked and available.
                buyButton.isEnabled = item.isUnlocked && item.isAvailable && item.isAvailable;
            }
        }

        /// <summary>
        /// Periodic scheduler callback. It keeps the cache, so only the countdown argument changes
        /// between ticks.
        /// </summary>
        private void UpdateLabels()
        {
            UpdateBuyButtonLabel();
            UpdateDescriptions();
        }

        private void UpdateBuyButtonLabel()
        {
            LocalizeLabel(buyButtonLabel, buyButtonLocalizationKey, shopItem);
        }

        private void UpdateDescriptions()
        {
            LocalizeLabel(description1Label, description1LocalizationKey, shopItem);
            LocalizeLabel(description2Label, description2LocalizationKey, shopItem);
        }

        /// <summary>
        /// Builds four key variants, ordered from most to least specific. For prefix "d", state
        /// "locked", specificState "locked_by_level" and packId "p1" they are
        /// "d.locked_by_level.p1", "d.locked.p1", "d.p1" and "d.locked_by_level".
        /// </summary>
        private void LocalizeLabel(UILabel label, string prefix, ReadOnlyShopItem item)
        {
            if (label == null)
            {
                return;
            }

            string[] variants;
            object[] arguments;

            CacheEntry cache;
            // On a hit, the cached arrays themselves are reused, so the write to arguments[1]
            // below updates the cached entry as well.
            if (localizationCache.TryGetValue(prefix, out cache))
            {
                variants = cache.variants;
                arguments = cache.arguments;
            }
            else
            {
                var data = item.data;
                var initialized = item.isInitialized;
                var available = item.isAvailable;
                var unlocked = item.isUnlocked;
                var lockedByUserLevel = item.lockedByUserLevel;
                var lockedByMaxLives = item.lockedByMaxLives;

                // Precedence: not initialized wins over unavailable, and unavailable wins over the
                // unlocked or locked split.
                string state = null;
                if (!initialized)
                {
                    state = "initializing";
                }
                else if (!available)
                {
                    state = "unavailable";
                }
                else if (unlocked)
                {
                    state = "unlocked";
                }
                else
                {
                    state = "locked";
                }

                var specificState = state;
                // Only an initialized, available item gets a finer reason. User level is checked
                // before max lives.
                if (initialized && available)
                {
                    if (lockedByUserLevel)
                    {
                        specificState = "locked_by_level";
                    }
                    else if (lockedByMaxLives)
                    {
                        specificState = "locked_by_max_lives";
                    }
                }

                variants = new string[] 
                {
                    prefix + "." + specificState + "." + data.packId,
                    prefix + "." + state + "." + data.packId,
                    prefix + "." + data.packId,
                    prefix + "." + specificState,
                };

                // Argument slots are: 0 reward list, 1 countdown (set later on every call), 2
                // promo end date, 3 unlock text, 4 required level, 5 raw price, and 6 localized
                // price. After that come name and count pairs, so two elements fill indices 7 to
                // 10.
                var argList = new List<object>();
                argList.Add(GetLocalizedRewardsList().UnconvertedStringValue);
                argList.Add(null);
                argList.Add(GetLocalizedPromoEndDate().UnconvertedStringValue);
                argList.Add(GetLocalizedUnlockRequirement().UnconvertedStringValue);
                argList.Add(item.levelRequiredToUnlock);
                argList.Add(item.price);
                argList.Add(GetLocalizedPrice().UnconvertedStringValue);

                for (int i = 0, count = data.elements.Count; i < count; ++i)
                {
                    var element = data.elements[i];

                    argList.Add(LocalizationHelper.LocalizePackElementName(element));
                    argList.Add(element.count);
                }

                arguments = argList.ToArray();

                cache = new CacheEntry();
                cache.variants = variants;
                cache.arguments = arguments;

                localizationCache[prefix] = cache;
            }
            // Recomputed even on a cache hit, which is what makes the countdown tick each time
            // UpdateLabels runs.
            arguments[1] = GetLocalizedTimeToPromoEnd().UnconvertedStringValue;
            label.SetLocalizationKeyVariants(variants, arguments);
        }

        /// <summary>
        /// Four or fewer elements are listed one by one and joined with the connector term. Five or
        /// more fall back to one generic big-pack text. The user's max lives is passed to each
        /// element localization.
        /// </summary>
        private LocalisedValueData GetLocalizedRewardsList()
        {
            var elements = shopItem.data.elements;
            if (elements.Count <= 4)
            {
                int maxLives = dataLibrary.userData.lives.GetMaxValue();

                var parts = new List<LocalisedValueData>();
                foreach (var element in elements)
                {
                    parts.Add(LocalizationHelper.LocalizePackElement(element, maxLives));
                }

                var combined = LocalizationHelper.CombineTextTerms("shop_popup.common_reward_list_connector", parts);
                return combined;
            }

            return "shop_popup.description_for_big_packs".Localize();
        }

        private LocalisedValueData GetLocalizedPromoEndDate()
        {
            // promoteEnd is converted from UTC to local time before it is formatted as a medium
            // date.
            return LocalizationHelper.LocalizeDateMedium(Garravel.TimeUtils.ConvertUTCToLocal(shopItem.data.promoteEnd));
        }

        private LocalisedValueData GetLocalizedTimeToPromoEnd()
        {
            // Clamped at zero and rounded up: 12.3 s left shows as 13 s, and a past end time shows
            // as 0.
            var remainingSeconds = (long)System.Math.Ceiling(System.Math.Max(0.0, (shopItem.data.promoteEnd - Garravel.TimeUtils.CurrentFrameTime).TotalSeconds));
            return LocalizationHelper.LocalizeTime(remainingSeconds);
        }

        private LocalisedValueData GetLocalizedUnlockRequirement()
        {
            int level = shopItem.levelRequiredToUnlock;
            // The key receives both the level below the requirement and the required level itself.
            int levelMinusOne = level - 1;

            return "common.locked.require_higher_player_level".Localize(levelMinusOne, level);
        }

        private LocalisedValueData GetLocalizedPrice()
        {
            string variant = (shopItem.wasPurchased && shopItem.data.canBePurchasedOnlyOnce) ? "done" : "todo";
            return string.Format("shop_popup.common_price.{0}.{1}", shopItem.data.paymentMethod.ToString(), variant).Localize(shopItem.price);
        }

        /// <summary>
        /// Lookup order is packId, then each tag in turn, then the payment method name, then
        /// element types. Existing children are destroyed first so icons never stack.
        /// </summary>
        private void UpdateIcon()
        {
            if (iconDictionary == null || iconContainer == null)
            {
                return;
            }

            iconContainer.DestroyAllChilds();

            GameObject go = null;
            var objects = iconDictionary.dict;
            var data = shopItem.data;

            objects.TryGetValue(data.packId, out go);
            var tags = data.tags;
            if (go == null && tags != null)
            {
                // The loop stops at the first tag that has an icon.
                for (int i = 0, count = tags.Count; go == null && i < count; ++i)
                {
                    objects.TryGetValue(tags[i], out go);
                }
            }

            if (go == null)
            {
                objects.TryGetValue(data.paymentMethod.ToString(), out go);
            }

            if (go == null)
            {
                var elements = data.elements;
                if (go == null && elements != null)
                {
                    // Collects one prefab per element type that has an icon; elements with no
                    // match are skipped.
                    List<GameObject> list = new List<GameObject>(elements.Count);
                    for (int i = 0, count = elements.Count; i < count; ++i)
                    {
                        objects.TryGetValue(elements[i].type.ToString(), out go);
                        if (go != null)
                        {
                            list.Add(go);
                        }
                    }

                    // Three icons give 120 degree steps starting at 45 degrees (45, 165, 285) at
                    // half scale; four or more use 0.4 scale. The offset is added to the prefab's
                    // own local position.
                    if (list.Count > 1)
                    {
                        float delta = Mathf.PI * 2 / list.Count;
                        float beta = Mathf.PI / 4;
                        float scale = list.Count < 4 ? 0.5f : 0.4f;
                        for (int i = 0, count = list.Count; i < count; ++i)
                        {
                            GameObject prefab = list[i];
                            var angle = beta + delta * i;
                            var pos = new Vector3(Mathf.Cos(angle) * iconContainerRadius, Mathf.Sin(angle) * iconContainerRadius, 0);

                            var obj = GameObject.Instantiate(prefab);
                            var xform = obj.transform;
                            xform.SetParent(iconContainer, false);
                            xform.localPosition = xform.localPosition + pos;
                            xform.localScale *= scale;
                        }
                        return;
                    }
                    else if (list.Count > 0)
                    {
                        go = list[0];
                    }
                }
            }

            if (go != null)
            {
                // Parenting with worldPositionStays false keeps the prefab's local layout under
                // the container.
                GameObject instance = GameObject.Instantiate(go) as GameObject;
                instance.transform.SetParent(iconContainer, false);
            }
        }

        /// <summary>
        /// A positive promoValue shows the regular sticker, or the buff sticker when the sale buff
        /// is active. At most one of the two is visible.
        /// </summary>
        private void UpdateSticker()
        {
            if (shopItem == null)
            {
                return;
            }

            var data = shopItem.data;
            var promoValue = data.promoValue;
            var promoIsActive = promoValue > 0;
            var buffIsActive = data.shopSaleBuffIsActive;

            UpdateSticker(regularPromoSticker, promoIsActive && !buffIsActive, promoValue);
            UpdateSticker(buffPromoSticker, promoIsActive && buffIsActive, promoValue);
        }

        /// <summary>
        /// Container and label visibility follow active. The label text is set only when the
        /// sticker is shown.
        /// </summary>
        private static void UpdateSticker(PromoSticker sticker, bool active, int value)
        {
            if (sticker.container)
            {
                sticker.container.SetActive(active);
            }
            if (sticker.label)
            {
                sticker.label.gameObject.SetActive(active);
                if (active)
                {
                    sticker.label.SetLocalizationKey(sticker.localizationKey, value);
                }
            }
        }

        /// <summary>
        /// The scheduler reference is kept even when the item is not promoted and nothing is
        /// scheduled, so repeated calls stay no-ops until UnscheduleUpdates clears it.
        /// </summary>
        private void ScheduleUpdates()
        {
            if (scheduler)
            {
                return;
            }

            scheduler = Garravel.Scheduler.Instance;
            if (scheduler && shopItem.isPromoted)
            {
                scheduler.Schedule(UpdateLabels, 1.0f, 1u, -1, null);
            }
        }

        /// <summary>
        /// Clearing the reference is what lets a later ScheduleUpdates register again.
        /// </summary>
        private void UnscheduleUpdates()
        {
            if (scheduler)
            {
                scheduler.Unschedule(UpdateLabels);
                scheduler = null;
            }
        }

        private bool IsLocked()
        {
            return !shopItem.isUnlocked;
        }

        /// <summary>
        /// One cached result of LocalizeLabel per prefix.
        /// </summary>
        private class CacheEntry
        {
            public string[] variants;
            public object[] arguments;
        }

        /// <summary>
        /// Inspector-configured sticker: an optional container and label plus the key that receives
        /// the promo value.
        /// </summary>
        [System.Serializable]
        public class PromoSticker
        {
            [Garravel.OptionalReference]
            public GameObject container;
            [Garravel.OptionalReference]
            public UILabel label;
            public string localizationKey;
            [Garravel.CustomTooltip("Minimal promo value required to show this sticker")]
            public int minPromoValue;
        }
    }
}
