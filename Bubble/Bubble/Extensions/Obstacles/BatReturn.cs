/*
 * Result action carrying a bat, its new target node, an immediate flag stored in move, an optional
 * previous bat, and a preferred time that defaults to -1.
 */
using UnityEngine;

namespace Bubble.Extensions.Obstacles
{
	public class BatReturn : Result.ResultAction
	{
		public Bat bat;
		public Node newTarget;
		public bool move;
		public Bat oldBat;
		public float preferredTime = -1.0f;

		public BatReturn(Bat bat, Node newTarget, bool immediate = false, Bat oldBat = null, float preferredTime = -1.0f)
		{
			this.bat = bat;
			this.newTarget = newTarget;
			this.move = immediate;
			this.oldBat = oldBat;
			this.preferredTime = preferredTime;
		}

		public override string ToString ()
		{
			return "BatReturn " + bat;
		}
	}
}
