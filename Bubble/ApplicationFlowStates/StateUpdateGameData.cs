/*
 * Refreshes game data from the backend with an UpdateGameDataCommand and leaves through one of
 * four transitions. When run at startup with a GameLoader object in the scene, the command starts
 * through a zero-delay call and reports progress to the LevelLoader. Otherwise an update popup is
 * shown and the command starts once it has fully shown. Before the command runs, engagement
 * requests are sent. On exit the command is cancelled and unhooked. The loader is then told it is
 * complete, unless the client was found outdated, or the popup is closed.
 */
using Garravel;
using Parse;
using System.Collections;
using System.Collections.Generic;
using ChallengeControllerInternals;

namespace ApplicationFlowStates
{
	public class StateUpdateGameData : State
	{
		private const float MINIMAL_POPUP_SHOW_TIME = 1f;
		
		public Transition onDataWasUpdated;
		public Transition onDataIsUpToDate;
		public Transition onDataUpdateFail;
		public Transition onClientIsOutdated;

		private DataLibrary dataLibrary;
		private PopupFactory popupFactory;

		public StateUpdateGameData(StateMachine stateMachine, string stateName, DataLibrary dataLibrary, PopupFactory popupFactory, BackendController backendController, ChallengesController challengeController, bool isOnInit) : base(stateMachine, stateName)
		{
			this.dataLibrary = dataLibrary;
			this.popupFactory = popupFactory;
			this.backendController = backendController;
			this.challengeController = challengeController;
			this.isOnInit = isOnInit;
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			invalidClientVersion = false;
			// Captured on entry and handed to the command as an IDictionary; the as cast yields
			// null when the object is not one.
			oldDescription = ApplicationManager.instance.GetGameDataDescription();

			if (isOnInit == true)
			{
				var gameLoader = UnityEngine.GameObject.Find("GameLoader");
				if (gameLoader)
				{
					loader = gameLoader.GetComponent<LevelLoader>();
					// Starts the command through a delayed call with delay 0 rather than inline.
					Delayed.Call(0, StartCommand);
				}
				else
				{
					// With no loader in the scene this falls back to the popup path; the field
					// change stays for later entries too.
					isOnInit = false;
				}
			}

			if (isOnInit == false)
			{
				popup = (UpdateGameDataPopup)popupFactory.Show("update_game_data");
				popup.onShowed += OnPopupFullShowed;
			}
		}

		protected override void OnExit()
		{
			if (isOnInit == true)
			{
				// The loader is not released when the client version was rejected.
				if (invalidClientVersion == false)
				{
					loader.Completed();
				}
			}
			else if (popup)
			{
				popup.onShowed -= OnPopupFullShowed;
				popup.Close();
				popup = null;
			}

			if (updateCommand != null)
			{
				updateCommand.Cancel();
				updateCommand.onDataUpdated -= OnDataWasUpdated;
				updateCommand.onIsActual -= OnDataIsActual;
				updateCommand.onFail -= OnUpdateFail;
			}
			updateCommand = null;

			base.OnExit();
		}

		void OnPopupFullShowed(Popup generalPopup)
		{
			// Only the popup opened by this state starts the command.
			if(ReferenceEquals(generalPopup, popup) == false)
			{
				return;
			}

			StartCommand();
		}

		void StartCommand()
		{
			if(this == null)
			{
				return;
			}

			Engagement.RequestConnectEngagement(ApplicationManager.instance.quaravelConnect, dataLibrary);

			// Requests engagement for the gate after the unlocked one; for example, unlocked gate
			// 3 requests gate 4.
			int unlockedGate = dataLibrary.userData.unlockedGate.GetValue() + 1;
			Engagement.RequestGateEngagement(ApplicationManager.instance.quaravelConnect, dataLibrary, unlockedGate);

			Engagement.RequestAllLevelEngagements(ApplicationManager.instance.quaravelConnect, dataLibrary);

			GameDataVersion version = dataLibrary.gameData.version;
			string userName = dataLibrary.userData.userName;
			// A user name of "0" counts as no user, and a token is fetched only for a real name;
			// the command still receives the raw userName.
			string validUserName = string.Equals(userName, "0") ? null : userName;
			string token = string.IsNullOrEmpty(validUserName) ? null : backendController.GetToken();
			System.Action<float> onProgressUpdate = null;
			System.Action onInstallBegins = null;
			if (isOnInit == true)
			{
				onProgressUpdate = (progress) =>
				{
					if (loader)
					{
						// Maps command progress into the top quarter of the loader bar: 0 gives
						// 0.75, 0.5 gives 0.875 and 1 gives 1, with out-of-range values clamped.
						float updatedProgress = 0.75f + 0.25f * UnityEngine.Mathf.Clamp01(progress);
						loader.UpdateProgress(updatedProgress);
					}
				};
				onInstallBegins = loader.ShowUpdateInfo;
			}

			updateCommand = new UpdateGameDataCommand(backendController.GetTarget(), oldDescription as IDictionary,
				version.clientAPI, version.definition, userName, token, backendController, onProgressUpdate, onInstallBegins);
			updateCommand.onDataUpdated += OnDataWasUpdated;
			updateCommand.onIsActual += OnDataIsActual;
			updateCommand.onFail += OnUpdateFail;
			updateCommand.onChallengeData += OnUpdateChallengeData;
			updateCommand.Execute();
		}

		private void OnDataWasUpdated()
		{
			if (dataLibrary != null)
			{
				dataLibrary.ResetUpdateRequiredFalg();
			}
			// Game data is reloaded before the transition, so the next state sees the new data.
			ReloadGameData();
			if (challengeController != null)
			{
				challengeController.InitCompleted();
			}
			onDataWasUpdated.Perform();
		}

		private void OnDataIsActual()
		{
			if (dataLibrary != null)
			{
				dataLibrary.ResetUpdateRequiredFalg();
			}

			if (challengeController != null)
			{
				challengeController.InitCompleted();
			}
			
			onDataIsUpToDate.Perform();
		}

		private void OnUpdateFail(UpdateGameDataCommand.FailReason failReason)
		{
			if (failReason == UpdateGameDataCommand.FailReason.InvalidClientVersion)
			{
				// Flags that an update is required and records the rejection, so OnExit leaves the
				// loader waiting.
				dataLibrary.GameDataRequireUpdate();
				invalidClientVersion = true;
				onClientIsOutdated.Perform();
			}
			else
			{
				// Other failures still finish challenge initialization before leaving through
				// onDataUpdateFail.
				if (challengeController != null)
				{
					challengeController.InitCompleted();
				}
				onDataUpdateFail.Perform();
			}
		}

		private void OnUpdateChallengeData(List<ChallengeData> data)
		{
			if (challengeController)
			{
				challengeController.UpdateChallengesData(data);
			}
		}

		private void ReloadGameData()
		{
			ApplicationManager.instance.ReloadGameData();
		}

		private UpdateGameDataCommand updateCommand;
		private BackendController backendController;
		private ChallengesController challengeController;
		private object oldDescription;
		/// <summary>
		/// Startup path flag; it is switched off when no GameLoader object is found.
		/// </summary>
		private bool isOnInit;
		private Popup popup;
		private LevelLoader loader;
		/// <summary>
		/// Set only by an invalid-client-version failure and reset on each entry.
		/// </summary>
		private bool invalidClientVersion;
	}
}
