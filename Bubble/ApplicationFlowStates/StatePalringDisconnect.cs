/*
 * Signs the user out through the quaravel helpers on entry and performs completed once the
 * Deauthorize callback fires; it passes nothing as the second callback and does no exit work.
 */
namespace ApplicationFlowStates
{
    using UnityEngine;
    using UnityEngine.UI;
    using Quaravel;
    using CodeStage.AntiCheat.ObscuredTypes;

    public class StatePalringDisconnect : State
    {
        public Transition completed;

        public StatePalringDisconnect (StateMachine machine, string name) : base (machine, name)
        {
        }

        protected override void OnEnter ()
        {
            base.OnEnter ();
            ApplicationManager.instance.quaravelHelpers.Deauthorize (OnCompleted, null);
        }

        void OnCompleted ()
        {
            completed.Perform ();
        }
    }
}
