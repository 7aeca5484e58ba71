/*
 * Extension handed two callbacks: one taking two nodes and a bool, one taking a match.
 */
namespace Bubble.Extensions
{
	public interface ISwapProvider : IExtension
	{
		void SetCallback(EvtDelegate<Node, Node, bool> callback);
		void SetCallback(EvtDelegate<Match> callback );
	}
}
