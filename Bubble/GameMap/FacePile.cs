/*
 * Holds inspector references to an avatar UITexture and two logo objects, with no behaviour.
 */
using UnityEngine;

using Garravel;

namespace GameMap
{
    public class FacePile : MonoBehaviour
    {
        [NotEmptyReference]
        public UITexture avatarTexture;
        [NotEmptyReference]
        public GameObject quaravelLogo;
        [NotEmptyReference]
        public GameObject facebookLogo;
    }
}
