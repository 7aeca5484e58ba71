/*
 * On entry, starts a GetChallengesListCommand with the model's user, token and services. On its
 * result, either loads the list into the model or takes a failure transition that tells a lost
 * connection apart from other errors.
 */
namespace ChallengeControllerInternals
{
	/// <summary>
	/// Reads every challenge from the backend into the model.
	/// </summary>
	public class StateFetchAllChallengesData : State
	{
		public Transition onServerRequestsDisabled;
		public Transition onFetchCompleted;
		public Transition onFetchFailed;
		public Transition onFetchFailedByInternetConnection;

		private readonly ChallengesModel model;
		private GetChallengesListCommand command;

		public StateFetchAllChallengesData(StateMachine machine, string name, ChallengesModel model)
			: base(machine, name)
		{
			this.model = model;
		}

		protected override void OnEnter()
		{
			base.OnEnter();
			// With requests disabled, no command is created.
			if (!model.ServerRequestsEnabled)
			{
				onServerRequestsDisabled.Perform();
				return;
			}
			command = new GetChallengesListCommand(model.UserID, model.GetToken(), model.GetBackendController(), model.GetDataLibrary());
			command.onCommandSuccess += OnSuccess;
			command.onCommandFail += OnFail;
			command.Execute();
		}

		protected override void OnExit()
		{
			// Leaving the state early cancels a command that is still running.
			if (command != null)
				command.Cancel();
			command = null;
			base.OnExit();
		}

		private void OnSuccess(Command finished)
		{
			// The reference is cleared before the transition, so OnExit does not cancel the
			// command that just finished.
			command = null;
			model.UpdateChallengesData(((GetChallengesListCommand)finished).challenges);
			onFetchCompleted.Perform();
		}

		private void OnFail(Command finished)
		{
			command = null;
			if (((GetChallengesListCommand)finished).errorCode == CommandErrorCode.InternetConnection)
				onFetchFailedByInternetConnection.Perform();
			else
				onFetchFailed.Perform();
		}
	}
}
