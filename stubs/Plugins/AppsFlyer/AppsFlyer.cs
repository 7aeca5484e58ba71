// Stand-in for the AppsFlyer SDK (install attribution and event tracking): events are recorded in trackedEvents and sent
// nowhere; no conversion data ever arrives.
using System.Collections.Generic;
using UnityEngine;

public static class AppsFlyer
{
	/// <summary>Each tracked event: its name and values.</summary>
	public static readonly List<KeyValuePair<string, Dictionary<string, string>>> trackedEvents = new List<KeyValuePair<string, Dictionary<string, string>>>();

	public static void setAppsFlyerKey(string key)
	{
	}

	public static void setAppID(string appId)
	{
	}

	public static void setIsDebug(bool isDebug)
	{
	}

	public static void loadConversionData(string callbackObject, string successMethod, string failureMethod)
	{
	}

	public static void trackAppLaunch()
	{
	}

	public static void trackEvent(string eventName, string eventValue)
	{
		trackRichEvent(eventName, new Dictionary<string, string> { { "value", eventValue } });
	}

	public static void trackRichEvent(string eventName, Dictionary<string, string> eventValues)
	{
		trackedEvents.Add(new KeyValuePair<string, Dictionary<string, string>>(eventName, eventValues));
	}
}

/// <summary>
/// The object the SDK sends the conversion data to.
/// </summary>
public class AppsFlyerTrackerCallbacks : MonoBehaviour
{
	public void didReceiveConversionData(string conversionData)
	{
		Debug.Log("AppsFlyer conversion data: " + conversionData);
	}

	public void didReceiveConversionDataWithError(string error)
	{
		Debug.Log("AppsFlyer conversion data error: " + error);
	}
}
