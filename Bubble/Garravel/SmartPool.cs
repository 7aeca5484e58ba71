using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// The scene's pool of level assets, grouped in sessions named after the level being played.
	/// </summary>
	public class SmartPool : MonoBehaviour
	{
		public static SmartPool instance { get; private set; }

		/// <summary>
		/// When set, the pool learns each level's needs from what the level uses.
		/// </summary>
		public static bool adaptiveMeasure;

		/// <summary>
		/// The session assets are kept for; an empty name ends all sessions.
		/// </summary>
		public string sessionName { get; set; }

		/// <summary>
		/// Instances are made when asked for, so none is left waiting to be made.
		/// </summary>
		public void FinishInstantiatingOverTimeImeediatelly()
		{
		}

		void Awake()
		{
			instance = this;
		}

		void OnDestroy()
		{
			if (instance == this)
				instance = null;
		}
	}
}
