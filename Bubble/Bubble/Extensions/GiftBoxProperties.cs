/*
 * Extension methods that store and read a gem's gift-box flag in its ext map under the "giftbox"
 * key.
 */
using Garravel;

namespace Bubble.Extensions
{
    public static class GiftBoxProperties
    {
        public static void SetIsGiftBox(this Gem gem, bool isGiftBox)
        {
            gem.ext.SetVal("giftbox", isGiftBox);
        }

        public static bool GetIsGiftBox(this Gem gem)
        {
            return gem.ext.GetVal<bool>("giftbox");
        }
    }
}
