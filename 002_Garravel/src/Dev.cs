using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Developer diagnostics: errors go to the Unity log, verbose lines to the game log.
	/// </summary>
	public static class Dev
	{
		public static void LogError(string message)
		{
			Debug.LogError(message);
		}

		public static void VerboseLog(string message)
		{
			GameLog.Log(new[] { "dev" }, LogPriority.Verbose, message);
		}
	}
}
