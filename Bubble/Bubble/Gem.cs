/*
 * Describes a board piece read from a config dictionary. The key-and-config constructor turns
 * settings into fields and gives each type and key a small integer id. The copy constructor makes
 * a live piece from such a definition and rolls ahead the chain of definitions it will become.
 * Each SwitchTo call copies a definition onto the piece and pops the head of that chain. Random
 * picks draw from Graph.staticRandom, so their order shapes the board a seed produces.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Garravel;
using Bubble.Extensions.SpecialGems;
using Bubble.Extensions.Fish;

namespace Bubble
{
	public class Gem : NodeObject<Gem>, INodeObject 
	{
		public const string onViewDestroyEvent = "gvde";

		public bool unbreakable = false;
		public bool uneatable = false;
		public bool canMatch = false;
		public bool autoDestroy = false;
		public bool baseGem = false;
		public bool spawnInit = true;
		public string nextGem = null;
		public string nextGem2 = null;
		public bool matchNear = false;
		public bool lockTouch = false; 
		public int transmissionLockStrength = 0;
        public bool swapAsBaseGem = false;
		public bool isSpecial {get; set;}
		public bool isBaseOrSpecialGem
		{
			get
			{
				return baseGem || isSpecial || isDiamodStar;
			}
		}
		public bool isDiamodStar = false;
		public bool movable = true;
		public bool dontAffectNeighbours = false;
		public int lives = 1;
		public string type {get; private set;}

		public bool lockDestroyUnder = false;

		public EvtDelegate onDestroyBegin;

		public bool hasBeenDequeuedInSpawner = false;

		public Node destroyNode;

		public bool toRefillCheck = false;

		public List<DestroyRequest> destroyRequests = new List<DestroyRequest>();

        /// <summary>
        /// Drawn once per instance; when Graph.staticRandom is not set, it comes from a static
        /// counter instead, giving 1, 2, 3 and so on.
        /// </summary>
        public readonly long seed;
		private static long seedCounter = 0;

        public int spawnedAfter = 0;

		public int refillLoop = 0;

		private Dictionary<string, object> _config;

		public Gem(string key, Dictionary<string, object> config) : base(key, config) 
		{
			_config = config;

			// Types get ids from 1 in order of first appearance, e.g. the first type seen is 1 and
			// the next new one is 2. The tables are static, so ids are shared across all gems, and
			// CheckMatch compares them.
			type = (string)config["type"];

			if(!typesLut.ContainsKey(type))
			{
				typesLut.Add(type, typesLut.Count + 1);
			}

			_type = typesLut[type];

			if(!keysLut.ContainsKey(key))
			{
				keysLut.Add(key, keysLut.Count);
			}

			_key_int = keysLut[key];

			unbreakable = Garravel.DictionaryExtensions.GetVal<bool>(config, "unbreakable");
			uneatable = Garravel.DictionaryExtensions.GetVal<bool>(config, "uneatable");
			canMatch = Garravel.DictionaryExtensions.GetVal<bool>(config, "canMatch");
			autoDestroy = Garravel.DictionaryExtensions.GetVal<bool>(config, "autoDestroy");
			baseGem = Garravel.DictionaryExtensions.GetVal<bool>(config, "baseGem");
			spawnInit = Garravel.DictionaryExtensions.GetVal<bool>(config, "spawnInit", true);
			nextGem = Garravel.DictionaryExtensions.GetVal<string>(config, "nextGem");
			nextGem2 = Garravel.DictionaryExtensions.GetVal<string>(config, "nextGem2");
			matchNear = Garravel.DictionaryExtensions.GetVal<bool>(config, "matchNear");
			lockTouch = Garravel.DictionaryExtensions.GetVal<bool>(config, "lockTouch");
            swapAsBaseGem = Garravel.DictionaryExtensions.GetVal<bool>(config, "swapAsBaseGem");
			transmissionLockStrength = Garravel.DictionaryExtensions.GetVal<int>(config, "transmissionLockStrength", 0);
			isDiamodStar = Garravel.DictionaryExtensions.GetVal<bool>(config, "diamodStar");
			movable = Garravel.DictionaryExtensions.GetVal<bool>(config, "movable", true);

			dontAffectNeighbours = Garravel.DictionaryExtensions.GetVal<bool>(config, "dontAffectNeighbours");

			lives = Garravel.DictionaryExtensions.GetVal<int>(config, "lives", 1);

			forceNextGem = Garravel.DictionaryExtensions.GetVal<bool>(config, "forceNextGem");

			lockDestroyUnder = Garravel.DictionaryExtensions.GetVal<bool>(config, "lockDestroyUnder");

			// Every config entry, whether read above or not, is also added to ext.
			foreach (var kvp in config) 
			{
				ext.Add(kvp.Key, kvp.Value);
			}

			seed = Graph.staticRandom != null ? Graph.staticRandom.randomRange(0, int.MaxValue) : ++seedCounter;
		}

		/// <summary>
		/// Picks a key from the weighted table under randomNextGemKey and returns its definition.
		/// Returns null when there is no table or no key is picked, letting callers fall back to
		/// nextGem.
		/// </summary>
		public Gem RandomizeNextGemDefinition(Dictionary<string, object> config, string randomNextGemKey)
		{
			var weights = TryGetRandomNextGem(config, randomNextGemKey);

			string gemType = null;
			if(weights != null && !string.IsNullOrEmpty(gemType = RandomizeKey(weights)))
			{
				return Graph.staticGraph.GetDefinitionGroupForKey(gemType, true);
			}

			return null;
		}

		public Gem RandomizeNextGemDefinition2(Dictionary<string, object> config, string randomNextGem2Key)
		{
			var weights = TryGetRandomNextGem2(config, randomNextGem2Key);

			string gemType = null;
			if(weights != null && !string.IsNullOrEmpty(gemType = RandomizeKey(weights)))
			{
				return Graph.staticGraph.GetDefinitionGroupForKey(gemType, true);
			}

			return null;
		}

		/// <summary>
		/// Clearing before the call makes each subscription fire at most once, while a handler that
		/// subscribes again keeps its new subscription.
		/// </summary>
		public void NotifyDestroyBegin()
		{
			if(onDestroyBegin != null)
			{
				var tmp = onDestroyBegin;
				onDestroyBegin = null;
				tmp.Invoke();
			}
		}

		/// <summary>
		/// Each loop pass asks the current definition for a primary next (the randomNextGem table,
		/// then nextGem) and a secondary next (the parent's forceGiftBoxConsequent table when
		/// forceNextGem is set, then randomNextGem2, then nextGem2) and records them. The next pass
		/// follows the primary result, or the secondary one if there is none; the loop ends when a
		/// pass finds neither.
		/// </summary>
		public Gem(Gem gem, Node newParent)
			: base(gem.key, gem._config) 
		{
			// The next-gem lists are still null during this SwitchTo, so nothing is popped.
			isDef = false;
			SwitchTo(gem);

			nextGemDefinitions = new List<Gem>();
			nextGemDefinitions2 = new List<Gem>();

			Gem nGemDef = null;
			Gem nextDef = this;
			Gem nextDef2 = this;

			do
			{
				// On the first pass nGemDef is null and nextDef2 is this gem, so the walk starts
				// here.
				nextDef = nGemDef != null ? nGemDef : nextDef2;
				nGemDef = null;
				nextDef2 = null;

				if(nGemDef == null)
				{
					nGemDef = nextDef.RandomizeNextGemDefinition(nextDef._config, "randomNextGem");
				}
				if(nGemDef == null && !string.IsNullOrEmpty(nextDef.nextGem))
				{
					nGemDef = Graph.staticGraph.GetDefinitionGroupForKey(nextDef.nextGem, true);
				}
				if(nGemDef != null)
				{
					nextGemDefinitions.Add(nGemDef);
				}


				if (nextDef.forceNextGem) 
				{
					nextDef2 = nextDef.RandomizeNextGemDefinition2(newParent.ext, "forceGiftBoxConsequent");
				}

                    
				if(nextDef2 == null)
				{
					nextDef2 = nextDef.RandomizeNextGemDefinition2(nextDef._config, "randomNextGem2");
				}
				if(nextDef2 == null && !string.IsNullOrEmpty(nextDef.nextGem2))
				{
					nextDef2 = Graph.staticGraph.GetDefinitionGroupForKey(nextDef.nextGem2, true);
				}
				if(nextDef2 != null)
				{
					nextGemDefinitions2.Add(nextDef2);
				}
			} while(nGemDef != null || nextDef2 != null);

			// nextGem2 is only set here when the primary chain is empty.
			if(nextGemDefinitions.Count > 0)
			{
				nextGem = nextGemDefinitions[0].key;
			}
			else if(nextGemDefinitions2.Count > 0)
			{
				nextGem2 = nextGemDefinitions2[0].key;
			}

			seed = Graph.staticRandom != null ? Graph.staticRandom.randomRange(0, int.MaxValue) : ++seedCounter;

			parent = newParent;
		}

		private static Dictionary<string, int> typesLut = new Dictionary<string, int>();
		private static Dictionary<string, int> keysLut = new Dictionary<string, int>();

		public int _key_int;

		private List<Gem> nextGemDefinitions = null;
		private List<Gem> nextGemDefinitions2 = null;
		private int _type = 0;
		private bool forceNextGem = true;

		public class DestroyRequest
		{
			public string toKey = string.Empty;
			public string fromKey = string.Empty;
			public Gem to2 = null;
			public bool setDestroyed = false;
			public Match sourceMatch = null;
		}

		/// <summary>
		/// True only for a non-null special gem that the extension checks also report as a bomb,
		/// line destroyer or fish.
		/// </summary>
		public static bool IsSpecialDestroyable(Gem gem)
		{
			return gem != null && gem.isSpecial
                && (gem.GetIsBomb() || gem.GetIsLineDestroyer() || gem.GetIsFish());
		}

		/// <summary>
		/// Last definition of the rolled-ahead primary chain; null for definitions and when the
		/// chain is empty or used up.
		/// </summary>
		public Gem LastGemDef()
		{
			if(nextGemDefinitions != null && nextGemDefinitions.Count > 0)
			{
				return nextGemDefinitions[nextGemDefinitions.Count - 1];
			}

			return null;
		}

		/// <summary>
		/// Null when this gem is unbreakable or other is null; otherwise the type name if both can
		/// match and share a type id.
		/// </summary>
		public string CheckMatch(Gem other)
		{
			if(unbreakable || other == null)
			{
				return null;
			}
			
			if(canMatch && other.canMatch && _type == other._type)
			{
				return type;
			}
			
			return null;
		}
		
		
		
		/// <summary>
		/// Pops the head of the primary chain, or of the secondary one when the primary is empty.
		/// Then copies every rule field and a new copy of the config from gem.
		/// </summary>
		public override void SwitchTo(Gem gem)
		{
			base.SwitchTo(gem);
			
			bool isDefStateChanged = !isDef && gem != null && gem.isDef;
			bool changedToGemHolder = parent != null && parent.gem == this;
			if (nextGemDefinitions != null && nextGemDefinitions.Count > 0) 
			{
				nextGemDefinitions.RemoveAt (0);
			} 
			else if (nextGemDefinitions2 != null && nextGemDefinitions2.Count > 0) 
			{
				nextGemDefinitions2.RemoveAt (0);
			}
			
			if(gem != null)
			{
				// When a live piece held by its parent takes on a definition, parent.gem is
				// cleared here and set back to this below, after the fields change.
				if (isDefStateChanged && changedToGemHolder) 
				{
					parent.gem = null;
				}
				
				_config = new Dictionary<string, object>(gem._config);
				type = gem.type;
				_type = gem._type;
				_key_int = gem._key_int;
				unbreakable = gem.unbreakable;
				uneatable = gem.uneatable;
				canMatch = gem.canMatch;
				isSpecial = gem.isSpecial;
				autoDestroy = gem.autoDestroy;
				nextGem = gem.nextGem;
				nextGem2 = gem.nextGem2;
				lockTouch = gem.lockTouch;
				transmissionLockStrength = gem.transmissionLockStrength;
				matchNear = gem.matchNear;
				baseGem = gem.baseGem;
				spawnInit = gem.spawnInit;
				isDiamodStar = gem.isDiamodStar;
				movable = gem.movable;
				dontAffectNeighbours = gem.dontAffectNeighbours;
				lives = gem.lives;
				swapAsBaseGem = gem.swapAsBaseGem;
				forceNextGem = gem.forceNextGem;
				lockDestroyUnder = gem.lockDestroyUnder;
				
				if (isDefStateChanged) 
				{
					if (changedToGemHolder) 
					{
						parent.gem = this;
					}
					
					// The copy put the definition's own nextGem and nextGem2 in place; a live
					// piece switches them back to the head of its remaining rolled chain.
					if (nextGemDefinitions != null && nextGemDefinitions.Count > 0) 
					{
						nextGem = nextGemDefinitions[0].key;
					} 
					else if (nextGemDefinitions2 != null && nextGemDefinitions2.Count > 0) 
					{
						nextGem2 = nextGemDefinitions2[0].key;
					}
				}
				
				Evt<Gem, Dictionary<string, object>>.Dispatch(Gem.onChangeEvent, this, _config);
			}
		}
		
		/// <summary>
		/// Adds weights in order until the running sum reaches one main-stream draw r. With {a:
		/// 0.3, b: 0.7} and r = 0.5, a gives 0.3 and b gives 1.0, so b wins. Weights are not
		/// normalized, so if they sum below r no key is returned and the result is null.
		/// </summary>
		public static string RandomizeKey(Dictionary<string, float> dict)
		{
			float cumulative = Graph.staticRandom.randomNumber;
			float currProb = 0f;
			foreach(var t in dict)
			{
				if((currProb += t.Value) >= cumulative)
				{
					return t.Key;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Converts each weight with Convert.ToSingle; null when the key is missing or its value is
		/// not a Dictionary&lt;string, object&gt;.
		/// </summary>
		private Dictionary<string, float> TryGetRandomNextGem(Dictionary<string, object> config, string randomNextGemKey)
		{
			object destConfTmp;
			if(config.TryGetValue(randomNextGemKey, out destConfTmp))
			{
				var destConfTmpDict = destConfTmp as Dictionary<string, object>;
				if(destConfTmpDict != null)
				{
					Dictionary<string, float> weights 
						= new Dictionary<string, float>(destConfTmpDict.Count);
					foreach(var t in destConfTmpDict)
					{
						weights.Add(t.Key, Convert.ToSingle(t.Value));
					}
					return weights;
				}
			}
			return null;
		}
		
		private Dictionary<string, float> TryGetRandomNextGem2(Dictionary<string, object> config, string randomNextGem2Key)
		{
			object destConfTmp;
			if(config.TryGetValue(randomNextGem2Key, out destConfTmp))
			{
				var destConfTmpDict = destConfTmp as Dictionary<string, object>;
				if(destConfTmpDict != null)
				{
					Dictionary<string, float> weights 
						= new Dictionary<string, float>(destConfTmpDict.Count);
					foreach(var t in destConfTmpDict)
					{
						weights.Add(t.Key, Convert.ToSingle(t.Value));
					}
					return weights;
				}
			}
			return null;
		}

		#region INodeObject implementation

		string INodeObject.key {
			get { return key; }
			set { key = value; }
		}

		bool INodeObject.isDef {
			get { return isDef; }
			set { isDef = value; }
		}

		string INodeObject.nextKey {
			get { return nextKey;}
		}

		INodeObject INodeObject.iNext {
			get { return iNext; }
			set { iNext = value; }
		}

		Dictionary<string, object> INodeObject.iExt {
			get { return iExt; }
		}

		#endregion
	}
}
