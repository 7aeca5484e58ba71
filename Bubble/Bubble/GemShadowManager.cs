using UnityEngine;

namespace Bubble
{
    /// <summary>
    /// The object that holds the shadows of the board while a level is played; the board runner
    /// destroys it with the level.
    /// </summary>
    public class GemShadowManager : MonoBehaviour
    {
        public static GemShadowManager manager { get; private set; }

        private void Awake()
        {
            manager = this;
        }

        private void OnDestroy()
        {
            if (manager == this)
                manager = null;
        }
    }
}
