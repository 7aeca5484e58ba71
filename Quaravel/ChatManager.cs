/*
 * Manages in-game web views for group chat and group discovery, holding at most one view per
 * ChatViewType. The load methods check authorization and platform support, build a URL from the
 * host configuration, client id, access token and URL suffix, and load it into a view that
 * GetOrCreateWebViewOfType creates when needed. Insets are stored per type apart from the views,
 * so a view built later has them applied. A view whose native side has gone is dropped and rebuilt
 * on next use. Events raised by any view are passed on through GameSpecificEvent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Quaravel.Utilities;

namespace Quaravel
{
    public class ChatManager
    {
        /// <summary>
        /// Entries are added only in GetOrCreateWebViewOfType and removed only in
        /// DestroyAllViewsOfType.
        /// </summary>
        private Dictionary<ChatViewType, IChatView> _webViews = new Dictionary<ChatViewType, IChatView>();

        /// <summary>
        /// Kept apart from _webViews so the insets outlive a destroyed view and are applied again
        /// when GetOrCreateWebViewOfType builds a new one.
        /// </summary>
        private Dictionary<ChatViewType, ChatViewInsets> _webViewInsets = new Dictionary<ChatViewType, ChatViewInsets>();

        private Transform _webViewParent;

        private string _clientID;

        private string _urlSuffix;

        /// <summary>
        /// Passed to every ChatView this class builds.
        /// </summary>
        private string _gameSpecificScheme;

        private Connect _connectObject;

        /// <summary>
        /// Raised by OnGameSpecificEvent with the namespace, query action and query parameters
        /// reported by any view.
        /// </summary>
        public Action<string, string, Dictionary<string, string>> GameSpecificEvent;

        private HostConfiguration _hostConfiguration;

        internal ChatManager(HostConfiguration pHostConfiguration, string pClientId, string pUrlSuffix , Connect pConnectObject)
        {
            _hostConfiguration = pHostConfiguration;
            _clientID = pClientId;
            _urlSuffix = pUrlSuffix;
            _connectObject = pConnectObject;
            // Example: client id "123" with suffix "dev" gives "pal123dev"; a null or empty suffix
            // leaves "pal123".
            _gameSpecificScheme = string.Format("pal{0}", _clientID);

            if (!string.IsNullOrEmpty(_urlSuffix))
            {
                _gameSpecificScheme += _urlSuffix;
            }
        }

        /// <summary>
        /// True on iOS 7.1 or later, Android API level 19 or later, and the macOS and Windows
        /// editors. On iOS an empty version string gives false; for example "8.0" becomes 8.0,
        /// which passes. Any other platform gives false.
        /// </summary>
        public bool IsChatSupported
        {
            get
            {
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    string iOSVersion = SystemInformation.iOSVersion;

                    if (!string.IsNullOrEmpty(iOSVersion))
                    {
                        float version = Convert.ToSingle(iOSVersion);

                        if (version >= 7.1f)
                        {
                            return true;
                        }
                    }
                }
                else if (Application.platform == RuntimePlatform.Android)
                {
                    int apiLevel = SystemInformation.AndroidApiLevel;
                    
                    if (apiLevel >= 19)
                    {
                        return true;
                    }
                }
                else if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Creates one root GameObject that parents every view. Unity's == null is also true for a
        /// destroyed object, so the root is rebuilt if it was destroyed.
        /// </summary>
        private Transform WebViewParent
        {
            get
            {
                if(_webViewParent == null)
                {
                    GameObject gameObject = new GameObject("(Quaravel) WebViews");
                    _webViewParent = gameObject.transform;
                }

                return _webViewParent;
            }
        }

        /// <summary>
        /// Authorization is checked before support, so an unauthorized call returns Failed even on
        /// an unsupported platform. Both early exits return an already completed Async and create
        /// no view.
        /// </summary>
        public Async<ChatViewLoadStatus> LoadGroupChat(string pGroupId, bool pShowAdminActions)
        {
            if(_connectObject != null && _connectObject.IsAuthorized)
            {                
                if(!IsChatSupported)
                {
                    Debug.LogError("Cannot open group chat. OS version is not supported.  Current version - Android: " + SystemInformation.AndroidApiLevel + " iOS:" + SystemInformation.iOSVersion);
                    return Async<ChatViewLoadStatus>.MakePrecompleted(ChatViewLoadStatus.NotSupported);
                }

                // GroupChatPath is used as a format string: {0} receives the client id and {1} the
                // group id.
                string groupChatSubPath = string.Format(_hostConfiguration.PathConfiguration.GroupChatPath, _clientID, pGroupId);
                // The flag is passed negated, so showing admin actions sends false.
                string chatPathQueryParameters = _hostConfiguration.PathConfiguration.GenerateGroupChatQueryParameters(_connectObject.AccessToken.TokenString, !pShowAdminActions, _urlSuffix);
                // Produces "{scheme}://{host}/{sub path}?{query}". The "?" is added even when the
                // query string is empty.
                string chatFullPath = string.Format("{0}://{1}/{2}?{3}", _hostConfiguration.UriScheme, _hostConfiguration.ChatHost, groupChatSubPath, chatPathQueryParameters);

                if(Connect.EnableDebugLogging)
                {
                    Debug.Log("Loading Group Chat View. URL:" + chatFullPath);
                }

                // An existing GroupChat view is reused and loads the new URL.
                return GetOrCreateWebViewOfType(ChatViewType.GroupChat).LoadUrl(chatFullPath);
            }
            else
            {
                Debug.LogError("Cannot open a group chat view if user is not authorized!");
                return Async<ChatViewLoadStatus>.MakePrecompleted(ChatViewLoadStatus.Failed);
            }
        }

        /// <summary>
        /// Follows the same checks and URL layout as LoadGroupChat, but the path takes only the
        /// client id and the query has no admin flag.
        /// </summary>
        public Async<ChatViewLoadStatus> LoadGroupDiscovery()
        {
            if (_connectObject != null && _connectObject.IsAuthorized)
            {
                if (!IsChatSupported)
                {
                    Debug.LogError("Cannot open group discovery. OS version is not supported.  Current versions - Android: " + SystemInformation.AndroidApiLevel + " iOS:" + SystemInformation.iOSVersion);
                    return Async<ChatViewLoadStatus>.MakePrecompleted(ChatViewLoadStatus.NotSupported);
                }

                string discoverPathSubPath = string.Format(_hostConfiguration.PathConfiguration.DiscoverPagePath, _clientID);
                string discoverPathQueryParams = _hostConfiguration.PathConfiguration.GenerateDiscoverPageQueryParameters(_connectObject.AccessToken.TokenString, _urlSuffix);
                string discoverPathFullPath = string.Format("{0}://{1}/{2}?{3}", _hostConfiguration.UriScheme, _hostConfiguration.ChatHost, discoverPathSubPath, discoverPathQueryParams);

                if(Connect.EnableDebugLogging)
                {
                    Debug.Log("Loading Group Discovery View. URL:" + discoverPathFullPath);
                }
                
                return GetOrCreateWebViewOfType(ChatViewType.GroupDiscovery).LoadUrl(discoverPathFullPath);
            }
            else
            {
                Debug.LogError("Cannot open a discover page view if user is not authorized!");
                return Async<ChatViewLoadStatus>.MakePrecompleted(ChatViewLoadStatus.Failed);
            }
        }        

        /// <summary>
        /// Acts only on a view that already exists and never creates one. If its native view is
        /// gone, the entry is dropped, so the next load builds a fresh view.
        /// </summary>
        public void SetViewVisibilityOfType(ChatViewType pType, bool pSetVisible)
        {
            if (_webViews.ContainsKey(pType))
            {
                IChatView targetView = _webViews[pType];

                if (targetView.IsConnectedToNativeView)
                {
                    if (pSetVisible)
                    {
                        targetView.Show();
                    }
                    else
                    {
                        targetView.Hide();
                    }
                }
                else //The view was destroyed manually by the game - destroy our references too
                {
                    Debug.LogError("Chat view of type:" + pType.ToString() + " was destroyed outside of Connect SDK. Cannot set visibility. You need to load the view again");
                    DestroyAllViewsOfType(pType);
                }                
            }
            else
            {
                Debug.LogError("Cannot set visibility of chat view with type: " + pType.ToString() + ". View not loaded! Call load methods first");
            }
        }

        /// <summary>
        /// The insets are stored before the lookup, so a view created inside
        /// GetOrCreateWebViewOfType already receives them there. This call creates an empty view if
        /// none exists yet, without loading a URL.
        /// </summary>
        public void SetInsetsOfType(ChatViewType pType, ChatViewInsets pInsets)
        {
            if(_webViewInsets.ContainsKey(pType))
            {
                _webViewInsets[pType] = pInsets;
            }
            else
            {
                _webViewInsets.Add(pType, pInsets);
            }
            
            // Applies the insets to a view that already existed before this call.
            var target = GetOrCreateWebViewOfType(pType);
            target.SetInsets(pInsets);
        }

        /// <summary>
        /// Does nothing when no view of the type exists. The handler is removed so the destroyed
        /// view no longer forwards events, and the entry is removed so the next lookup builds a new
        /// view.
        /// </summary>
        public void DestroyAllViewsOfType(ChatViewType pType)
        {
            if (_webViews.ContainsKey(pType))
            {
                IChatView target = _webViews[pType];
                target.Destroy();
                target.GameSpecificEventLoaded -= OnGameSpecificEvent;                
                _webViews.Remove(pType);
            }
        }

        /// <summary>
        /// Returns the cached view while it is still connected to its native view. Otherwise it
        /// discards the entry and builds a ChatView under WebViewParent, applies any stored insets,
        /// subscribes to its events and registers it under pType.
        /// </summary>
        private IChatView GetOrCreateWebViewOfType(ChatViewType pType)
        {
            IChatView targetView = null;

            if(_webViews.ContainsKey(pType))
            {
                targetView = _webViews[pType];

                if(!targetView.IsConnectedToNativeView) //The view was destroyed manually by the game - destroy our references too
                {
                    DestroyAllViewsOfType(pType);
                    targetView = null;
                }
            }

            if(targetView == null)
            {
                targetView = new ChatView(WebViewParent, pType, _hostConfiguration.UriScheme, _hostConfiguration.PathConfiguration.AllowedIngameChatHosts, _gameSpecificScheme);

                if (_webViewInsets.ContainsKey(pType))
                {
                    targetView.SetInsets(_webViewInsets[pType]);
                }                
                                
                targetView.GameSpecificEventLoaded += OnGameSpecificEvent;
                _webViews.Add(pType, targetView);
            }

            return targetView;
        }

        private void OnGameSpecificEvent(string pNamespace, string pQueryAction, Dictionary<string, string> pQueryParameters)
        {
            // The check is needed because the game may not have attached a handler.
            if(GameSpecificEvent != null)
            {
                GameSpecificEvent(pNamespace, pQueryAction, pQueryParameters);
            }
        }
    }
}
