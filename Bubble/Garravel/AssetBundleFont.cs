/*
 * Makes this font defer to a UIFont loaded from an asset bundle, picking a locale-specific bundle
 * when the manager has one. Reading mReplacement before initialization registers the font, only in
 * play mode, in a static list of weak references, then starts Load. Success and failure both mark
 * the font initialized and raise onCompleted; failure leaves no replacement. ResetAllReferences
 * unloads each live registered font, reloads those no longer loaded, and calls its callback once
 * all have reported. OnDestroy drops pending callbacks and unloads the bundle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garravel
{
[RequireComponent(typeof(AssetBundleData))]
public class AssetBundleFont : UIFont
{
    [System.NonSerialized]
    private string finalBundleName;

    [System.NonSerialized]
    private bool initialized;

    [System.NonSerialized]
    private bool referenceRegistered;

    [System.NonSerialized]
    private bool loading;

    private static readonly List<WeakReference> allFonts = new List<WeakReference>();

    public static void ResetAllReferences(Action onCompleted)
    {
        // One tick per list element plus one for the call after the loop, so onCompleted cannot
        // fire while the loop is still attaching handlers. Example: two fonts give 3; both report
        // to reach 1, and the final call reaches 0 and fires. With an empty list, the count is 1
        // and the final call fires at once.
        int stillLoading = allFonts.Count + 1;
        Action onElementLoadCompleted = () =>
       {
           if (--stillLoading <= 0)
           {
               if (onCompleted != null)
               {
                   onCompleted();
               }
           }
       };

        for (int i = 0; i < allFonts.Count; ++i)
        {
            var weakRef = allFonts[i];

            if (weakRef.IsAlive)
            {
                var font = weakRef.Target as AssetBundleFont;
                font.Unload();

                if (!font.WasLoaded)
                {
                    Action onFontCompleted = null;

                    // The handler detaches itself on its first call, so later loads of the same
                    // font do not tick the shared counter again.
                    onFontCompleted = () =>
                    {
                        font.onCompleted -= onFontCompleted;
                        onElementLoadCompleted();
                    };

                    font.onCompleted += onFontCompleted;

                    font.Preload();
                }
                else
                {
                    onElementLoadCompleted();
                }
            }
            else
            {
                // Decrementing i keeps the element that shifts into this slot from being skipped;
                // the dead entry still counts its tick.
                allFonts.RemoveAt(i--);
                onElementLoadCompleted();
            }
        }

        onElementLoadCompleted();
    }

    public event Action onCompleted;

    public bool WasLoaded
    {
        get
        {
            return initialized;
        }
    }

    public void Preload()
    {
        if(initialized)
        {
            return;
        }

        Load();
    }

    /// <summary>
    /// The first read triggers loading, and the getter returns _replacement as it stands, so
    /// callers get no new replacement until OnLoadSuccess assigns one.
    /// </summary>
    protected override UIFont mReplacement
    {
        get
        {
            if (!initialized)
            {
                Initialize();
            }

            return _replacement;
        }

        set
        {
            _replacement = value;
        }
    }

    protected void OnDestroy()
    {
        AssetBundleData data = GetComponent<AssetBundleData>();
        AssetBundleManagerWithDependencies manager = AssetBundleManagerWithDependencies.instance;

        if (data && manager)
        {
            // finalBundleName is null if Load never ran, so the unregistration falls back to the
            // base bundle name.
            manager.UnregisterListenerForAssetBundleLoad(finalBundleName ?? data.assetBundleName, OnLoadSuccess, OnLoadFail);
        }

        Unload();
    }

    private void Initialize()
    {
        // Registered once per instance and only during play, so fonts touched in the editor are
        // not reset by ResetAllReferences.
        if(Application.isPlaying && !referenceRegistered)
        {
            referenceRegistered = true;
            allFonts.Add(new WeakReference(this));
        }

        Load();
    }

    private void Load()
    {
        if(loading)
        {
            return;
        }

        loading = true;
        // Cleared before requesting so that WasLoaded reports false until a callback arrives.
        initialized = false;

        AssetBundleManagerWithDependencies manager = AssetBundleManagerWithDependencies.instance;
        AssetBundleData data = GetComponent<AssetBundleData>();

        //Using locale
        Quaravel.Localisation.LocalisationManager localisationManager = Quaravel.Localisation.LocalisationManager.Instance;
        string locale = (localisationManager != null && localisationManager.CurrentlyLoadedCulture != null) ? localisationManager.CurrentlyLoadedCulture.LanguageCode : null;

        if(string.IsNullOrEmpty(locale))
        {
            locale = "en";
        }
        
        // Example: base name "fonts" with language code "de" gives "fonts_de". If the manager
        // reports that bundle unavailable, the base name "fonts" is requested instead.
        if (!string.IsNullOrEmpty(locale) && locale != "en")
        {
            finalBundleName = data.assetBundleName + "_" + locale;
        }
        else
        {
            finalBundleName = data.assetBundleName;
        }

        if (!manager.IsAssetBundleAvailable(finalBundleName))
        {
            finalBundleName = data.assetBundleName;
        }

        manager.LoadAssetBundle(finalBundleName, OnLoadSuccess, OnLoadFail);
    }

    private void Unload()
    {
        if (!initialized)
        {
            return;
        }

        UnityEngine.Debug.Log("Unloading font bundle: " + finalBundleName);

        initialized = false;
        loading = false;
        _replacement = null;

        AssetBundleManagerWithDependencies manager = AssetBundleManagerWithDependencies.instance;
        AssetBundleData data = GetComponent<AssetBundleData>();

        if (manager && data)
        {
            manager.UnloadAssetBundle(finalBundleName, true, false);
        }
    }

    private void OnLoadSuccess(UnityEngine.Object asset)
    {
        // Unity's overloaded equality makes this true once the component has been destroyed,
        // because the load callback can still arrive after that.
        if(this == null)
        {
            return;
        }

        loading = false;

        GameObject go = asset as GameObject;
        _replacement = go != null ? go.GetComponent<UIFont>() : null;

        // Set even when no UIFont was found, so mReplacement does not request the bundle again on
        // every read.
        initialized = true;

        if (_replacement != null)
        {
            this.MarkAsChanged();
        }
        else
        {
            Debug.LogError(string.Format("Invalid asset bundle '{0}'. Bundle dosn't contain game object asset or prefab with UIFont component", finalBundleName));
        }

        if (onCompleted != null)
        {
            onCompleted();
        }
    }

    private void OnLoadFail(string errorDescription)
    {
        if (this == null)
        {
            return;
        }

        loading = false;
        initialized = true; //just to make sure that application is not going to stuck in inifinity loop

        Debug.LogError("Can't load font from asset bundle. Operation fail with error: " + errorDescription);

        if (onCompleted != null)
        {
            onCompleted();
        }
    }
}
}
