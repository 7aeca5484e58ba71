using UnityEngine;

namespace Quaravel.Utilities.WebViews
{
    /// <summary>
    /// MonoBehaviour wrapper of WebView.
    /// Add this script to any GameObject to show WebView window on the scene.
    /// </summary>
    public class WebViewWrapper : MonoBehaviour
    {
        private WebView _webView;
        /// <summary>
        /// Starts as null so that the first Update on Android always differs from the current
        /// orientation and applies the insets once.
        /// </summary>
        private ScreenOrientation? _previousOrientation = null;
        /// <summary>
        /// Records whether this wrapper hid the view, so on resume it only re-shows a view that was
        /// visible when the app paused.
        /// </summary>
        private bool _didHideOnApplicationPause = false;

        /// <summary>
        /// Creates the object if it does not exist, then returns it.
        /// </summary>
        /// <value>The web view.</value>
        public WebView WebView
        {
            get
            {
                // The WebView is created on first access but not initialized; initialization
                // happens on its first action.
                if(_webView == null)
                {
                    _webView = new WebView();
                }

                return _webView;
            }
        }

        /// <summary>
        /// De-init WebView, restore all values to default.
        /// </summary>
        private void OnDestroy()
        {
            if (_webView != null && _webView.IsInitialized)
            {
                _webView.Destroy();
            }
        }

        /// <summary>
        /// Re-applies the insets on Android whenever the screen orientation changes.
        /// </summary>
        private void Update()
        {
            // Android needs some extra help to make sure a WebView isn't clipped by the navbar
            // For that reason, we force the insets to be recalculated and the webView
            // re-laid out when the orientation changes
            if(Application.platform == RuntimePlatform.Android && _webView != null)
            {
                // The insets are sent again only on the frame where the orientation changes, not
                // every frame.
                if(Screen.orientation != _previousOrientation)
                {
                    _previousOrientation = Screen.orientation;
                    _webView.ForceUpdateInsets();
                }
            }
        }

        /// <summary>
        /// Hides and shows the webview if the app is paused. Any visible webview that exists when the
        /// app is paused is hidden and shown when the app is restored.
        /// </summary>
        /// <param name="pauseStatus">Whether the app is being paused.</param>
        private void OnApplicationPause(bool pauseStatus)
        {
            if (_webView == null)
            {
                return;
            }

            if (pauseStatus && _webView.IsVisible)
            {
                _webView.Hide();
                _didHideOnApplicationPause = true;
            }
            else if (_didHideOnApplicationPause)
            {
                _webView.Show();
                _didHideOnApplicationPause = false;
            }
        }
    }
}
