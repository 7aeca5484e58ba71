using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garravel
{
/// <summary>
/// Keeps the font bundle named by its AssetBundleData loaded, in the variant of the current language
/// (as AssetBundleFont does for its UIFont), from Preload until it is reset or destroyed.
/// </summary>
[RequireComponent(typeof(AssetBundleData))]
public class AssetBundleStoreFont : MonoBehaviour
{
    private static readonly List<WeakReference> allFonts = new List<WeakReference>();

    [System.NonSerialized]
    private string finalBundleName;

    [System.NonSerialized]
    private bool loading;

    [System.NonSerialized]
    private bool loaded;

    public event Action onCompleted;

    public bool WasLoaded
    {
        get { return loaded; }
    }

    /// <summary>
    /// Unloads every live store font and loads it again in the current language; onCompleted fires
    /// once all of them have reported back.
    /// </summary>
    public static void ResetAllReferences(Action onCompleted)
    {
        allFonts.RemoveAll(weakRef => !(weakRef.Target as AssetBundleStoreFont));
        int stillLoading = allFonts.Count + 1;
        Action onElementLoadCompleted = () =>
        {
            if (--stillLoading == 0 && onCompleted != null)
            {
                onCompleted();
            }
        };

        foreach (var weakRef in allFonts.ToArray())
        {
            var font = (AssetBundleStoreFont)weakRef.Target;
            Action onFontCompleted = null;
            onFontCompleted = () =>
            {
                font.onCompleted -= onFontCompleted;
                onElementLoadCompleted();
            };
            font.onCompleted += onFontCompleted;
            font.Unload();
            font.Preload();
        }

        onElementLoadCompleted();
    }

    public void Preload()
    {
        if (loaded || loading)
        {
            return;
        }

        if (!allFonts.Exists(weakRef => ReferenceEquals(weakRef.Target, this)))
        {
            allFonts.Add(new WeakReference(this));
        }

        loading = true;
        AssetBundleManagerWithDependencies manager = AssetBundleManagerWithDependencies.instance;
        string bundleName = GetComponent<AssetBundleData>().assetBundleName;
        var localisationManager = Quaravel.Localisation.LocalisationManager.Instance;
        string locale = localisationManager != null && localisationManager.CurrentlyLoadedCulture != null ? localisationManager.CurrentlyLoadedCulture.LanguageCode : "en";

        // A language's own bundle is "<name>_<code>"; English, or a language without one, uses the
        // base bundle.
        finalBundleName = locale != "en" && manager.IsAssetBundleAvailable(bundleName + "_" + locale) ? bundleName + "_" + locale : bundleName;
        manager.LoadAssetBundle(finalBundleName, OnLoadSuccess, OnLoadFail);
    }

    private void Unload()
    {
        AssetBundleManagerWithDependencies manager = AssetBundleManagerWithDependencies.instance;
        if (loading && manager)
        {
            manager.UnregisterListenerForAssetBundleLoad(finalBundleName, OnLoadSuccess, OnLoadFail);
        }
        if (loaded && manager)
        {
            manager.UnloadAssetBundle(finalBundleName, true, false);
        }
        loading = false;
        loaded = false;
    }

    protected void OnDestroy()
    {
        Unload();
    }

    private void OnLoadSuccess(UnityEngine.Object asset)
    {
        loading = false;
        loaded = true;
        DataUtils.SafeCall(onCompleted);
    }

    private void OnLoadFail(string errorDescription)
    {
        // Counted as loaded, as AssetBundleFont does, so the loading states do not ask for it
        // again and again; a reset still finishes.
        loading = false;
        loaded = true;
        Debug.LogError(string.Format("Font bundle '{0}' failed to load: {1}", finalBundleName, errorDescription));
        DataUtils.SafeCall(onCompleted);
    }
}
}
