/*
 * Extension given an EvtDelegate callback through SetCallback.
 */
namespace Bubble.Extensions
{
	public interface ILoopTrigger : IExtension
	{
		void SetCallback( EvtDelegate callback );
	}
}
