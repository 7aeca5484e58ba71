/*
 * Shows a map of 29 texture fragments, laid end to end along one axis, as NGUI texture containers,
 * and streams each fragment's asset bundle in or out as a parent UIScrollViewExtended moves.
 * LateUpdate and the public move methods turn a centre point into three nested index windows
 * (visible, load, keep in memory) through UpdateFragmentsVisibility. Fragments outside the keep
 * window are hidden and lose their texture, and wanted ones are fetched one at a time by the
 * AsyncLoading coroutine. Per-fragment considerBounds flags decide which containers feed the
 * scroll view's custom bounds, so scrolling can be held to loaded areas.
 */
using System.Collections.Generic;

using UnityEngine;

using Garravel;

namespace GameMap {
    /// <summary>
    /// Component that control map fragments loading, unloading and visible order.
    /// </summary>
    [ExecuteInEditMode]
    public class MapViewManager : MonoBehaviour, IAsyncLoading {
        #region Public types.

        #endregion Public types.

        #region Public events, properties, fields.

        /// <summary>
        /// Sent when process of loading asset bundles begin.
        /// </summary>
        public event System.Action onAsyncLoadingBegin;

        /// <summary>
        /// Sent when process of loading asset bundles end.
        /// </summary>
        public event System.Action onAsyncLoadingEnd;

        /// <summary>
        /// Sent when component become enable.
        /// </summary>
        public event System.Action onEnabled;

        /// <summary>
        /// Sent when component become disable.
        /// </summary>
        public event System.Action onDisabled;

        /// <summary>
        /// Sent when any fragment bundle was cached in the application cache.
        /// </summary>
        public event System.Action<int> onFragmentCached;

        /// <summary>
        /// Sent when any visible fragment change (component move, resize, ...);
        /// </summary>
        public event System.Action onVisibleFragmentChanged;

        /// <summary>
        /// Width of one map fragment.
        /// </summary>
        public int fragmentWidth;

        /// <summary>
        /// Height of one map fragment.
        /// </summary>
        public int fragmentHeight;

        /// <summary>
        /// Depth of one map fragment.
        /// </summary>
        public int fragmentDepth;

        /// <summary>
        /// Flag that defines horizontal or vertical map expansion axis.
        /// </summary>
        public bool horizontal;

        /// <summary>
        /// Size of additional element after last fragment. Equal to ZERO if there is no any extra border.
        /// </summary>
        /// <remarks>
        /// Since UIScrollView can restrict scrolling not after last element but only after panel border we need to create
        /// additional transport objects with specified size, after last fragment to set scroll restriction somewhere.
        /// </remarks>
        public int additionalFragmentSize;

        /// <summary>
        /// Flag that indicates whether async loading is in progress.
        /// </summary>
        public bool AsyncLoadingInProgress {
            // Non-null only between StartAsyncLoading and the end of AsyncLoading or
            // CancelAsyncLoading, which both reset it, so it also acts as the one-loader-at-a-time
            // guard.
            get { return currentAsyncLoading != null; }
        }

        /// <summary>
        /// Check if fragment, with specified index, is in map application cache.
        /// </summary>
        /// <param name="fragmentIndex">Index of fragment.</param>
        /// <returns>True or false.</returns>
        public bool IsFragmentCached(int fragmentIndex) {
            // Requires the containers built in OnEnable; valid indices are 0 to 28.
            FragmentInfo info = fragments[fragmentIndex];
            return info.isCached;
        }

        /// <summary>
        /// Calculate world bounds for specified fragment.
        /// </summary>
        /// <param name="fragmentIndex">Index of fragment.</param>
        /// <returns>Position of specified fragment in world space.</returns>
        public Bounds GetFragmentBounds(int fragmentIndex) {
            // Containers are pivoted on their left (or bottom) edge at index * size, so the centre
            // sits half a fragment further on. For example, horizontal with fragmentWidth 1000 and
            // index 3 gives centre x = 3500 and a box from 3000 to 4000. No transform is applied,
            // so the values match the containers' local placement under this transform, with zero
            // depth.
            Vector3 fragmentCenter = horizontal ? 
                new Vector3(fragmentWidth * (0.5f + fragmentIndex), 0, 0) : 
                new Vector3(0, fragmentHeight * (0.5f + fragmentIndex), 0);

            Vector3 fragmentSize = new Vector3(fragmentWidth, fragmentHeight, 0);

            return new Bounds(fragmentCenter, fragmentSize);
        }

        /// <summary>
        /// Flag that define if it possible to freely scroll map.
        /// </summary>
        public bool IsScrollEnabled {
            get { return isScrollEnabled; }
            set {
                // Equal values return early, so the scroll view is only touched on a real change;
                // movement also needs keep-loaded mode to be off (see
                // UpdateScrollViewMovementEnabled).
                if (isScrollEnabled == value) { return; }
                isScrollEnabled = value;
                UpdateScrollViewMovementEnabled();
            }
        }

        /// <summary>
        /// Flag that define if it possible to scroll map only on already loaded area.
        /// </summary>
        public bool CanRestrictToLoadedFragments {
            get { return canRestrictToLoadedFragments; }
            set {
                if (canRestrictToLoadedFragments == value) { return; }
                canRestrictToLoadedFragments = value;

                // Force restore bounds.
                previousScreenSize = new Vector2(-1, -1);
                if (value) {
                    RestrictToBounds();
                }
            }
        }

        /// <summary>
        /// UIScrollView component used for controling map.
        /// </summary>
        public UIScrollView ScrollView {
            get { return scrollView; }
        }
        #endregion Public events, properties, fields.

        #region Public methods.

        /// <summary>
        /// Move map to specified point i background space (without any local animation).
        /// After that all, areas that are different between current and target position become visible, will not be
        /// loaded.
        /// </summary>
        /// <param name="position">Position to move.</param>
        /// <param name="restrictToLoadedFragments">Restrict map movement to only already loaded area.</param>
        /// <param name="showLoaderNotification">Show user notification about loading map if necessary.</param>
        public void MoveToBackgroundPosition(Vector2 position, bool restrictToLoadedFragments = true, 
                                             bool showLoaderNotification = true) {
            // Stored first so later resizes (RestoreScrollPosition) and ResetKeepLoadedFragments
            // work from the requested point rather than wherever clamping leaves the view.
            cameraCenterInBackgroundSpace = position;

            InternalMoveToBackgroundPosition(position);
            
            // Forces the resize branch of the next LateUpdate, which rebuilds bounds and
            // re-applies this position once layout has settled.
            previousScreenSize = new Vector2(-1, -1);
            previousPanelSize = new Vector2(-1, -1);

            if (restrictToLoadedFragments) {
                // There are two cases, when it's necessary to allow map scroll to switch between loaded fragments.
                if (disableFreelyScrollForKeepedFragments) {
                    int closestLoadedFragmentIndex = GetClosestLoadedFragmentIndex(position);
                    if (closestLoadedFragmentIndex >= 0) {
                        // The walk spreads both ways from the closest wanted fragment:
                        // indexForward counts down from it, and indexBackward counts up from the
                        // next one. Each side keeps enabling fragments while they are wanted; the
                        // first unwanted one clears that side's flag, and every fragment after it
                        // is forced out. For example, with 4..6 and 9 wanted and closest 5,
                        // fragments 4 to 6 are enabled, while 0..3 and 7..28 (including 9) are
                        // disabled.
                        int indexForward = closestLoadedFragmentIndex;
                        int indexBackward = closestLoadedFragmentIndex + 1;

                        bool anyForwardUnavailable = true;
                        bool anyBackwardUnavailable = true;
                        bool anyUpdated = false;
                        while (indexForward >= 0 || indexBackward < fragments.Length) {
                            if (indexForward >= 0) {
                                FragmentInfo fragment = fragments[indexForward--];
                                bool fragmentShouldBeVisible = anyForwardUnavailable && fragment.shouldBeLoaded;
                                if (!fragmentShouldBeVisible) { anyForwardUnavailable = false; }
                                fragment.forceEnableInBoundsCalculation = fragmentShouldBeVisible;
                                fragment.forceDisableInBoundsCalculation = !fragmentShouldBeVisible;
                                if (UpdateBoundsSettingsForFragment(fragment)) { anyUpdated = true; }
                            }
                            if (indexBackward < fragments.Length) {
                                FragmentInfo fragment = fragments[indexBackward++];
                                bool fragmentShouldBeVisible = anyBackwardUnavailable && fragment.shouldBeLoaded;
                                if (!fragmentShouldBeVisible) { anyBackwardUnavailable = false; }
                                fragment.forceEnableInBoundsCalculation = fragmentShouldBeVisible;
                                fragment.forceDisableInBoundsCalculation = !fragmentShouldBeVisible;
                                if (UpdateBoundsSettingsForFragment(fragment)) { anyUpdated = true; }
                            }
                        }

                        if (anyUpdated) { RecalculateScrollViewBounds(); }
                    }
                }

                // Clamping happens here, after the unconstrained jump made by
                // InternalMoveToBackgroundPosition.
                scrollView.RestrictWithinBounds(true); // Automatically update visible area.
            } else {
                // Unrestricted moves leave keep-loaded mode first, since Refresh below refuses to
                // run while it is active.
                ResetKeepLoadedFragments();

                // Restore bounds for all fragments to movement wasn't limitted.
                SetForceBoundsEnabledDisabledForAllFragments(true, false);
                // Rebuilds the bounds with every fragment forced in, so the clamp that follows
                // only keeps the view inside the whole map.
                RecalculateScrollViewBounds();
                
                scrollView.RestrictWithinBounds(true);

                // Return all fragments to their previous limitted state.
                SetForceBoundsEnabledDisabledForAllFragments(false, false);
                RecalculateScrollViewBounds();

                // Passing false makes Refresh use cameraCenterInBackgroundSpace, so the load
                // windows are picked around the requested point.
                Refresh(false);
            }

            // Raises onVisibleFragmentChanged only if the panel's position or clip region actually
            // moved.
            CheckAndNotifyVisibleAreaChange();
        }

        /// <summary>
        /// Load fragments near specified point (include fragment, where point is located) and stay all 3 fragments
        /// opened for freely scrolling.
        /// </summary>
        /// <param name="position">Position to move.</param>
        public void KeepLoadedFragmentsNearPosition(Vector2 position) {
            // Locks free scrolling first. Fragments already wanted stay wanted, because the loop
            // below only adds the window around position and never clears others.
            FreelyScrollDisabledForKeepedFragments(true);

            int indexLower, indexUpper;
            GetVisibleFragmentIndexForPosition(position, out indexLower, out indexUpper);

            // isLoaded is re-read from the texture, so fragments still holding a texture are not
            // fetched again. With fragmentWidth 1000, visibleFragments 2 and x 3500, fragments 2
            // to 4 are marked.
            for (int i = 0; i < fragments.Length; i++) {
                bool fragmentShouldBeVisible = i >= indexLower && i <= indexUpper;
                if (fragmentShouldBeVisible) {
                    FragmentInfo fragment = fragments[i];
                    fragment.shouldBeLoaded = true;
                    fragment.isLoaded = fragment.container.mainTexture != null;
                    fragment.container.gameObject.SetActive(true);
                }
            }

            RecalculateScrollViewBounds();

            // If a load is already running this returns at once, and the running coroutine still
            // picks up the new flags, because it rescans all fragments after each load.
            StartAsyncLoading();
        }

        /// <summary>
        /// Disable special modes with additionaly keeped fragments visible (locked for freely scrolling).
        /// </summary>
        public void ResetKeepLoadedFragments() {
            // Only meaningful in keep-loaded mode; otherwise the normal windows are already in
            // force.
            if (!disableFreelyScrollForKeepedFragments) return;

            FreelyScrollDisabledForKeepedFragments(false);

            bool anyWasUnloaded, anyNewShouldBeLoaded, boundsChanged;
            // Rebuilds the windows around the last stored centre, which clears the keep mode's
            // force flags and drops fragments outside the keep-in-memory range.
            UpdateFragmentsVisibility(cameraCenterInBackgroundSpace, out anyNewShouldBeLoaded, out anyWasUnloaded,
                                      out boundsChanged);
            
            if (boundsChanged) {
                RecalculateScrollViewBounds();
            }

            // Loading also starts when something was only unloaded; if nothing is wanted, the
            // coroutine finds no work and ends in its first pass, still raising the begin and end
            // events.
            if (anyWasUnloaded || anyNewShouldBeLoaded) {
                StartAsyncLoading();
            }

            CheckAndNotifyVisibleAreaChange();
        }

        /// <summary>
        /// Restore scroll view position for previous position in background space (without any local animations).
        /// This method should be more preferable than UIScrollViewExtended.MoveToFrame(), because it restore correctly
        /// position (as here stored only one value) when it was stored as a combination of several different parameters
        /// in UIScrollViewExtended.
        /// </summary>
        public void RestoreScrollPosition() {
            // Moves unconstrained to the stored centre, then clamps only if
            // CanRestrictToLoadedFragments is set.
            InternalMoveToBackgroundPosition(cameraCenterInBackgroundSpace);
            RestrictToBounds();
        }

        #endregion Public methods.

        #region Protected and Private types and datas.

        /// <summary>
        /// Per-fragment state shared by the visibility pass, the loader coroutine and its
        /// callbacks. isVisible marks the visible window and shouldBeLoaded the load window.
        /// isLoaded means a texture was assigned or an attempt failed, and isLoading marks the
        /// single request in flight. The two force flags override the computed considerBounds
        /// value, with disable winning over enable.
        /// </summary>
        private class FragmentInfo {
            public int index;
            public string bundleName;
            public UITexture container;
            public UIWidget widget;

            public bool isVisible;
            public bool isLoaded;
            public bool isCached;
            public bool isLoading;

            public bool shouldBeLoaded;
            public bool forceEnableInBoundsCalculation;
            public bool forceDisableInBoundsCalculation;

            /// <summary>
            /// Keeps the padding widget (present only on the last fragment when
            /// additionalFragmentSize &gt; 0) in step with its container, so the extra scroll room
            /// counts exactly when the last fragment does.
            /// </summary>
            public bool considerBounds {
                get { return container.considerBounds; }
                set {
                    container.considerBounds = value;
                    if (widget) { widget.considerBounds = value; }
                }
            }
        }

        private const float CAMERA_MARGIN = 1f;
        /// <summary>
        /// The "D1" format pads to at least one digit, so names run Map_0 to Map_28 and "container
        /// 0" to "container 28".
        /// </summary>
        private const string FRAMGNETS_COUNTER_FORMAT = "D1";

        private const int KEEP_LOADED_FRAGMENTS = 7;
        /// <summary>
        /// Extra fragments kept on each side of the visible window before their textures are
        /// dropped.
        /// </summary>
        private const int KEEP_PREVIOUS_LOADED_FRAGMENTS = 2;

        /// <summary>
        /// The running AsyncLoading enumerator, kept so CancelAsyncLoading can stop that exact
        /// coroutine.
        /// </summary>
        private System.Collections.IEnumerator currentAsyncLoading = null;

        /// <summary>
        /// True in keep-loaded mode: free movement is off, Refresh is refused, and
        /// MoveToBackgroundPosition narrows bounds to the run of wanted fragments.
        /// </summary>
        private bool disableFreelyScrollForKeepedFragments = false;

        private AssetBundleManagerWithDependencies bundleManager;
        private AsyncLoadingGroup asyncLoadingGroup;
        private Camera _uiCamera;

        private Transform myTransform;
        private Transform scrollViewTransform;
        private Transform scrollViewParentTransform;
        private UIPanel panel;
        private UIScrollViewExtended scrollView;

        /// <summary>
        /// Map-local point that should sit at the camera centre. MoveToBackgroundPosition and
        /// StoreScrollPosition write it, and every restore reads it.
        /// </summary>
        private Vector3 cameraCenterInBackgroundSpace;

        /// <summary>
        /// Last sizes seen by LateUpdate; setting them to (-1,-1) forces its resize branch.
        /// </summary>
        private Vector2 previousPanelSize;
        private Vector2 previousScreenSize;

        private bool isScrollEnabled = true;
        private bool canRestrictToLoadedFragments = false;

        /// <summary>
        /// Array order equals position order along the axis; the array is null outside the enabled
        /// period.
        /// </summary>
        private FragmentInfo[] fragments;
        /// <summary>
        /// Maps bundle names back to fragments for cache notifications from the bundle manager.
        /// </summary>
        private Dictionary<string, FragmentInfo> bundleNameToFragment;
        /// <summary>
        /// Number of fragments that fit on screen along the map axis, computed once in Awake; it
        /// sets the minimum size of every index window.
        /// </summary>
        private int visibleFragments;
        /// <summary>
        /// Read only in UpdateBoundsSettingsForFragment; while it is true, the shouldBeLoaded term
        /// there has no effect.
        /// </summary>
        bool anyFragmentIsLoaded = true;

        /// <summary>
        /// Last panel position and clip region reported, so onVisibleFragmentChanged fires only on
        /// a real change.
        /// </summary>
        private Vector3 lastVisibleAreaWorldPosition;
        private Vector4 lastVisibleAreaClipRegion;
        /// <summary>
        /// Set while the user drags; LateUpdate refreshes from the live camera every frame while it
        /// is true.
        /// </summary>
        private bool isDragStarted = false;

        /// <summary>
        /// Set by momentum after a drag, so the next LateUpdate refreshes and stores the position
        /// once more.
        /// </summary>
        private bool shouldStoreScrollPosition = false;

        #endregion Protected and Private types and datas.

        #region Unity Monobehaviour events.

        private void Awake() {
            // References come first because UpdateMapBounds and the lines below rely on
            // scrollView.
            CacheReferences();
            UpdateMapBounds();

            // Scroll limits come from the CustomBounds set in RecalculateScrollViewBounds rather
            // than from the scroll view's own content.
            scrollView.UseCustomBounds = true;

            // Screen sizes are ints; as floats they make fragmentHeight / width below a real
            // division rather than an integer one.
            float width = Screen.width;
            float height = Screen.height;
            MathUtils.Order(ref width, ref height);

            if (horizontal) {
                // Example: width 1080, height 1920 and horizontal 2048×1536 fragments give 1920 *
                // (1536 / 1080) / 2048 ≈ 1.33, rounded up to 2 visible fragments.
                visibleFragments = Mathf.CeilToInt(height * (fragmentHeight / width) / fragmentWidth);
            } else {
                visibleFragments = Mathf.CeilToInt(height * (fragmentWidth / width) / fragmentHeight);
            }
        }

        private void OnEnable() {
            // Registration happens before the null check, so a self-disabling instance is still
            // registered, and OnDisable unregisters it.
            asyncLoadingGroup.RegisterAsyncLoadingObject(this);

            if (scrollView == null || panel == null) {
                // OnDisable guards each reference and a null fragments array, so it copes with
                // this half-set-up state.
                enabled = false;
                return;
            }

            if (bundleManager != null) {
                bundleManager.onAssetBundleCached += OnAssetBundleCached;
            }

            // Containers are rebuilt on every enable, so fragments and their loaded bundles do not
            // survive a disable.
            GenerateContainers();

            scrollView.onDragStarted += OnDragStarted;
            scrollView.onDragFinished += OnDragFinished;
            scrollView.onMomentumMove += OnMomentumMove;

            // Allow to make additionl calulations after scrollView is enabled.
            if (onEnabled != null) { onEnabled(); }
        }

        private void OnDisable() {
            // Raised first, while containers and listeners are still in place.
            if (onDisabled != null) { onDisabled(); }

            if (bundleManager != null) {
                bundleManager.onAssetBundleCached -= OnAssetBundleCached;
            }

            // Stops any in-flight load and unhooks its callbacks before the containers are
            // removed.
            CancelAsyncLoading();

            if (asyncLoadingGroup) {
                asyncLoadingGroup.UnregisterAsyncLoadingObject(this);
            }

            if (scrollView) {
                scrollView.onDragStarted -= OnDragStarted;
                scrollView.onDragFinished -= OnDragFinished;
                scrollView.onMomentumMove -= OnMomentumMove;
            }

            RemoveContainers();
        }

        private void Start() {
        }

        private void OnDestroy() {
        }

        private void LateUpdate() {
            // A change in either size means layout has moved under the map, so bounds are rebuilt
            // and the stored centre is re-applied instead of reading the camera.
            Vector2 screenSize = ScreenUtils.GetScreenSize();
            Vector2 panelSize = panel.GetViewSize();

            // Note: this way panel re-calculate own position after all child elements (which can use wrapping) were 
            // re-calculated.
            if (previousScreenSize != screenSize || previousPanelSize != panelSize) {
                previousScreenSize = screenSize;
                previousPanelSize = panelSize;

                RecalculateScrollViewBounds();
                RestoreScrollPosition();

                if (onVisibleFragmentChanged != null) { onVisibleFragmentChanged(); }
            } else if (shouldStoreScrollPosition || isDragStarted) {
                // While a drag or momentum step is pending, the windows follow the live camera
                // centre. Storing the position waits while a load runs; NotifyAsyncLoadingBegin
                // also drops any pending store and ends the drag.
                shouldStoreScrollPosition = false;
                Refresh(true);
                CheckAndNotifyVisibleAreaChange();

                if (!AsyncLoadingInProgress) {
                    StoreScrollPosition();
                }
            }
        }

        #endregion Unity Monobehaviour events.

        #region Private additional methods.

        private Camera uiCamera {
            get {
                if (_uiCamera == null) {
                    // Looked up lazily and cached: the camera NGUI reports for the scroll view's
                    // layer.
                    _uiCamera = NGUITools.FindCameraForLayer(scrollView.gameObject.layer);
                }
                return _uiCamera;
            }
        }

        private Vector2 CalculateScrollOffsetForBackgroundPosition(Vector2 position) {
            Camera cam = uiCamera;
            // Both points are taken into the scroll view parent's space, where MoveRelative
            // offsets apply. Their difference is how far the scroll view must shift for position
            // to land on the camera centre. For example, a camera centre at (0,0) and a point at
            // (3500,0) give an offset of (-3500,0).
            Vector3 cameraPosition = scrollViewParentTransform.InverseTransformPoint(
                                                cam.ScreenToWorldPoint(cam.pixelRect.center));
            Vector3 contentPosition = scrollViewParentTransform.InverseTransformPoint(myTransform.TransformPoint(position));
            Vector3 offset = cameraPosition - contentPosition;
            return offset;
        }

        private Vector3 GetCameraLookAt() {
            Camera cam = uiCamera;
            // Returns zero while the camera or transform is unavailable, and callers then use it
            // as a map position.
            if (cam == null || myTransform == null) {
                return Vector3.zero;
            }
            return myTransform.InverseTransformPoint(cam.ScreenToWorldPoint(cam.pixelRect.center));
        }

        private void GetVisibleFragmentIndexForPosition(Vector2 position, out int indexLower, out int indexUpper) {
            float pos, step;
            if (horizontal) {
                pos = position.x;
                step = fragmentWidth;
            } else {
                pos = position.y;
                step = fragmentHeight;
            }

            // The offset is half the visible span plus 1% slack. Example: horizontal,
            // fragmentWidth 1000, visibleFragments 2, pos 3500 gives offset 1010, floor(2.49) = 2
            // and floor(4.51) = 4, a window of 2..4. Near the start, pos 100 gives -1 clamped to 0
            // and 1, a window of 0..1.
            float offset = step * 0.505f * visibleFragments;
            indexLower = ClampFragmentIndex(Mathf.FloorToInt((pos - offset) / step));
            indexUpper = ClampFragmentIndex(Mathf.FloorToInt((pos + offset) / step));
            // A window with at most visibleFragments entries is reset to exactly visibleFragments:
            // it is anchored first at its upper end, then, if clamping cut it again, at its lower
            // end.
            if (indexUpper - indexLower < visibleFragments) {
                indexLower = ClampFragmentIndex(indexUpper - visibleFragments + 1);
                if (indexUpper - indexLower < visibleFragments) {
                    indexUpper = ClampFragmentIndex(indexLower + visibleFragments - 1);
                }
            }
        }

        private void GetRecomendendToLoadFragmentIndex(int indexLower, int indexUpper, 
                                                       out int recomendedIndexLower, out int recomendedIndexUpper) {
            // Adds one fragment of preload on each side, and short windows are reset to
            // visibleFragments + 2 entries the same way; the 2..4 window above becomes 1..5.
            recomendedIndexLower = ClampFragmentIndex(indexLower - 1);
            recomendedIndexUpper = ClampFragmentIndex(indexUpper + 1);
            int value = visibleFragments + 2;
            if (recomendedIndexUpper - recomendedIndexLower < value) {
                recomendedIndexLower = ClampFragmentIndex(recomendedIndexUpper - value + 1);
                if (recomendedIndexUpper - recomendedIndexLower < value) {
                    recomendedIndexUpper = ClampFragmentIndex(recomendedIndexLower + value - 1);
                }
            }
        }

        private void GetMaxKeepedInMemoryFragmentIndex(int indexLower, int indexUpper, out int lowerToKeepInMem, 
                                                       out int upperToKeepInMem) {
            // Same pattern with two fragments per side: the 2..4 window becomes 0..6, so fragments
            // 0 to 6 keep their textures.
            lowerToKeepInMem = ClampFragmentIndex(indexLower - KEEP_PREVIOUS_LOADED_FRAGMENTS);
            upperToKeepInMem = ClampFragmentIndex(indexUpper + KEEP_PREVIOUS_LOADED_FRAGMENTS);
            int value = visibleFragments + KEEP_PREVIOUS_LOADED_FRAGMENTS * 2;
            if (upperToKeepInMem - lowerToKeepInMem < value) {
                lowerToKeepInMem = ClampFragmentIndex(upperToKeepInMem - value + 1);
                if (upperToKeepInMem - lowerToKeepInMem < value) {
                    upperToKeepInMem = ClampFragmentIndex(lowerToKeepInMem + value - 1);
                }
            }
        }

        private int GetFragmentIndexForPosition(Vector2 position) {
            float pos, step;

            if (horizontal) {
                pos = position.x;
                step = fragmentWidth;
            } else {
                pos = position.y;
                step = fragmentHeight;
            }

            // Floor of the position over the fragment size, clamped, so points off either end map
            // to the first or last fragment.
            int index = Mathf.FloorToInt(pos / step);
            return ClampFragmentIndex(index);
        }

        private int GetClosestLoadedFragmentIndex(Vector2 position) {
            int index = GetFragmentIndexForPosition(position);

            // Tries downward and upward alternately from the fragment under position (index,
            // index+1, index-1, index+2, ...), so the nearest wanted fragment wins, with index+1
            // tried before index-1. Returns -1 only when no fragment is wanted.
            int indexForward = index;
            int indexBackward = index + 1;
            while (indexForward >= 0 || indexBackward < fragments.Length) {
                if (indexForward >= 0) {
                    FragmentInfo fragment = fragments[indexForward];
                    if (fragment.shouldBeLoaded) {
                        return indexForward;
                    }
                    indexForward--;
                }
                if (indexBackward < fragments.Length) {
                    FragmentInfo fragment = fragments[indexBackward];
                    if (fragment.shouldBeLoaded) {
                        return indexBackward;
                    }
                    indexBackward++;
                }
            }

            return -1;
        }

        private void SetForceBoundsEnabledDisabledForAllFragments(bool enabledValue, bool disabledValue) {
            // Applies the same override to every fragment and rebuilds bounds only if some
            // considerBounds value changed; (true,false) puts everything in, and (false,false)
            // drops the overrides.
            bool anyUpdated = false;
            foreach (FragmentInfo fragment in fragments) {
                fragment.forceEnableInBoundsCalculation = enabledValue;
                fragment.forceDisableInBoundsCalculation = disabledValue;
                if (UpdateBoundsSettingsForFragment(fragment)) { anyUpdated = true; }
            }
            if (anyUpdated) { RecalculateScrollViewBounds(); }
        }

        private bool UpdateBoundsSettingsForFragment(FragmentInfo fragment) {
            // && binds tighter than ||, so a fragment counts when it is loaded, when nothing is
            // loaded yet and it is wanted, or when it is uncached and either no load runs or it is
            // visible. The force flags then override, with forceDisable applied last so it wins.
            bool newConsiderValue = 
                fragment.isLoaded || !anyFragmentIsLoaded && fragment.shouldBeLoaded ||
                !fragment.isCached && (!AsyncLoadingInProgress || fragment.isVisible);
            if (fragment.forceEnableInBoundsCalculation) { newConsiderValue = true; }
            if (fragment.forceDisableInBoundsCalculation) { newConsiderValue = false; }

            // Reports the change so callers can batch a single RecalculateScrollViewBounds over
            // many fragments.
            bool considerChanged = fragment.considerBounds != newConsiderValue;
            fragment.considerBounds = newConsiderValue;
            return considerChanged;
        }

        private void RestrictToBounds() {
            // With restriction off, the view stays wherever movement put it and no visible-area
            // event fires.
            if (!canRestrictToLoadedFragments) { return; }
            scrollView.RestrictWithinBounds(true);
            CheckAndNotifyVisibleAreaChange();
        }

        private void FreelyScrollDisabledForKeepedFragments(bool value) {
            if (disableFreelyScrollForKeepedFragments == value) return;

            disableFreelyScrollForKeepedFragments = value;
            UpdateScrollViewMovementEnabled();
        }

        private void UpdateScrollViewMovementEnabled() {
            // Movement needs both the public IsScrollEnabled switch and keep-loaded mode being
            // off; either setter recomputes it.
            scrollView.IsMovementEnabled = !disableFreelyScrollForKeepedFragments && isScrollEnabled;
        }

        #endregion Private additional methods.

        #region Other private methods.

        private void CacheReferences() {
            // The panel is searched from the scroll view's transform upward, so it is the panel
            // above the scroll view rather than one above this map.
            bundleManager = MonoSingleton<AssetBundleManagerWithDependencies>.instance;
            asyncLoadingGroup = transform.FindInParents<AsyncLoadingGroup>();
            myTransform = transform;
            scrollView = NGUITools.FindInParents<UIScrollViewExtended>(gameObject);
            scrollViewTransform = scrollView.transform;
            scrollViewParentTransform = scrollViewTransform.parent;
            panel = NGUITools.FindInParents<UIPanel>(scrollViewTransform);
        }

        private void GenerateContainers() {
            // Drops any previous containers and their bundles first, so repeated enables do not
            // stack objects.
            RemoveContainers();

            int layer = gameObject.layer;

            Vector2 currentFragmentPosition = Vector2.zero;
            // The fragment count of 29 here matches the 0..28 range of ClampFragmentIndex and the
            // count in UpdateMapBounds; all three must change together.
            fragments = new FragmentInfo[29];
            bundleNameToFragment = new Dictionary<string, FragmentInfo>();
            for (int i = 0; i < fragments.Length; ++i) {
                FragmentInfo fragment = new FragmentInfo();
                fragments[i] = fragment;

                string fragmentIndexName = i.ToString(FRAMGNETS_COUNTER_FORMAT);

                fragment.index = i;
                fragment.bundleName = "Map_" + fragmentIndexName;
                bundleNameToFragment[fragment.bundleName] = fragment;

                GameObject go = new GameObject("container " + fragmentIndexName, typeof(UITexture));
                go.layer = layer;
                // Created inactive; UpdateFragmentsVisibility or KeepLoadedFragmentsNearPosition
                // activates the ones in range.
                go.SetActive(false);
                UITexture texture = go.GetComponent<UITexture>();
                fragment.container = texture;
                texture.width = fragmentWidth;
                texture.height = fragmentHeight;
                texture.depth = fragmentDepth;

                // A left or bottom pivot puts each container's leading edge at its local position,
                // so containers tile at 0, size, 2 × size and so on.
                if (horizontal) {
                    texture.pivot = UIWidget.Pivot.Left;
                } else {
                    texture.pivot = UIWidget.Pivot.Bottom;
                }

                Transform containerTransform = go.transform;
                containerTransform.SetParentWithoutLoosingLocalTransforms(myTransform);
                containerTransform.localPosition = currentFragmentPosition;

                if (horizontal) {
                    currentFragmentPosition.x += fragmentWidth;
                } else {
                    currentFragmentPosition.y += fragmentHeight;
                }

                // Cache state is read once per fragment here; later changes arrive through
                // OnAssetBundleCached and OnFragmentLoaded.
                fragment.isCached = bundleManager.IsAssetBundleCached(fragment.bundleName);
            }

            if (additionalFragmentSize > 0) {
                // The padding widget hangs off the last container and reaches
                // additionalFragmentSize past it, giving the scroll view room to stop after the
                // final fragment; it is switched together with that container's considerBounds.
                FragmentInfo fragment = fragments[fragments.Length - 1];
                
                GameObject go = new GameObject("padding", typeof(UIWidget));
                Transform transform = go.transform;
                UIWidget widget = go.GetComponent<UIWidget>();
                fragment.widget = widget;
                go.layer = layer;
                widget.depth = fragmentDepth;
                if (horizontal) {
                    widget.width = fragmentWidth + additionalFragmentSize;
                    widget.height = fragmentHeight;
                    widget.pivot = UIWidget.Pivot.Left;
                } else {
                    widget.width = fragmentWidth;
                    widget.height = fragmentHeight + additionalFragmentSize;
                    widget.pivot = UIWidget.Pivot.Bottom;
                }

                // Parented with zero local position and the same pivot, so it shares the
                // container's leading edge.
                transform.SetParent(fragment.container.transform, false);
                transform.localPosition = Vector3.zero;
            }
        }

        private void RemoveContainers() {
            if (fragments != null) {
                for (int i = 0; i < fragments.Length; ++i) {
                    FragmentInfo fragment = fragments[i];
                    if (fragment.container) {
                        // The texture reference is cleared and the bundle unloaded with all its
                        // objects before the container is destroyed.
                        fragment.container.mainTexture = null;

                        if (bundleManager) {
                            bundleManager.UnloadAssetBundle(fragment.bundleName, unloadAllLoadedObjects : true);
                        }

                        // Ensure whole object deletion. It's possible, that NGUI stay stored them after runtime deletion.
                        // And NGUI responce = ShowError! (NGUI = World Space Widget attached to something is forbidden).
                        GameObject go = fragment.container.gameObject;
                        if (go) {
                            // Deactivating first takes the widget out of the scene at once,
                            // because Destroy only completes later in the frame.
                            go.SetActive(false);
                            Destroy(go);
                        }
                    }
                }
            }

            // Cleared so later code can detect the torn-down state with a null check, as
            // CancelAsyncLoading does.
            fragments = null;
            bundleNameToFragment = null;
        }

        private void Refresh(bool useCurrentCameraPosition) {
            // In keep-loaded mode the windows computed here would clear the kept fragments' wanted
            // flags and force overrides, so the call is refused with a warning.
            if (disableFreelyScrollForKeepedFragments) {
                Debug.LogWarning("Refresh should not be called when any \"keep fragment as loaded\" option is used.");
                return;
            }

            bool anyWasUnloaded, anyNewShouldBeLoaded, boundsChanged;
            UpdateFragmentsVisibility(
                useCurrentCameraPosition ? GetCameraLookAt() : cameraCenterInBackgroundSpace, 
                out anyWasUnloaded, out anyNewShouldBeLoaded, out boundsChanged
            );

            if (boundsChanged) {
                RecalculateScrollViewBounds();
            }

            // Unloads alone do not start the loader here; only newly wanted fragments do.
            if (anyNewShouldBeLoaded) {
                StartAsyncLoading();
            }
        }

        private void UpdateFragmentsVisibility(Vector2 lookAtPosition, out bool anyWasUnloaded,
                                               out bool anyNewShouldBeLoaded, out bool boundsChanged) {
            bool anyWasUnloadedLocal = false;
            bool boundsChangedLocal = false;
            bool anyNewShouldBeLoadedLocal = false;

            int indexLower, indexUpper;
            // The three windows nest: the visible window lies inside the load window, which lies
            // inside the keep-in-memory window.
            GetVisibleFragmentIndexForPosition(lookAtPosition, out indexLower, out indexUpper);

            int lowerToLoad, upperToLoad;
            GetRecomendendToLoadFragmentIndex(indexLower, indexUpper, out lowerToLoad, out upperToLoad);

            int lowerToKeepInMem, upperToKeepInMem;
            GetMaxKeepedInMemoryFragmentIndex(indexLower, indexUpper, out lowerToKeepInMem, out upperToKeepInMem);

            for (int i = 0; i < fragments.Length; i++) {
                FragmentInfo fragment = fragments[i];
                UITexture container = fragment.container;
                GameObject go = container.gameObject;
                bool fragmentVisible = i >= indexLower && i <= indexUpper;
                bool fragmentRecomendedToLoad = i >= lowerToLoad && i <= upperToLoad;
                bool fragmentKeepingInMemory = i >= lowerToKeepInMem && i <= upperToKeepInMem;
                bool wasVisible = go.activeSelf;
                // Inside the keep range a fragment stays active and keeps its texture.
                // shouldBeLoaded is true only inside the load range, so fragments in the outer
                // ring are kept but not fetched. A wanted flag going from false to true counts as
                // new work.
                if (fragmentKeepingInMemory) {
                    if (!fragment.shouldBeLoaded && fragmentRecomendedToLoad) {
                        anyNewShouldBeLoadedLocal = true;
                    }

                    fragment.isVisible = fragmentVisible;
                    fragment.shouldBeLoaded = fragmentRecomendedToLoad;
                    fragment.forceEnableInBoundsCalculation = false;
                    fragment.forceDisableInBoundsCalculation = false;
                    // Re-derived from the texture on every pass, which also clears the loaded mark
                    // a failed attempt leaves, so that fragment can be tried again.
                    fragment.isLoaded = (container.mainTexture != null);
                    go.SetActive(true);
                } else {
                    // Outside the keep range the texture reference is dropped and the container
                    // hidden; the bundle itself is not unloaded here.
                    if (container.mainTexture != null) { anyWasUnloadedLocal = true; }
                    fragment.isVisible = false;
                    fragment.shouldBeLoaded = false;
                    fragment.forceEnableInBoundsCalculation = false;
                    fragment.forceDisableInBoundsCalculation = false;
                    fragment.isLoaded = false;
                    go.SetActive(false);
                    container.mainTexture = null;
                }

                bool activeSelfValue = go.activeSelf;
                // Bounds are dirty when considerBounds flips, or when a counted container was
                // shown or hidden in this pass.
                if (UpdateBoundsSettingsForFragment(fragment) ||
                    fragment.considerBounds && wasVisible != activeSelfValue
                ) {
                    boundsChangedLocal = true;
                }
            }

            anyWasUnloaded = anyWasUnloadedLocal;
            anyNewShouldBeLoaded = anyNewShouldBeLoadedLocal;
            boundsChanged = boundsChangedLocal;
        }

        private void StartAsyncLoading() {
            // A running coroutine already rescans for work after each load, so a second one is not
            // started.
            if (AsyncLoadingInProgress) { return; }
            
            // Evaluated while AsyncLoadingInProgress is still false, so the uncached term of
            // UpdateBoundsSettingsForFragment counts every uncached fragment, visible or not.
            UpdateBoundsSettingsForAllFragments();

            NotifyAsyncLoadingBegin();

            // StartCoroutine runs the enumerator up to its first yield at once, so a pass with
            // nothing to fetch finishes and raises onAsyncLoadingEnd before this call returns.
            currentAsyncLoading = AsyncLoading();
            StartCoroutine(currentAsyncLoading);
        }

        private void CancelAsyncLoading() {
            if (!AsyncLoadingInProgress) { return; }

            // Cleared right after stopping, so AsyncLoadingInProgress reads false in the bounds
            // update below.
            StopCoroutine(currentAsyncLoading);
            currentAsyncLoading = null;

            if (bundleManager && fragments != null) {
                for (int i = 0; i < fragments.Length; i++) {
                    FragmentInfo fragment = fragments[i];
                    // Only the fragment with a request in flight has its callbacks unregistered
                    // and its bundle released.
                    if (fragment.isLoading) {
                        fragment.isLoading = false;
                        bundleManager.UnregisterListenerForAssetBundleLoad(
                            fragment.bundleName, OnFragmentLoaded, OnFragmentLoadFail);
                        bundleManager.UnloadAssetBundle(fragment.bundleName);
                    }
                }
            }

            UpdateBoundsSettingsForAllFragments();

            RestrictToBounds();

            NotifyAsyncLoadingEnd();
        }

        private System.Collections.IEnumerator AsyncLoading() {
            bool allLoaded;
            do {
                /* Find visible bounds. */
                allLoaded = true;
                // firstLoaded..lastLoaded is the first unbroken run of fragments that are both
                // wanted and loaded. When none is, it stays -1, the downward search does nothing,
                // and the upward search starts at fragment 0.
                int firstLoaded = -1;
                for (int i = 0; i < fragments.Length; ++i) {
                    FragmentInfo info = fragments[i];
                    if (info.isLoaded && info.shouldBeLoaded) {
                        firstLoaded = i;
                        break;
                    }
                }

                int lastLoaded = firstLoaded;
                for (int i = firstLoaded + 1; i < fragments.Length; ++i) {
                    FragmentInfo info = fragments[i];
                    if (info.isLoaded && info.shouldBeLoaded) {
                        lastLoaded = i;
                    } else {
                        break;
                    }
                }

                /* Test fragments starting from the center of visible ones. */
                FragmentInfo nextFragmentToLoad = null;
                // Loads one fragment per pass, searching outward from that run, downward first.
                // Example: with 1..5 wanted and only 3 loaded, the passes load 2, then 1, then 4,
                // then 5.
                for (int i = firstLoaded - 1; i >= 0; --i) {
                    FragmentInfo info = fragments[i];
                    if (FragmentShouldBeLoaded(bundleManager, info)) {
                        nextFragmentToLoad = info;
                        break;
                    }
                }

                if (nextFragmentToLoad == null) {
                    for (int i = lastLoaded + 1; i < fragments.Length; ++i) {
                        FragmentInfo info = fragments[i];
                        if (FragmentShouldBeLoaded(bundleManager, info)) {
                            nextFragmentToLoad = info;
                            break;
                        }
                    }
                }

                /* Start loading of required texture. */
                if (nextFragmentToLoad != null) {
                    if (bundleManager) {
                        // In a do-while, continue jumps to the condition, where allLoaded is still
                        // true. An uncached candidate therefore ends the coroutine, and
                        // OnAssetBundleCached restarts it later.
                        if (nextFragmentToLoad.isCached || 
                            bundleManager.IsAssetBundleCached(nextFragmentToLoad.bundleName)
                        ) {
                            nextFragmentToLoad.isLoading = true;
                            // With allLoaded false, the do-while runs another pass once this load
                            // settles.
                            allLoaded = false;
                            bundleManager.LoadAssetBundle(
                                nextFragmentToLoad.bundleName, OnFragmentLoaded, OnFragmentLoadFail);
                        } else {
                            // Skip not cached fragments until they will be cached from backend.
                            continue;
                        }
                    } else {
                        Debug.LogError("Missing bundle manager reference.");
                        // Leaves the loop; the finishing steps below still run and clear
                        // currentAsyncLoading.
                        break;
                    }
                    
                    // Wait while texture will be loaded.
                    while (nextFragmentToLoad.isLoading) {
                        // Checks once per frame; OnFragmentLoaded or OnFragmentLoadFail clears
                        // isLoading and ends the wait, and CancelAsyncLoading can stop the
                        // coroutine here.
                        yield return null;
                    }
                }
            } while (!allLoaded);

            // Cleared before the bounds update, so AsyncLoadingInProgress is false when
            // considerBounds is recomputed.
            currentAsyncLoading = null;

            UpdateBoundsSettingsForAllFragments();

            RestrictToBounds();

            NotifyAsyncLoadingEnd();
        }

        private void UpdateBoundsSettingsForAllFragments() {
            bool anyUpdated = false;
            for (int i = 0; i < fragments.Length; ++i) {
                FragmentInfo info = fragments[i];
                bool considerChanged = UpdateBoundsSettingsForFragment(info);
                // The call comes first in the expression, so every fragment is updated even after
                // a change has been found.
                anyUpdated = considerChanged || anyUpdated;
            }
            // One rebuild for the whole batch.
            if (anyUpdated) { RecalculateScrollViewBounds(); }
        }

        private void OnFragmentLoaded(Object obj) {
            // The result is matched to the fragment whose isLoading is set, which relies on the
            // coroutine having at most one request in flight. A non-texture asset yields null,
            // which is still assigned and then logged below.
            UnityEngine.Texture texture = obj as UnityEngine.Texture;
            for (int i = 0; i < fragments.Length; ++i) {
                FragmentInfo info = fragments[i];
                if (info.isLoading) {
                    info.isLoading = false;
                    info.container.mainTexture = texture;
                    info.isLoaded = true;
                    // A first successful load also counts as caching, so onFragmentCached fires
                    // here for fragments whose notification OnAssetBundleCached deferred.
                    if (!info.isCached) {
                        info.isCached = true;
                        if (onFragmentCached != null) { onFragmentCached(info.index); }
                    }

                    // Bounds are rebuilt and re-clamped only when this fragment's considerBounds
                    // flipped.
                    if (UpdateBoundsSettingsForFragment(info)) {
                        RecalculateScrollViewBounds();
                        RestrictToBounds();
                    }

                    if (texture == null) {
                        Debug.LogError(string.Format("Invalid asset bundle '{0}'. " + 
                                                     "Requested asset bundle doesn't contain texture.", info.bundleName));
                    }

                    return;
                }
            }

            // Reached when no fragment has a request marked in flight.
            Debug.LogError("Internal error.");
        }

        private void OnFragmentLoadFail(string errorDescription) {
            for (int i = 0; i < fragments.Length; ++i) {
                FragmentInfo info = fragments[i];
                if (info.isLoading) {
                    info.isLoading = false;
                    // Marking the failed fragment loaded keeps FragmentShouldBeLoaded from
                    // choosing it again in this run; the next visibility pass resets isLoaded from
                    // the texture.
                    info.isLoaded = true;
                    Debug.LogError(string.Format(
                        "Can't load asset bundle '{0}'. Request fail with error: {1}", 
                        info.bundleName, errorDescription
                    ));
                    return;
                }
            }

            Debug.LogError("Internal error.");
        }

        private void OnAssetBundleCached(string bundleName) {
            FragmentInfo fragment;
            // Names outside this map are ignored, and fragments already marked cached need
            // nothing.
            if (bundleNameToFragment.TryGetValue(bundleName, out fragment)) {
                if (fragment.isCached) return;

                // A wanted fragment goes to the loader and stays unmarked, so OnFragmentLoaded
                // raises onFragmentCached once it arrives; an unwanted one is marked cached at
                // once.
                if (fragment.shouldBeLoaded) {
                    StartAsyncLoading();
                } else {
                    fragment.isCached = true;
                    if (onFragmentCached != null) { onFragmentCached(fragment.index); }
                }
            }
        }

        private void OnDragStarted() {
            // Repeated start events are ignored.
            if (isDragStarted) { return; }
            isDragStarted = true;
        }

        private void OnDragFinished() {
            StopDrag();
        }

        private void OnMomentumMove() {
            // Momentum counts only while the view may move; the next LateUpdate consumes the flag.
            if (scrollView.IsMovementEnabled) {
                shouldStoreScrollPosition = true;
            }
        }

        private void StopDrag() {
            if (!isDragStarted) { return; }
            isDragStarted = false;
        }

        private void NotifyAsyncLoadingBegin() {
            // Loading ends drag tracking and any pending store, so LateUpdate stops refreshing
            // from the camera; then the view is clamped to the current bounds.
            StopDrag();
            shouldStoreScrollPosition = false;
            RestrictToBounds();
            DataUtils.SafeCall(onAsyncLoadingBegin);
        }

        private void NotifyAsyncLoadingEnd() {
            DataUtils.SafeCall(onAsyncLoadingEnd);
        }

        private void UpdateBounds() {
        }

        private void StoreScrollPosition() {
            // Stores the camera centre in map-local space, the same space MoveToBackgroundPosition
            // takes.
            cameraCenterInBackgroundSpace = GetCameraLookAt();
        }

        private void InternalMoveToBackgroundPosition(Vector2 position) {
            // Note: clamping will be performed after any movement.
            Vector2 newOffset = CalculateScrollOffsetForBackgroundPosition(position);
            // Axes the scroll view cannot move along are zeroed. A SpringPanel on the scroll view
            // is disabled, so its spring does not keep pulling the view after the jump.
            bool xMove = scrollView.CanMoveHorizontallyIfMovementEnabled;
            bool yMove = scrollView.CanMoveVerticallyIfMovementEnabled;
            if (!xMove) { newOffset.x = 0; }
            if (!yMove) { newOffset.y = 0; }
            var springPanel = scrollView.GetComponent<SpringPanel>();
            if (springPanel != null) {
                springPanel.enabled = false;
            }
            scrollView.MoveRelative(newOffset);
        }

        private void CheckAndNotifyVisibleAreaChange() {
            if (scrollView == null) { return; }
            UIPanel panel = scrollView.panel;
            if (panel == null) { return; }
            Vector3 position = panel.transform.position;
            Vector4 clipRegion = panel.finalClipRegion;
            // Unity's vector == is an approximate comparison, so tiny drifts do not raise the
            // event.
            if (lastVisibleAreaWorldPosition == position && lastVisibleAreaClipRegion == clipRegion) { return; }
            lastVisibleAreaWorldPosition = position;
            lastVisibleAreaClipRegion = clipRegion;

            if (onVisibleFragmentChanged != null) { onVisibleFragmentChanged(); }
        }

        /// <summary>
        /// Throw exception if component is disabled.
        /// Note: intended for debug version of application only.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR"), System.Diagnostics.Conditional("DEBUG")]
        [System.Diagnostics.DebuggerHidden, System.Diagnostics.DebuggerStepThrough]
        private void MethodAvailableOnlyWhenObjectIsActiveAndEnabled() {
            // The Conditional attributes strip calls to this method from builds that define
            // neither UNITY_EDITOR nor DEBUG.
            if (!isActiveAndEnabled) {
                throw new System.InvalidOperationException(
                    "This method can be used only when component is active and enabled.");
            }
        }

        private void RecalculateScrollViewBounds() {
            // NGUI measures the widgets under the map transform relative to the scroll view, and
            // InvalidateBounds makes the scroll view recompute its limits from the new
            // CustomBounds. This is called after considerBounds flags change.
            scrollView.CustomBounds = NGUIMath.CalculateRelativeWidgetBounds(scrollView.transform, myTransform);
            scrollView.InvalidateBounds();
        }

        private static int ClampFragmentIndex(int index) {
            // 0..28 is the range of the 29 fragments created in GenerateContainers.
            return MathUtils.Clamp(index, 0, 28);
        }

        private static bool FragmentShouldBeLoaded(AssetBundleManagerWithDependencies bundleManager, FragmentInfo info) {
            // A fragment qualifies when it is wanted, not yet loaded (and not failed in this run),
            // and cached, either by the recorded flag or by asking the bundle manager now.
            return info.shouldBeLoaded && !info.isLoaded && 
                   (info.isCached || bundleManager.IsAssetBundleCached(info.bundleName));
        }
        #endregion Other private methods.

        #region Editor code.

        /// <summary>
        /// Also reachable from the inspector context menu, and with ExecuteInEditMode it can resize
        /// the map widget in the editor.
        /// </summary>
        [ContextMenu("Update bounds")]
        private void UpdateMapBounds() {
            UIWidget widget = GetComponent<UIWidget>();
            if (widget == null) {
                Debug.LogError("Missing UIWidget component. Can't update bounds.");
                return;
            }

            int fragmentsCount = 29;
            // Example: horizontal 2048×1536 fragments with additionalFragmentSize 200 give 2048 ×
            // 29 + 200 = 59592 by 1536.
            Vector2 fullMapSize = horizontal ? new Vector2(fragmentWidth * fragmentsCount, fragmentHeight) :
                                               new Vector2(fragmentWidth, fragmentHeight * fragmentsCount);
            if (additionalFragmentSize > 0) {
                if (horizontal) {
                    fullMapSize.x += additionalFragmentSize;
                } else {
                    fullMapSize.y += additionalFragmentSize;
                }
            }

            widget.width = Mathf.RoundToInt(fullMapSize.x);
            widget.height = Mathf.RoundToInt(fullMapSize.y);

            // Keeps an auto-sized collider matching the new widget size.
            if (widget.autoResizeBoxCollider) { widget.ResizeCollider(); }
        }

        #endregion Editor code.
    }
}
