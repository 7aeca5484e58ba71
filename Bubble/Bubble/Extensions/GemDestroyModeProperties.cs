/*
 * Stores and reads a per-gem flag under the "pop" key of the gem's ext dictionary; a missing entry
 * reads as false.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using UnityEngine;

namespace Bubble.Extensions
{
	public static class GemDestroyModeProperties
	{
		const string KEY = "pop";

		public static void MarkAsDestroyedInPopMode(this Gem gem)
		{
			if (gem != null)
			{
				// Add throws if the key is already set, so each gem can be marked only once.
				gem.ext.Add(KEY, true);
			}
		}

		public static bool IsDestroyedInPopMode(this Gem gem)
		{
			object val;
			if (gem != null && gem.ext.TryGetValue(KEY, out val))
			{
				return (bool)val;
			}
			return false;
		}
	}
}
