/*
 * Mirror of the disconnect state: on entry it asks the quaravel helpers to authorize, and it
 * performs completed once the Authorize callback fires, passing nothing as the second callback.
 */
namespace ApplicationFlowStates
{
    using UnityEngine;
    using UnityEngine.UI;
    using Quaravel;
    using CodeStage.AntiCheat.ObscuredTypes;

    public class StateQuaravelConnect : State
    {
        public Transition completed;

        public StateQuaravelConnect (StateMachine machine, string name) : base (machine, name)
        {
        }

        protected override void OnEnter ()
        {
            base.OnEnter ();
            ApplicationManager.instance.quaravelHelpers.Authorize (OnCompleted, null);
        }

        void OnCompleted ()
        {
            completed.Perform ();
        }
    }
}
