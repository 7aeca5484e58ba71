namespace Bubble
{
	/// <summary>
	/// A gem's destroy effect (see GemDestroyAnimation).
	/// </summary>
	public interface IGemDestroyAnimation
	{
	}
}
