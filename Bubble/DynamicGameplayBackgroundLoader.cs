/*
 * Loads a per-world background texture from an asset bundle into the attached UITexture. Load
 * builds the bundle name from the prefix and the selected world theme, starts a 10-second timeout
 * and asks the bundle manager for the bundle. On success the texture is assigned; on failure it
 * retries through the Scheduler at one-second intervals before falling back to a gray texture, and
 * a timeout also applies that fallback. onCompleted fires at most once per component, because
 * onCompletedCalled is only ever set.
 */
using UnityEngine;
using System;

using Garravel;

[RequireComponent(typeof(UITexture))]
public class DynamicGameplayBackgroundLoader : MonoBehaviour {
    /// <summary>
    /// Init registers Load under this event name, so dispatching it triggers a reload check.
    /// </summary>
    public const string loadEvent = "Load DynamicGameplayBackgroundLoader";

    public string bundleNamePrefix;
    public Action onCompleted;

    /// <summary>
    /// OnLoadFail post-decrements this value, so failures one to three schedule retries and the
    /// fourth gives up. It is never refilled.
    /// </summary>
    private int triesLeft = 3;
    private UITexture texture;
    private string bundleName;
    private bool onCompletedCalled;
    /// <summary>
    /// Static, so all instances share one lazily built gray texture.
    /// </summary>
    private static Texture2D fallbackTexture;
    private bool timeoutScheduled;
    private bool init;
    /// <summary>
    /// Name of a bundle that has been requested but not yet answered; both load callbacks clear it.
    /// </summary>
    private string loadingAssetBundleInProgress;

    public void Load() {
        Init();

        var appMgr = ApplicationManager.instance;
        var bundleMgr = MonoSingleton<AssetBundleManagerWithDependencies>.instance;

        // Any null link in this chain falls back to world 1. For example, a prefix "bg_{world}"
        // with world 3 becomes "bg_3".
        var worldNumber = appMgr == null || 
                          appMgr.dataLibrary == null || 
                          appMgr.dataLibrary.sessionData == null ? 1 : (int)appMgr.dataLibrary.sessionData.selectedWorldThemeNumber;
        var newBundleName = bundleNamePrefix.Replace("{world}", worldNumber.ToString());

        // An unchanged name means this bundle is already loaded or loading, so nothing is
        // requested again.
        if(bundleName != newBundleName)
            bundleName = newBundleName;
        else 
            return;

        // A still-pending request for a different bundle is unloaded before the new one starts.
        if(!string.IsNullOrEmpty(loadingAssetBundleInProgress) && loadingAssetBundleInProgress != bundleName) {
            bundleMgr.UnloadAssetBundle(loadingAssetBundleInProgress, true, true);
            loadingAssetBundleInProgress = null;
        }

        // This does nothing while an earlier timeout is pending, so the 10 seconds count from the
        // first load still in flight.
        ScheduleTimeout();
        loadingAssetBundleInProgress = bundleName;
        bundleMgr.LoadAssetBundle(bundleName, OnLoadSuccess, OnLoadFail, null);
    }

    void Init() {
        // Awake, OnEnable and Load all call Init, and this guard keeps the event from being
        // registered more than once.
        if(init) return;
        init = true;

        texture = GetComponent<UITexture>();
        EvtBase<EvtDelegate>.Register(loadEvent, Load);
    }

    void Awake() {
        Init();
    }

    void OnDestroy() {
        var schedule = Scheduler.Instance;
        if(schedule != null)
            schedule.Unschedule(RetryLoad);

        UnscheduleTimeout();
        EvtBase<EvtDelegate>.Unregister(loadEvent, Load);
    }

    void OnEnable() {
        Init();
    }

    void OnDisable() {
        var bundle = Garravel.MonoSingleton<AssetBundleManagerWithDependencies>.instance;
        if(bundle && !string.IsNullOrEmpty(bundleName))
            bundle.UnloadAssetBundle(bundleName, true, false);
        // Clearing the name lets the next Load request the same bundle again after re-enabling.
        bundleName = null;
    }

    void OnLoadSuccess(UnityEngine.Object asset) {
        loadingAssetBundleInProgress = null;

        // Without a UITexture, a success just reports completion.
        if(texture) {
            var mainTexture = asset as Texture2D;
            if(mainTexture != null) {
                UnscheduleTimeout();
                texture.mainTexture = mainTexture;
                NotifyCompleted();
            }
            else {
                // Zeroing the tries sends a bundle without a texture straight to the fallback
                // instead of retrying it.
                triesLeft = 0;
                OnLoadFail(
                    string.Format("Loaded asset bundle '{0}' doens't contain texture.", bundleName));
            }
        }
        else NotifyCompleted();
    }

    void OnLoadFail(string errorDescription) {
        loadingAssetBundleInProgress = null;

        var schedule = Scheduler.Instance;
        // With no Scheduler, it gives up at once, whatever tries remain.
        if(triesLeft-- >  0 && schedule) {
            schedule.Schedule(RetryLoad, 1.0f);  
        }
        else {
            UnscheduleTimeout();
            Debug.LogError("Loading gameplay background fail with error: " + errorDescription);

            SetFallbackTexture();
            NotifyCompleted();
        }
    }

    void RetryLoad() {
        var bundle = MonoSingleton<AssetBundleManagerWithDependencies>.instance;
        // If the component was disabled in the meantime, bundleName is null, and the retry only
        // reports completion.
        if(bundle && !string.IsNullOrEmpty(bundleName))
            bundle.LoadAssetBundle(bundleName, OnLoadSuccess, OnLoadFail, null);
        else 
            NotifyCompleted();
    }

    void SetFallbackTexture() {
        var tex = fallbackTexture;
        if(tex == null) {
            Color color = new Color(0.25f, 0.25f, 0.25f, 1.0f);

            // A 32x32 opaque gray texture. Its hideFlags keep it from being saved and from being
            // unloaded as an unused asset.
            fallbackTexture = tex = new Texture2D(32, 32, TextureFormat.RGBA4444, false);
            fallbackTexture.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild | HideFlags.DontUnloadUnusedAsset;

            for(var i = 0; i < 32; ++i) {
                for(var j = 0; j < 32; ++j) {
                    tex.SetPixel(j, i, color);
                }
            }
            tex.Apply();
            tex.filterMode = FilterMode.Point;
        }

        if(texture != null)
            texture.mainTexture = tex;
    }

    void ScheduleTimeout() {
        // The flag pairs each Schedule with at most one Unschedule.
        if(timeoutScheduled) return;
        timeoutScheduled = true;

        var schedule = Scheduler.Instance;
        if(schedule)
            schedule.Schedule(OnTimeout, 10.0f);
    }

    void UnscheduleTimeout() {
        if(!timeoutScheduled) return;
        timeoutScheduled = false;

        var schedule = Scheduler.Instance;
        if(schedule)
            schedule.Unschedule(OnTimeout);
    }

    /// <summary>
    /// The pending load is not cancelled here, so a later success still replaces the fallback, but
    /// onCompleted will not fire a second time.
    /// </summary>
    void OnTimeout() {
        Debug.LogWarning("Loading gameplay background takes to long time. Setting fallback and keeping going.");

        SetFallbackTexture();
        NotifyCompleted();        
    }

    void NotifyCompleted() {
        if(onCompletedCalled) return;
        onCompletedCalled = true;

        Action handler = onCompleted;
        if(handler != null) handler();
    }
}
