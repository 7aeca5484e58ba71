/*
 * Reads Screen size, orientation and physical diagonal.
 */
using UnityEngine;

public static class ScreenUtils
{
	public static bool IsScreenInPortrait
	{
		get { return Screen.height > Screen.width; }
	}

	public static Vector2 GetScreenSize()
	{
		return new Vector2(Screen.width, Screen.height);
	}

	public static float GetScreenDiagonalInInch()
	{
		// Example: 1080x1920 at 440 dpi is about 2203 pixels, so about 5.0 inches.
		return GetScreenSize().magnitude / Screen.dpi;
	}
}
