/*
 * Extension accessors that keep, under fixed keys in a node's ext store, whether the node is eaten
 * by cotton and which gem it eats.
 */
using Garravel;
using UnityEngine;

namespace Bubble.Extensions.Obstacles
{
	public static class ObstacleProperties
	{
		public static void SetEatByCotton(this Node node, bool eat)
		{
			node.ext.SetVal("eatByCotton", eat);
		}
		
		public static bool GetEatByCotton(this Node node)
		{
			return node.ext.GetVal<bool>("eatByCotton");
		}

		public static void SetEatGem(this Node node, Gem gem)
		{
			node.ext.SetVal("eatGem", gem);
		}

		public static Gem GetEatGem(this Node node)
		{
			return node.ext.GetVal<Gem>("eatGem");
		}
	}
}
