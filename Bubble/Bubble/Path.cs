using System.Collections.Generic;

namespace Bubble
{
	/// <summary>
	/// The nodes one gem passes through in a refill, from where it was to where it lands.
	/// </summary>
	public class Path
	{
		/// <summary>
		/// The number of the latest refill pass.
		/// </summary>
		public static int lastRefillLoop;

		public readonly List<Node> list = new List<Node>();
		public Gem gem;
		/// <summary>
		/// Steps to wait before the gem starts to move.
		/// </summary>
		public int startDelay;
	}
}
