/*
 * Bat obstacle whose movement is handed to a hook: Move returns whatever onMoveDelegate decides
 * for the target node, or false when no hook is set.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Bubble.Extensions.Obstacles
{
	public class Bat : NodeObject<Bat>, IObstacleBaseBehaviour, IObstacleObject<Bat>
	{
		public Func<Bat,Node,bool> onMoveDelegate;

		public Bat(string key, Dictionary<string, object> config) : base(key, config)
		{
		}

		public Bat(Bat bat)
		{
			SwitchTo(bat);
		}

		/// <summary>
		/// Factory used by object definitions to build a bat from its key and config.
		/// </summary>
		public new static ObjectsDefinitions.ObjectConstructor constructor = new ObjectsDefinitions.ObjectConstructor((key, def) =>
		{
			return new Bat(key, def);
		});
		
		public int lives
		{
			get
			{
				return IObstacleObjectExtensions.Lives(this);
			}
		}

		public bool Move(Node target)
		{
			if (onMoveDelegate != null)
			{
				return onMoveDelegate.Invoke(this, target);
			}

			return false;
		}
	}
}
