using UnityEngine;

namespace Bubble
{
	/// <summary>
	/// The scene objects the board's effects move gems between while a level is played: the
	/// camera that shows the gems and the stage's UI.
	/// </summary>
	public static class GameplayHelpers
	{
		public const string gemsCameraName = "GemsCamera";
		public const string stageUIName = "StageUI";

		public static Camera gemsCamera { get; private set; }
		public static GameObject stageUI { get; private set; }

		public static void Initialize()
		{
			var camera = GameObject.Find(gemsCameraName);
			gemsCamera = camera ? camera.GetComponent<Camera>() : null;
			stageUI = GameObject.Find(stageUIName);
		}

		public static void Cleanup()
		{
			gemsCamera = null;
			stageUI = null;
		}
	}
}
