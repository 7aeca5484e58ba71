/*
 * Locks the view and shows the objective popup for the selected level, filled according to mode.
 * Info mode shows it at once; every other mode shows it through a delayed call of 1, held in
 * actionHolder so that OnExit can cancel it before it runs. Closing the popup unlocks the view and
 * performs next.
 */
using System;
using CaldaDex;
using CaldaDex.Popups;

namespace ApplicationFlowStates
{
	public class StateShowObjective : State
	{
		public Transition next;

		public StateShowObjective(StateMachine machine, string name, Garravel.PopupFactory popupFactory, DataLibrary dataLibrary, Mode mode) : base(machine, name)
		{
			this.popupFactory = popupFactory;
			this.dataLibrary = dataLibrary;
			this.mode = mode;
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			var message = new Garravel.Call.Delegate(() =>
			{
				actionHolder.Cleanup();
				var popUp = popupFactory.Show("objectiveMessage") as ObjectiveMessage;
				popUp.Fill(dataLibrary.sessionData.selectedLevelData, mode);
				popUp.onClose += StartLevel;
			});

			Evt.Dispatch("LockView");

			if (this.mode != Mode.Info)
			{
				// Storing the delayed call in the holder is what lets OnExit cancel it if the
				// state is left before the popup appears.
				actionHolder.SetAction(Garravel.Delayed.Call(1, message));
			}
			else
			{
				message();
			}
		}

		protected override void OnExit()
		{
			actionHolder.CancelAction();

			base.OnExit();
		}

		private void StartLevel()
		{
			Evt.Dispatch("UnlockView");
			next.Perform();
		}

		private Garravel.PopupFactory popupFactory;
		private Garravel.Popup popup;
		private DataLibrary dataLibrary;

		/// <summary>
		/// Passed to the popup's Fill. Only Info skips the delay.
		/// </summary>
		public enum Mode
		{
			Info,
			Completed,
			Fail,
			FailBecauseMine,
			FailOutOfMatches
		}

		private Mode mode;
		private Garravel.ActionHolder actionHolder;
	}
}
