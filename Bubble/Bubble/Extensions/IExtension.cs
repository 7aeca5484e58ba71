/*
 * Base interface that most extensions here inherit, requiring OnEnter and OnExit hooks.
 */
namespace Bubble.Extensions
{
    public interface IExtension
    {
        void OnEnter();
        void OnExit();
    }
}
