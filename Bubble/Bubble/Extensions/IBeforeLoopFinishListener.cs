/*
 * Extension hook that receives the Result before a loop finishes.
 */
namespace Bubble.Extensions
{
	public interface IBeforeLoopFinishListener : IExtension
	{
		void BeforeLoopFinish( Result result );
	}
}
