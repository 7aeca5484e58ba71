/*
 * Holds the scene references for one shop popup tab. Setting IsEnabled shows or hides the tab
 * content and tweens the tab icon to 1.3 scale when selected and back to 1 when not. Its tag set
 * and item list are read and filled by other code.
 */
using UnityEngine;
using System.Collections.Generic;

namespace CaldaDex.Popups
{
    public class ShopPopupTab : MonoBehaviour
    {
        [Garravel.NotEmptyReference]
        public UIButton activator;
        [Garravel.NotEmptyReference]
        public GameObject tabContainer;
        [Garravel.NotEmptyReference]
        public Transform itemsContainer;
        [Garravel.NotEmptyReference]
        public Transform iconContainer;
        [Garravel.NotEmptyReference]
        public UIScrollView scrollView;
        public string[] matchingTags;
        public float itemCellSize;
        public bool itemOrientationHorizontal;

        private HashSet<string> _matchingTagsHash;

        /// <summary>
        /// Filled at runtime; it is neither serialized nor shown in the inspector.
        /// </summary>
        [System.NonSerialized]
        [HideInInspector]
        public readonly List<ShopPopupItem> items = new List<ShopPopupItem>();

        private bool isEnabled = true;
        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                isEnabled = value;
                if (tabContainer)
                {
                    tabContainer.SetActive(value);                    
                }
                if (iconContainer)
                {
                    TweenScale.Begin(iconContainer.gameObject, 0.2f, Vector3.one * (value ? 1.3f : 1.0f));
                }
            }
        }

        /// <summary>
        /// Built lazily from matchingTags on first access. Later edits to the array are not
        /// reflected.
        /// </summary>
        public HashSet<string> matchingTagsHash { get { return _matchingTagsHash ?? (_matchingTagsHash = new HashSet<string>(matchingTags)); } }
    }

}
