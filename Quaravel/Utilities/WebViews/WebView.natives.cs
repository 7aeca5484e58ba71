using UnityEngine;
using System;
using System.Collections.Generic;
using Quaravel.JSON;

namespace Quaravel.Utilities.WebViews
{
    /// <summary>
    /// MonoBehaviour that will be added to a GameObject to respond to native messages from the webview.
    /// This "Singleton" object will have Unregister called by the webviews in their destructor so we don't need
    /// to manage its life cycle more.
    /// </summary>
    internal class WebViewNativeMessenger : MonoBehaviour
    {
        /// <summary>
        /// Each webview id maps to one multicast delegate that holds every handler registered for
        /// that id.
        /// </summary>
        private Dictionary<int, Action<string>> eventHandlers = new Dictionary<int, Action<string>>();

        private static WebViewNativeMessenger _instance = null;
        private static WebViewNativeMessenger Instance
        {
            get
            {
                // The hidden GameObject is created on first use, so the first Register call or
                // GameObjectName read makes the messenger exist.
                if (_instance == null)
                {
                    GameObject gameObject = new GameObject("WebViewNativeMessenger");
                    _instance = gameObject.AddComponent<WebViewNativeMessenger>();
                    DontDestroyOnLoad(gameObject);
                }

                return _instance;
            }
        }

        /// <summary>
        /// Name of the game object, used when sending messages to the native layer
        /// </summary>
        public static string GameObjectName
        {
            get { return Instance.name; }
        }

        /// <summary>
        /// Name of the function to call on the GameObject from native code, used when sending messages to native layer
        /// </summary>
        public static string CommunicationMethodName
        {
            // Native code looks up this method by name, so this string has to stay identical to
            // the name of the handler method below.
            get { return "OnWebViewMessageRecieved"; }
        }

        /// <summary>
        /// Register a new webview / set of listeners for the webview id
        /// </summary>
        public static void Register(int pWebViewID, Action<string> pEventHandler)
        {
            if(pEventHandler == null)
            {
                Debug.LogError("Cannot add an event handler that is null in WebViewNativeMessenger");
                return;
            }

            if (Instance.eventHandlers.ContainsKey(pWebViewID))
            {
                // Adding the same handler twice for one id means it will be invoked twice for
                // every message.
                Instance.eventHandlers[pWebViewID] += pEventHandler;
            }
            else
            {
                Instance.eventHandlers.Add(pWebViewID, pEventHandler);
            }
        }

        /// <summary>
        /// Unregister from native JS messages
        /// </summary>
        public static void Unregister(int pWebViewID, Action<string> pEventHandler)
        {
            if(pEventHandler == null)
            {
                Debug.LogError("Cannot unregister an event handler that is null in WebViewNativeMessenger");
                return;
            }

            if (Instance.eventHandlers.ContainsKey(pWebViewID))
            {
                Instance.eventHandlers[pWebViewID] -= pEventHandler;

                // When the last handler is removed the delegate becomes null, and the key is
                // dropped so that later messages for that id are logged as unknown.
                if (Instance.eventHandlers[pWebViewID] == null)
                {
                    Instance.eventHandlers.Remove(pWebViewID);
                }
            }
        }

        /// <summary>
        /// Event handler that is called by the native code
        /// </summary>
        private void OnWebViewMessageRecieved(string pJsonData)
        {
            if(string.IsNullOrEmpty(pJsonData))
            {
                Debug.LogError("WebViewNativeMessenger: Recieved empty string from native");
                return;
            }

            JValue jsonValue = JValue.Parse(pJsonData);

            if(jsonValue.ContainsKey("id"))
            {
                // Get the webview id of the message, but do so safely incase it's some objects identifier we don't expect
                int id = jsonValue["id"].IntValue ?? -1;

                if (eventHandlers.ContainsKey(id))
                {
                    Action<string> handler = eventHandlers[id];
                    // Every handler for this id receives the full raw JSON and parses the parts it
                    // needs.
                    handler(pJsonData);
                }
                else
                {
                    Debug.LogError("WebViewNativeMessenger: Invalid id in json. Does not have any event listeners. Data: " + pJsonData);
                }
            }
            else
            {
                Debug.LogError("WebViewNativeMessenger: Invalid format of json. Does not contain an id. Data: " + pJsonData);
            }
        }
    }
}
