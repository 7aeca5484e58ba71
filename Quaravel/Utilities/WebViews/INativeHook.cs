/*
 * Declares the contract a platform WebView hook implements: string callbacks for loaded, failed
 * and filtered URLs, visibility, insets as four percentages, URL loading, scheme and host filters,
 * and opening a browser.
 */
using Callback = System.Action<string>;

using UnityEngine;

namespace Quaravel.Utilities.WebViews
{
    /// <summary>
    /// The appropriate interface to a native WebView for interacting with native methods and calling callbacks from native code
    /// </summary>
    internal interface INativeHook
    {
        Callback OnUrlLoaded { get; set; }
        Callback OnUrlLoadFailed { get; set; }
        Callback OnUrlFiltered { get; set; }
        bool IsVisible { get; }

        bool Initialize();
        void LoadUrl(string pUrl);
        void LoadUrl(string pUrl, bool pSkipFilter);

        void Show();
        void Hide();

        void SetInsets(float pTopPercentage, float pLeftPercentage, float pBottomPercentage, float pRightPercentage);

        void Destroy();

        void SetFilter(bool pEnabled);
        void ClearFilter();
        void AddSchemeFilter(string pSchemeToAllow);
        void RemoveSchemeFilter(string pScheme);
        void AddHostFilter(string pHostToAllow, bool pAllowFragments);
        void RemoveHostFilter(string pHost);

        void OpenURLInBrowser(string pUrl);
    }

    /// <summary>
    /// Values start at 1 and share their names with the three Callback properties above.
    /// </summary>
    internal enum WebViewNativeMessageType
    {
        onUrlLoaded = 1,
        onUrlLoadFailed = 2,
        onUrlFiltered = 3
    }
}
