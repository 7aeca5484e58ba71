using System;
using System.Collections.Generic;

namespace Quaravel
{
    public enum ChatViewLoadStatus
    {
        Success,
        Failed,
        NotSupported
    }

    public enum ChatViewType
    {
        GroupChat,
        GroupDiscovery
    }

    /// <summary>
    /// Describes an interface for creating and affecting a ChatView, a specialized WebView for displaying Quaravel content.
    /// </summary>
    internal interface IChatView
    {
        /// <summary>
        /// Reports whether the chat view is attached to a native view.
        /// </summary>
        bool IsConnectedToNativeView { get; }

        /// <summary>
        /// Action to be executed on Game Specific Event Load
        /// </summary>
        Action<string, string, Dictionary<string, string>> GameSpecificEventLoaded { get; set; }

        /// <summary>
        /// Takes a URL and loads it into the internally managed ChatView
        /// </summary>
        /// <param name="pUrl">Url to load into ChatView</param>
        Async<ChatViewLoadStatus> LoadUrl(string pUrl);

        /// <summary>
        /// Configures the WebView to only take up the percent given from each edge starting at the top.
        /// </summary>
        /// <param name="pInsets">ChatViewInsets object specifying the chat view region to allocate within the app.</param>
        void SetInsets(ChatViewInsets pInsets);

        /// <summary>
        /// Unloads and destroys the underlying ChatView.
        /// </summary>
        void Destroy();

        /// <summary>
        /// Convenience method for showing the ChatView if it exists.
        /// </summary>
        void Show();

        /// <summary>
        /// Convenience method for hiding the ChatView if it exists.
        /// </summary>
        void Hide();
    }
}
