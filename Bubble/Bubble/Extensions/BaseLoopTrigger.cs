/*
 * Holds one callback and ties it to the "m3StartLoop" event while the extension is active.
 * SetCallback must run before OnEnter registers the delegate, and OnExit unregisters whatever
 * delegate is stored at that moment.
 */
using Bubble;

namespace Bubble.Extensions
{
    /// <summary>
    /// BaseLoopTrigger extention registers the callback that launches the main game cycle.
    /// </summary>
    public class BaseLoopTrigger : BubbleObjectBase, IExtension, ILoopTrigger
    {
        public const string triggerEvent = "m3StartLoop";

        private EvtDelegate onEvent;
        public BaseLoopTrigger() : base()
        {
        }

        public void SetCallback(EvtDelegate callback)
        {
            this.onEvent = callback;
        }

        public void OnEnter()
        {
            EvtBase<EvtDelegate>.Register(triggerEvent, onEvent);
        }

        public void OnExit()
        {
            EvtBase<EvtDelegate>.Unregister(triggerEvent, onEvent);
        }
    }
}
