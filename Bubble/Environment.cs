using System;

/// <summary>
/// Global build mode.
/// </summary>
public static class Environment
{
	public enum Mode
	{
		Dev   = 0,
		Qa    = 1,
		Live  = 2
	};

	/// <summary>
	/// static readonly, so changing the mode means editing this line and rebuilding.
	/// </summary>
	public static readonly Mode current = Mode.Dev;
}
