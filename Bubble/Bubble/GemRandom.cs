/*
 * Deterministic random source: a linear congruential step (seed × 9301 + 49297, mod 233280) drives
 * two streams, main and refill, so refill draws never shift the main sequence. The constructor
 * normalizes a key-to-weight config, and the pickers map one draw onto the cumulative
 * probabilities. With debugSeeds set, each draw logs its stack trace.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using JsonFx.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Bubble
{
	public class GemRandom:BubbleObjectBase
	{
		public static bool debugSeeds = false; 
		
		public long seed
		{
			get
			{
				return _seed;
			}
		}
		
		public long seedRefill
		{
			get
			{
				return _seedRefill;
			}
		}
		
		public StringBuilder debug = new StringBuilder();
		
		public float randomNumber
		{
			get
			{
				// _seed stays in 0..233279, so the result lies in [0, 1]; from seed 1 the step
				// gives 58598, about 0.251.
				_seed = (9301 * _seed + 49297) % 233280;
				
				return GetRandom (_seed);
			}
		}
		
		public float randomNumberForRefill
		{
			get
			{
				_seedRefill = (9301 * _seedRefill + 49297) % 233280;
				
				return GetRandom(_seedRefill);
			}
		}
		
		private float GetRandom(long computedSeed)
		{
			if (debugSeeds) 
			{
				string st = System.Environment.StackTrace;
				st = st.Replace ("\n", "; ");
				// Folder paths are stripped, so "/a/b/Gem.cs" leaves "Gem.cs"; the trace is then
				// cut one character after the start of StartMatch3EngineLoop.
				st = Regex.Replace(st, @"/(([a-zA-Z0-9_\- ])+/)+", String.Empty);
				int index = st.IndexOf("StartMatch3EngineLoop");
				if (index >= 0) 
				{
					st = st.Substring(0, index + 1);
				}
				st = "seed "+computedSeed +": " + st;
				debug.Append (st+"_nl_");
				counter++;
			}
			return computedSeed/233279.0f;
		}
		
		private long _seed;
		private long _seedRefill;
		
		public static string[] debugSeedArray;
		
		private int counter = 0;

		public readonly string original;
		
		public GemRandom(Dictionary<string, object> config, int seed, int seedRefill)
		{
			original = JsonWriter.Serialize(config);
			_seed = seed;
			_seedRefill = seedRefill;
			probs = new float[config.Count];
			keys = new string[config.Count];
			// Zero means start from a random UnityEngine.Random value in 1..233279.
			if(_seed == 0)
			{
				_seed = UnityEngine.Random.Range(1, 233280);
			}
			if (_seedRefill == 0) 
			{
				_seedRefill = UnityEngine.Random.Range(1, 233280);
			}
			
			float divider = 0f;
			int counter = 0;
			foreach(var kvp in config)
			{
				probs[counter] = Convert.ToSingle(kvp.Value);
				keys[counter] = kvp.Key;
				divider += probs[counter];
				counter++;
			}
			
			// Weights {a: 1, b: 3} become 0.25 and 0.75.
			for(counter = 0; counter < probs.Length; counter++)
			{
				probs[counter] /= divider;
			}
		}
		
		public float[] probs;
		public string[] keys;
		
		/// <summary>
		/// Only the first limit keys, clamped to 1..probs.Length, can win, and any draw past their
		/// sum goes to keys[limit - 1]. With probs 0.25, 0.25, 0.5, limit 2 and r = 0.7, keys[1] is
		/// returned.
		/// </summary>
		public string GetRandomGemWithLimit(int limit)
		{
			float r = randomNumber;
			float currSum = 0f;

			limit = Mathf.Max(1, Mathf.Min(limit, probs.Length));
			
			for(int i = 0; i < limit; i++)
			{
				float prob = probs[i];
				if(r >= currSum && r < currSum + prob)
				{
					return keys[i];
				}
				else
				{
					currSum += prob;		
				}
			}
			
			return keys[limit - 1];
		}

		/// <summary>
		/// The excluded share is not redistributed, so it falls to the last remaining key; one
		/// main-stream value is drawn either way.
		/// </summary>
		public string GetRandomGemExcept(string except)
		{
			int skipped = Array.IndexOf(keys, except) >= 0 ? 1 : 0;
			float[] remainingProbs = new float[probs.Length - skipped];
			string[] remainingKeys = new string[keys.Length - skipped];

			int count = 0;
			for(int i = 0; i < probs.Length; i++)
			{
				if(keys[i] == except)
				{
					continue;
				}

				remainingProbs[count] = probs[i];
				remainingKeys[count] = keys[i];
				count++;
			}

			float r = randomNumber;
			float currSum = 0f;

			for(int i = 0; i < remainingProbs.Length; i++)
			{
				float prob = remainingProbs[i];
				if(r >= currSum && r < currSum + prob)
				{
					return remainingKeys[i];
				}
				else
				{
					currSum += prob;		
				}
			}
			
			return remainingKeys[remainingKeys.Length - 1];
		}
		
		public string gem
		{
			get
			{
				float r = randomNumber;
				
				float currSum = 0;
				for(int i = 0; i < probs.Length; i++)
				{
					float prob = probs[i];
					if(r >= currSum && r < currSum + prob)
					{
						return keys[i];
					}
					else
					{
						currSum += prob;
					}
				}
				
				return keys[keys.Length - 1];
			}
		}
		
		/// <summary>
		/// Same pick as gem, from the refill stream.
		/// </summary>
		public string gemRefilled
		{
			get
			{
				float r = randomNumberForRefill;
				
				float currSum = 0;
				for(int i = 0; i < probs.Length; i++)
				{
					float prob = probs[i];
					if(r >= currSum && r < currSum + prob)
					{
						return keys[i];
					}
					else
					{
						currSum += prob;
					}
				}
				
				return keys[keys.Length - 1];
			}
		}

		/// <summary>
		/// Maps a refill draw onto min..max-1: min 0, max 5 and r = 0.6 give round(2.4) = 2.
		/// </summary>
		public int randomRange(int min, int max)
		{
			int maxFromZero = max - min - 1;

			return Mathf.RoundToInt(randomNumberForRefill * maxFromZero) + min;
		}

		/// <summary>
		/// Frames are compared after UpdateList cuts each to its first file-name token ending in
		/// .cs.
		/// </summary>
		private static bool CompareStacktraces(string st1, string st2)
		{
			if (st1 == st2) 
			{
				return true;
			}
			
			var l1 = new List<string>(st1.Split(new string[]{"; "}, StringSplitOptions.RemoveEmptyEntries));
			var l2 = new List<string>(st2.Split(new string[]{"; "}, StringSplitOptions.RemoveEmptyEntries));
			
			UpdateList(l1);
			UpdateList(l2);
			
			if (l1.Count != l2.Count) 
			{
				return false;
			}
			
			for (int i = 0; i < l1.Count; i++) 
			{
				if (l1[i] != l2[i]) 
				{
					return false;
				}
			}
			
			return true;
		}
		
		private static void UpdateList(List<string> list)
		{
			// Walking backwards keeps RemoveAt from skipping the entry that shifts down.
			for (int i = list.Count-1; i >= 0; i--) 
			{
				var match = Regex.Match(list[i], @"[a-zA-Z0-9]+\.cs");
				if (!match.Success) 
				{
					list.RemoveAt(i);
				}
				else 
				{
					list[i] = match.Value;
				}
			}
		}
	}
}
