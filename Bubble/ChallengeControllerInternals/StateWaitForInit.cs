namespace ChallengeControllerInternals
{
	/// <summary>
	/// Waits until the game tells the challenges its start is done (ChallengesController.InitCompleted).
	/// </summary>
	public class StateWaitForInit : State
	{
		public Transition onInitCompleted;

		private readonly ChallengesModel model;

		public StateWaitForInit(StateMachine machine, string name, ChallengesModel model)
			: base(machine, name)
		{
			this.model = model;
		}

		protected override void OnEnter()
		{
			base.OnEnter();
			model.onInitCompleted += OnInitCompleted;
			OnInitCompleted();
		}

		protected override void OnExit()
		{
			model.onInitCompleted -= OnInitCompleted;
			base.OnExit();
		}

		private void OnInitCompleted()
		{
			if (IsActive && model.InitCompleted)
				onInitCompleted.Perform();
		}
	}
}
