/*
 * Clears the parent's "gameWillComplete" value and locks the view. It then starts the level right
 * away when the selected level has no tutorial step or autoWin is on. Otherwise it shows a
 * tutorial popup for that step, and closing the popup starts the level. StartLevel performs next
 * and then unlocks the view.
 */
using System;
using Bubble;
using CaldaDex;
using CaldaDex.Popups;

namespace ApplicationFlowStates
{
	public class StateShowTutorial : State
	{
		public Transition next;
		
		public StateShowTutorial(StateMachine machine, string name, Garravel.PopupFactory popupFactory, DataLibrary dataLibrary) : base(machine, name)
		{
			this.popupFactory = popupFactory;
			this.dataLibrary = dataLibrary;
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			parent.CleanValue("gameWillComplete");

			Evt.Dispatch("LockView");

			var sessionData = dataLibrary.sessionData;

			var stepString = sessionData.selectedLevelData.tutorialStep;
			if (string.IsNullOrEmpty(stepString) || ApplicationFlow.autoWin == true)
			{
				StartLevel();
			}
			else
			{
				var popUp = popupFactory.Show("tutorial") as TutorialPopup;
				// Plain assignment, so it replaces any handler already set on the popup.
				popUp.onClose =  StartLevel;

				// Enum.Parse throws when the string is not a member name of TutorialStep; the
				// match is case-sensitive.
				var step = (GameplayConstants.TutorialStep)Enum.Parse(typeof(GameplayConstants.TutorialStep), stepString);
				popUp.Setup(step, false);
			}
		}

		private void StartLevel()
		{
			next.Perform();
			Evt.Dispatch("UnlockView");
		}

		private Garravel.PopupFactory popupFactory;
		private Garravel.Popup popup;
		private DataLibrary dataLibrary;
	}
}
