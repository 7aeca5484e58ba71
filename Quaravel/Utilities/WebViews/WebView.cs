using UnityEngine;
using System;

namespace Quaravel.Utilities.WebViews
{
    // Z-ordering in our use of a webView: A WebView should never be in front of
    // any part of Unity's UI (as it will be on top always), but might overlay
    // part of Unity's UI further down in the hierarchy. The most common use
    // case is a webview filling the whole screen, and part of Unity being
    // above the webview.
    public class WebView
    {
        /// <summary>
        /// Set only after the native hook's Initialize reports success, and cleared again by
        /// Destroy so the next public call initializes afresh.
        /// </summary>
        private bool _isInitialized;

        // Percent of the screen that is inset. 0 = no inset, 1 = entire screen
        // is inset.
        float _topInsetPercentage;
        /// <summary>
        /// All four insets are kept in the range 0 to 1 by SetInsets, so ForceUpdateInsets can
        /// resend them after a rotation without checking them again.
        /// </summary>
        float _leftInsetPercentage;
        float _bottomInsetPercentage;
        float _rightInsetPercentage;

        /// <summary>
        /// Created lazily by NativeHook; a hook assigned before first use replaces the platform
        /// default.
        /// </summary>
        private INativeHook _nativeHook;
        
        /// <summary>
        /// Constructor: Creates a webview object that can be used to display web pages.
        /// Free resources by calling .Destroy() when no longer needed.
        /// </summary>
        public WebView()
        {
        }

        #region Properties
        /// <summary>
        /// Callback executed when a URL is loaded. The URL is passed in as a
        /// parameter.
        /// </summary>
        public Action<string> OnUrlLoaded
        {
            get { return NativeHook.OnUrlLoaded; }
            set { NativeHook.OnUrlLoaded = value; }
        }

        /// <summary>
        /// Callback executed when a URL fails to load. The URL is passed in as a
        /// parameter.
        /// </summary>
        public Action<string> OnUrlLoadFailed
        {
            get { return NativeHook.OnUrlLoadFailed; }
            set { NativeHook.OnUrlLoadFailed = value; }
        }

        /// <summary>
        /// Returns whether or not the URL was filtered. It works both ways, so
        /// when a URL is allowed through the filter, this callback is executed
        /// (with the URL as a parameter). When a URL is not allowed through the
        /// filter, this callback is also executed (again, with the filtered URL
        /// as a parameter).
        /// </summary>
        public Action<string> OnUrlFiltered
        {
            get { return NativeHook.OnUrlFiltered; }
            set { NativeHook.OnUrlFiltered = value; }
        }

        /// <summary>
        /// Check if the webview is currently visible.
        /// </summary>
        public bool IsVisible { get { return NativeHook.IsVisible; } }

        #endregion

        /// <summary>
        /// Get the appropriate hook for the native functionality. This creates a default hook the first
        /// time this method is called. Use this to override the default hook.
        /// </summary>
        internal INativeHook NativeHook
        {
            get 
            {
                // The hook is chosen once, on first access. Any platform other than Android or
                // iOS, including the editor, gets the editor hook.
                if (_nativeHook == null)
                {
                    switch (Application.platform)
                    {
                        case RuntimePlatform.Android:
                            _nativeHook = new AndroidNativeHook();
                            break;

                        case RuntimePlatform.IPhonePlayer:
                            _nativeHook = new IOSNativeHook();
                            break;

                        default:
                            _nativeHook = new EditorNativeHook();
                            break;
                    }
                }

                return _nativeHook;
            }
            set
            {
                // Assigning a hook does not reset _isInitialized, so a replacement set after
                // initialization is never initialized by this class.
                _nativeHook = value;
            }
        }

        /// <summary>
        /// Check if the webview is initialized or not.
        /// </summary>
        internal bool IsInitialized { get { return _isInitialized; } }

        #region Public Methods

        /// <summary>
        /// Re-initialize webview.
        /// </summary>
        private bool Initialize()
        {
            // Initialization is retried on every call while it keeps failing; each failure logs an
            // error and the caller's action is skipped.
            if (!IsInitialized)
            {
                if (NativeHook.Initialize())
                {
                    _isInitialized = true;
                }
                else
                {
                    Debug.LogError("Failed to initialize WebView! Cannot proceed with the following action.");
                }
            }

            return IsInitialized;
        }

        /// <summary>
        /// Clear any internal state so the webview can be initialized again.
        /// </summary>
        private void Clear()
        {
            _isInitialized = false;
        }

        /// <summary>
        /// Shows webview with existing URL (if loaded).
        /// </summary>
        public void Show()
        {
            // Every public action first initializes the webview and quietly does nothing if that
            // fails, so callers never have to call Initialize themselves.
            if(!IsInitialized && !Initialize())
            {
                return;
            }

            // Show is passed to the native hook only when the view is not already visible, so
            // calling it twice has the same effect as calling it once.
            if (!NativeHook.IsVisible)
            {
                NativeHook.Show();
            }
        }

        /// <summary>
        /// Hide webview.
        /// </summary>
        public void Hide()
        {
            // Hide never triggers initialization, so hiding a webview that was never shown does
            // nothing.
            if (IsInitialized && NativeHook.IsVisible)
            {
                NativeHook.Hide();
            }
        }

        /// <summary>
        /// Opens a URL in the system browser.
        /// </summary>
        /// <param name="pUrl">The being loaded.</param>
        public void OpenInBrowser(string pUrl)
        {
            if(!IsInitialized && !Initialize())
            {
                return;
            }

            NativeHook.OpenURLInBrowser(pUrl);
        }

        /// <summary>
        /// Passes a URL to the webview to render.
        /// </summary>
        /// <param name="pUrl">The being loaded.</param>
        public void Load(string pURL)
        {
            Load(pURL, false);
        }

        /// <summary>
        /// Passes a URL to the webview to render. Pass true to pSkipFilter to
        /// avoid running the url/scheme/host filters on this URL.
        /// </summary>
        /// <param name="pUrl">The being loaded.</param>
        /// <param name="pSkipFilter">Whether or not to skip filters.</param>
        public void Load(string pURL, bool pSkipFilter)
        {
            if(!IsInitialized && !Initialize())
            {
                return;
            }

            NativeHook.LoadUrl(pURL, pSkipFilter);
        }


        /// <summary>
        /// Sets the size and position of the webview. All values are percentages
        /// of the total screen.
        /// </summary>
        /// <param name="top">Top position.</param>
        /// <param name="left">Left position.</param>
        /// <param name="bottom">Bottom position.</param>
        /// <param name="right">Right position.</param>
        public void SetInsets(float pTopPercentage, float pLeftPercentage, float pBottomPercentage, float pRightPercentage)
        {
            if (!IsInitialized && !Initialize())
            {
                return;
            }

            // Each inset is clamped to the range 0 to 1. For example, -0.2 becomes 0 and 1.5
            // becomes 1.
            float top = Mathf.Max(0.0f, pTopPercentage);
            _topInsetPercentage = Mathf.Min(1.0f, top);

            float left = Mathf.Max(0.0f, pLeftPercentage);
            _leftInsetPercentage = Mathf.Min(1.0f, left);
            
            float bottom = Mathf.Max(0.0f, pBottomPercentage);
            _bottomInsetPercentage = Mathf.Min(1.0f, bottom);
            
            float right = Mathf.Max(0.0f, pRightPercentage);
            _rightInsetPercentage = Mathf.Min(1.0f, right);

            // The clamped values are stored first so that later rotations can apply them again
            // through ForceUpdateInsets.
            ForceUpdateInsets();
        }

        /// <summary>
        /// Enables or disables filtering of url/host/scheme.
        /// </summary>
        /// <param name="pEnabled">If set to <c>true</c> enabled.</param>
        public void SetFilter(bool pEnabled)
        {
            if(!IsInitialized && !Initialize())
            {
                return;
            }

            NativeHook.SetFilter(pEnabled);
        }

        /// <summary>
        /// Removes all schemes and hosts from the list of allowed destinations.
        /// </summary>
        public void ClearFilter()
        {
            if(!IsInitialized && !Initialize())
            {
                return;
            }

            NativeHook.ClearFilter();
        }

        /// <summary>
        /// Adds a scheme to the list of allowed destinations.
        /// </summary>
        /// <param name="pSchemeToAllow">The scheme of the destination to allow.</param>
        public void AddSchemeFilter(string pSchemeToAllow)
        {
            if(!IsInitialized && !Initialize())
            {
                return;
            }

            NativeHook.AddSchemeFilter(pSchemeToAllow);
        }

        /// <summary>
        /// Removes a scheme from the list of allowed destinations.
        /// </summary>
        /// <param name="pScheme">The scheme to remove.</param>
        public void RemoveSchemeFilter(string pScheme)
        {
            if(!IsInitialized && !Initialize())
            {
                return;
            }

            NativeHook.RemoveSchemeFilter(pScheme);
        }

        /// <summary>
        /// Adds a host to the list of allowed destinations.
        /// </summary>
        /// <param name="pHostToAllow">The host to add</param>
        /// <param name="pAllowFragments">Whether or not to allow fragment destinations off the host URL. This allows further navigation off the pre-specified host.</param>
        public void AddHostFilter(string pHostToAllow, bool pAllowFragments)
        {
            if(!IsInitialized && !Initialize())
            {
                return;
            }

            NativeHook.AddHostFilter(pHostToAllow, pAllowFragments);
        }

        /// <summary>
        /// Removes a host from the list of allowed destinations.
        /// </summary>
        /// <param name="pHost">The host to remove from the list.</param>
        public void RemoveHostFilter(string pHost)
        {
            if(!IsInitialized && !Initialize())
            {
                return;
            }

            NativeHook.RemoveHostFilter(pHost);
        }

        /// <summary>
        /// Destroys the webview and frees native resources.
        /// </summary>
        public void Destroy()
        {
            // Destroy does nothing unless the webview is initialized. After it runs, the next call
            // to any other method initializes the webview again.
            if (IsInitialized)
            {
                NativeHook.Destroy();
                Clear();
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// CALL THIS IF YOU ARE DOING YOUR OWN ROTATION (into landscape or grade)! 
        /// Also acts on currently displayed webViews.
        /// </summary>
        public void ForceUpdateInsets()
        {
            if (!IsInitialized && !Initialize())
            {
                return;
            }

            // This sends the last stored insets, which are all 0 until SetInsets is called, so the
            // view then fills the whole screen.
            NativeHook.SetInsets(_topInsetPercentage, _leftInsetPercentage, _bottomInsetPercentage, _rightInsetPercentage);
        }

        #endregion
    }
}
