/*
 * Creates a GameObject holding a WebViewWrapper under the given parent, sets its scheme and host
 * filters, and turns the native view's loaded, failed and filtered callbacks into the result of
 * the pending LoadUrl call. LoadUrl stores one Async in _loadUrlAsync. Each callback takes the
 * field, clears it and then completes the Async it took, so a callback that arrives with no load
 * pending does nothing. URLs blocked by the filter go to the game callback, the mail client or the
 * external browser. Destroy hides the view, unsubscribes the handlers and removes the component.
 */
using System;
using System.Collections.Generic;
using Quaravel.Utilities;
using Quaravel.Utilities.WebViews;
using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// Wraps one native web view. Only one URL load is tracked at a time; each tracked load
    /// completes exactly once.
    /// </summary>
    internal class ChatView : IChatView
    {
        /// <summary>
        /// Null when no load is pending. LoadUrl sets it, and OnUrlLoaded, OnUrlLoadFailed and
        /// OnUrlFiltered take it and clear it.
        /// </summary>
        private Async<ChatViewLoadStatus> _loadUrlAsync;

        private Action<string, string, Dictionary<string, string>> _gameSpecificEventLoaded;

        private ChatViewType _type;

        private Transform _parent;

        private WebViewWrapper _wrapper;

        private string _gameSpecificScheme;

        /// <summary>
        /// Filters are added after CreateWebViewWrapper because they need _wrapper.WebView. An
        /// empty or null scheme adds no scheme filter, and a null host array adds no host filters,
        /// but filtering is still switched on.
        /// </summary>
        public ChatView(Transform pParent, ChatViewType pType, string pAllowedScheme, string[] pAllowedHosts, string pGameSpecificScheme)
        {
            _parent = pParent;
            _type = pType;
            _gameSpecificScheme = pGameSpecificScheme;

            CreateWebViewWrapper();

            if(!string.IsNullOrEmpty(pAllowedScheme))
            {
                _wrapper.WebView.AddSchemeFilter(pAllowedScheme);
            }

            if (pAllowedHosts != null)
            {
                for(int i = 0; i < pAllowedHosts.Length; i++)
                {
                    _wrapper.WebView.AddHostFilter(pAllowedHosts[i], pAllowFragments:true);
                }
            }

            // With filtering on, URLs outside the allowed scheme and hosts are not loaded and
            // arrive at OnUrlFiltered instead.
            _wrapper.WebView.SetFilter(true);
        }

        private WebViewWrapper WebViewWrapper
        {
            get { return _wrapper; }
        }

        public Action<string, string, Dictionary<string, string>> GameSpecificEventLoaded
        {
            get
            {
                return _gameSpecificEventLoaded;
            }
            set
            {
                _gameSpecificEventLoaded = value;
            }
        }

        public bool IsConnectedToNativeView
        {
            get
            {
                return _wrapper != null;
            }
        }

        private void CreateWebViewWrapper()
        {
            // The GameObject is named after the view type, so two views of the same type give two
            // GameObjects with the same name under the parent.
            GameObject gameObject = new GameObject(_type.ToString());
            gameObject.transform.SetParent(_parent);

            _wrapper = gameObject.AddComponent<WebViewWrapper>();
            // These subscriptions are removed in Destroy, and after that callbacks no longer reach
            // this instance.
            _wrapper.WebView.OnUrlLoaded += OnUrlLoaded;
            _wrapper.WebView.OnUrlLoadFailed += OnUrlLoadFailed;
            _wrapper.WebView.OnUrlFiltered += OnUrlFiltered;            
        }

        public Async<ChatViewLoadStatus> LoadUrl(string pUrl)
        {
            if(_loadUrlAsync != null)
            {
                //Force unresolved load url to fail
                var prevLoad = _loadUrlAsync;
                // Cleared before completing so callbacks from the old load cannot resolve the new
                // one.
                _loadUrlAsync = null;
                prevLoad.Complete(ChatViewLoadStatus.Failed);
            }

            _loadUrlAsync = new Async<ChatViewLoadStatus>();

            // Captured locally because Load may complete synchronously and clear the field before
            // return.
            var async = _loadUrlAsync;

            _wrapper.WebView.Load(pUrl);

            return async;
        }        

        /// <summary>
        /// The field is cleared before Complete runs. A LoadUrl called from a completion handler
        /// therefore stores its new Async, and that Async is not wiped out afterwards. A null value
        /// means a load that LoadUrl did not start, and it is ignored.
        /// </summary>
        private void OnUrlLoaded(string pUrl)
        {
            var tmp = _loadUrlAsync;
            _loadUrlAsync = null;

            if (tmp != null)
            {
                tmp.Complete(ChatViewLoadStatus.Success);
            }
        }

        /// <summary>
        /// The error text is not passed on, so callers only see the Failed status.
        /// </summary>
        private void OnUrlLoadFailed(string pError)
        {
            var tmp = _loadUrlAsync;
            _loadUrlAsync = null;

            if (tmp != null)
            {
                tmp.Complete(ChatViewLoadStatus.Failed);
            }
        }

        private void OnUrlFiltered(string pUrl)
        {
            if (!string.IsNullOrEmpty(pUrl))
            {
                // Game links are passed to the game, mailto links to the mail client, anything
                // else to the external browser.
                if (pUrl.ToLower().StartsWith(_gameSpecificScheme))
                {
                    if (Connect.EnableDebugLogging)
                    {
                        Debug.Log("Game specific event registered:" + pUrl);
                    }

                    // With no handler set, a game URL is only logged, and the pending load still
                    // ends as Failed below.
                    if (GameSpecificEventLoaded != null)
                    {
                        //Create Uri
                        Uri uriData = new Uri(pUrl);
                        string pNamespace = UriExtensions.ExtractNamespaceFromGameSpecificUri(uriData);
                        string pQueryAction = UriExtensions.ExtractQueryActionFromGameSpecificUri(uriData, pNamespace);
                        Dictionary<string, string> pQueryParameters = uriData.ExtractQueryParameters();

                        GameSpecificEventLoaded(pNamespace, pQueryAction, pQueryParameters);
                    }
                }
                else if (pUrl.ToLower().StartsWith("mailto:"))
                {
                    Debug.Log("Mailto link was clicked - will open in mail client:" + pUrl); 
                    // The mail client receives the text of the MailTo object, not the raw URL.
                    // This branch logs whether or not debug logging is enabled.
                    MailTo mailTo = new MailTo(pUrl);
                    MailUtility.OpenMailClientWithMailToLink(mailTo.ToString());
                }
                else if (_wrapper != null)
                {
                    if (Connect.EnableDebugLogging)
                    {
                        Debug.Log("Chat view url was filtered and will open in browser:" + pUrl);
                    }
                    _wrapper.WebView.OpenInBrowser(pUrl);
                }
                else
                {
                    Debug.LogError("WebViewWrapper is null! Cannot open filtered url in browser! url:" + pUrl);
                }
            }

            // Any filtered URL, including a game link, ends the pending load as Failed.
            var tmp = _loadUrlAsync;
            _loadUrlAsync = null;

            if (tmp != null)
            {
                tmp.Complete(ChatViewLoadStatus.Failed);
            }
        }

        /// <summary>
        /// Show and Hide use the wrapper without a null check.
        /// </summary>
        public void Show()
        {
            WebViewWrapper.WebView.Show();   
        }

        public void Hide()
        {
            WebViewWrapper.WebView.Hide();
        }

        /// <summary>
        /// Hiding before unsubscribing means no handler here runs for the hide. A load still
        /// pending is left uncompleted. Callbacks are unsubscribed, so they cannot complete it
        /// later either.
        /// </summary>
        public void Destroy()
        {
            if(WebViewWrapper != null)
            {
                if(WebViewWrapper.WebView.IsVisible)
                {
                    WebViewWrapper.WebView.Hide();
                }

                _wrapper.WebView.OnUrlLoaded -= OnUrlLoaded;
                _wrapper.WebView.OnUrlLoadFailed -= OnUrlLoadFailed;
                _wrapper.WebView.OnUrlFiltered -= OnUrlFiltered;

                // Only the component is destroyed; the GameObject created in CreateWebViewWrapper
                // remains under the parent.
                MonoBehaviour.Destroy(WebViewWrapper);
            }
        }

        /// <summary>
        /// ChatViewInsets fields are passed in top, left, bottom, right order, which the native
        /// call expects.
        /// </summary>
        public void SetInsets(ChatViewInsets pInsets)
        {
            WebViewWrapper.WebView.SetInsets(pInsets.TopInsetPercentage, pInsets.LeftInsetPercentage, pInsets.BottomInsetPercentage, pInsets.RightInsetPercentage);
        }
    }
}
