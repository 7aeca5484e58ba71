namespace Bubble
{
	/// <summary>
	/// A path's step at one node, pooled by the refiller.
	/// </summary>
	public class PathHelper
	{
		public Path path;
		/// <summary>
		/// The step at which the path's gem enters the node.
		/// </summary>
		public int localDelay;

		public static PathHelper Construct()
		{
			return new PathHelper();
		}

		public static void Clean(PathHelper helper)
		{
			helper.path = null;
			helper.localDelay = 0;
		}
	}
}
