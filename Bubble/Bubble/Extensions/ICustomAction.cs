/*
 * Extension hook whose Perform takes a Result and returns a bool.
 */
namespace Bubble.Extensions
{
    public interface ICustomAction : IExtension
    {
		bool Perform(Result result);
    }
}
