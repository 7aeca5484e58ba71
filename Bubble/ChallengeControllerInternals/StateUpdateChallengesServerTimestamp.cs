using System;

namespace ChallengeControllerInternals
{
	/// <summary>
	/// Asks the backend for its time, which the challenges' start and end are checked against.
	/// </summary>
	public class StateUpdateChallengesServerTimestamp : State
	{
		public Transition onCompleted;

		private readonly ChallengesModel model;

		public StateUpdateChallengesServerTimestamp(StateMachine machine, string name, ChallengesModel model)
			: base(machine, name)
		{
			this.model = model;
		}

		protected override void OnEnter()
		{
			base.OnEnter();
			BackendController backend = model.GetBackendController();
			backend.RegisterForLastKnownServerTimeChange(OnServerTime);
			backend.CheckServerTime(true);
		}

		protected override void OnExit()
		{
			model.GetBackendController().UnregisterForLastKnownServerTimeChange(OnServerTime);
			base.OnExit();
		}

		private void OnServerTime(DateTime serverTime)
		{
			if (IsActive)
				onCompleted.Perform();
		}
	}
}
