using Garravel;
using UnityEngine;

namespace Bubble
{
    /// <summary>
    /// The view of a fish (rocket) gem; swapped with a special gem it shows that gem on its back.
    /// </summary>
    public class FishView : MonoBehaviour
    {
        /// <summary>
        /// Shows the special gem the fish carries; hidden until the fish takes one.
        /// </summary>
        public UISprite specialSprite;

        public void SwapToSpecialFish(Gem otherGem, GemView otherGemView)
        {
            if (specialSprite == null)
                return;

            var sprite = otherGemView.anchor.GetISprite();
            if (sprite != null)
                specialSprite.SetSprite(sprite.spriteName, false);
            specialSprite.gameObject.SetActive(true);
        }
    }
}
