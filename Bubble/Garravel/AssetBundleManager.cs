/*
 * Downloads Unity asset bundles, caches them on disk and loads them by name, and also accepts an
 * MPEG audio clip or a texture when a URL does not yield a bundle. There is one pending request
 * per name, and any number of callers can attach success, failure and progress callbacks to it.
 * DownloadAssetBundle and LoadAssetBundle create or join a request in assetBundleRequests.
 * StartProcessingRequests then runs two coroutines, one for requests that have a local or cached
 * URL and one for requests that need the network. ProcessRequestsCoroutine tries a request's URLs
 * in order and writes fresh network results into the cache under persistentDataPath.
 * OnAssetBundleLoaded, OnAssetLoaded or OnAssetBundleLoadFail then removes the request, fires its
 * callbacks and invalidates it with Cleanup. Init sets the cache path that every cache lookup
 * builds on, and each unload schedules a garbage collection followed by
 * Resources.UnloadUnusedAssets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Garravel
{
    public sealed class AssetBundleManager : MonoSingleton<AssetBundleManager>
    {
        /// <summary>
        /// A transfer is abandoned when its progress value has not changed for more than this many
        /// seconds; every change resets the clock, so a slow but moving download is not cut off.
        /// </summary>
        private const float REQUEST_TIMEOUT = 300f; // seconds

        /// <summary>
        /// One pending fetch for a bundle name, shared by all callers who asked for that name; the
        /// callback fields are multicast delegates, so each joining caller's handlers are combined
        /// onto the same request.
        /// </summary>
        private class AssetBundleRequest
        {
            public string bundleName;
            public string[] URLs;
            /// <summary>
            /// The WWW for the URL being tried right now; late joiners read its progress, and
            /// cancellation unloads and disposes it.
            /// </summary>
            public WWW currentRequest;
            public Action<UnityEngine.Object> onSuccess;
            public Action<string> onFail;
            public Action<float, float> onProgressChange;
            /// <summary>
            /// When true the fetched content is only cached, not kept, and success callbacks
            /// receive null; a LoadAssetBundle call on the same pending name turns it back to
            /// false.
            /// </summary>
            public bool onlyDownload;
            /// <summary>
            /// Callers only ever set this to true, so if any one of them asks, the bundle goes into
            /// loadedAssetBundles instead of being unloaded after its first asset is extracted.
            /// </summary>
            public bool keepAssetBundleInMemory;
            public bool processing;

            /// <summary>
            /// Only Cleanup sets this and the setter is private, so once set it stays set;
            /// coroutines check it after each yield to drop cancelled work.
            /// </summary>
            public bool IsInvalid { get; private set; }

            /// <summary>
            /// Drops every callback and reference, so a coroutine that finishes late has nothing
            /// left to invoke on this request.
            /// </summary>
            public void Cleanup()
            {
                IsInvalid = true;
                bundleName = null;
                URLs = null;
                currentRequest = null;
                onSuccess = null;
                onFail = null;
                onProgressChange = null;
            }
        }

        /// <summary>
        /// Folder name that Init combines with Application.persistentDataPath to form the cache
        /// directory.
        /// </summary>
        private string ASSET_BUNDLES_DIRECTORY = "AssetBundles";

        /// <summary>
        /// Set in Init; IsCached, GetCachePathForURL and SaveInCache all build their paths under
        /// it.
        /// </summary>
        private string assetBundlesCacheDirectory;
        /// <summary>
        /// URLs starting with one of these, ignoring case, are read in place by WWW and are not
        /// copied into the cache.
        /// </summary>
        private readonly string[] localFilePrefixes = new string[]
        {
            "file://",
            "jar:file://",
        };
        /// <summary>
        /// Each flag is true while its coroutine runs, so StartProcessingRequests keeps at most one
        /// coroutine of each kind; the coroutine's completion callback or
        /// CancelAllAssetBundleRequests clears it.
        /// </summary>
        private bool downloadingBundlesInProgress;
        private bool loadingBundlesInProgress;

        /// <summary>
        /// Bundles kept open because a caller passed keepAssetBundleInMemory, keyed by request
        /// name; a kept bundle lets a later call re-extract the asset.
        /// </summary>
        private readonly Dictionary<string, AssetBundle> loadedAssetBundles = new Dictionary<string, AssetBundle>();
        /// <summary>
        /// The first asset of each loaded bundle, or the loaded clip or texture, by request name;
        /// an entry may hold null or a destroyed object.
        /// </summary>
        private readonly Dictionary<string, UnityEngine.Object> loadedAssets = new Dictionary<string, UnityEngine.Object>();
        /// <summary>
        /// The loaded assets that implement IAssetBundleMainAsset, tracked so that OnPreUnload
        /// reaches them before they are dropped.
        /// </summary>
        private readonly Dictionary<string, IAssetBundleMainAsset> loadedMainAssets = new Dictionary<string, IAssetBundleMainAsset>();
        /// <summary>
        /// Pending requests by name; an entry lives from the first Download or Load call until
        /// success, failure or cancellation removes it.
        /// </summary>
        private readonly Dictionary<string, AssetBundleRequest> assetBundleRequests = new Dictionary<string, AssetBundleRequest>();

        /// <summary>
        /// Set while a GC-and-unload pass is queued, so a burst of unloads queues only one pass.
        /// </summary>
        private bool waitsForUnloadUnusedAssets;

        /// <summary>
        /// Optional; when it is null, GetLocalized hands back the key itself.
        /// </summary>
        public ILocalizationProvider localizationProvider;
        public IVersionProvider versionProvider;

        public bool IsAssetBundleLoadedOrLoading(string name)
        {
            return IsAssetBundleLoaded(name) || IsAssetBundleLoading(name);
        }

        public bool IsAssetBundleLoaded(string name)
        {
            UnityEngine.Object obj;
            // Unity's overloaded != treats a destroyed object as null. So a name counts as loaded
            // when its asset is alive, or when its entry exists and the bundle is still kept and
            // the asset can be re-extracted. A name that is only in loadedAssetBundles, with no
            // loadedAssets entry, reports false.
            return (loadedAssets.TryGetValue(name, out obj) && (obj != null || loadedAssetBundles.ContainsKey(name)));
        }

        public bool IsAssetBundleLoading(string name)
        {
            return (assetBundleRequests.ContainsKey(name));
        }
        
        public bool IsAssetBundleCached(string name, string[] URLs)
        {
            // A loaded name counts as cached even if its file is gone from disk.
            if (IsAssetBundleLoaded(name)) {
                return true;
            }

            // True as soon as any one URL has a file at its cache path; see GetCachePathForURL for
            // how that path is formed.
            for (int i = 0; i < URLs.Length; ++i) {
                if (IsCached(URLs[i])) {
                    return true;
                }
            }
            return false;
        }

        public void CleanDownloadedData()
        {
            // Clears the on-disk cache through IOUtils; loaded assets, kept bundles and pending
            // requests are not touched here.
            IOUtils.CleanDirectory(assetBundlesCacheDirectory);
        }

        /// <summary>
        /// Ensures the content is fetched and stored in the disk cache; a name already loaded is
        /// answered at once with its asset. A caller who joins a pending LoadAssetBundle request
        /// leaves onlyDownload false, so it receives the asset and not null.
        /// </summary>
        public void DownloadAssetBundle(string name, string[] URLs, Action<UnityEngine.Object> onSuccess, Action<string> onFail,
            Action<float, float> onProgressChange = null, bool keepAssetBundleInMemory = false)
        {
            UnityEngine.Object asset = null;
            AssetBundle assetBundle = null;
            // A kept bundle whose entry in loadedAssets is missing or null gets its first asset
            // re-extracted here.
            if (loadedAssets.TryGetValue(name, out asset) | loadedAssetBundles.TryGetValue(name, out assetBundle)) {
                if (asset == null && assetBundle != null) {
                    asset = assetBundle.LoadAsset(assetBundle.GetAllAssetNames()[0]);
                    // The indexer replaces an existing null entry for the name.
                    loadedAssets[name] = asset;
                }

                // When neither table yields a live asset, for example a destroyed object with no
                // kept bundle, the call falls through and fetches again.
                if (asset != null) {
                    onSuccess(asset);
                    return;
                }
            }

            AssetBundleRequest request;
            // True only when this call created the request; joiners do not restart processing,
            // because a running coroutine will pick the request up or already holds it.
            bool needStartProcessRequests = !assetBundleRequests.TryGetValue(name, out request);
            if (needStartProcessRequests) {
                request = new AssetBundleRequest();
                request.bundleName = name;
                request.URLs = URLs;
                // Set only on a new request, so a download that joins a pending load does not
                // downgrade it.
                request.onlyDownload = true;

                assetBundleRequests.Add(name, request);
            }

            // Combining with a null delegate yields the other operand, so a caller may pass null
            // for any callback.
            request.onSuccess += onSuccess;
            request.onFail += onFail;
            request.onProgressChange += onProgressChange;

            if (keepAssetBundleInMemory) {
                request.keepAssetBundleInMemory = true;
            }

            if (onProgressChange != null) {
                // A late joiner is told the current WWW progress right away, with 0 before any WWW
                // exists; both arguments carry the same value, as they do in the coroutine.
                float progress = (request.currentRequest != null) ? request.currentRequest.progress : 0f;
                onProgressChange.Invoke(progress, progress);
            }

            if (needStartProcessRequests) {
                StartProcessingRequests();
            }
        }
        
        /// <summary>
        /// Same flow as DownloadAssetBundle, but the result is kept in loadedAssets and passed to
        /// onSuccess. The shared request is forced to onlyDownload false, so downloaders who joined
        /// earlier also receive the asset.
        /// </summary>
        public void LoadAssetBundle(string name, string[] URLs, Action<UnityEngine.Object> onSuccess, Action<string> onFail,
            Action<float, float> onProgressChange = null, bool keepAssetBundleInMemory = false)
        {
            UnityEngine.Object asset = null;
            AssetBundle assetBundle = null;
            // The single | runs both lookups, so asset and assetBundle are both filled before the
            // checks below.
            if (loadedAssets.TryGetValue(name, out asset) | loadedAssetBundles.TryGetValue(name, out assetBundle)) {
                if (asset == null && assetBundle != null) {
                    asset = assetBundle.LoadAsset(assetBundle.GetAllAssetNames()[0]);
                    loadedAssets[name] = asset;
                }

                if (asset != null) {
                    onSuccess(asset);
                    return;
                }
            }

            AssetBundleRequest request;
            bool needStartProcessRequests = !assetBundleRequests.TryGetValue(name, out request);
            if (needStartProcessRequests) {
                request = new AssetBundleRequest();
                request.bundleName = name;
                request.URLs = URLs;

                assetBundleRequests.Add(name, request);
            }

            // Set even on a joined request; this is what turns a pending download into a load.
            request.onlyDownload = false;
            request.onSuccess += onSuccess;
            request.onFail += onFail;
            request.onProgressChange += onProgressChange;

            if (keepAssetBundleInMemory) {
                request.keepAssetBundleInMemory = true;
            }

            if (onProgressChange != null) {
                float progress = (request.currentRequest != null) ? request.currentRequest.progress : 0f;
                onProgressChange.Invoke(progress, progress);
            }

            if (needStartProcessRequests) {
                StartProcessingRequests();
            }
        }

        /// <summary>
        /// Removes the handlers from a pending request only; once the request has finished or been
        /// cancelled it is gone from the table, and this call does nothing.
        /// </summary>
        public void UnregisterListenerForAssetBundleLoad(string name, Action<UnityEngine.Object> onSuccess, Action<string> onFail, Action<float,float> onProgressChange = null)
        {
            AssetBundleRequest request;
            if (assetBundleRequests.TryGetValue(name, out request)) {

                request.onSuccess -= onSuccess;
                request.onFail -= onFail;
                request.onProgressChange -= onProgressChange;
            }
        }

        /// <summary>
        /// Releases a kept bundle, and with unloadAllObjects also forgets its asset and calls
        /// OnPreUnload. It then cancels any pending request for the name, whose onFail receives the
        /// localized cancel text with {0} replaced by the name.
        /// </summary>
        public void UnloadAssetBundle(string name, bool unloadAllObjects = false)
        {
            UnityEngine.Object asset;
            AssetBundle assetBundle;
            if (loadedAssetBundles.TryGetValue(name, out assetBundle)) {
                loadedAssetBundles.Remove(name);
                assetBundle.Unload(unloadAllObjects);
            }

            // Without unloadAllObjects the loadedAssets entry stays, so while that object is
            // alive, later Load calls return it without fetching.
            if (unloadAllObjects && loadedAssets.TryGetValue(name, out asset)) {
                loadedAssets.Remove(name);

                IAssetBundleMainAsset mainAssetInterface;
                if (loadedMainAssets.TryGetValue(name, out mainAssetInterface)) {
                    mainAssetInterface.OnPreUnload();

                    loadedMainAssets.Remove(name);
                }
            }

            AssetBundleRequest request;
            if (assetBundleRequests.TryGetValue(name, out request)) {
                if (request.currentRequest != null) {
                    // A finished WWW may have built a bundle that nobody has taken over yet;
                    // unloading it with true destroys its objects as well before the WWW is
                    // disposed.
                    if (request.currentRequest.isDone && request.currentRequest.assetBundle != null) {
                        request.currentRequest.assetBundle.Unload(true);
                    }

                    request.currentRequest.Dispose();
                }

                string canceledMessage = GetLocalized("asset_bundle.loading_canceled").Replace("{0}", name);

                // The request leaves the table before onFail runs, so a callback that starts a new
                // load for the same name creates a fresh request instead of joining this one.
                assetBundleRequests.Remove(name);

                if (request.onFail != null) {
                    try {
                        request.onFail.Invoke(canceledMessage);
                    } catch (Exception e) {
                        Debug.LogException(e);
                    }
                }

                // The running coroutine sees IsInvalid after its next yield and stops without
                // firing any callback.
                request.Cleanup();
            }

            // A pass is queued even when nothing was unloaded or cancelled.
            ScheduleUnloadUnusedAssets();
        }
			
        /// <summary>
        /// Queues two steps through the Scheduler with zero delay: GC.Collect first, then
        /// Resources.UnloadUnusedAssets in a later call. The flag is cleared only in the second
        /// step, so unloads arriving in between add no further pass.
        /// </summary>
        void ScheduleUnloadUnusedAssets()
        {
            if (waitsForUnloadUnusedAssets) {
                // Already waiting.
                return;
            }

            waitsForUnloadUnusedAssets = true;

            Scheduler.Instance.Schedule(RunGarbageCollect, 0f);
        }
            
        private void RunGarbageCollect()
        {
            // Unity's overloaded == reports a destroyed MonoBehaviour as null, so a queued step
            // that outlives the manager returns without doing anything.
            if (this == null) {
                // Game manager destroyed.
                return;
            }

            System.GC.Collect();

            Scheduler.Instance.Schedule(UnloadUnusedAssets, 0f);
        }

        private void UnloadUnusedAssets()
        {
            if (this == null) {
                // Game manager destroyed.
                return;
            }

            waitsForUnloadUnusedAssets = false;

            Resources.UnloadUnusedAssets();
        }
			
        /// <summary>
        /// With true, main assets get OnPreUnload and both asset tables are emptied before the
        /// bundles unload with their objects. With false only the bundles are released, and
        /// extracted assets stay in loadedAssets. Every pending request is cancelled either way.
        /// </summary>
        public void UnloadAllAssetBundles(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) {
                foreach (KeyValuePair<string, IAssetBundleMainAsset> kv in loadedMainAssets) {
                    IAssetBundleMainAsset mainAssetInterface = kv.Value;
                    mainAssetInterface.OnPreUnload();
                }

                loadedMainAssets.Clear();
                loadedAssets.Clear();
            }

            foreach (var kv in loadedAssetBundles) {
                kv.Value.Unload(unloadAllLoadedObjects);
            }

            loadedAssetBundles.Clear();

            CancelAllAssetBundleRequests();

            ScheduleUnloadUnusedAssets();
        }

        public void CancelAllAssetBundleRequests()
        {
            // Stopping the coroutines and resetting both flags means the next request starts fresh
            // coroutines instead of relying on stopped ones.
            StopAllCoroutines();

            downloadingBundlesInProgress = false;
            loadingBundlesInProgress = false;

            if (assetBundleRequests.Count > 0) {
                // Listeners are gathered first and invoked only after every request is cleaned and
                // the table cleared, so a callback that starts a new load finds an empty table and
                // free flags.
                List<Action<string>> canceledListeners = new List<Action<string>>(assetBundleRequests.Count);

                foreach (KeyValuePair<string, AssetBundleRequest> kv in assetBundleRequests) {
                    AssetBundleRequest request = kv.Value;
                    if (request.currentRequest != null) {
                        if (request.currentRequest.isDone && request.currentRequest.assetBundle != null) {
                            request.currentRequest.assetBundle.Unload(true);
                        }

                        request.currentRequest.Dispose();
                    }

                    if (request.onFail != null) {
                        try {
                            canceledListeners.Add(request.onFail);
                        } catch (Exception e) {
                            Debug.LogException(e);
                        }
                    }

                    kv.Value.Cleanup();
                }

                assetBundleRequests.Clear();

                // One shared message for all listeners, with "all" in place of a bundle name.
                string canceledMessage = GetLocalized("asset_bundle.loading_canceled").Replace("{0}", "all");

                for (int i = 0, iMax = canceledListeners.Count; i < iMax; ++i) {
                    // These invocations have no try/catch, so an exception from one listener
                    // propagates out of this method and the remaining listeners are not called.
                    canceledListeners[i].Invoke(canceledMessage);
                }
            }
        }

        /// <summary>
        /// Two independent coroutines let requests with a local or cached URL proceed alongside
        /// network downloads instead of waiting behind them.
        /// </summary>
        private void StartProcessingRequests()
        {
            if (!downloadingBundlesInProgress) {
                downloadingBundlesInProgress = true;
                StartCoroutine(ProcessRequestsCoroutine(GetNextDownloadRequestToProcess, OnDownloadingBundlesCompleted));
            }

            if (!loadingBundlesInProgress) {
                loadingBundlesInProgress = true;
                StartCoroutine(ProcessRequestsCoroutine(GetNextLoadRequestToProcess, OnLoadingBundlesCompleted));
            }
        }

        /// <summary>
        /// The split is decided when a request is picked, not when it is created, so a request
        /// whose URL became cached in the meantime goes to the load coroutine.
        /// </summary>
        private AssetBundleRequest GetNextDownloadRequestToProcess()
        {
            return GetNextRequestToProcess(CheckIfRequestRequireDownload);
        }

        private AssetBundleRequest GetNextLoadRequestToProcess()
        {
            return GetNextRequestToProcess(CheckIfRequestRequireOnlyLoad);
        }

        private bool CheckIfRequestRequireDownload(AssetBundleRequest request)
        {
            return !CheckIfRequestRequireOnlyLoad(request);
        }

        private bool CheckIfRequestRequireOnlyLoad(AssetBundleRequest request)
        {
            string[] URLs = request.URLs;
            for (int i = 0; i < URLs.Length; ++i) {
                if (IsLocalURL(URLs[i]) || IsCached(URLs[i])) {
                    return true;
                }
            }
            return false;
        }

        private void OnDownloadingBundlesCompleted()
        {
            downloadingBundlesInProgress = false;
        }

        private void OnLoadingBundlesCompleted()
        {
            loadingBundlesInProgress = false;
        }

        /// <summary>
        /// Returns the first request in Dictionary enumeration order that is not invalid, not
        /// already processing and accepted by the predicate, or null when none qualifies.
        /// </summary>
        private AssetBundleRequest GetNextRequestToProcess(Predicate<AssetBundleRequest> predicat)
        {
            AssetBundleRequest result = null;

            List<string> invalidRequestKeys = null;

            var kvi = assetBundleRequests.GetEnumerator();
            while (kvi.MoveNext()) {
                AssetBundleRequest request = kvi.Current.Value;
                if (request.IsInvalid) {
                    if (invalidRequestKeys == null) {
                        invalidRequestKeys = new List<string>();
                    }
                    invalidRequestKeys.Add(request.bundleName);
                } else if (!request.processing && predicat(request)) {
                    result = request;
                    break;
                }
            }

            // Removal waits until enumeration has finished, because a Dictionary cannot be changed
            // while it is being enumerated.
            if (invalidRequestKeys != null) {
                for (int i = 0, iMax = invalidRequestKeys.Count; i < iMax; ++i) {
                    assetBundleRequests.Remove(invalidRequestKeys[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Each coroutine pulls requests until the getter returns null, then calls its completion
        /// callback, which clears its flag, and ends. For each request it tries the URLs in order
        /// until one succeeds, a timeout occurs or the request is cancelled. Each URL gets a single
        /// attempt.
        /// </summary>
        private IEnumerator ProcessRequestsCoroutine(System.Func<AssetBundleRequest> requestGetter, Action onCompleted)
        {
            string errorDescription = null;

            while (true) {
                AssetBundleRequest request = requestGetter();
                if (request == null) {
                    onCompleted();
                    yield break;
                }

                request.processing = true;

                bool assetBundleLoadSuccess = false;
                bool assetBunlleLoadTimeout = false;
                string[] URLs = request.URLs;
                string bundleName = request.bundleName;

                for (int i = 0; (assetBundleLoadSuccess == false) && (assetBunlleLoadTimeout == false) && (i < URLs.Length); ++i) {
                    string URL = URLs[i];

                    bool localURL = IsLocalURL(URL);

                    // The post-decrement gives exactly one pass: 1 > 0 runs the loop and leaves 0,
                    // then 0 > 0 stops it.
                    int tries = 1;
                    while (assetBundleLoadSuccess == false && tries-- > 0) {
                        bool saveInCacheAfterLoad = false;

                        WWW remoteRequest;
                        // Local URLs are read as given, cached URLs from the cache file through
                        // IOUtils, and anything else from the network, to be saved into the cache
                        // once it loads.
                        if (localURL) {
                            remoteRequest = new WWW(URL);
                        } else if (IsCached(URL)) {
                            string cacheURL = IOUtils.GetURLForPath(GetCachePathForURL(URL));
                            remoteRequest = new WWW(cacheURL);
                        } else {
                            saveInCacheAfterLoad = true;
                            remoteRequest = new WWW(URL);
                        }
                        request.currentRequest = remoteRequest;

                        // Starting at -1 makes the first poll count as a change, which reports the
                        // initial progress and starts the stall clock.
                        float lastProgress = -1f;
                        DateTime lastProgressChangeTime = DateTime.UtcNow;
                        while (remoteRequest != null && (remoteRequest.isDone == false) && string.IsNullOrEmpty(remoteRequest.error)) {
                            float currentProgress = remoteRequest.progress;
                            DateTime currentTime = DateTime.UtcNow;

                            // Worked case: progress sits at 0.4 from t=0 with no change, and at
                            // the first poll past t=300s the elapsed seconds exceed
                            // REQUEST_TIMEOUT and the transfer is abandoned.
                            if (Math.Abs(lastProgress - currentProgress) > float.Epsilon) {
                                lastProgressChangeTime = currentTime;
                                lastProgress = currentProgress;
                                if (request.onProgressChange != null) {
                                    try {
                                        request.onProgressChange(lastProgress, lastProgress);
                                    } catch (Exception e) {
                                        Debug.LogException(e);
                                    }
                                }
                            } else {
                                // Calculate time diff in seconds.
                                TimeSpan diff = currentTime - lastProgressChangeTime;
                                // Abs keeps the stall check working if the system clock steps
                                // backwards.
                                float seconds = Mathf.Abs((float)diff.TotalSeconds);
                                if (seconds > REQUEST_TIMEOUT) {
                                    assetBundleLoadSuccess = false;
                                    assetBunlleLoadTimeout = true;
                                    // Nulling the local request is how the code after this loop
                                    // recognizes the timeout.
                                    remoteRequest = null;
                                    request.currentRequest = null;
                                    break;
                                }
                            }

                            yield return null;

                            // A cancel during the yield has already disposed the WWW and called
                            // Cleanup, so nothing more is read from it.
                            if (request.IsInvalid) {
                                break;
                            }
                        }

                        // A cancelled request stops the tries loop and then the URL loop.
                        if (request.IsInvalid) {
                            break;
                        }

                        // A timeout also ends the URL loop, so the remaining URLs are not tried.
                        if (remoteRequest == null) {
                            // Timeout.
                            assetBunlleLoadTimeout = true;
                            assetBundleLoadSuccess = false;
                            errorDescription = "Request timeout.";
                            break;
                        } else if (!string.IsNullOrEmpty(remoteRequest.error)) {
                            assetBundleLoadSuccess = false;
                            errorDescription = remoteRequest.error;
                            continue;
                        }

                        AssetBundle assetBundle;
                        AudioClip audioClip;
                        Texture2D texture2D;
                        // The kind of content is decided in this order: asset bundle, then MPEG
                        // audio clip, then non-readable texture, and the first non-null result is
                        // used.
                        if ((assetBundle = remoteRequest.assetBundle) != null) {
                            assetBundleLoadSuccess = true;

                            if (saveInCacheAfterLoad) {
                                // The cache file is written before the bundle is handed over; if
                                // the write fails, the bundle is unloaded with its objects and the
                                // next URL is tried.
                                SaveInCache(remoteRequest, URL, ref assetBundleLoadSuccess, ref errorDescription);
                                if (assetBundleLoadSuccess == false) {
                                    assetBundle.Unload(true);
                                    remoteRequest.Dispose();
                                    continue;
                                }
                            }

                            // OnAssetBundleLoaded takes over the bundle, so only the WWW is
                            // disposed here.
                            OnAssetBundleLoaded(bundleName, assetBundle);
                            remoteRequest.Dispose();
                        } else if ((audioClip = remoteRequest.GetAudioClip(false, true, AudioType.MPEG)) != null) {
                            assetBundleLoadSuccess = true;

                            if (saveInCacheAfterLoad) {
                                SaveInCache(remoteRequest, URL, ref assetBundleLoadSuccess, ref errorDescription);
                                if (assetBundleLoadSuccess == false) {
                                    continue;
                                }
                            }

                            OnAssetLoaded(bundleName, audioClip);
                        } else if ((texture2D = remoteRequest.textureNonReadable) != null) {
                            assetBundleLoadSuccess = true;

                            if (saveInCacheAfterLoad) {
                                SaveInCache(remoteRequest, URL, ref assetBundleLoadSuccess, ref errorDescription);
                                if (assetBundleLoadSuccess == false) {
                                    continue;
                                }
                            }

                            OnAssetLoaded(bundleName, texture2D);
                        } else {
                            // Nothing usable came back from this URL; the WWW is released and the
                            // next URL is tried.
                            assetBundleLoadSuccess = false;
                            errorDescription = string.IsNullOrEmpty(remoteRequest.error) ? "asset_bundle.loading_fail_invalid" : remoteRequest.error;
                            remoteRequest.Dispose();
                            remoteRequest = null;
                            continue;
                        }
                    }

                    if (assetBunlleLoadTimeout || request.IsInvalid) {
                        break;
                    }
                }

                // A cancelled request is not reported here, because whoever cancelled it has
                // already handled its onFail. The fallback message has {0} replaced by the bundle
                // name.
                if (!assetBundleLoadSuccess && !request.IsInvalid) {
                    if (string.IsNullOrEmpty(errorDescription)) {
                        errorDescription = GetLocalized("asset_bundle.loading_fail_invalid").Replace("{0}", bundleName);
                    }
                    string errorMessage = string.Format("Loadigng asset bundle '{0}' fail with error: {1}", bundleName, errorDescription);
                    Debug.LogError(errorMessage);

                    OnAssetBundleLoadFail(bundleName, errorDescription);
                }
            }
        }

        /// <summary>
        /// Writes the downloaded bytes to path.tmp and then moves the file to its final name, so a
        /// partly written file exists only under the .tmp name and IsCached does not count it. Only
        /// an IOException is caught; it clears the success flag and sets a localized error.
        /// </summary>
        private void SaveInCache(WWW remoteRequest, string URL, ref bool assetBundleLoadSuccess, ref string errorDescription)
        {
            try {
                CreateCacheContainer();
                // The directory is created again in case it was removed, and if it still is not
                // there, the throw sends this save into the failure path.
                if (!Directory.Exists(assetBundlesCacheDirectory)) {
                    throw (new IOException("Missing asset bundles cache directory."));
                }

                string path = GetCachePathForURL(URL);
                string temporaryPath = path + ".tmp";
                FileStream fileStream = File.Create(temporaryPath);
                fileStream.Write(remoteRequest.bytes, 0, remoteRequest.bytes.Length);
                fileStream.Flush();
                fileStream.Close();
                File.Move(temporaryPath, path);
            } catch (IOException e) {
                assetBundleLoadSuccess = false;
                errorDescription = GetLocalized("asset_bundle.cant_save_file_on_disk");
                Debug.LogError("Saving asset bundle in local cache fail with excetion: " + e.Message);
            }
        }

        private string GetLocalized(string key)
        {
            // Callers run Replace("{0}", ...) on the result, so without a provider they receive
            // the key with any {0} placeholder replaced.
            return localizationProvider != null ? localizationProvider.GetLocalized(key) : key;
        }

        private bool IsLocalURL(string URL)
        {
            int iMax = localFilePrefixes.Length;
            for (int i = 0; i < iMax; ++i) {
                string localPrefix = localFilePrefixes[i];
                int localPrefixLength = localPrefix.Length;
                if (string.Compare(URL, 0, localPrefix, 0, localPrefixLength, StringComparison.OrdinalIgnoreCase) == 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The request is removed from the table first. For a download only, the bundle is unloaded
        /// with its objects and success callbacks receive null, but the cache file stays. Otherwise
        /// the asset named first by GetAllAssetNames is extracted and stored, gets OnPostLoad, and
        /// is passed to onSuccess.
        /// </summary>
        private void OnAssetBundleLoaded(string name, AssetBundle assetBundle)
        {
            AssetBundleRequest request;
            if (assetBundleRequests.TryGetValue(name, out request)) {
                assetBundleRequests.Remove(name);

                if (request.onlyDownload) {
                    assetBundle.Unload(true);

                    if (request.onSuccess != null) {
                        try {
                            request.onSuccess.Invoke(null);
                        } catch (Exception e) {
                            Debug.LogException(e);
                        }
                    }
                } else {
                    var asset = assetBundle.LoadAsset(assetBundle.GetAllAssetNames()[0]);

                    if (asset == null) {
                        Debug.LogWarning("main asset is null! " + name);
                    }

                    // The indexer replaces an entry left from an earlier load of the same name.
                    loadedAssets[name] = asset;

                    IAssetBundleMainAsset mainAssetInterface = asset as IAssetBundleMainAsset;
                    if (mainAssetInterface != null) {
                        try {
                            mainAssetInterface.OnPostLoad();
                        } catch (Exception e) {
                            Debug.LogException(e);
                        }
                        loadedMainAssets[name] = mainAssetInterface;
                    }

                    // Unload(false) releases the bundle but leaves the extracted asset alive, and
                    // keeping the bundle instead allows that asset to be re-extracted later.
                    if (request.keepAssetBundleInMemory) {
                        loadedAssetBundles.Add(name, assetBundle);
                    } else {
                        assetBundle.Unload(false);
                    }

                    if (request.onSuccess != null) {
                        try {
                            request.onSuccess.Invoke(asset);
                        } catch (Exception e) {
                            Debug.LogException(e);
                        }
                    }
                }

                // Callbacks have already run by now; Cleanup only detaches them and marks the
                // request invalid.
                request.Cleanup();
            } else {
                Debug.LogError("AssetBundleManager.OnAssetBundleLoaded unloading name='"+name+"' - missing related request object.");
                // There is no request to deliver to, for example because it was cancelled, so the
                // bundle is unloaded with its objects.
                assetBundle.Unload(true);
            }
        }


        /// <summary>
        /// Handles an audio clip or texture, which has no bundle to unload. Apart from that it
        /// follows OnAssetBundleLoaded: it stores the asset, calls OnPostLoad and notifies the
        /// callbacks, or passes null when the request only downloads.
        /// </summary>
        private void OnAssetLoaded(string name, UnityEngine.Object asset)
        {
            AssetBundleRequest request;
            if (assetBundleRequests.TryGetValue(name, out request)) {
                assetBundleRequests.Remove(name);

                if (request.onlyDownload) {
                    if (request.onSuccess != null) {
                        try {
                            request.onSuccess.Invoke(null);
                        } catch (Exception e) {
                            Debug.LogException(e);
                        }
                    }
                } else {
                    if (asset == null) {
                        Debug.LogWarning("main asset is null! " + name);
                    }

                    loadedAssets[name] = asset;

                    IAssetBundleMainAsset mainAssetInterface = asset as IAssetBundleMainAsset;
                    if (mainAssetInterface != null) {
                        mainAssetInterface.OnPostLoad();

                        loadedMainAssets[name] = mainAssetInterface;
                    }

                    if (request.onSuccess != null) {
                        try {
                            request.onSuccess.Invoke(asset);
                        } catch (Exception e) {
                            Debug.LogException(e);
                        }
                    }
                }

                request.Cleanup();
            } else {
                Debug.LogError("AssetBundleManager.OnAssetBundleLoaded unloading name='" + name + "' - missing related request object.");
            }
        }

        private void OnAssetBundleLoadFail(string name, string errorDescription)
        {
            // Every failure is logged here as well as in the coroutine before the listeners are
            // notified.
            Debug.LogError("Loading asset bunde '" + name + "' fail with error: " + errorDescription);

            AssetBundleRequest request;
            if (assetBundleRequests.TryGetValue(name, out request)) {
                // The request is removed before onFail runs, so a retry started from inside the
                // callback creates a new request.
                assetBundleRequests.Remove(name);

                if (request.onFail != null) {
                    try {
                        request.onFail.Invoke(errorDescription);
                    } catch (Exception e) {
                        Debug.LogException(e);
                    }
                }

                request.Cleanup();
            }
        }

        /// <summary>
        /// Builds the cache path and creates its directory, then keeps the manager alive across
        /// scene loads.
        /// </summary>
        public override void Init()
        {
            assetBundlesCacheDirectory = Path.Combine(Application.persistentDataPath, ASSET_BUNDLES_DIRECTORY);
            CreateCacheContainer();

            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            // Requests are cleaned without calling onFail, so pending callers get no notice. Main
            // assets receive OnPreUnload before the kept bundles unload with their objects.
            StopAllCoroutines();
            
            foreach (KeyValuePair<string, AssetBundleRequest> kv in assetBundleRequests){
                if (kv.Value != null){
                    kv.Value.Cleanup();
                }
            }

            assetBundleRequests.Clear();

            foreach (KeyValuePair<string, IAssetBundleMainAsset> kv in loadedMainAssets) {
                if (kv.Value != null){
                    kv.Value.OnPreUnload();
                }
            }

            loadedMainAssets.Clear();
            loadedAssets.Clear();

            foreach (KeyValuePair<string, AssetBundle> kv in loadedAssetBundles){
                if (kv.Value != null){
                    kv.Value.Unload(true);
                }
            }

            loadedAssetBundles.Clear();

            Scheduler scheduler = Scheduler.Instance;
            // Unity's bool conversion is false for a destroyed Scheduler, so the queued GC steps
            // are unscheduled only when the scheduler still exists.
            if (scheduler){
                scheduler.Unschedule(RunGarbageCollect);
                scheduler.Unschedule(UnloadUnusedAssets);
            }
        }

        private void CreateCacheContainer()
        {
            IOUtils.CreateDirectory(assetBundlesCacheDirectory);
        }

        private bool IsCached(string assetBundleURL)
        {
            // A file counts as cached only if it exists under its final name; .tmp files left from
            // an interrupted save do not count.
            return File.Exists(GetCachePathForURL(assetBundleURL));
        }

        private string GetCachePathForURL(string assetBundleURL)
        {
            // Only the file name of the path that IOUtils.GetPathForURL returns is kept, so
            // different URLs that end in the same file name map to the same cache file.
            return Path.Combine(assetBundlesCacheDirectory, Path.GetFileName(IOUtils.GetPathForURL(assetBundleURL)));
        }
    }

}
