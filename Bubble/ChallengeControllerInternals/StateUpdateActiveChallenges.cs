/*
 * Reads back the server's progress for every running challenge by sending
 * SynchronizeChallengesProgressCommand with zero progress for each one, then applies the answer to
 * the model.
 */
using System.Collections.Generic;

namespace ChallengeControllerInternals
{
	/// <summary>
	/// Reads the progress of the running challenges from the backend.
	/// </summary>
	public class StateUpdateActiveChallenges : State
	{
		public Transition onServerRequestsDisabled;
		public Transition onUpdateSuccess;
		public Transition onUpdateFailGeneral;
		public Transition onUpdateFailByInternetConnection;

		private readonly ChallengesModel model;
		private SynchronizeChallengesProgressCommand command;

		public StateUpdateActiveChallenges(StateMachine machine, string name, ChallengesModel model)
			: base(machine, name)
		{
			this.model = model;
		}

		protected override void OnEnter()
		{
			base.OnEnter();
			if (!model.ServerRequestsEnabled)
			{
				onServerRequestsDisabled.Perform();
				return;
			}
			Dictionary<long, long> progress = new Dictionary<long, long>();
			// Each active challenge id maps to 0, so no new progress is reported; three active
			// challenges send three zero entries.
			foreach (long id in model.activeChallenges.Keys)
				progress[id] = 0;
			command = new SynchronizeChallengesProgressCommand(model.UserID, model.GetToken(), progress, model.GetBackendController(), model.GetDataLibrary());
			command.onCommandSuccess += OnSuccess;
			command.onCommandFail += OnFail;
			command.Execute();
		}

		protected override void OnExit()
		{
			if (command != null)
				command.Cancel();
			command = null;
			base.OnExit();
		}

		private void OnSuccess(Command finished)
		{
			command = null;
			((SynchronizeChallengesProgressCommand)finished).ApplyTo(model);
			// The ApplyTo result is not checked here, so any successful reply takes
			// onUpdateSuccess.
			onUpdateSuccess.Perform();
		}

		private void OnFail(Command finished)
		{
			command = null;
			// A lost connection has its own transition; all other errors share
			// onUpdateFailGeneral.
			if (((SynchronizeChallengesProgressCommand)finished).errorCode == CommandErrorCode.InternetConnection)
				onUpdateFailByInternetConnection.Perform();
			else
				onUpdateFailGeneral.Perform();
		}
	}
}
