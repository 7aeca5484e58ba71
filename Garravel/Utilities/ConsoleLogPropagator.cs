/*
 * Sends Unity's log messages on to any number of callbacks. Its single handler is attached to
 * Application.logMessageReceived when the first callback is added, and detached once the callback
 * list becomes empty.
 */
using System;
using UnityEngine;

public static class ConsoleLogPropagator
{
	private static UnityEngine.Application.LogCallback callbacks;
	private static bool registered;

	public static void Register(UnityEngine.Application.LogCallback logCallback)
	{
		if (logCallback == null)
		{
			throw new ArgumentNullException();
		}

		callbacks += logCallback;
		Register();
	}

	public static void Unregister(UnityEngine.Application.LogCallback logCallback)
	{
		callbacks -= logCallback;
		if (callbacks == null)
		{
			Unregister();
		}
	}

	private static void Register()
	{
		if (registered)
		{
			return;
		}

		registered = true;
		Application.logMessageReceived += HandleLog;
	}

	private static void Unregister()
	{
		if (!registered)
		{
			return;
		}

		registered = false;
		Application.logMessageReceived -= HandleLog;
	}

	private static void HandleLog(string condition, string stackTrace, LogType type)
	{
		// The delegate is copied to a local so that a callback removed between the null check and
		// the call cannot leave a null delegate to invoke.
		var temporalCallback = callbacks;
		if (temporalCallback != null)
		{
			temporalCallback(condition, stackTrace, type);
		}
	}
}
