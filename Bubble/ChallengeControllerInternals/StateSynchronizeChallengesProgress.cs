/*
 * Builds a map from challenge id to progress not yet sent and sends it with
 * SynchronizeChallengesProgressCommand. The command then applies the backend's answer to the
 * model, and failures are sorted by error code into separate transitions.
 */
using System.Collections.Generic;

namespace ChallengeControllerInternals
{
	/// <summary>
	/// Sends the player's progress not yet sent and takes the backend's totals back.
	/// </summary>
	public class StateSynchronizeChallengesProgress : State
	{
		public Transition onServerRequestsDisabled;
		public Transition onSyncSuccess;
		public Transition onSyncSuccessButSomeChallengeDataChange;
		public Transition onSyncFailByInternetConnection;
		public Transition onSyncFailByAuthError;
		public Transition onSyncFailByOutdatedOrInvalidChallenge;
		public Transition onSyncFailByOutdatedGameData;

		private readonly ChallengesModel model;
		private SynchronizeChallengesProgressCommand command;

		public StateSynchronizeChallengesProgress(StateMachine machine, string name, ChallengesModel model)
			: base(machine, name)
		{
			this.model = model;
		}

		protected override void OnEnter()
		{
			base.OnEnter();
			// Requests disabled: leaves without sending anything.
			if (!model.ServerRequestsEnabled)
			{
				onServerRequestsDisabled.Perform();
				return;
			}
			// Only positive unsynchronized progress is sent; two challenges with the same id would
			// leave the later one's value.
			Dictionary<long, long> progress = new Dictionary<long, long>();
			foreach (Challenge challenge in model.challenges)
			{
				if (challenge.unsynchronizedUserProgress > 0)
					progress[challenge.data.id] = challenge.unsynchronizedUserProgress;
			}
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
			// Cleared before the transition, so OnExit has nothing to cancel.
			command = null;
			// A false result from ApplyTo takes onSyncSuccessButSomeChallengeDataChange instead of
			// onSyncSuccess.
			if (((SynchronizeChallengesProgressCommand)finished).ApplyTo(model))
				onSyncSuccess.Perform();
			else
				onSyncSuccessButSomeChallengeDataChange.Perform();
		}

		private void OnFail(Command finished)
		{
			command = null;
			switch (((SynchronizeChallengesProgressCommand)finished).errorCode)
			{
				case CommandErrorCode.InternetConnection:
					onSyncFailByInternetConnection.Perform();
					break;
				case CommandErrorCode.AuthorizationError:
					onSyncFailByAuthError.Perform();
					break;
				case CommandErrorCode.OutdatedGameData:
					onSyncFailByOutdatedGameData.Perform();
					break;
				// Every other error code, including codes not listed, goes to the outdated or
				// invalid challenge transition.
				default:
					onSyncFailByOutdatedOrInvalidChallenge.Perform();
					break;
			}
		}
	}
}
