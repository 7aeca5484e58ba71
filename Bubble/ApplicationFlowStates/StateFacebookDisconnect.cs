/*
 * Flow state that, on entry while still active, asks the Facebook service to deauthorize and fires
 * its complete transition from the service's callback.
 */
using Garravel.Social;

namespace ApplicationFlowStates
{
    public class StateFacebookDisconnect
        : State
    {
        public Transition complete;
        private FacebookService facebookService;

        public StateFacebookDisconnect(StateMachine machine, string name, FacebookService facebookService)
            : base(machine, name)
        {
            this.facebookService = facebookService;
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            // base.OnEnter can leave the state inactive; then no deauthorize request is sent and
            // complete is never performed.
            if (IsActive)
            {
                this.facebookService.Deauthorize(OnComplete);
            }
        }

        void OnComplete()
        {
            this.complete.Perform();
        }
    }
}
