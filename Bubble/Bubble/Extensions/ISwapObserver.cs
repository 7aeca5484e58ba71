/*
 * Extension with a parameterless OnSwap hook.
 */
namespace Bubble.Extensions
{
    public interface ISwapObserver : IExtension
    {
		void OnSwap();
    }
}
