/*
 * Initialize acts once per process. It loads the settings text asset and parses it as JSON. On
 * Android it sets up AppsFlyer with the dev key and bundle identifier, adds a callbacks
 * GameObject, requests conversion data and tracks the launch. The authorization-granted handler is
 * subscribed only when that setup returns true. initialized is set even when setup returns false,
 * but an exception thrown for missing, empty or non-JSON settings leaves it unset, so a later call
 * tries again.
 */
using JsonFx.Json;
using System;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Starts AppsFlyer install tracking from the QuaravelConnectSettings resource; tracking runs only
/// on Android.
/// </summary>
public static class AppsFlyerController
{
	public const string QUARAVEL_CONNECT_SETTINGS_FILE = "QuaravelConnectSettings";

	public static bool initialized
	{
		get;
		private set;
	}

	public static void Initialize()
	{
		if (!initialized)
		{
			if (InitializePlatform(InitializeCallbacksTracker))
			{
				ApplicationManager.instance.quaravelHelpers.onAuthorizationResultGranted += OnQuaravelAuthorizationResultGranted;
			}
			initialized = true;
		}
	}

	private static void OnQuaravelAuthorizationResultGranted()
	{
		Debug.LogError("AF: OnQuaravelAuthorizationResultGranted");
		// The event value is "appswitch" when the connect client is installed and "weblogin"
		// otherwise.
		AppsFlyer.trackEvent("pgsConnectSucceeded", ApplicationManager.instance.quaravelConnect.IsClientInstalled ? "appswitch" : "weblogin");

	}

	private static void InitializeCallbacksTracker()
	{
		// This name is the one passed to loadConversionData as the callback object, so the two
		// must stay identical.
		GameObject gameObject = new GameObject("AppsFlyerTrackerCallbacks");
		gameObject.AddComponent <AppsFlyerTrackerCallbacks>();
	}

	private static void SetIsDebug()
	{
		AppsFlyer.setIsDebug(false);
	}

	private static bool InitializePlatform(Action initializeCallbacksTracker)
	{
		var settingsFile = Resources.Load<TextAsset>(QUARAVEL_CONNECT_SETTINGS_FILE);
		// Uses UnityEngine.Object's bool conversion, which is false when Resources.Load found no
		// asset.
		if (settingsFile == true)
		{
			if (string.IsNullOrEmpty( settingsFile.text ) == false)
			{
				var settings = JsonReader.Deserialize<Dictionary<string, object>>(settingsFile.text);
				// An empty JSON object also falls through to the "not JSON" exception.
				if(settings != null && settings.Count > 0)
				{
					var appsFlyerDevKey = Garravel.DataUtils.SafeGetString(settings, "AppsFlyerDevKey");

					
					if (Application.platform == RuntimePlatform.Android)
					{
						AppsFlyer.setAppsFlyerKey(appsFlyerDevKey);

						var bundleIdentifier = Garravel.VersionInfo.GetDefaultVersionInfo().bundleIdentifier;
						AppsFlyer.setAppID(bundleIdentifier);
						
						SetIsDebug();

						initializeCallbacksTracker();

						AppsFlyer.loadConversionData("AppsFlyerTrackerCallbacks", "didReceiveConversionData",
							"didReceiveConversionDataWithError");
						AppsFlyer.trackAppLaunch();
						return true;
					}
				}
				else
				{
					throw new Exception("QuaravelConnectSettings is not JSON!");
				}
			}
			else
			{
				throw new Exception("QuaravelConnectSettings is empty!");
			}
		}
		else
		{
			throw new System.IO.FileNotFoundException("QuaravelConnectSettings not found in Resources!");
		}
		// Reached on every platform other than Android once the settings have parsed.
		return false;
	}
}
