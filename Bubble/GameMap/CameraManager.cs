/*
 * Chooses one of several UIRoot scaling configurations by the physical screen diagonal and applies
 * it to the UIRoot on the same object. Awake takes the list from the shared asset if one is
 * assigned, otherwise from the local field. It expects the entries sorted by ascending
 * minScreenDiagonalInInch and keeps the last entry whose threshold fits. Constrained styles may
 * switch to portrait values and broadcast UpdateAnchors when anything changes, and Update
 * re-applies them every frame so rotation is followed. Flexible styles are written once.
 */
using System.Collections.Generic;

using UnityEngine;

using Garravel;

namespace GameMap {
    [ExecuteInEditMode]
    [RequireComponent(typeof(UIRoot))]
    public class CameraManager : MonoBehaviour {

        [HideInInspector]
        public List<CameraManagerSingleConfig> configCollection; 
        [HideInInspector]
        public CameraManagerSingleConfigShared sharedConfig;
        [DisplayAsButton()]
        public bool workInEditor;

        UIRoot root;
        CameraManagerSingleConfig config;

        void Awake() {
            // When sharedConfig is assigned, its list is used even if it is empty, and that case
            // throws.
            var configs = sharedConfig != null ? sharedConfig.configCollection : configCollection; 
            if(configs == null || configs.Count <= 0)
                throw new UnityException("Empty camera config.");

            root = GetComponent<UIRoot>();
            if(root == null)
                throw new MissingComponentException("CameraManager require UIRoot component.");

            var inch = ScreenUtils.GetScreenDiagonalInInch();

            config = configs[0];
            // The first entry is the default. With thresholds 0, 6 and 9 and a 7-inch screen,
            // entry 1 matches (6 <= 7), entry 2 breaks (9 > 7), and entry 1 is kept.
            for(int i = 1, iend = configs.Count; i< iend; ++i) {
                var c = configs[i];
                if (c.minScreenDiagonalInInch <= inch)
                    config = c;
                else
                    break;
            }

            if(config.scalingStyle == UIRoot.Scaling.Constrained || 
                config.scalingStyle == UIRoot.Scaling.ConstrainedOnMobiles) 
                ApplyConfigForConstrained();
            else
                ApplyConfigForFlexible();
        }

        void Update() {
            // Only constrained styles with separate portrait settings need per-frame checks.
            if(config.differentSettingsForPortrait) {
                if(config.scalingStyle == UIRoot.Scaling.Constrained || 
                    config.scalingStyle == UIRoot.Scaling.ConstrainedOnMobiles)
                    ApplyConfigForConstrained();
            }
        }

        void ApplyConfigForConstrained() {
            root.scalingStyle = config.scalingStyle;

            var size = NGUITools.screenSize;
            // A square screen counts as landscape.
            var portrait = size.x < size.y;

            // Values are compared before assignment so that calls from Update broadcast
            // UpdateAnchors only on a real change.
            var changed = false; 
            if(config.differentSettingsForPortrait == true && portrait) {
                changed = 
                    this.root.manualWidth != config.manualPortraitWidth ||
                    this.root.manualHeight != config.manualPortraitHeight || 
                    this.root.fitWidth != config.fitPortraitWidth ||
                    this.root.fitHeight != config.fitPortraitHeight;
                if(changed) {
                    this.root.manualWidth = config.manualPortraitWidth;
                    this.root.manualHeight = config.manualPortraitHeight;
                    this.root.fitWidth = config.fitPortraitWidth;
                    this.root.fitHeight = config.fitPortraitHeight;
                }
            } else {
                changed = 
                    this.root.manualWidth != config.manualWidth ||
                    this.root.manualHeight != config.manualHeight || 
                    this.root.fitWidth != config.fitWidth ||
                    this.root.fitHeight != config.fitHeight;
                if(changed) {
                    this.root.manualWidth = config.manualWidth;
                    this.root.manualHeight = config.manualHeight;
                    this.root.fitWidth = config.fitWidth;
                    this.root.fitHeight = config.fitHeight;
                }
            }

            if(changed)
                UIRoot.Broadcast("UpdateAnchors");
        }

        /// <summary>
        /// Every field is written unconditionally with no broadcast, and the portrait fields are
        /// not used.
        /// </summary>
        void ApplyConfigForFlexible() {
            root.scalingStyle = config.scalingStyle;
            root.manualWidth = config.manualWidth;
            root.manualHeight = config.manualHeight;
            root.fitWidth = config.fitWidth;
            root.fitHeight = config.fitHeight;
            root.minimumHeight = config.minHeight;
            root.maximumHeight = config.maxHeight;
            root.adjustByDPI = config.adjustByDPI;
            root.shrinkPortraitUI = config.shrinkPortraitUI;
        }
    }

    [System.Serializable]
    public class CameraManagerSingleConfig {
        public UIRoot.Scaling scalingStyle;
        public int manualWidth;
        public int manualHeight;
        public int manualPortraitWidth;
        public int manualPortraitHeight;

        public int minHeight;
        public int maxHeight;
        public bool fitWidth;
        public bool fitHeight;
        public bool fitPortraitWidth;
        public bool fitPortraitHeight;
        public bool shrinkPortraitUI;
        public bool adjustByDPI;
        public bool differentSettingsForPortrait;
        public float minScreenDiagonalInInch;
    }

    /// <summary>
    /// An asset holding a config list that a CameraManager uses in place of its own list.
    /// </summary>
    public class CameraManagerSingleConfigShared : ScriptableObject {
        [HideInInspector]
        public List<CameraManagerSingleConfig> configCollection;
    }
}
