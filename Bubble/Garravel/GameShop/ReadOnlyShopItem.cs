namespace Garravel.GameShop
{
    /// <summary>
    /// Read only class containing information about a shop item for presentation purposes.
    /// </summary>
    public class ReadOnlyShopItem
    {
        /// <summary>
        /// Set once in the constructor and never reassigned; null is stored without a check.
        /// </summary>
        public readonly PackData data;

        /// <summary>
        /// Only data is set here. Every flag stays false, price stays null and
        /// levelRequiredToUnlock stays 0 until a derived class assigns them, since the setters are
        /// protected and nothing outside the class hierarchy can write them.
        /// </summary>
        public ReadOnlyShopItem(PackData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Is this item initialized?
        /// </summary>
        public bool isInitialized { get; protected set; }

        /// <summary>
        /// Is this item currently available for purchase?
        /// </summary>
        public bool isAvailable { get; protected set; }

        /// <summary>
        /// Is this item unlocked?
        /// </summary>
        public bool isUnlocked { get; protected set; }

        /// <summary>
        /// Is this a special deal?
        /// </summary>
        public bool isPromoted { get; protected set; }

        /// <summary>
        /// Is this visible?
        /// </summary>
        public bool isVisible { get; protected set; }

        /// <summary>
        /// Was this purchased previously.
        /// </summary>
        public bool wasPurchased { get; protected set; }

        /// <summary>
        /// Does this require confirmation?
        /// </summary>
        public bool requireConfirmation { get; protected set; }

        /// <summary>
        /// Get this item's local currency price.
        /// </summary>
        public string price { get; protected set; }

        /// <summary>
        /// User level required to unlock this item.
        /// </summary>
        public int levelRequiredToUnlock { get; protected set; }

        /// <summary>
        /// Is this item locked because the maximum number of lives was reached?
        /// </summary>
        public bool lockedByMaxLives { get; protected set; }

        /// <summary>
        /// Is this item locked because the user level is too low?
        /// </summary>
        public bool lockedByUserLevel { get; protected set; }
    }
}
