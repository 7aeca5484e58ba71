/*
 * Models one board cell built from a level config entry: its position, group, spawner and portal
 * flags, and an optional predefined gem key. The gem setter keeps the lock counters in step with
 * the gem's flags and, on a spawner, turns a null assignment into a refill. The Fill variants
 * create gems in two steps, assigning a definition and then a new Gem built from it and this node.
 * Locks are counters, and a state reads as locked while its counter is above zero. neighbours,
 * masks and matchLut share the nine-slot layout from DirectionToIndex.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Garravel;

namespace Bubble
{
	public class Node : BubbleObject<Node>
	{
		public int mask;

		public Node[] outputPortals;
		/// <summary>
		/// Maps a target node to the portal node used to reach it; LinkedByPortal returns that
		/// portal and the node at its target position.
		/// </summary>
		public Dictionary<Node, Node> outputPortalsLut;
		public List<Node> matchedNeighbours;

		public int[] masks = new int[9];

		public readonly List<Edge> edges = new List<Edge>(8);

		public readonly Dictionary<Path, PathHelper> pathHelper = new Dictionary<Path, PathHelper>(16);

		private Vector2i _position = Vector2i.zero;
		/// <summary>
		/// Indexed by DirectionToIndex, so slot 4 is the node's own (0,0) direction.
		/// </summary>
		public Node[] neighbours = new Node[9];
        public bool canBeTarget = true;
		public Vector2i[] directions = new Vector2i[9] {Vector2i.zero, Vector2i.zero, Vector2i.zero, Vector2i.zero, Vector2i.zero, Vector2i.zero, Vector2i.zero, Vector2i.zero, Vector2i.zero};

		private Vector2i _portalDir = Vector2i.zero;

		public Node refillSource;

		public int refillSourceIndex;

		public Gem previousGem;
		public bool[] matchLut = new bool[9];

		public readonly Graph parent;
		public readonly string predefinedGemKey;
		public bool spawner;
		public bool portal;
		/// <summary>
		/// Assigning _gem directly skips the lock bookkeeping and the onGemAdd event that the gem
		/// setter performs.
		/// </summary>
		public Gem _gem;

		/// <summary>
		/// Starts at -1 and rises each time a spawner is emptied through the gem setter; ReFill
		/// stamps the current value into the outgoing gem's spawnedAfter.
		/// </summary>
		private int _spawnCounter = -1;

		/// <summary>
		/// Copies every config entry not already in ext. predefinedGemKey is set only when the
		/// level definitions hold a Gem under the "gem" key, so an unknown key leaves it null.
		/// </summary>
		public Node (Dictionary<string, object> config, Graph parent) : base (config)
		{
			this.parent = parent;

			_position = new Vector2i(config ["pos"] as int[]);
			_group = config.GetVal<int> ("g", _group);

			spawner = config.GetVal<bool> ("spawner", false);

			if (config.ContainsKey ("portal")) {
				portal = true;
				_portalDir = new Vector2i(config ["portal"] as int[]);
			}

			foreach (var item in config)
			{
				if (!ext.ContainsKey (item.Key))
					ext.Add (item.Key, item.Value);
			}

			// some gems could be defined in level config
			string gemKey = config.GetVal<string> ("gem", null);
			var definitonForKey = parent.objectsDefs.GetDef<Gem> (gemKey);

			// valid key
			if (definitonForKey != null) 
			{
				predefinedGemKey = gemKey;
			}
        }

        public event Action<Action<Match>> interaction;

		public Gem gem
		{
			get { return _gem; }
			// On a spawner, null is never stored directly: the counter rises and ReFill supplies a
			// new gem. Otherwise, a spawner's outgoing gem that came from the spawn queue has its
			// key queued again before the swap.
			set 
			{
				if (value == null && spawner)
				{
					_spawnCounter++;
					ReFill (null);
				}
				else
				{
					if (_gem != null && _gem.hasBeenDequeuedInSpawner && spawner)
						QueueGemToSpawn (_gem.key);
					
					SetGemVariable(value);
				}
			}
		}
			
		public Vector2i position
		{
			get { return this._position; }
		}

		public Vector2i getPortalDir
		{
			get { return this._portalDir; }
		}

		/// <summary>
		/// _portalDir is read as a global grid position; an index or argument out-of-range error is
		/// logged and yields null.
		/// </summary>
		public Node portalNode
		{
			get
			{
				try {
					return parent.array.GetGlobalNode(_portalDir.x, _portalDir.y);
				} catch(IndexOutOfRangeException ex) {
					if (ex != null)
					{
						UnityEngine.Debug.LogException(ex);
						return null;
					}
				} catch(ArgumentOutOfRangeException ex) {
					if (ex != null)
					{
						UnityEngine.Debug.LogException(ex);
						return null;
					}
				}
				return null;
			}
		}

		private int _group;

		public int group
		{
			get { return _group; }
		}

		public int testSetGroup
		{
			set { _group = value; }
		}

		#region Prediction
		/// <summary>
		/// Created on first use. Null or empty keys are ignored, and ReFill takes queued keys
		/// before any random choice.
		/// </summary>
		private Queue<string> spawnQueue;

		public void ResetSpawnCounter ()
		{
			_spawnCounter = -1;
		}

		public void QueueGemToSpawn (string key)
		{
			if (!string.IsNullOrEmpty(key)) {
				if (spawnQueue == null)
					spawnQueue = new Queue<string> (4);
				spawnQueue.Enqueue (key);
			}
		}
		#endregion

		/// <summary>
		/// Releases the locks the old gem added, then adds the new gem's: one touch lock for
		/// lockTouch, transmissionLockStrength transmission locks, and one move-out lock if it is
		/// not movable. Swapping a gem with strength 2 for one with strength 1 lowers the
		/// transmission counter by one. The counters stay balanced only if a gem's flags are
		/// unchanged between being set and being replaced.
		/// </summary>
		private void SetGemVariable(Gem value)
		{
			if (_gem != null)
			{
				if (_gem.lockTouch)
					UnlockTouch();

				for (int i = 0; i < _gem.transmissionLockStrength; ++i)
					UnlockTransmission();

				if (!_gem.movable)
					UnlockMoveOut ();
			}

			if (value != null)
			{
				if (value.lockTouch)
					LockTouch();

				for (int i = 0; i < value.transmissionLockStrength; ++i)
					LockTransmission();

				if (!value.movable)
					LockMoveOut ();
			}

			_gem = value;

			if (value != null)
				EvInt<Node>.Notify(onGemAdd, this, this);
		}

		#region Locks
		public int moveOutLockCounter;
		public int moveInLockCounter;
		public int touchLockCounter;
		public int matchLockCounter;
		public int transmissionLockCounter;

		private bool _locked;

		public bool locked
		{
			get { return this._locked; }
		}

		/// <summary>
		/// The bool makes Lock and Unlock idempotent, so repeated calls add or remove just one
		/// transmission lock.
		/// </summary>
		public void Lock()
		{
			if (!_locked)
			{
				_locked = true;
				LockTransmission();
			}
		}

		public void Unlock()
		{
			if (_locked)
			{
				UnlockTransmission();
				_locked = false;
			}
		}

		public void LockMoveOut()
		{
			
			moveOutLockCounter++;
		}

		public void UnlockMoveOut()
		{
			moveOutLockCounter--;
		}
		public void LockMoveIn()
		{
			moveInLockCounter++;
		}

		public void UnlockMoveIn()
		{
			moveInLockCounter--;
		}

		public void LockTouch()
		{
			touchLockCounter++;
		}

		public void UnlockTouch()
		{
			touchLockCounter--;
		}

		public void LockMatch()
		{
			matchLockCounter++;
		}

		public void UnlockMatch()
		{
			matchLockCounter--;
		}

		public void LockTransmission()
		{
			transmissionLockCounter++;
		}

		public void UnlockTransmission()
		{
			transmissionLockCounter--;
		}
		#endregion

		/// <summary>
		/// Each locked property tests counter &gt; 0, so a counter driven below zero by extra
		/// unlocks reads as unlocked until enough locks raise it again.
		/// </summary>
		public bool moveOutLocked
		{
			get { return moveOutLockCounter > 0; }
		}

		public bool moveInLocked
		{
			get { return moveInLockCounter > 0; }
		}

		public bool touchLocked
		{
			get { return touchLockCounter > 0; }
		}

		public bool matchLocked
		{
			get { return matchLockCounter > 0; }
		}

		public bool interactionEnabled
		{
			get;
			set;
		}

		public int spawnCounter
		{
			get { return _spawnCounter; }
		}

		/// <summary>
		/// Checked in order: move-in lock or the "empty" key clears the cell, then a group
		/// definition, then a random gem retried until its spawnInit is true, else the predefined
		/// key, else no gem. Clearing detaches the old gem from this node first.
		/// </summary>
		public void Fill(bool randomFill)
		{
			// empty
			if (moveInLocked || predefinedGemKey == "empty")
			{
				if(_gem != null)
					_gem.parent = null;
				
				SetGemVariable(null);
				return;
			}

			// predefined or group
			if(FillGroup())
				return;

			if (randomFill)
			{
				if (string.IsNullOrEmpty(predefinedGemKey))
				{
					do
					{
						InstantiateGem(parent.random.gem);

					} while(_gem.spawnInit == false);
				}
				else
				{
					InstantiateGem(predefinedGemKey);
				}
			}
			else if (!string.IsNullOrEmpty(predefinedGemKey))
			{
				InstantiateGem(predefinedGemKey);
			}
			else
			{
				if (_gem != null)
					_gem.parent = null;
				
				SetGemVariable(null);
			}
		}

		private bool FillGroup ()
		{
			Gem def = parent.GetDefinitionGroupForKey (predefinedGemKey, false);
			if (def != null)
			{
				InstantiateGem (def.key);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The definition is set first so the Gem constructor can copy it from _gem. Both steps
		/// pass through SetGemVariable, so the definition's locks are added and removed again, and
		/// onGemAdd fires for the definition and then for the instance.
		/// </summary>
		private void InstantiateGem (string key)
		{
			if (_gem != null)
				_gem.parent = null;
			SetGemVariable(parent.objectsDefs.GetDef<Gem>(key));
			SetGemVariable(new Gem(_gem, this));
		}

		public void Fill(string requiredKey)
		{
			InstantiateGem (requiredKey);
		}

		/// <summary>
		/// Draws random definitions other than the given key until one has spawnInit set, then
		/// replaces it with a new instance.
		/// </summary>
		public void FillExcept(string except)
		{
			if (_gem != null)
				_gem.parent = null;
			
			do
			{
				SetGemVariable(parent.objectsDefs.GetDef<Gem>(parent.random.GetRandomGemExcept(except)));
			} while (_gem.spawnInit == false);

			SetGemVariable(new Gem(_gem, this));
		}

		/// <summary>
		/// With both move locks the node is emptied, and the old gem keeps its parent. Otherwise
		/// the gem source is, in order, the explicit request, the next queued key, then a random
		/// refill gem. A queued key with no definition is consumed and falls back to random.
		/// </summary>
		public void ReFill(Gem request = null)
		{
			if (moveInLocked && moveOutLocked)
			{
				SetGemVariable(null);
				return;
			}

			if (_gem != null)
				_gem.parent = null;
			
			if (_gem != null && !_gem.isDef)
				_gem.spawnedAfter = _spawnCounter;


			// dequeue gem from spawn queue
			bool dequeued = false;
			if (request == null && spawnQueue != null && spawnQueue.Count > 0) 
			{
				string key = spawnQueue.Dequeue ();

				request = parent.objectsDefs.GetDef<Gem> (key);
				// The flag is set on the new instance only, not on the shared definition.
				dequeued = request != null;
			}

			SetGemVariable((request != null) ?
				request :
				parent.objectsDefs.GetDef<Gem>(parent.random.gemRefilled));

			SetGemVariable(new Gem(_gem, this));
			if (dequeued)
				_gem.hasBeenDequeuedInSpawner = true;
		}

		/// <summary>
		/// Each edge is also removed from the node at its other end before this node's list is
		/// cleared, so no node keeps a one-sided link.
		/// </summary>
		public void RemoveAllEdges()
		{
			for (int i = 0; i < edges.Count; i++)
			{
				var edge = edges[i];
				Node node = edge.GetNext(this);
				node.edges.Remove(edge);
			}
			edges.Clear();
		}

		/// <summary>
		/// A move-out lock on either node blocks matching, even when a match-enabled edge joins
		/// them.
		/// </summary>
		public bool CanMatchThroughEdge(Node node)
		{
			if (node.moveOutLocked || moveOutLocked)
				return false;

			for (int i = 0; i < edges.Count; i++)
			{
				Edge edge = edges[i];
				if (edge.match && edge.GetNext(this) == node)
					return true;
			}
			return false;
		}

		public bool IsEdgedWith(Node node)
		{
			for (int i = 0; i < edges.Count; i++)
			{
				Edge edge = edges[i];
				if (edge.GetNext(this) == node)
					return true;
			}
			return false;
		}

		public bool LinkedByPortal(Node node, ref Node p1, ref Node p2)
		{
			// Portal nodes and nodes without a lookup table never report a link, and both outputs
			// are nulled.
			if (portal || node.portal || outputPortalsLut == null)
			{
				p1 = null;
				p2 = null;
				return false;
			}

			Node res = null;
			if(outputPortalsLut.TryGetValue(node, out res))
			{
				p1 = res;
				p2 = res.portalNode;
				return true;
			};

			p1 = null;
			p2 = null;
			return false;
		}

		/// <summary>
		/// Portal targets are shifted by the same offset, so they stay aligned with the moved grid;
		/// for example, (5,3) minus (2,1) gives (3,2).
		/// </summary>
		public void NormalizePosition(Vector2i offset)
		{
			this._position -= offset;

			if (portal)
			{
				this._portalDir -= offset;
			}
		}

		/// <summary>
		/// Looks up the child by its exact type and returns null when it is absent or not of that
		/// type.
		/// </summary>
		public T2 GetChild<T2>() where T2: BubbleObject<T2>
		{
			var index = typeof(T2);

			BubbleObjectBase res = null;
			this.childs.TryGetValue (index, out res);
			return res as T2;
		}

		public override string ToString()
		{
			return this.position.ToString();
		}

		public void PerformInteraction (Action<Match> onAnimFinish)
		{
			if(this.interaction != null)
				interaction(onAnimFinish);
		}

		public bool ContainsUndestroyedObstacles()
		{
			if (childs.Count > 0)
			{
				foreach (var item in childs)
				{
					// Checks only children whose type key implements the obstacle interface and
					// returns true at the first one not yet destroyed.
					if (typeof(Bubble.Extensions.Obstacles.IObstacleBaseBehaviour).IsAssignableFrom(item.Key)
						&& !(item.Value as Bubble.Extensions.Obstacles.IObstacleBaseBehaviour).destroyed)
						return true;
				}
			}
			return false;
		}

		public static readonly uint onGemAdd = EvInt.Get ("onSetGemInNode");

		/// <summary>
		/// Maps a step in -1..1 on each axis to 0..8: (-1,-1) is 0, (0,0) is 4 and (1,1) is 8.
		/// </summary>
		public static int DirectionToIndex(Vector2i vec)
		{
			return (vec.x + 1) * 3 + vec.y + 1;
		}

		public static int DirectionToMask(Vector2i vec)
		{
			return 1 << ((vec.x + 1) * 3) + vec.y + 1;
		}
	}
}
