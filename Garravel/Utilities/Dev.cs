using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Developer messages to the Unity log.
	/// </summary>
	public static class Dev
	{
		public static void LogError(string message)
		{
			Debug.LogError(message);
		}

		public static void VerboseLog(string message)
		{
			Debug.Log(message);
		}
	}
}
