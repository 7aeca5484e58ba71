/*
 * Drives a native web view on Android and iOS through the INativeHook interface, and also provides
 * an in-editor hook that only tracks visibility and reports every load as finished.
 * AbstractNativeHook holds the callbacks, the visible flag and the native view id. Once a platform
 * hook has created its view, it registers with WebViewNativeMessenger so that JSON messages for
 * that id come back as OnUrlLoaded, OnUrlLoadFailed or OnUrlFiltered calls. The Android hook
 * forwards each call by name to one Java connector object shared by all instances, and the iOS
 * hook calls functions linked into the app. Until Initialize succeeds, a platform hook skips every
 * call that uses the view, and most of them log an error. Destroy unregisters the view and makes
 * Initialize necessary again.
 */
namespace Quaravel.Utilities.WebViews
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    using Quaravel.Utilities;
    using Quaravel.JSON;
    using System.IO;

    using Object = UnityEngine.Object;

    using Debug = UnityEngine.Debug; 

    /// <summary>
    /// Shared base for native web views. It holds the callbacks and the view id, and it turns JSON
    /// messages from the native side into OnUrlLoaded, OnUrlLoadFailed and OnUrlFiltered calls.
    /// </summary>
    internal abstract class AbstractNativeHook : INativeHook {
        #region INativeHook External API
        /// <summary>
        /// Each of these three is invoked only when assigned. With a null callback, the matching
        /// native message is parsed and then dropped.
        /// </summary>
        public Action<string> OnUrlLoaded { get; set; }
        public Action<string> OnUrlLoadFailed { get; set; }
        public Action<string> OnUrlFiltered { get; set; }

        /// <summary>
        /// Reflects the last successful Show or Hide made by a subclass, not a state reported back
        /// by the native view. It keeps its value after Destroy.
        /// </summary>
        public bool IsVisible {
            get {
                return _isVisible;
            }
            protected set {
                _isVisible = value;
            }
        }

        public abstract void LoadUrl(string pUrl);
        public abstract void LoadUrl(string pUrl, bool pSkipFilter);
        public abstract void Show();
        public abstract void Hide();
        public abstract void SetInsets(float pTopPercentage, float pLeftPercentage, float pBottomPercentage, float pRightPercentage);
        public abstract void Destroy();
        public abstract void OpenURLInBrowser(string pUrl);

        /// <summary>
        /// The Android and iOS hooks create the native view, set ViewID and register for messages
        /// here, and they return false when messaging setup fails.
        /// </summary>
        public abstract bool Initialize();
        public abstract void SetFilter(bool pEnabled);
        public abstract void ClearFilter();
        public abstract void AddSchemeFilter(string pSchemeToAllow);
        public abstract void RemoveSchemeFilter(string pScheme);
        public abstract void AddHostFilter(string pHostToAllow, bool pAllowFragments);
        public abstract void RemoveHostFilter(string pHost);
        #endregion

        #region Protected Members
        /// <summary>
        /// Set by each platform Initialize from the native create call and passed as the first
        /// argument to every native view call. It is never reset, so after Destroy it still holds
        /// the old id.
        /// </summary>
        protected int ViewID {
            get {
                return _viewID;
            }
            set {
                _viewID = value;
            }
        }

        /// <summary>
        /// Messages for this view are routed by ViewID, so ViewID has to be assigned before this is
        /// called.
        /// </summary>
        protected void RegisterNativeEvents() {
            WebViewNativeMessenger.Register(ViewID, OnWebViewMessageRecieved);
        }

        /// <summary>
        /// Passes the same ViewID and handler that RegisterNativeEvents used, so it has to run
        /// before ViewID changes. Both platform Destroy methods call it right after destroying the
        /// native view.
        /// </summary>
        protected void UnregisterNativeEvents() {
            WebViewNativeMessenger.Unregister(ViewID, OnWebViewMessageRecieved);
        }

        #region Event Handling
        /// <summary>
        /// Enum.Parse throws on a type name that is not a member of WebViewNativeMessageType, so
        /// the default branch only sees members that have no case here. Each case reads its own
        /// key, "url" or "error".
        /// </summary>
        protected void OnWebViewMessageRecieved(string pJsonData) {
            var message = JValue.Parse(pJsonData);

            if (message.ContainsKey("type")) {
                // Enum.Parse is case-sensitive here, so the "type" string must spell a member name
                // exactly, for example "onUrlLoaded". The spelling "OnUrlLoaded" would throw an
                // ArgumentException out of this handler.
                var messageType = (WebViewNativeMessageType)Enum.Parse(typeof(WebViewNativeMessageType), message["type"].StringValue);
                switch (messageType) {
                case WebViewNativeMessageType.onUrlLoaded:
                    if (OnUrlLoaded != null) {
                        OnUrlLoaded(message["url"].StringValue);
                    }
                    break;

                case WebViewNativeMessageType.onUrlLoadFailed:
                    if (OnUrlLoadFailed != null) {
                        // A failed load passes the "error" value rather than the URL, so
                        // OnUrlLoadFailed receives the native error text.
                        OnUrlLoadFailed(message["error"].StringValue);
                    }
                    break;
                case WebViewNativeMessageType.onUrlFiltered:
                    if (OnUrlFiltered != null) {
                        OnUrlFiltered(message["url"].StringValue);
                    }
                    break;
                default:
                    Debug.LogError("Message type is not known to AbstractNativeHook:" + messageType);
                    break;
                }
            } else {
                Debug.LogError("WebView Message for viewId:" + ViewID + " does not contain a type! data:" + pJsonData);
            }
        }
        #endregion

        #endregion

        #region Private Members

        private bool _isVisible = false;
        /// <summary>
        /// Holds -99 until the native side assigns an id.
        /// </summary>
        private int _viewID = -99;

        #endregion
    }

    internal class AndroidNativeHook : AbstractNativeHook {
        // Android Plugin Configuration
        private static object _connector;
        /// <summary>
        /// Created on the first jar:file load and destroyed along with its GameObject in Destroy.
        /// </summary>
        private Coroutiner _coroutiner;
        /// <summary>
        /// Set by Initialize when messaging starts and cleared by Destroy. Every Android call that
        /// uses the view checks it first.
        /// </summary>
        private bool _initialized;

        #region Life Cycle
        public AndroidNativeHook() {
        }

        /// <summary>
        /// Messaging is initialized only once, but each successful call creates a new native view
        /// and replaces ViewID. Calling this twice without Destroy leaves the first view registered
        /// under its old id.
        /// </summary>
        public override bool Initialize() {
            if (!_initialized) {
                _initialized = AndroidInitUnityMessaging();
            }

            if (_initialized) {
                ViewID = this.AndroidCreateWebView();
                RegisterNativeEvents();
            }

            return _initialized;
        }

        public override void SetInsets(float pTopPercentage, float pLeftPercentage, float pBottomPercentage, float pRightPercentage) {
            if (_initialized) {
                AndroidSetInsets(pTopPercentage, pLeftPercentage, pBottomPercentage, pRightPercentage);
            } else {
                Debug.LogError("Cannot set insets, UnityMessaging for WebView is not initialized");
            }
        }

        public override void LoadUrl(string pUrl) {
            if (_initialized) {

                var url = pUrl;
                // ToLower makes the scheme check ignore case. A null or empty URL skips the check
                // and goes straight to the native call.
                if(!string.IsNullOrEmpty(url) && url.ToLower().StartsWith("jar:file")) {
                    // The load happens later, after the copy finishes. A plain URL passed to
                    // LoadUrl in the meantime is therefore sent to the view ahead of this one.
                    UnpackUrlResource(url, (string newPath) => { AndroidLoadUrl(newPath); });
                }
                else {
                    AndroidLoadUrl(url);
                }


            } else {
                Debug.LogError("Cannot load URL, UnityMessaging for WebView is not initialized");
            }
        }
        public override void Show() {
            if (_initialized) {
                AndroidShowWebView();
                // IsVisible changes only after the native call, and only on the initialized path.
                IsVisible = true;
            } else {
                Debug.LogError("Cannot show WebView, UnityMessaging for WebView is not initialized");
            }
        }

        public override void Hide() {
            if (_initialized) {
                AndroidHideWebView();
                IsVisible = false;
            } else {
                Debug.LogError("Cannot hide WebView! UnityMessaging for WebView is not initialized!");
            }
        }

        public override void Destroy() {
            if (_initialized) {
                // The native view is destroyed first, while ViewID still names it, and then the
                // message handler for that id is removed.
                AndroidDestroyWebView();
                UnregisterNativeEvents();

                // Clearing this makes every later call log an error until Initialize runs again.
                _initialized = false;

                // The coroutine host exists only if a jar:file URL was loaded.
                if (_coroutiner != null) {
                    // The field is not cleared. Unity's overloaded null check treats the destroyed
                    // component as null once destruction completes, so a later jar:file load
                    // creates a new host.
                    UnityEngine.Object.Destroy(_coroutiner.gameObject);
                }
            } else {
                Debug.LogError("Cannot destroy web view, UnityMessaging for WebView is not initialized!");
            }
        }

        private void UnpackUrlResource(string pResourceUrl, Action<string> onUnpackDone) {
            // The cache file is named from the last path segment only, so two resources with the
            // same file name share one cache file.
            string destination = UnityEngine.Application.temporaryCachePath + "/" + Path.GetFileName(pResourceUrl);

            // One host GameObject runs every unpack for this hook and is created on demand.
            if (_coroutiner == null) {
                var obj = new UnityEngine.GameObject("(WebViews) Coroutiner");
                _coroutiner = obj.AddComponent<Coroutiner>();
            }

            _coroutiner.InitiateCoroutine(UnpackResource(pResourceUrl, destination, () => {
                if (onUnpackDone != null) {
                    onUnpackDone("file://" + destination);
                }
            }));
        }

        private IEnumerator UnpackResource(string pResourceUrl, string pDestinationResourcePath, Action onUnpackDone) {
            // UnityEngine.WWW can read jar:file URLs. Yielding it suspends the coroutine until the
            // whole download has finished.
            UnityEngine.WWW unpackerWWW = new UnityEngine.WWW(pResourceUrl);
            yield return unpackerWWW;

            // On an error nothing is written, but the callback below still runs. The view is then
            // pointed at whatever file already sits at the destination: an earlier copy, or
            // nothing.
            if(!string.IsNullOrEmpty(unpackerWWW.error)) {
                UnityEngine.Debug.Log("Error unpacking " + pResourceUrl);
            }
            else {
                // The cached file is rewritten on every unpack so it matches the current resource.
                File.WriteAllBytes(pDestinationResourcePath, unpackerWWW.bytes);
            }

            if(onUnpackDone != null) {
                onUnpackDone();
            }

        }

        /// <summary>
        /// Application.OpenURL hands the URL to the system, so this works without Initialize and
        /// without a view.
        /// </summary>
        public override void OpenURLInBrowser(string pUrl) {
            UnityEngine.Application.OpenURL(pUrl);
        }

        /// <summary>
        /// Delegates to the one-argument overload, so jar:file unpacking applies here too. The
        /// Android loadUrl call is given only ViewID and the URL.
        /// </summary>
        public override void LoadUrl(string pUrl, bool pSkipFilter) {
            LoadUrl(pUrl);
        }

        public override void SetFilter(bool pEnabled) {
            if (_initialized) {
                AndroidSetFilter(pEnabled);
            } else {
                Debug.LogError("Cannot set filter enabled/disabled in web view! Web view is not initialized!");
            }
        }

        public override void ClearFilter() {
            if (_initialized) {
                AndroidClearFilter();
            } else {
                Debug.LogError("Cannot clear filter in web view! Web view is not initialized!");
            }
        }

        public override void AddSchemeFilter(string pSchemeToAllow) {
            if (_initialized) {
                AndroidSchemeFilter(pSchemeToAllow);
            } else {
                Debug.LogError("Cannot add scheme filter in web view! Web view is not initialized!");
            }
        }

        public override void RemoveSchemeFilter(string pScheme) {
            if (_initialized) {
                AndroidRemoveSchemeFilter(pScheme);
            } else {
                Debug.LogError("Cannot remove scheme filter in web view! Web view is not initialized!");
            }
        }

        public override void AddHostFilter(string pHostToAllow, bool pAllowFragments) {
            if (_initialized) {
                AndroidAddHostFilter(pHostToAllow, pAllowFragments);
            } else {
                Debug.LogError("Cannot add host filter in web view! Web view is not initialized!");
            }
        }

        public override void RemoveHostFilter(string pHost) {
            if (_initialized) {
                AndroidRemoveHostFilter(pHost);
            } else {
                Debug.LogError("Cannot remove host filter in web view! Web view is not initialized!");
            }
        }
        #endregion

        #region WebView API
        private bool AndroidInitUnityMessaging() {
            // The native side uses this GameObject name and method name to send messages back, and
            // WebViewNativeMessenger forwards them.
            return AndroidReflection.CallStatic<bool>(GetConnector(), "initializeUnityMessaging", new object[] { WebViewNativeMessenger.GameObjectName, WebViewNativeMessenger.CommunicationMethodName });
        }

        /// <summary>
        /// Returns the native id of the newly created view, which Initialize stores in ViewID.
        /// </summary>
        private int AndroidCreateWebView() {
            return AndroidReflection.CallStatic<int>(GetConnector(), "createWebViewHandle", new object[0]);
        }

        private void AndroidShowWebView() {
            AndroidReflection.CallStatic(GetConnector(), "showWebView", new object[] { ViewID });
        }

        private void AndroidHideWebView() {
            AndroidReflection.CallStatic(GetConnector(), "hideWebView", new object[] { ViewID });
        }

        private void AndroidDestroyWebView() {
            AndroidReflection.CallStatic(GetConnector(), "destroyWebView", new object[] { ViewID });
        }

        private void AndroidLoadUrl(string pUrl) {
            AndroidReflection.CallStatic(GetConnector(), "loadUrl", new object[] { ViewID, pUrl });
        }

        /// <summary>
        /// The values are sent in top, left, bottom, right order after ViewID, the same order the
        /// public SetInsets takes.
        /// </summary>
        private void AndroidSetInsets(float pTopPercentage, float pLeftPercentage, float pBottomPercentag, float pRightPercentage) {
            AndroidReflection.CallStatic(GetConnector(), "setInsets", new object[] { ViewID, pTopPercentage, pLeftPercentage, pBottomPercentag, pRightPercentage });
        }

        private void AndroidClearFilter() {
            AndroidReflection.CallStatic(GetConnector(), "clearFilter", new object[] { ViewID });
        }

        private void AndroidSetFilter(bool pEnabled) {
            AndroidReflection.CallStatic(GetConnector(), "setFilter", new object[] { ViewID, pEnabled });
        }

        private void AndroidSchemeFilter(string pSchemeToAllow) {
            AndroidReflection.CallStatic(GetConnector(), "addSchemeFilter", new object[] { ViewID, pSchemeToAllow });
        }

        private void AndroidRemoveSchemeFilter(string pScheme) {
            AndroidReflection.CallStatic(GetConnector(), "removeSchemeFilter", new object[] { ViewID, pScheme });
        }

        private void AndroidAddHostFilter(string pHostToAllow, bool pAllowFragments) {
            AndroidReflection.CallStatic(GetConnector(), "addHostFilter", new object[] { ViewID, pHostToAllow, pAllowFragments });
        }

        private void AndroidRemoveHostFilter(string pHost) {
            AndroidReflection.CallStatic(GetConnector(), "removeHostFilter", new object[] { ViewID, pHost });
        }

        #endregion
        /// <summary>
        /// Created lazily, only on the Android platform. Elsewhere it returns null.
        /// </summary>
        private static object GetConnector() {
            if (_connector == null && UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android) {
                _connector = AndroidReflection.GetAndroidInstance("com.quaravel.gamingutilities.webview.UnityMessenger");
            }
            return _connector;
        }
    }

    /// <summary>
    /// Lets web view code run in the editor with no native view. Initialize always succeeds, Show
    /// and Hide only flip the flag, and the filter, inset, browser and Destroy calls do nothing.
    /// </summary>
    internal class EditorNativeHook : INativeHook {
        #region Constructor
        public EditorNativeHook(){
        }
        #endregion

        #region INativeHook Members
        /// <summary>
        /// Has no setter. Only Show and Hide change it, and neither checks Initialize.
        /// </summary>
        public bool IsVisible {
            get {
                return _isVisible;
            }
        }

        public Action<string> OnUrlLoaded { get; set; }
        public Action<string> OnUrlLoadFailed { get; set; }
        public Action<string> OnUrlFiltered { get; set; }

        public void Destroy() {
        }

        public void Hide() {
            _isVisible = false;
        }

        public bool Initialize() {
            return true;
        }

        public void SetInsets(float pTopPercentage, float pLeftPercentage, float pBottomPercentage, float pRightPercentage) {
        }

        public void LoadUrl(string pUrl) {
            LoadUrl(pUrl, false);
        }

        /// <summary>
        /// Reports success synchronously, before LoadUrl returns, whatever pSkipFilter is. No
        /// member of this class ever invokes OnUrlLoadFailed or OnUrlFiltered.
        /// </summary>
        public void LoadUrl(string pUrl, bool pSkipFilter) {
            if (OnUrlLoaded != null) {
                OnUrlLoaded(pUrl);
            }
        }

        public void Show() {
            _isVisible = true;
        }

        public void OpenURLInBrowser(string pUrl) {
        }

        public void SetFilter(bool pEnabled) {
            return;
        }

        public void ClearFilter() {
            return;
        }

        public void AddSchemeFilter(string pSchemeToAllow) {
            return;
        }

        public void RemoveSchemeFilter(string pScheme) {
            return;
        }

        public void AddHostFilter(string pHostToAllow, bool pAllowFragments) {
            return;
        }

        public void RemoveHostFilter(string pHost) {
            return;
        }

        #endregion

        private bool _isVisible = false;
    }

    /// <summary>
    /// Calls functions linked into the app through "__Internal". All of them except messaging
    /// setup, view creation and the browser call take the ViewID of the view they act on.
    /// </summary>
    internal class IOSNativeHook : AbstractNativeHook {
        #region iOS Plugin
        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern bool gu_initializeUnityMessaging(string gameObjectName, string methodName);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern int gu_createWebView();

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void gu_loadUrlInWebView(int viewId, string urlToLoad, bool skipFilter);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void gu_showWebView(int viewId);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void gu_hideWebView(int viewId);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void gu_destroyWebView(int viewId);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        public static extern void gu_setInsetsOnWebView(int viewId, float topInsetPercentage, float leftInsetPercentage, float bottomInsetPercentage, float rightInsetPercentage);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        public static extern void gu_openUrlInBrowser(string url);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        public static extern void gu_setFilterOnWebView(int viewId, bool enabled);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        public static extern void gu_clearFilterOnWebView(int viewId);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        public static extern void gu_addFilterSchemeInWebView(int viewId, string scheme);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        public static extern void gu_removeFilterSchemeFromWebView(int viewId, string scheme);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        public static extern void gu_addFilterHostInWebView(int viewId, string host, bool allowFragments);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        public static extern void gu_removeFilterHostFromWebView(int viewId, string host);


        #endregion

        #region Constructor/Destructor
        public IOSNativeHook() {
        }
        #endregion

        #region INativeHook Members

        /// <summary>
        /// Unlike the other view calls, this does nothing and logs nothing when the hook is not
        /// initialized. ViewID keeps the destroyed id.
        /// </summary>
        public override void Destroy() {
            if (_initialized) {
                gu_destroyWebView(ViewID);
                UnregisterNativeEvents();
                _initialized = false;
            }
        }

        public override void Hide() {
            if (_initialized) {
                gu_hideWebView(ViewID);
                IsVisible = false;
            } else {
                UnityEngine.Debug.LogError("Cannot show web view! WebView is not initialized!");
            }
        }

        public override bool Initialize() {
            if (!_initialized) {
                // The view is created before messaging is set up. Both happen only on the first
                // successful Initialize, so later calls reuse the same ViewID.
                ViewID = gu_createWebView();
                // If this returns false, the view created above is kept but _initialized stays
                // false. The next Initialize then creates another view and overwrites ViewID.
                _initialized = gu_initializeUnityMessaging(WebViewNativeMessenger.GameObjectName, WebViewNativeMessenger.CommunicationMethodName);

                if (_initialized) {
                    RegisterNativeEvents();
                }
            }

            return _initialized;
        }

        public override void LoadUrl(string pUrl) {
            // iOS passes the skip-filter flag to the native side. The single-argument overload
            // applies the filter.
            LoadUrl(pUrl, false);
        }

        public override void LoadUrl(string pUrl, bool pSkipFilter) {
            if (_initialized) {
                gu_loadUrlInWebView(ViewID, pUrl, pSkipFilter);
            } else {
                UnityEngine.Debug.LogError("Cannot load url! WebView is not initialized!");
            }
        }

        public override void Show() {
            if (_initialized) {
                gu_showWebView(ViewID);
                IsVisible = true;
            } else {
                UnityEngine.Debug.LogError("Cannot show web view! WebView is not initialized!");
            }
        }

        public override void SetInsets(float pTopPercentage, float pLeftPercentage, float pBottomPercentage, float pRightPercentage) {
            if (_initialized) {
                gu_setInsetsOnWebView(ViewID, pTopPercentage, pLeftPercentage, pBottomPercentage, pRightPercentage);
            } else {
                UnityEngine.Debug.LogError("Cannot set the insets for web view! WebView is not initialized!");
            }
        }

        public override void OpenURLInBrowser(string pUrl) {
            // This is the only call here that does not need Initialize, because it does not use a
            // view.
            if (!string.IsNullOrEmpty(pUrl)) {
                gu_openUrlInBrowser(pUrl);
            } else {
                UnityEngine.Debug.LogError("Cannot open url in browser. Url is null or empty!");
            }
        }

        public override void SetFilter(bool pEnabled) {
            if (_initialized) {
                gu_setFilterOnWebView(ViewID, pEnabled);
            } else {
                UnityEngine.Debug.LogError("Cannot set filter enabled/disabled in web view! Web view is not initialized!");
            }
        }

        public override void ClearFilter() {
            if (_initialized) {
                gu_clearFilterOnWebView(ViewID);
            } else {
                UnityEngine.Debug.LogError("Cannot clear filter in web view! Web view is not initialized!");
            }
        }

        public override void AddSchemeFilter(string pSchemeToAllow) {
            if (_initialized) {
                gu_addFilterSchemeInWebView(ViewID, pSchemeToAllow);
            } else {
                UnityEngine.Debug.LogError("Cannot add scheme filter in web view! Web view is not initialized!");
            }
        }

        public override void RemoveSchemeFilter(string pScheme) {
            if (_initialized) {
                gu_removeFilterSchemeFromWebView(ViewID, pScheme);
            } else {
                UnityEngine.Debug.LogError("Cannot remove scheme filter in web view! Web view is not initialized!");
            }
        }

        public override void AddHostFilter(string pHostToAllow, bool pAllowFragments) {
            if (_initialized) {
                gu_addFilterHostInWebView(ViewID, pHostToAllow, pAllowFragments);
            } else {
                UnityEngine.Debug.LogError("Cannot add host filter in web view! Web view is not initialized!");
            }
        }

        public override void RemoveHostFilter(string pHost) {
            if (_initialized) {
                gu_removeFilterHostFromWebView(ViewID, pHost);
            } else {
                UnityEngine.Debug.LogError("Cannot remove host filter in web view! Web view is not initialized!");
            }
        }

        #endregion
        #region Private iOS Plugin Members
        /// <summary>
        /// Set by Initialize and cleared by Destroy. It guards every call here that passes ViewID
        /// to the native side.
        /// </summary>
        private bool _initialized = false;
        #endregion
    }
}
