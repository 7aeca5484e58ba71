using System;
using UnityEngine;

/// <summary>
/// Keeps a device clock moved while the game was away from giving lives: the clock's jump (its
/// change beyond the real time that passed) is added to the lives refill start time.
/// </summary>
public class TimeProtection
{
	/// <summary>
	/// Jumps below this many seconds are taken as clock drift.
	/// </summary>
	private const double TOLERANCE_SECONDS = 60;

	private DataLibrary dataLibrary;
	private DateTime clockWhenLeft;
	private float realtimeWhenLeft;
	private bool away;

	public TimeProtection(DataLibrary dataLibrary)
	{
		this.dataLibrary = dataLibrary;
	}

	public void OnApplicationPause(bool pauseStatus)
	{
		if (pauseStatus)
			Leave();
		else
			Return();
	}

	public void OnApplicationFocus(bool focus)
	{
		if (focus)
			Return();
		else
			Leave();
	}

	public void Cleanup()
	{
		dataLibrary = null;
	}

	private void Leave()
	{
		if (away)
			return;
		away = true;
		clockWhenLeft = DateTime.UtcNow;
		realtimeWhenLeft = Time.realtimeSinceStartup;
	}

	private void Return()
	{
		if (!away)
			return;
		away = false;
		double jump = (DateTime.UtcNow - clockWhenLeft).TotalSeconds - (Time.realtimeSinceStartup - realtimeWhenLeft);
		if (Math.Abs(jump) < TOLERANCE_SECONDS || dataLibrary == null || dataLibrary.userData == null)
			return;
		dataLibrary.userData.livesRefillStartTime += (long)jump;
		dataLibrary.Synchronize(false);
	}
}
