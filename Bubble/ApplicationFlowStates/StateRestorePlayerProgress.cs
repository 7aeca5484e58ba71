/*
 * Keeps the player on a progress-restore step until saved progress is synchronized or the player
 * postpones it. On entry, ShouldSynchronize decides the path. If no sync is needed, onCompleted is
 * performed at once. Otherwise a processing popup shows completed, total and percent from
 * GameUtils progress events, and the sync starts once that popup has finished showing. Success
 * performs onCompleted. Failure opens an error popup whose retry restarts the sync and whose
 * try-later sets a session flag and completes. Popups are tracked in openedPopups and closed on
 * exit, and the progress subscription is removed there too.
 */
using Garravel;
using System.Collections.Generic;

namespace ApplicationFlowStates
{
	public class StateRestorePlayerProgress : State
	{
		public Transition onCompleted;
		
		private DataLibrary dataLibrary;
		private PopupFactory popupFactory;

		private List<Popup> openedPopups;
		private GenericPopupWithOneButton restoreProgressPopup;

		/// <summary>
		/// Baseline for the progress message: the remaining count read when the sync starts, raised
		/// if a later report is larger.
		/// </summary>
		private int elementsLeftToSynchronizeOnStart;

		public StateRestorePlayerProgress(StateMachine machine, string name, 
			DataLibrary dataLibrary, PopupFactory popupFactory)
			: base(machine, name)
		{
			this.dataLibrary = dataLibrary;
			this.popupFactory = popupFactory;
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			Initialize();
			PerformDecision();
		}

		protected override void OnExit()
		{
			Cleanup();
			base.OnExit();
		}

		private void PerformDecision()
		{
			// Skips the decision when the state is no longer active after base.OnEnter.
			if (!IsActive)
			{
				return;
			}

			if (ShouldSynchronize())
			{
				StartSynchronization();
			}
			else
			{
				OnSynchronizationCompleted(true);
			}
		}

		private void Initialize()
		{
			if(!IsActive)
			{
				return;
			}

			openedPopups = new List<Popup>();
		}

		private void Cleanup()
		{
			// The field is nulled before the loop, so an OnPopupClosed raised by Close finds it
			// null and leaves the list being looped untouched.
			var _openedPopups = openedPopups;
			openedPopups = null;

			if (_openedPopups != null)
			{
				for (int i = 0, count = _openedPopups.Count; i < count; ++i)
				{
					var popup = _openedPopups[i];
					if (popup != null)
					{
						popup.Close();
					}
				}
			}

			if (restoreProgressPopup != null)
			{
				restoreProgressPopup.Close();
			}

			restoreProgressPopup = null;

			// Unsubscribes here as well, because exit can happen while a sync is still running.
			GameUtils.onSynchronizationProgressUpdate -= OnSynchronizationProgressUpdate;
		}

		private void StartSynchronization()
		{
			// Stops a second processing popup from opening while one already exists.
			if (restoreProgressPopup != null)
			{
				return;
			}

			var popup = (GenericPopupWithOneButton)popupFactory.Show("generic_processing_with_message");

			restoreProgressPopup = popup;
			popup.onShowed += OnRestorePlayerProgressPopupShowed;
			popup.onClosed += OnPopupClosed;

			openedPopups.Add(popup);

			// Subscribes before the start count is read, so the first report below already has a
			// handler attached.
			GameUtils.onSynchronizationProgressUpdate += OnSynchronizationProgressUpdate;

			elementsLeftToSynchronizeOnStart = GameUtils.ElementsLeftToSynchronize();

			// Pushes an initial update so the popup starts at 0 completed.
			OnSynchronizationProgressUpdate(elementsLeftToSynchronizeOnStart);
		}

		private void OnSynchronizationProgressUpdate(int elementsLeftToSynchronize)
		{
			if (restoreProgressPopup)
			{
				// If the remaining count grows above the baseline, the baseline moves up with it
				// so completed never goes negative.
				if (elementsLeftToSynchronizeOnStart < elementsLeftToSynchronize)
				{
					elementsLeftToSynchronizeOnStart = elementsLeftToSynchronize;
				}

				var completed = elementsLeftToSynchronizeOnStart - elementsLeftToSynchronize;
				// Example: baseline 8 and 3 left gives completed 5 and 5*100/8 = 62.5, rounded up
				// to 63. A baseline of 0 shows 100 and avoids dividing by zero.
				var progress = elementsLeftToSynchronizeOnStart > 0 ? UnityEngine.Mathf.CeilToInt(completed * 100f / elementsLeftToSynchronizeOnStart) : 100;
				restoreProgressPopup.SetMessageLocalizationKey("player_progress_restore.progress", completed, elementsLeftToSynchronizeOnStart, progress);
			}
		}

		private void OnRestorePlayerProgressPopupShowed(Popup popup)
		{
			// Rechecks the condition, since it can change between the popup being requested and
			// being shown.
			if (ShouldSynchronize())
			{
				GameUtils.SynchronizeProgress(OnSynchronizationCompleted);
			}
			else
			{
				OnSynchronizationCompleted(true);
			}
		}

		private void OnPopupClosed(Popup popup)
		{
			if (openedPopups != null)
			{
				openedPopups.Remove(popup);
			}

			if (restoreProgressPopup == popup)
			{
				restoreProgressPopup = null;
			}
		}

		private void OnSynchronizationCompleted(bool success)
		{
			GameUtils.onSynchronizationProgressUpdate -= OnSynchronizationProgressUpdate;

			if (restoreProgressPopup != null)
			{
				if (openedPopups != null)
				{
					// Removes the popup from the list before closing it, so Cleanup will not close
					// it again.
					openedPopups.Remove(restoreProgressPopup);
				}

				restoreProgressPopup.Close();
			}

			restoreProgressPopup = null;

			if (success)
			{
				CompleteSynchronization();
			}
			else
			{
				var popup = (GenericPopupWithTwoButtons)popupFactory.Show("generic_2_buttons_without_hint");

				popup.SetTitleLocalizationKey("player_progress_restore.error.title");
				// Picks the no-internet text only when reachability is NotReachable; any other
				// reachability gets the general error text.
				popup.SetMessageLocalizationKey(ApplicationUtils.NetworkReachability == UnityEngine.NetworkReachability.NotReachable
					? "player_progress_restore.error.no_internet"
					: "player_progress_restore.error.message_general");
				popup.SetButton1Enabled(true);
				popup.SetButton2Enabled(true);
				popup.SetCloseButtonEnable(false);
				popup.SetButton1LabelLocalizationKey("player_progress_restore.error.retry");
				popup.SetButton2LabelLocalizationKey("player_progress_restore.error.try_later");

				popup.onClosed += OnPopupClosed;
				popup.onButton1Click += OnErrorRetryClick;
				popup.onButton2Click += OnErrorTryLaterClick;
				// Any button click closes the error popup before its handler's transition runs.
				popup.autoCloseOnAnyButtonClick = true;
				popup.priority = PopupPriority.High;
				popup.SetDecorationType(GenericPopupWithOneButton.DecorationType.Error);
			}
		}

		private void OnErrorRetryClick(Popup popup)
		{
			// restoreProgressPopup was nulled on failure, so the guard passes and a fresh
			// processing popup and sync start.
			StartSynchronization();
		}

		private void OnErrorTryLaterClick(Popup popup)
		{
			var sessionData = dataLibrary.sessionData;
			// With this flag set, ShouldSynchronize returns false for as long as this session data
			// lives.
			sessionData.ignoreProgressSynchronization = true;
			CompleteSynchronization();
		}

		private void CompleteSynchronization()
		{
			onCompleted.Perform();
		}

		private bool ShouldSynchronize()
		{
			var sessionData = dataLibrary.sessionData;
			return(!sessionData.ignoreProgressSynchronization && GameUtils.RequireSynchronization());
		}
	}
}
