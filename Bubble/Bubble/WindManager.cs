/*
 * Plays registered idle animations together at a fixed period. Triggers register once and are
 * enabled or disabled through the manager. Update plays every enabled trigger still in the list
 * whenever the gust time is reached.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bubble
{
	/// <summary>
	/// Blows over the board now and then: every interval seconds each enabled idle trigger plays
	/// its idle animation.
	/// </summary>
	public class WindManager : MonoBehaviour
	{
		public static WindManager currentInstance { get; private set; }

		public float interval = 8f;

		private readonly List<IdleAnimationTrigger> triggers = new List<IdleAnimationTrigger>();
		private readonly HashSet<IdleAnimationTrigger> enabledTriggers = new HashSet<IdleAnimationTrigger>();
		private float nextGust;

		private void Awake()
		{
			currentInstance = this;
			nextGust = Time.time + interval;
		}

		private void OnDestroy()
		{
			if (currentInstance == this)
				currentInstance = null;
		}

		public void RegisterIdleAnimationTrigger(IdleAnimationTrigger trigger)
		{
			triggers.Add(trigger);
			enabledTriggers.Add(trigger);
		}

		public void OnIdleAnimTriggerEnable(IdleAnimationTrigger trigger)
		{
			enabledTriggers.Add(trigger);
		}

		public void OnIdleAnimTriggerDisable(IdleAnimationTrigger trigger)
		{
			enabledTriggers.Remove(trigger);
		}

		private void Update()
		{
			if (Time.time < nextGust)
				return;
			// The next gust counts from now, not from the missed time. With interval 8, a gust due
			// at 10 and a frame at 10.3, the next gust is at 18.3, so a slow frame never plays
			// twice.
			nextGust = Time.time + interval;
			triggers.RemoveAll(trigger => trigger == null);
			foreach (var trigger in triggers)
			{
				if (enabledTriggers.Contains(trigger))
					trigger.Play();
			}
		}
	}
}
