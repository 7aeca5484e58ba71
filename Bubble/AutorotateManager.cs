/*
 * Keeps the screen orientation matched to the physical device orientation, or holds it at a stored
 * orientation while the user's autorotate lock is on. The lock flag and the held orientation
 * persist in PlayerPrefs. Static fields hold the live state shared by the static API and the
 * singleton's per-frame polling in Start and Update. A temporary lock, on from the start, blocks
 * every screen change. Clearing it the first time initialises from the persisted lock, and later
 * clears reapply the orientation. Face-up, face-down and unknown readings keep the last accepted
 * orientation.
 */
using UnityEngine;
using System;


public sealed class AutorotateManager : Garravel.MonoSingleton<AutorotateManager>
{
	public const string AUTOROTATE_LOCKED_KEY = "autorotateLocked";
	public const string DEVICE_ORIENTATION_KEY = "deviceOrientation";
	/// <summary>
	/// In-memory copy of the lock, which decides whether UpdateScreenOrientation uses the stored or
	/// the current orientation.
	/// </summary>
	private static bool autorotateIsLocked = false;
	/// <summary>
	/// Set only by the first clearing of the temporary lock; until then the per-frame polling
	/// returns at once.
	/// </summary>
	private static bool inited = false;

	/// <summary>
	/// Starts true, so the screen orientation is not touched until a caller sets
	/// temporaryRotationLocked to false.
	/// </summary>
	private static bool _temporaryRotationLocked = true;

	void Start()
	{
		UpdateCurrentDeviceOrientation();
	}

	void Update()
	{
		UpdateCurrentDeviceOrientation();
	}

	public static bool persistentAutorotateIsLocked
	{
		get
		{
			// Any positive stored value means locked; a missing key reads as 0, which means
			// unlocked.
			return PlayerPrefs.GetInt(AUTOROTATE_LOCKED_KEY, 0) > 0;
		}
	}

	public static bool temporaryRotationLocked
	{
		get
		{
			return _temporaryRotationLocked;
		}
		set
		{
			// Only a change from true to false does anything; setting true, or setting the value
			// it already has, just stores it.
			bool tempDidChange = (_temporaryRotationLocked != value);
			_temporaryRotationLocked = value;
			if (tempDidChange && _temporaryRotationLocked == false)
			{
				if (inited == false)
				{
					inited = true;
					SetAutorotationLocked(persistentAutorotateIsLocked);
				}
				else
				{
					UpdateScreenOrientation();
				}
			}
		}
	}

	public override void Init ()
	{
		DontDestroyOnLoad(gameObject);
		SetAutorotationLocked(persistentAutorotateIsLocked);
	}

	/// <summary>
	/// If the request differs from the persisted flag, the flag is written and saved, and locking
	/// captures the current orientation as the one to hold. If they match, as at startup, the held
	/// orientation is reloaded from prefs instead. Either way the screen orientation is then
	/// reapplied.
	/// </summary>
	public static void SetAutorotationLocked(bool locked)
	{
		autorotateIsLocked = locked;

		if (persistentAutorotateIsLocked != locked)
		{
			PlayerPrefs.SetInt(AUTOROTATE_LOCKED_KEY, (locked ? 1 : 0));
			PlayerPrefs.Save();
			if (autorotateIsLocked)
			{
				StoreDeviceOrientation();
			}
		}
		else
		{
			RestoreDeviceOrientation();
		}
		UpdateScreenOrientation();
	}

	private static void StoreDeviceOrientation()
	{
		DeviceOrientation orientation = GetCurrentSafeDeviceOrientation();
		StoreDeviceOrientation(orientation);
	}

	/// <summary>
	/// Flat or unknown readings give no screen orientation, so the last accepted value is kept; for
	/// example, Portrait followed by FaceUp still yields Portrait.
	/// </summary>
	private static DeviceOrientation GetCurrentSafeDeviceOrientation()
	{
		DeviceOrientation newDeviceOrientation = Input.deviceOrientation;
		switch (newDeviceOrientation)
		{
		case DeviceOrientation.LandscapeLeft:
			return newDeviceOrientation;
		case DeviceOrientation.LandscapeRight:
			return newDeviceOrientation;
		case DeviceOrientation.Portrait:
			return newDeviceOrientation;
		case DeviceOrientation.PortraitUpsideDown:
			return newDeviceOrientation;
		case DeviceOrientation.FaceDown:
			return currentDeviceOrientation;
		case DeviceOrientation.FaceUp:
			return currentDeviceOrientation;
		case DeviceOrientation.Unknown:
			return currentDeviceOrientation;
		}
		return currentDeviceOrientation;
	}

	private static void RestoreDeviceOrientation()
	{
		// Defaults to Portrait when nothing is stored; the value is the enum name written by
		// StoreDeviceOrientation and is parsed back by name.
		string deviceOrientationString = PlayerPrefs.GetString(DEVICE_ORIENTATION_KEY, DeviceOrientation.Portrait.ToString());
		storedDeviceOrientation = (DeviceOrientation)System.Enum.Parse(typeof(DeviceOrientation), deviceOrientationString);
	}

	private static void StoreDeviceOrientation(DeviceOrientation orientation)
	{
		// Skips the prefs write and save when the orientation is unchanged.
		if (orientation != storedDeviceOrientation)
		{
			storedDeviceOrientation = orientation;
			PlayerPrefs.SetString(DEVICE_ORIENTATION_KEY, storedDeviceOrientation.ToString());
			PlayerPrefs.Save();
		}
	}

	private static DeviceOrientation storedDeviceOrientation = DeviceOrientation.Portrait;

	private static DeviceOrientation currentDeviceOrientation = DeviceOrientation.Portrait;
	/// <summary>
	/// Polled every frame; it reapplies the screen orientation only when the safe device reading
	/// actually changes.
	/// </summary>
	private static void UpdateCurrentDeviceOrientation()
	{
		if (!inited){
			return;
		}

		DeviceOrientation orientation = GetCurrentSafeDeviceOrientation();
		if (currentDeviceOrientation != orientation)
		{
			currentDeviceOrientation = orientation;
			UpdateScreenOrientation();
		}
	}

	private static void UpdateScreenOrientation()
	{
		// While temporarily locked, currentDeviceOrientation keeps tracking the device, but the
		// screen stays as it is.
		if (_temporaryRotationLocked)
		{
			return;
		}

		DeviceOrientation orientation;
		if (autorotateIsLocked)
		{
			orientation = storedDeviceOrientation;
		}
		else
		{
			orientation = currentDeviceOrientation;
		}

		// Starting from the screen's own orientation means an unmapped value leaves it unchanged.
		ScreenOrientation newScreenOrientation = Screen.orientation;
		ScreenOrientation oldScreenOrientation = newScreenOrientation;
		switch (orientation)
		{
		case DeviceOrientation.LandscapeLeft:
			newScreenOrientation = ScreenOrientation.LandscapeLeft;
			break;
		case DeviceOrientation.LandscapeRight:
			newScreenOrientation = ScreenOrientation.LandscapeRight;
			break;
		case DeviceOrientation.Portrait:
			newScreenOrientation = ScreenOrientation.Portrait;
			break;
		case DeviceOrientation.PortraitUpsideDown:
			newScreenOrientation = ScreenOrientation.PortraitUpsideDown;
			break;
		case DeviceOrientation.FaceDown:
			break;
		case DeviceOrientation.FaceUp:
			break;
		case DeviceOrientation.Unknown:
			break;
		}
		// Screen.orientation is written only when it differs, with all four autorotate options
		// switched off around the write.
		if (newScreenOrientation != oldScreenOrientation)
		{
			SetAutorotationScreenOptions(false);
			Screen.orientation = newScreenOrientation;
			SetAutorotationScreenOptions(false);
		}
	}

	/// <summary>
	/// Applies the same flag to all four autorotate directions.
	/// </summary>
	private static void SetAutorotationScreenOptions(bool enabled)
	{
		Screen.autorotateToLandscapeLeft = enabled;
		Screen.autorotateToLandscapeRight = enabled;
		Screen.autorotateToPortrait = enabled;
		Screen.autorotateToPortraitUpsideDown = enabled;
	}
}
