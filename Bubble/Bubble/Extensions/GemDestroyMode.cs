/*
 * Tracks per-type collection goals for colour and lolloon objectives and counts destroyed gems
 * toward them. The constructor copies the level's colour targets into config with zero counts in
 * collected. It adds the "lollon" key when the level objective is "lolloon", and it enables the
 * mode when either objective applies. FilterDestroyedMatches raises a type's count, marks the gem
 * so it is not counted again, and dispatches "gde" with 1. IsObjective reports whether a gem is
 * still needed, given other pending nodes.
 */
using System.Collections.Generic;
using UnityEngine;

using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;

namespace Bubble.Extensions
{
	public class GemDestroyMode : BubbleObjectBase, IDestroyFilter, IExtension
	{
		public const string gemTypeLolloon = "lollon";
		public const string destroyedEvent = "gde";

		private bool enabled;
		private bool isLolloon;

		public Dictionary<string, ObscuredInt> config = new Dictionary<string, ObscuredInt>();
		public Dictionary<string, ObscuredInt> collected = new Dictionary<string, ObscuredInt>();

		public GemDestroyMode(GameModeCompleteDetector modes, LevelData levelData)
		{
			bool gemColorObjective = modes.objective == "color";
			bool lollonObjective = levelData.objective == "lolloon";

			foreach (var kvp in levelData.objectiveColor)
			{
				// Dictionary.Add throws on a duplicate key, so objectiveColor must not also hold
				// the "lollon" key when the lolloon objective is active.
				config.Add(kvp.Key, kvp.Value);
				collected.Add(kvp.Key, 0);
			}

			if (lollonObjective)
			{
				config.Add(gemTypeLolloon, levelData.objectiveCount);
				collected.Add(gemTypeLolloon, 0);
			}

			enabled = gemColorObjective || lollonObjective;
			isLolloon = lollonObjective;
		}

		public bool IsObjective(Gem gem, Dictionary<Node, int> possibleOtherObjectives)
		{
			string type = gem.type;
			ObscuredInt required;
			// Determine if this gem is objective, i.e. is of required type and is not destroyed.
			if (config.TryGetValue(type, out required))
			{
				var current = collected[type];
				var left = required - current;
				if (left <= 0)
				{
					return false;
				}

				// Pending nodes of the same type are subtracted from the remaining need. Example:
				// with 3 left and 2 others pending the result is true; with 2 left it is false.
				int otherCount = 0;
				foreach (var kvp in possibleOtherObjectives)
				{
					var otherGem = kvp.Key.gem;
					if (otherGem != null && otherGem.type == type)
					{
						otherCount += 1;
					}
				}
				return left > otherCount;
			}
			return false;
		}

		public void FilterDestroyedMatches(HashSet<Match> destroyed)
		{
			if (enabled)
			{
				foreach (Match match in destroyed)
				{
					for (int i = 0, count = match.destroyedGems.Count; i < count; ++i)
					{
						Gem gem = match.destroyedGems[i];

						string type = gem.type;
						ObscuredInt required;
						// The pop-mode mark stops a gem that was already counted from counting
						// again in a later pass. Counts stop at the required value, and no event
						// is sent after that.
						if (gem.destroyed && !gem.IsDestroyedInPopMode() && config.TryGetValue(type, out required))
						{
							var current = collected[type];
							if (current < required)
							{
								current += 1;
								collected[type] = current;

								gem.MarkAsDestroyedInPopMode();

								Evt<int>.Dispatch(destroyedEvent, 1);
							}
						}
					}
				}
			}
		}

		public bool IsActive()
        {
			return enabled;
        }

		public bool IsLolloon()
        {
			return isLolloon;
        }

		public void OnEnter()
		{
		}

		public void OnExit()
		{
		}

	}
}
