using UnityEngine;

namespace Bubble
{
    /// <summary>
    /// The shadow under a gem or obstacle view: an instance of spritePrefab made under the view,
    /// sized like the view's own sprite.
    /// </summary>
    public class GemShadow : MonoBehaviour
    {
        public UISprite spritePrefab;

        public GameObject shadow { get; private set; }
        public UISprite shadowSprite { get; private set; }

        private void Awake()
        {
            if (spritePrefab)
            {
                shadow = Garravel.GameObjectExtensions.InstantiateWithParent(spritePrefab.gameObject, gameObject);
                shadowSprite = shadow.GetComponent<UISprite>();
                SetShadowSize();
            }
        }

        /// <summary>
        /// Gives the shadow the size of its sprite.
        /// </summary>
        public void SetShadowSize()
        {
            if (shadowSprite)
                shadowSprite.MakePixelPerfect();
        }
    }
}
