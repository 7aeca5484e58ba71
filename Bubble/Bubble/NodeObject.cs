using UnityEngine;
using System.Collections.Generic;
using Garravel;

namespace Bubble
{
	/// <summary>
	/// Base class for objects placed on a node. Definitions are built from config with isDef set,
	/// and instances use the empty constructor.
	/// </summary>
	public abstract class NodeObject<T> : BubbleObject<T> where T: NodeObject<T>, INodeObject
	{
		private bool _destroyed;
		private string _nextKey = string.Empty;
		private List<string> _prevKeys = new List<string> ();
		/// <summary>
		/// Lives gained, counted per match, so one match can be told apart from another.
		/// </summary>
		private readonly Dictionary<Match, int> _gainedLives = new Dictionary<Match, int> (); // match, lives

		public NodeObject (string key, Dictionary<string, object> config) : base (config)
		{
			this.isDef = true;
			this.key = key;
			// "next" names the object that replaces this one, and it is empty when there is none.
			this._nextKey = config.GetVal<string> ("next", string.Empty);
		}

		public NodeObject (): base(null)
		{
		}

		public static readonly uint markAsDestroyedEvent = EvInt.Get ("mark NodeObject<T> as destroyed");

		#region NodeObject

		public string nextKey
		{
			get { return _nextKey; }
		}

		public T next { get; set; }

		public INodeObject iNext
		{
			get { return next as INodeObject; }
			set { next = value as T; }
		}

		public bool destroyed
		{
			get { return _destroyed; }
		}

		public List<string> prevKeys
		{
			get { return _prevKeys; }
		}

		public Dictionary<Match, int> gainedLives
		{
			get { return _gainedLives; }
		}

		public Dictionary<string, object> iExt
		{
			get { return ext; }
		}

		/// <summary>
		/// Takes on the state of obj, a definition or another object of the same kind. An object
		/// that already had a key records the key it turns into in prevKeys, for the view to play
		/// each change. Null marks the object destroyed.
		/// </summary>
		public virtual void SwitchTo(T obj)
		{
			if (obj == null)
			{
				_destroyed = true;
				EvInt<T>.Notify(markAsDestroyedEvent, this, (T)this);
				return;
			}

			base.SwitchTo(obj);
			if (key != null)
				_prevKeys.Add(obj.key);
			key = obj.key;
			_nextKey = obj._nextKey;
			next = obj.next;
		}
		#endregion

		#region INodeObject

		public string key { get; set; }

		public bool isDef { get; set; }

		public virtual Node parent { get; set; }
		#endregion
	}
}
