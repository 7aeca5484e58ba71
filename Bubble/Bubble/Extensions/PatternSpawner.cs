/*
 * Spawns a special gem when a match made by a named pattern is destroyed. PatternSpawnConfig maps
 * a pattern name plus the destroyed gem type to a gem definition, and PatternSpawner, as a destroy
 * filter, refills a chosen node with that gem. Between OnEnter and OnExit it also answers the
 * spawn query event with the same lookup.
 */
using System;
using System.Collections.Generic;
using Garravel;
using JsonFx.Json;

namespace Bubble.Extensions
{
	public class PatternSpawnConfig
	{
		private Dictionary<string, Gem> spawn = new Dictionary<string, Gem>();
		
		public PatternSpawnConfig(ObjectsDefinitions objectsDefs, string config)
		{
			// The JSON object's keys are expected already combined as pattern+type and its values
			// are gem definition keys; entries whose definition is not found are dropped.
			Dictionary<string, object> configDict = JsonReader.Deserialize<Dictionary<string, object>>(config);
			foreach(var kvp in configDict)
			{
				var gemDef = objectsDefs.GetDef<Gem>((string) kvp.Value);
				if(gemDef != null)
				{
					spawn.Add (kvp.Key, gemDef);
				}
			}
		}
		
		public Gem this[string patternKey, string gemType]
		{
			get
			{
				var key = GetKey(patternKey, gemType);
				// Returns null for any combination that is not configured.
				return spawn.ContainsKey(key) ? spawn[key] : null;
			}
		}
		
		private string GetKey(string patternKey, string gemType)
		{
			// Pattern "line5" with type "blue" gives the key "line5+blue".
			return patternKey + "+" + gemType;
		}
	}
	
	public class PatternSpawner : BubbleObjectBase, IDestroyFilter, IExtension
	{
		public const string spawnQuerry = "gemSpawnQuerry";
		
		private PatternSpawnConfig spawnConfig;

		public PatternSpawner(PatternSpawnConfig spawnConfig)
		{
			this.spawnConfig = spawnConfig;
		}

		public void FilterDestroyedMatches (System.Collections.Generic.HashSet<Match> destroyed)
		{
			foreach(var match in destroyed)
			{
				var pattern = match.pattern;
				
				if(pattern != null && match.destroyedGems.Count > 0)
				{
					var key = pattern.name;
					
					// Only the first destroyed gem's type selects the spawned gem.
					var gemType = match.destroyedGems[0].type;
					
					var gem = spawnConfig[key, gemType];
					
					if(gem != null)
					{
						// Preference order is swap2, then swap1, then spawnCenter, each only if it
						// is empty, with the swapped nodes also required to be in the match;
						// GetSomeUnlocked then gets the final say.
						Node target = null;
						if(target == null && match.swap2 != null && match.match.Contains(match.swap2) && match.swap2.gem == null) 
						{
							target = match.swap2;
						}
						if(target == null && match.swap1 != null && match.match.Contains(match.swap1) && match.swap1.gem == null) 
						{
							target = match.swap1;
						}
						if(target == null && match.spawnCenter != null && match.spawnCenter.gem == null) 
						{
							target = match.spawnCenter;
						}
						
						target = match.GetSomeUnlocked(target);
						
						if(target != null)
						{
							// Records where and what was spawned on the match for later handling.
							match.spawnCenter = target;
							
							target.ReFill(gem);
							
							match.onMatchSpawned = target.gem;
						}
					}
				}
			}
		}
		
		#region IExtension
		public void OnEnter ()
		{
			EvtBase<QuerryDelegate<Gem, string, string>>.Register(spawnQuerry, GetPotentialSpawnGemDef);
		}
		
		public void OnExit ()
		{
			EvtBase<QuerryDelegate<Gem, string, string>>.Unregister(spawnQuerry, GetPotentialSpawnGemDef);
		}
		#endregion
		
		private Gem GetPotentialSpawnGemDef(string patternName, string gemType)
		{
			return spawnConfig[patternName, gemType];
		}
	}
}
