/*
 * Loads the configured common asset bundles, then fonts, then store fonts, one item at a time.
 * Each pass of LoadNextAssetBundle rescans all three lists, counts already-loaded items, starts
 * the first unloaded one and returns. The success callbacks start the next pass. When nothing is
 * left, it shows the loader and performs onCompleted. A failed bundle load is retried through the
 * scheduler, and progress is reported to the scene's level loader bar.
 */
using System;

using Garravel;
using GameMap;
using System.Collections.Generic;
using UnityEngine;

namespace ApplicationFlowStates
{
	public class StateLoadCommonAssetBundles : State
	{
		public Transition onCompleted;

		private LevelLoader loader;
		private string[] commonAssetBundles;
		private AssetBundleFont[] commonAssetBundlesFonts;
		private AssetBundleStoreFont[] commonAssetBundleStoreFonts;

		private List<AssetBundleFont> registeredFonts;
		private List<AssetBundleStoreFont> registeredFontStores;

		/// <summary>
		/// Stops a second load from starting while one is still pending, such as a retry firing
		/// during a load.
		/// </summary>
		private bool loadingInProgress;

		private float loadedElements;
		private float totalElements;

		public StateLoadCommonAssetBundles(StateMachine machine, string name, string[] commonAssetBundles,
			AssetBundleFont[] commonAssetBundlesFonts, AssetBundleStoreFont[] commonAssetBundleStoreFonts)
			: base(machine, name)
		{
			this.commonAssetBundles = commonAssetBundles;
			this.commonAssetBundlesFonts = commonAssetBundlesFonts;
			this.commonAssetBundleStoreFonts = commonAssetBundleStoreFonts;
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			if (!IsActive)
			{
				return;
			}

			registeredFonts = new List<AssetBundleFont>(1);
			registeredFontStores = new List<AssetBundleStoreFont>(1);

            // The loader is looked up by object name only once and reused on later entries.
            if (loader == null)
            {
			    var go = GameObject.Find("GameLoader");
			    if (go)
			    {
				    loader = go.GetComponent<LevelLoader>();
			    }
            }

			LoadNextAssetBundle();
		}

		protected override void OnExit()
		{
			// Cancels a pending retry and drops font callbacks so that no callback continues
			// loading after the state is left.
			var scheduler = Garravel.Scheduler.Instance;
			if (scheduler)
			{
				scheduler.Unschedule(RetryLoad);
			}

			UnregisterAllFonts();
			UnregisterAllFontStores();
			registeredFonts = null;
			registeredFontStores = null;


			base.OnExit();
		}

		void UnregisterAllFonts()
		{
			if (registeredFonts == null)
			{
				return;
			}

			for (int i = 0, emax = registeredFonts.Count; i < emax; ++i)
			{
				var font = registeredFonts[i];
				font.onCompleted -= OnFontLoadSuccess;
			}
			registeredFonts.Clear();
		}

		void UnregisterAllFontStores()
		{
			if (registeredFontStores == null)
			{
				return;
			}

			for (int i = 0, emax = registeredFontStores.Count; i < emax; ++i)
			{
				var font = registeredFontStores[i];
				font.onCompleted -= OnFontLoadSuccess;
			}
			registeredFontStores.Clear();
		}

		private void LoadNextAssetBundle()
		{
			if (loadingInProgress)
			{
				return;
			}

			// Recounted from zero each pass; e.g. with 3 bundles and 2 fonts where the first two
			// bundles are loaded, loadedElements reaches 2 out of 5 before the third bundle
			// starts.
			loadedElements = 0;
			totalElements = (commonAssetBundles != null ? commonAssetBundles.Length : 0) +
							(commonAssetBundlesFonts != null ? commonAssetBundlesFonts.Length : 0) +
							(commonAssetBundleStoreFonts != null ? commonAssetBundleStoreFonts.Length : 0);

			if (commonAssetBundles != null && commonAssetBundles.Length > 0)
			{
				AssetBundleManagerWithDependencies loader = MonoSingleton<AssetBundleManagerWithDependencies>.instance;

				for (int i = 0; i < commonAssetBundles.Length; ++i)
				{
					var assetBundleName = commonAssetBundles[i];

					if (loader.IsAssetBundleLoaded(assetBundleName))
					{
						loadedElements++;
						continue;
					}

					loadingInProgress = true;
					loader.LoadAssetBundle(
						assetBundleName,
						OnLoadSuccess,
						OnLoadFail,
						OnLoadProgress
					);

					return;
				}
			}

			if (commonAssetBundlesFonts != null && commonAssetBundlesFonts.Length > 0)
			{
				for (int i = 0; i < commonAssetBundlesFonts.Length; ++i)
				{
					var font = commonAssetBundlesFonts[i];

					if (font.WasLoaded)
					{
						loadedElements++;
						continue;
					}

					loadingInProgress = true;
					registeredFonts.Add(font);
					font.onCompleted += OnFontLoadSuccess;
					font.Preload();

					return;
				}
			}

			if (commonAssetBundleStoreFonts != null && commonAssetBundleStoreFonts.Length > 0)
			{
				for (int i = 0; i < commonAssetBundleStoreFonts.Length; ++i)
				{
					var font = commonAssetBundleStoreFonts[i];

					if (font.WasLoaded)
					{
						loadedElements++;
						continue;
					}

					loadingInProgress = true;
					registeredFontStores.Add(font);
					font.onCompleted += OnFontLoadSuccess;
					font.Preload();

					return;
				}
			}

			if (loader != null)
			{
			    loader.ShowLoading();
			}

			// Reports final progress: with no items at all, (0+1)/0 is positive infinity and
			// Clamp01 turns it into 1.
			OnLoadProgress(0, 1);
			onCompleted.Perform();
		}

		private void OnLoadSuccess(UnityEngine.Object obj)
		{
			loadingInProgress = false;
			LoadNextAssetBundle();
		}

		private void OnLoadFail(string errorDescription)
		{
			loadingInProgress = false;
			// Loading pauses here; RetryLoad runs a fresh pass later with a delay argument of 10.
			Scheduler.Instance.Schedule(RetryLoad, 10);
		}

		void RetryLoad()
		{
			LoadNextAssetBundle();
		}

		/// <summary>
		/// Shared by fonts and store fonts; every font subscription is dropped before the next
		/// pass, which may register a new one.
		/// </summary>
		void OnFontLoadSuccess()
		{
			loadingInProgress = false;
			UnregisterAllFonts();
			UnregisterAllFontStores();
			LoadNextAssetBundle();
		}

		private void OnLoadProgress(float total, float bundleProgress)
		{
			if (loader)
			{
				// E.g. 2 of 5 items loaded and the current bundle half done give (2+0.5)/5 = 0.5,
				// which is shown as 0.625; this state keeps the bar within 0.5..0.75.
				float progress = Mathf.Clamp01((loadedElements + bundleProgress)/totalElements);
				loader.UpdateProgress(0.5f + (0.25f*progress));
			}
		}

		private class Log : GameLogGeneric<Log> {}
	}
}
