/*
 * Extension notified of a Result through OnResult.
 */
namespace Bubble.Extensions
{
	public interface IResultObserver : IExtension
	{
		void OnResult(Result result);
	}
}
