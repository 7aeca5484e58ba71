using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Collections.ObjectModel;
using System.Text;
using System.Linq;

namespace Garravel
{
	public class AssetBundleManagerWithDependencies : MonoSingleton<AssetBundleManagerWithDependencies> 
	{
		private class Log : GameLogGeneric<Log> {}

		[Serializable] 
		public class TestingPrefixValue
		{
			public string name;
			public string value;
			public string[] fallback;

			public TestingPrefixValue(string name, string value, params string[] fallback)
			{
				this.name 		= name;
				this.value 		= value;
				this.fallback	= fallback;
			}
		}
		
		public event Action onFirstRequestBegin;
		public event Action onLastRequestEnd;

		public event Action<string> onAssetBundleCached;
		public event Action<string> onAssetBundleUncached;

		public event Action onAssetBundlesCacheClean;

		public string[] 	contentServerURL;
		public bool					useDirectoryForVersionForEditorLocaly;
		
		[CustomTitle("Load asset from sources (editor only)")]
		public bool					loadAssetsFromSources;

		[CustomTitle("Use remote asset bundle (editor only)")]
		[EditableIf("loadAssetsFromSources", true)]
		public bool					loadAssetsBundleFromRemote;

		private Dictionary<string, AssetBundleInfo> 	bundlesInfo;
		private List<string> 				allAvailableAssetBundleNames;
		private ReadOnlyCollection<string> 	allAvailableAssetBundleNamesRO;

		private AssetBundleManager					assetBundleManager;
		public int requestsInProgress
		{
			get
			{ 
				return assetBundleRequests.Count;
			}
		}
		private bool								anyRequestIsProcessing;

		public bool							useDirectoryForPlatform 				= true;
		public bool							useDirectoryForVersionForEditorRemote 	= true;
		public bool							useDirectoryForVersion					= true;
		public TestingPrefixValue[] 		testingPrefixValues = new TestingPrefixValue[] { new TestingPrefixValue("res", "sd", "sd", "ld") };

		private bool 						cacheFlagsWasUpdated;

		private class AssetBundleRequest
		{
			public readonly AssetBundleInfo info;	
			public Action<UnityEngine.Object> 	onSuccess;
			public Action<string>				onFail;
			public Action<float, float> 		onProgressChange;
			public bool 						onlyDownload;

			public AssetBundleRequest(AssetBundleInfo info)
			{
				this.info = info;
			}

			public bool IsInvalid {get; private set; }

			public void Cleanup()
			{
				IsInvalid 	   = true;
				this.onSuccess = null;
				this.onFail    = null;
				this.onProgressChange = null;
			}
		}

		private readonly Dictionary<string, AssetBundleRequest> assetBundleRequests = new Dictionary<string, AssetBundleRequest>();
		
		public ILocalizationProvider localizationProvider
		{
			get
			{ 
				return assetBundleManager.localizationProvider;
			}
			set
			{
				assetBundleManager.localizationProvider = value;
			}
		}

		public IVersionProvider versionProvider
		{
			get
			{ 
				return assetBundleManager.versionProvider;
			}
			set
			{
				assetBundleManager.versionProvider = value; 
				UpdateIsCachedFlag();
			}
		} 

		private IAssetBundlePrefixesProvider _prefixProvider;
		public IAssetBundlePrefixesProvider prefixProvider 
		{ 
			get 
			{ 
				return _prefixProvider;
			} 
			set 
			{ 
				_prefixProvider = value; 
				UpdateIsCachedFlag();
			} 
		}

		public ReadOnlyCollection<string> AllAvailableBundleNames
		{
			get
			{ 
				return allAvailableAssetBundleNamesRO;
			}
		}

		private readonly HashSet<string> allRequestedAssetBundles = new HashSet<string>();

		public bool IsAssetBundleAvailable(string bundleName)
		{
			return bundlesInfo.ContainsKey(bundleName);
		}

		public bool IsAssetBundleRequiredOnStart(string bundleName)
		{
			AssetBundleInfo bundleInfo;
			if (bundlesInfo.TryGetValue(bundleName, out bundleInfo))
			{
				return bundleInfo.downloadOnStart;
			}
			return false;
		}

		public bool IsAssetBundleLoading(string bundleName)
		{
			if (assetBundleRequests.ContainsKey(bundleName))
			{
				return true;
			}
			return assetBundleManager.IsAssetBundleLoading(bundleName);
		}

		public bool IsAssetBundleLoaded(string bundleName)
		{
			return assetBundleManager.IsAssetBundleLoaded(bundleName);
		}

		public bool IsAssetBundleCached(string name)
		{
			return IsAssetBundleCachedInternal(name, true);
		}
		

		private bool IsAssetBundleCachedInternal(string name, bool sendNotification)
		{
			if (IsAssetBundleBuildIn(name))
			{
				return true;
			}
			AssetBundleInfo bundleInfo;
			if (bundlesInfo.TryGetValue(name, out bundleInfo))
			{
				for (var node = bundleInfo; node != null; node = node.parent)
				{
					var key= node.bundleName;
					if (false == node.buildIn && false == AnyURLIsCached(key, GetURLs(key)))
					{
						bundleInfo.SetIsCached(false);
						if (sendNotification)
						{
							NotifyAssetBundleWasCached(bundleInfo);
						}
						return false;
					}
				}
				bundleInfo.SetIsCached(true);
				if (sendNotification)
				{
					NotifyAssetBundleWasCached(bundleInfo);
				}
				return true;
			}
			return false;
		}

		public bool IsAssetBundleBuildIn(string bundleName)
		{
			AssetBundleInfo bundleInfo;
			if (bundlesInfo.TryGetValue(bundleName, out bundleInfo))
			{
				return bundleInfo.buildIn;
			}
			return false;
		}

		public int GetAssetBundleSize(string bundleName)
		{
			AssetBundleInfo bundleInfo;
			if (!bundlesInfo.TryGetValue(bundleName, out bundleInfo))
			{
				return 0;				
			}
			string resultVariant;
			int size;
			if (bundleInfo.TryGetBestMatchingVariant(prefixProvider, out resultVariant, out size))
			{
				return size;
			}
			Debug.LogError(string.Format("Can't find matching variant for asset bundle '{0}'.", bundleName));
			return 0;
		}

		public bool IsAssetBundleAndDependenciesBuildIn(string bundleName)
		{
			AssetBundleInfo bundleInfo;
			if (bundlesInfo.TryGetValue(bundleName, out bundleInfo))
			{
				for (var node = bundleInfo; node != null; node = node.parent)
				{
					if (false == node.buildIn)
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}

		public void CleanDownloadedData()
		{
			if (allRequestedAssetBundles.Count > 0)
			{
				allRequestedAssetBundles.Clear();
				SaveDownloadRequestAssetBundleList();
			}
			InternalCleanDownloadedData();
			UpdateIsCachedFlag();
			if (onAssetBundlesCacheClean != null)
			{
				onAssetBundlesCacheClean();
			}
		}

		public void DownloadAssetBundle(string bundleName, Action<UnityEngine.Object> onSuccess, Action<string> onFail, Action<float, float> onProgress = null)
		{
			LoadAssetBundle(bundleName, onSuccess, onFail, onProgress, true);
		}

		public void LoadAssetBundle(string bundleName, Action<UnityEngine.Object> onSuccess, Action<string> onFail, Action<float, float> onProgress = null)
		{
			LoadAssetBundle(bundleName, onSuccess, onFail, onProgress, false);
		}

		public void UnregisterListenerForAssetBundleLoad(string bundleName, Action<UnityEngine.Object> onSuccess, Action<string> onFail, Action<float, float> onProgress = null)
		{
			AssetBundleRequest request;
			if (assetBundleRequests.TryGetValue(bundleName, out request))
			{
				request.onSuccess 		-= onSuccess;
				request.onFail 			-= onFail;
				request.onProgressChange-= onProgress;
			}
			else if (assetBundleManager != null)
			{
				assetBundleManager.UnregisterListenerForAssetBundleLoad(bundleName, onSuccess, onFail, onProgress);
			}
		}

		public bool UnloadAssetBundle(string name, bool unloadAllLoadedObjects = false, bool unloadAllBundlesWhichRequireThisBundle = false)
		{
			if (name == null)
			{
				name = string.Empty;
			}

			if (string.IsNullOrEmpty(name))
			{
				return false;
			}

			AssetBundleInfo info;
			if (!bundlesInfo.TryGetValue(name, out info))
			{
				return true;
			}
			
			if (assetBundleManager.IsAssetBundleLoadedOrLoading(name))
			{
				if (unloadAllBundlesWhichRequireThisBundle)
				{
					var childs = info.childs;
					for(int i = 0, j = childs.Count; i < j; i++)
					{
						UnloadAssetBundle(childs[i].bundleName, unloadAllLoadedObjects, unloadAllBundlesWhichRequireThisBundle);
					}
				}
				else if (IsAnyAssetBundleChildLoadedOrLoading(info))
				{
					return false;
				}
				assetBundleManager.UnloadAssetBundle(name, unloadAllLoadedObjects);
			}
			return true;
		}

		private bool IsAnyAssetBundleChildLoadedOrLoading(AssetBundleInfo info)
		{
			var childs = info.childs;
			for(int i = 0, j = childs.Count; i < j; i++)
			{
				var child = childs[i];
				if (assetBundleManager.IsAssetBundleLoadedOrLoading(child.bundleName))
				{
					return true;
				}
				if (IsAnyAssetBundleChildLoadedOrLoading(child))
				{
					return true;
				}
			}
			return false;
		}

		public void UnloadAllAssetBundles(bool unloadAllLoadedObjects)
		{
			assetBundleManager.UnloadAllAssetBundles(unloadAllLoadedObjects);
			CancelAllAssetBundleRequests();
		}

		public void CancelAllAssetBundleRequests()
		{
			List<Action<string>> toNotify = null;
			if (assetBundleRequests.Count > 0)
			{
				toNotify = new List<Action<string>>();
				foreach(KeyValuePair<string, AssetBundleRequest> kvp in assetBundleRequests)
				{
					var request = kvp.Value;
					if (request.onFail != null)
					{
						toNotify.Add(request.onFail);
					}
					kvp.Value.Cleanup();
				}
				assetBundleRequests.Clear();
			}

			anyRequestIsProcessing = false;

			assetBundleManager.CancelAllAssetBundleRequests();

			if (toNotify != null)
			{
				string error = GetLocalized("asset_bundle.loading_canceled");
				for(int i = 0, j = toNotify.Count; i < j; i++)
				{
					toNotify[i](error);
				}
			}
		}

		public List<string> GetAllRequestedAssetBundleNames()
		{
			return allRequestedAssetBundles.ConvertToList();
		}

		public void CleanAllRequestedAssetBundlesNames()
		{
			if (allRequestedAssetBundles.Count > 0)
			{
				allRequestedAssetBundles.Clear();
				SaveDownloadRequestAssetBundleList();
			}
		}

		public override void Init()
		{
			base.Init();

			assetBundleManager = MonoSingleton<AssetBundleManager>.instance;

			if (versionProvider == null || localizationProvider == null || prefixProvider == null)
			{
				Component[] components = GetComponents<Component>();
				for(int i = 0, j = components.Length; i < j; i++)
				{
					Component c = components[i];
					if (versionProvider == null && c is IVersionProvider)
					{
						versionProvider = (IVersionProvider)c;
					}
					if (localizationProvider == null && c is ILocalizationProvider)
					{
						localizationProvider = (ILocalizationProvider)c;
					}
					if (prefixProvider == null && c is IAssetBundlePrefixesProvider && c != this)
					{
						prefixProvider = (IAssetBundlePrefixesProvider)c;
					}
				}
			}

			LoadMetadata();
			LogMetadata();
			LoadRequestedAssetBundlesList();
			UpdateIsCachedFlag();
			DontDestroyOnLoad(gameObject);
			allAvailableAssetBundleNamesRO = new ReadOnlyCollection<string>(allAvailableAssetBundleNames);
		}

		private void LoadMetadata()
		{
			bundlesInfo = new Dictionary<string, AssetBundleInfo>();
			allAvailableAssetBundleNames = new List<string>();

			var sb = new StringBuilder();

			var metadata = Resources.Load<TextAsset>("Config/AssetBundlesInfo");		
			IDictionary informations = (IDictionary) JSON.Decode(metadata.text);

			foreach (DictionaryEntry entry in informations)
			{
				var bundleName = (string)entry.Key;
				var bundleInfo = (IDictionary)entry.Value;
				var buildIn = (bool)bundleInfo["bi"];
				var keepInMemory = (bool)bundleInfo["kim"];
				var downloadOnStart = (bool)bundleInfo["ds"];
				var prefixOrder = (IList)bundleInfo["p"];
				var variants = (IList)bundleInfo["av"];
				if (variants.Count < 1)
				{
					Debug.LogError(string.Format("Asset bundle '{0}' hasn't any variant!", bundleName));
				}
				var info = new AssetBundleInfo();
				bundlesInfo.Add(bundleName, info);
				info.bundleName		= bundleName;
				info.buildIn		= buildIn;
				info.keepInMemory	= keepInMemory;
				info.downloadOnStart= downloadOnStart;

				var prefixOrdering = new List<string>();
				for(int i = 0; i < prefixOrder.Count; i++)
				{
					prefixOrdering.Add((string)prefixOrder[i]);
				}
				prefixOrdering.Sort();
				
				int prefixCount = prefixOrdering.Count;
				int prefixIndex = prefixCount - 1;

				AssetBundleVariantsNode node = null;

				for(int i = 0; i < variants.Count; i++)
				{
					var variant         = (IDictionary) variants[i];
					var prefixes        = (IDictionary) variant["p"];
					var size 			= DataUtils.SafeGetInt(variant, "s", 0);

					if (node == null)
					{
						node = new AssetBundleVariantsNode();
						info.variantTree = node;
					}

					if (prefixCount > 0)
					{
						TextUtils.Clear(sb);
						sb.Append(bundleName);

						var child = node;
						for (int k = 0; k < prefixCount; k++)
						{
							var prefix = prefixOrdering[k];
							var val = (string)prefixes[prefix];

							sb.Append("-");
							sb.Append(val);

							child.prefixName = prefix;

							if (child.childs == null)
							{
								child.childs = new Dictionary<string, AssetBundleVariantsNode>();
							}

							AssetBundleVariantsNode newChild;
							if (!child.childs.TryGetValue(val, out newChild))
							{
								child.childs[val] = newChild 
										= new AssetBundleVariantsNode();
							}
							if (k < prefixIndex)
							{
								child = newChild;
							}
							else
							{
								newChild.variantSize = size;
								newChild.variantName = sb.ToString();
							}
						}
					}
					else
					{
						node.prefixName = null;
						node.variantSize = size;
						node.variantName = bundleName;
					}
				}
			}
			
			foreach (DictionaryEntry entry in informations)
			{
				var bundleName = (string)entry.Key;
				var bundleInfo = (IDictionary)entry.Value;
				var parentBundleName = DataUtils.SafeGetString(bundleInfo, "d", null);
				if (!string.IsNullOrEmpty(parentBundleName))
				{
					
					var child = bundlesInfo[bundleName];
					var parent = bundlesInfo[parentBundleName];
					parent.childs.Add(child);
					child.parent = parent;
				}
			}

			foreach(KeyValuePair<string, AssetBundleInfo> kvp in bundlesInfo)
			{
				var info = kvp.Value;
				if (info.parent != null)
				{
					continue;
				}
				allAvailableAssetBundleNames.Add(info.bundleName);
				AppendChildNames(info, allAvailableAssetBundleNames);
			}

			CheckForCyclesInMetadata();
		}

		private void AppendChildNames(AssetBundleInfo parent, List<string> list)
		{
			foreach(AssetBundleInfo child in parent.childs)
			{
				list.Add(child.bundleName);
				AppendChildNames(child, list);
			}
		}

		private void CheckForCyclesInMetadata()
		{
			var stackTrace = new HashSet<AssetBundleInfo>();
			foreach(KeyValuePair<string, AssetBundleInfo> kvp in bundlesInfo)
			{
				CheckForCycleForBundle(kvp.Value, stackTrace);
			}
		}

		private void CheckForCycleForBundle(AssetBundleInfo bundleInfo, HashSet<AssetBundleInfo> stackTrace)
		{
			if (!stackTrace.Add(bundleInfo))
			{
				throw new Exception("Cycle in asset bundles dependencies.");
			}
			for(int i = 0; i < bundleInfo.childs.Count; i++)
			{
				var child = bundleInfo.childs[i];
				CheckForCycleForBundle(child, stackTrace);
			}

			stackTrace.Remove(bundleInfo);
		}

		private void CleanIsCachedFlag()
		{
			foreach(KeyValuePair<string, AssetBundleInfo> kvp in bundlesInfo)
			{
				var info = kvp.Value;
				info.SetIsCached(false);
			}
		}

		private void UpdateIsCachedFlag()
		{
			if (cacheFlagsWasUpdated)
			{
				return;
			}

			if (assetBundleManager == null || bundlesInfo == null || prefixProvider == null || versionProvider == null)
			{
				return;
			}

			cacheFlagsWasUpdated = true;

			// for correct work with parent and childs dependency flags isCached
			bool anyFlagWasUpdated = false;
			bool notifyCachedStatusQueue = false;
			
			do
			{
				anyFlagWasUpdated = false;
				foreach(KeyValuePair<string, AssetBundleInfo> kvp in bundlesInfo)
				{
					var info = kvp.Value;
					bool prevIsCached = info.isCached;
					IsAssetBundleCachedInternal(kvp.Key, false);
					if (info.isCached != prevIsCached)
					{
						anyFlagWasUpdated = true;
						notifyCachedStatusQueue = true;
					}
				}
			}
			while(anyFlagWasUpdated);

			if (notifyCachedStatusQueue)
			{
				foreach(KeyValuePair<string, AssetBundleInfo> kvp in bundlesInfo)
				{
					var info = kvp.Value;
					NotifyAssetBundleWasCached(info);
				}
			}
		}

		private void LogMetadata()
		{
		}

		private void LoadAssetBundle(string bundleName, Action<UnityEngine.Object> onSuccess, Action<string> onFail, Action<float, float> onProgress, bool onlyDownload)
		{
			AssetBundleInfo info;
			if (!bundlesInfo.TryGetValue(bundleName, out info))
			{
				onFail(string.Format("asset_bundle.invalid_name", bundleName));
				return;
			}

			if (onlyDownload)
			{
				bool allCached = true;
				for(var node = info; node != null; node = node.parent)
				{
					string name = node.bundleName;
					if (node.buildIn)
					{
						continue;
					}
					if (!assetBundleManager.IsAssetBundleCached(name, GetURLs(name)))
					{
						allCached = false;
						break;
					}
				}
				if (allCached)
				{
					info.SetIsCached(true);
					NotifyAssetBundleWasCached(info);

					onSuccess(null);
					return;
				}
			}
			else
			{
				if (assetBundleManager.IsAssetBundleLoaded(bundleName))
				{
					info.SetIsCached(true);
					NotifyAssetBundleWasCached(info);

					assetBundleManager.LoadAssetBundle(bundleName, GetURLs(bundleName), onSuccess, onFail, onProgress, info.keepInMemory);
					return;
				}
			}

			AssetBundleRequest request;
			if (!assetBundleRequests.TryGetValue(bundleName, out request))
			{
				request = new AssetBundleRequest(info);
				assetBundleRequests.Add(bundleName, request);
				request.onlyDownload = onlyDownload;
				if (assetBundleRequests.Count == 1)
				{
					if (onFirstRequestBegin != null)
					{
						onFirstRequestBegin();
					}
				}
			}
			else if (!onlyDownload)
			{
				request.onlyDownload = false;
			}

			request.onSuccess 		+= onSuccess;
			request.onFail 			+= onFail;
			request.onProgressChange+= onProgress;

			StartProcessingRequests();
		}

		private void NotifyAssetBundleWasCached(AssetBundleInfo info)
		{
			if (info.isCached && allRequestedAssetBundles.Add(info.bundleName))
			{
				SaveDownloadRequestAssetBundleList();
			}

			if (info.isNotified)
			{
				return;
			}
			info.isNotified = true;
			if (info.isCached)
			{
				if (onAssetBundleCached != null)
				{
					onAssetBundleCached(info.bundleName);
				}
			}
			else
			{
				if (onAssetBundleUncached != null)
				{
					onAssetBundleUncached(info.bundleName);
				}
 			}
		}

		private void StartProcessingRequests()
		{
			if (anyRequestIsProcessing || assetBundleRequests.Count <= 0)
			{
				return;
			}

			anyRequestIsProcessing = true;
			foreach(KeyValuePair<string, AssetBundleRequest> kvp in assetBundleRequests)
			{
				string			 assetBundle 	= kvp.Key;
				AssetBundleRequest currentRequest= kvp.Value;

				var info = currentRequest.info;
				var node = info;

				long totalElements = 0;
				long completedElements = 0;
			
				if (currentRequest.onlyDownload)
				{
					AssetBundleInfo nextBundleInfoToLoad = null;
					string[] nextBundleURLs = null;
					for (; node != null; node = node.parent)
					{
						totalElements ++;

						string[] URLs = GetURLs(node.bundleName);

						if (node.buildIn || assetBundleManager.IsAssetBundleCached(node.bundleName, URLs))
						{
							completedElements++;
							continue;
						}
						nextBundleURLs = URLs;
						nextBundleInfoToLoad = node;
					}
					if (nextBundleInfoToLoad == null)
					{
						assetBundleRequests.Remove(assetBundle);
						info.SetIsCached(true); 
						NotifyAssetBundleWasCached(info);
						if (currentRequest.onSuccess != null)
						{
							currentRequest.onSuccess.Invoke(null);
						}
						currentRequest.Cleanup();
						anyRequestIsProcessing = false;
						StartProcessingRequests();
						CheckAndNotifyLastAssetBundleRequestEnd();
					}
					else
					{
						assetBundleManager.DownloadAssetBundle(nextBundleInfoToLoad.bundleName, nextBundleURLs, 
							(obj) => { OnRequestSuccess(nextBundleInfoToLoad, obj); }, 
							(errorDescription) => { OnRequestFail(nextBundleInfoToLoad, errorDescription); },
							(totalProgress, bundleProgress) =>
							{
								if (currentRequest != null && currentRequest.onProgressChange != null)
								{
									float totalProgressTmp = (completedElements + bundleProgress) * 1.0f / totalElements;
									currentRequest.onProgressChange(totalProgressTmp, bundleProgress);
								}
							},
							info.keepInMemory);
					}
				}
				else
				{
					AssetBundleInfo nextBundleInfoToLoad = null;
					for (; node != null; node = node.parent)
					{
						totalElements ++;

						if (assetBundleManager.IsAssetBundleLoaded(node.bundleName))
						{
							completedElements++;
							continue;
						}
						nextBundleInfoToLoad = node;
					}
					if (nextBundleInfoToLoad == null)
					{
						nextBundleInfoToLoad = info;
					}
					assetBundleManager.LoadAssetBundle(nextBundleInfoToLoad.bundleName, GetURLs(nextBundleInfoToLoad.bundleName), 
						(obj) => { OnRequestSuccess(nextBundleInfoToLoad, obj); }, 
						(errorDescription) => { OnRequestFail(nextBundleInfoToLoad, errorDescription); },
						(total, progress) =>
						{
							if (currentRequest != null && currentRequest.onProgressChange != null)
							{
								float totalProgress = (completedElements + progress) * 1.0f / totalElements;
								currentRequest.onProgressChange(totalProgress, progress);
							}
						},
						nextBundleInfoToLoad.keepInMemory);
				}
				break;
			}
		}

		private void OnRequestSuccess(AssetBundleInfo info, UnityEngine.Object obj)
		{
			AssetBundleRequest request;
			if (assetBundleRequests.TryGetValue(info.bundleName, out request))
			{
				assetBundleRequests.Remove(info.bundleName);
			}

			info.SetIsCached(true); 
			NotifyAssetBundleWasCached(info);
			
			if (request != null && request.onSuccess != null)
			{
				request.onSuccess(obj);
			}
			anyRequestIsProcessing = false;
			StartProcessingRequests();
			CheckAndNotifyLastAssetBundleRequestEnd();
		}

		private void OnRequestFail(AssetBundleInfo info, string errorDescription)
		{
			AssetBundleRequest request;
			List<Action<string>> toNotify = null;
			if (assetBundleRequests.TryGetValue(info.bundleName, out request))
			{
				assetBundleRequests.Remove(info.bundleName);
				if (request.onFail != null)
				{
					if (toNotify == null)
					{
						toNotify = new List<Action<string>>();
					}
					toNotify.Add(request.onFail);
				}
				request.Cleanup();
			}
			FindRelatedRequestsForFailInChildsAndNotifyFail(info, ref toNotify);

			if (toNotify != null)
			{
				for(int i = 0, j = toNotify.Count; i < j; i++)
				{
					toNotify[i](errorDescription);
				}
			}
			anyRequestIsProcessing = false;
			StartProcessingRequests();	

			CheckAndNotifyLastAssetBundleRequestEnd();
		}

		private void CheckAndNotifyLastAssetBundleRequestEnd()
		{
			if (anyRequestIsProcessing)
			{
				return;
			}
			if (assetBundleRequests.Count <= 0)
			{
				if (onLastRequestEnd != null)
				{
					onLastRequestEnd();
				}
			}
		}

		private void FindRelatedRequestsForFailInChildsAndNotifyFail(AssetBundleInfo info, ref List<Action<string>> toNotify)
		{
			var childs = info.childs;
			for(int i = 0, j = childs.Count; i < j; i++)
			{		
				var child = childs[i];

				AssetBundleRequest request;
				if (assetBundleRequests.TryGetValue(child.bundleName, out request))
				{
					assetBundleRequests.Remove(child.bundleName);
					if (request.onFail != null)
					{
						if (toNotify == null)
						{
							toNotify = new List<Action<string>>();
						}
						toNotify.Add(request.onFail);
					}
					request.Cleanup();
				}
				FindRelatedRequestsForFailInChildsAndNotifyFail(child, ref toNotify);
			}
		}

		private void InternalCleanDownloadedData()
		{
			assetBundleManager.CleanDownloadedData();
		}

		private string GetLocalized(string key)
		{
			if (assetBundleManager.localizationProvider != null)
			{
				return assetBundleManager.localizationProvider.GetLocalized(key);
			}
			return key;
		}

		private bool AnyURLIsCached(string name, string[] URLs)
		{
			return assetBundleManager.IsAssetBundleCached(name, URLs);
		}

		private string[] GetURLs(string name)
		{
			AssetBundleInfo info;
			if (!bundlesInfo.TryGetValue(name, out info))
			{
				Log.Info("Can't find info for bundle name='"+name+"'.");
				return null;
			}
			var bundleName = GetFullAssetBundleName(info).ToLower();
			if (info.buildIn)
			{
				return new string[]{ IOUtils.GetURLForPath(IOUtils.GetStreamingAssetsPath(bundleName)) };
			}	
			if (useDirectoryForPlatform)
			{
				bundleName = IOUtils.CombineUnityPath(
#if UNITY_EDITOR
					UnityEditor.EditorUserBuildSettings.activeBuildTarget.ToString(),
#elif UNITY_ANDROID
					"Android",
#elif UNITY_IPHONE
					"iOS",
#endif
					bundleName);
			}
			if (useDirectoryForVersion
#if UNITY_EDITOR
				 && (loadAssetsBundleFromRemote ? useDirectoryForVersionForEditorRemote : useDirectoryForVersionForEditorLocaly)
#endif
			)
			{
				bundleName = IOUtils.CombineUnityPath(versionProvider.VersionString, bundleName);
			}
			bundleName = IOUtils.EscapeForURL(bundleName);
			int length = contentServerURL.Length;
			string[] URLs = new string[length];
			for(int i = 0; i < length; i++)
			{
				URLs[i] = IOUtils.CombineUnityPath(contentServerURL[i], bundleName);
			}
			return URLs;
		}

		private string GetFullAssetBundleName(AssetBundleInfo info)
		{
			string resultValue;
			int size;
			if (info.TryGetBestMatchingVariant(prefixProvider, out resultValue, out size))
			{
				return resultValue;
			}
			Debug.LogError(string.Format("Can't find matching variant for asset bundle '{0}'.", info.bundleName));
			return null;
		}

		private const string KEY_LIST_OF_REQUESTED_ASSET_BUNDLES = "bundles.all_requested";
		private const string KEY_DOWNLOADED_ASSETS_VERSION = "bundles.version";
		private const string KEY_DOWNLOADED_ASSETS_PLATFORM = "bundles.platform";

		private void LoadRequestedAssetBundlesList()
		{
			allRequestedAssetBundles.Clear();
			if (PlayerPrefs.HasKey(KEY_LIST_OF_REQUESTED_ASSET_BUNDLES))
			{
				string requestedAssetBundlesData = PlayerPrefs.GetString(KEY_LIST_OF_REQUESTED_ASSET_BUNDLES);
				var request = JSON.Decode(requestedAssetBundlesData) as IList;
				bool hasDataToModify = false;
				if (request != null)
				{
					for(int i = 0, j = request.Count; i < j; i++)
					{
						var name = request[i] as string;
						if (!string.IsNullOrEmpty(name))
						{
							if (bundlesInfo.ContainsKey(name))
							{
								allRequestedAssetBundles.Add(name);
							}
							else
							{
								hasDataToModify = true;
							}
						}
						else
						{
							hasDataToModify = true;						
						}
					}
				}
				if (hasDataToModify)
				{
					Debug.LogWarning("Some asset bundle names was changed or removed.");
					SaveDownloadRequestAssetBundleList();
				}
			}
		}

		private void SaveDownloadRequestAssetBundleList()
		{
			string json = JSON.Encode(allRequestedAssetBundles, false, false, int.MaxValue);
			PlayerPrefs.SetString(KEY_LIST_OF_REQUESTED_ASSET_BUNDLES, json);
			PlayerPrefs.Save();
		}
	}
}
