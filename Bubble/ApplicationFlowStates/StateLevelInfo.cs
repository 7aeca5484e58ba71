/*
 * Runs the level-info step of the app flow. On entry it requests engagement data for the selected
 * level, and also for its world's gate when the level is that world's last one. It then shows
 * either the gate popup or the level info popup, depending on UserData.ShouldLockOnCurrentGate.
 * Each popup handler leaves the state by performing one of the public Transition fields. Every
 * gate handler looks up the requirements of the gate after the unlocked one, and the paths that
 * succeed end in UnlockGate. OnExit detaches what OnEnter and ShowGatePopup attached, so the two
 * calls must pair.
 */
using UnityEngine;
using CaldaDex.Popups;
using Garravel;
using GameMap;

namespace ApplicationFlowStates
{
	public class StateLevelInfo : State
	{
		private DataLibrary dataLibrary;
		private PopupFactory popupFactory;
		private LevelInfoPopup levelInfoPopup = null;
		private GatePopup gatePopup = null;

		/// <summary>
		/// These are the exit points of this state. Each handler below ends by performing at most
		/// one of them.
		/// </summary>
		public Transition onCloseSelected;
		public Transition onPlaySelected;
		public Transition onNotEnoughLives;
		public Transition onNotEnoughHardCurrencyFoUnlockGate;
		public Transition onUnlockGate;
		public Transition onQuaravelConnect;
		public Transition onUserChange;

		public StateLevelInfo( StateMachine machine
							 , DataLibrary dataLibrary
							 , PopupFactory popupFactory
							 , RemoteContentManager remoteContent
							 , string name 
							 )
			: base(machine, name)
		{
			this.dataLibrary = dataLibrary;
			this.popupFactory = popupFactory;
		}

		protected override void OnEnter()
		{
			// The engagement request gets storyLevel - 1, so a selected level of 12 is sent as 11.
			// The gate request gets the world number instead.
			int storyLevel = (int)dataLibrary.sessionData.selectedLevel;
			Engagement.RequestLevelEngagement(ApplicationManager.instance.quaravelConnect, dataLibrary, storyLevel - 1);

			WorldInfo worldInfo = QuaravelConstants.GetWorldInfoForLevel(storyLevel);

			if(storyLevel == worldInfo.lastLevel)
				Engagement.RequestGateEngagement(ApplicationManager.instance.quaravelConnect, dataLibrary, worldInfo.number);


			base.OnEnter();

			// This subscription is removed in OnExit. Without that removal, a later user switch
			// would still perform onUserChange from a state that is no longer active.
			if (dataLibrary != null)
				dataLibrary.onUserWasSwitched += OnUserWasSwitched;

			// Only one of the two popups is created per entry. The other field stays null, and
			// OnExit's checks rely on that.
			if(UserData.ShouldLockOnCurrentGate((int)dataLibrary.sessionData.selectedLevel))
				ShowGatePopup();
			else
			{
				levelInfoPopup = popupFactory.Show("level_info") as LevelInfoPopup;

				levelInfoPopup.onCloseClick += OnLevelInfoClose;
				levelInfoPopup.onPlayClick += OnLevelInfoPlay;
		
				// With autoWin set, the play handler runs as soon as the popup is shown, without
				// waiting for a click. It still goes through the lives check.
				if((bool)ApplicationFlow.autoWin)
					levelInfoPopup.onShowed += (p)=>{OnLevelInfoPlay(p);};

				int stars, score;
				bool playedLevel;
				// Only stars and score from the stored stats are passed on to the popup.
				dataLibrary.userData.GetLevelStats((int)dataLibrary.sessionData.selectedLevel, out playedLevel, out stars, out score);
				levelInfoPopup.SetData ((int)dataLibrary.sessionData.selectedLevel, dataLibrary.sessionData.selectedLevelData, stars, score);
			}
		}

		protected override void OnExit()
		{
			// The implicit bool check skips unsubscribing and closing when no level info popup was
			// shown, as on the gate path.
			if(levelInfoPopup)
			{
				levelInfoPopup.onCloseClick -= OnLevelInfoClose;
				levelInfoPopup.onPlayClick -= OnLevelInfoPlay;
				levelInfoPopup.Close();
			}
			levelInfoPopup = null;

			if(dataLibrary != null)
				dataLibrary.onUserWasSwitched -= OnUserWasSwitched;

			CleanGatePopup();
			
			base.OnExit();
		}

		private void OnUserWasSwitched()
		{
			onUserChange.Perform ();
		}

		private void OnLevelInfoClose(Popup popup)
		{
			onCloseSelected.Perform();
		}

		private void OnLevelInfoPlay(Popup popup)
		{
			// Playing needs at least one life. A value of 0 or less takes onNotEnoughLives
			// instead.
			if(dataLibrary.userData.lives.GetValue() > 0)
				onPlaySelected.Perform();
			else
				onNotEnoughLives.Perform();
		}

		/// <summary>
		/// This only detaches handlers and drops the reference; it does not close the gate popup.
		/// </summary>
		private void CleanGatePopup()
		{
			if(gatePopup)
			{
				gatePopup.onCloseClick -= OnGateClose;
				gatePopup.onHCClick -= OnGateHCClick;
				gatePopup.onConnectClick -= OnConnectClick;
				gatePopup.onTicketsClick -= OnRequestTickets;
				gatePopup.onFriendsClick -= OnFriendsClick;
				gatePopup.onUnlockClick -= OnUnlockClick;
			}
			gatePopup = null;
		}
		
		
		private void ShowGatePopup()
		{
			// Detaching first means a repeat call, after failed authorization or too few tickets,
			// does not leave handlers attached to the earlier popup.
			CleanGatePopup();
			gatePopup = popupFactory.Show("gate") as GatePopup;
			
			gatePopup.onCloseClick += OnGateClose;
			gatePopup.onHCClick += OnGateHCClick;
			gatePopup.onConnectClick += OnConnectClick;
			gatePopup.onTicketsClick += OnRequestTickets;
			gatePopup.onFriendsClick += OnFriendsClick;
			gatePopup.onUnlockClick += OnUnlockClick;
		}

		private void OnGateClose(Popup popup)
		{
			OnClose();
		}
		
		private void OnClose()
		{
			dataLibrary.sessionData.autoOpenLevelInfoOnMapViewShow = false;
			onCloseSelected.Perform();
		}
		
		private void OnGateHCClick(Popup popup)
		{
			UserData userData = dataLibrary.userData;
			GameData gameData = dataLibrary.gameData;
			
			GateData gateData = gameData.Gates;
			int unlockedGate = userData.unlockedGate.GetValue();
			// With unlockedGate 2, the requirements of gate 3 are used. If gate 3 has none, this
			// handler does nothing.
			int nextGate = unlockedGate + 1;
			
			GateData.Requirements? requirements = gateData.GetRequirements(nextGate);
			
			if(requirements.HasValue)
			{
				GateData.Requirements req = requirements.Value;
				
				// With 120 gold and an hcAmount of 100, gold drops to 20 and 100 is passed on as
				// hcSpent. With 80 gold, nothing changes and onNotEnoughHardCurrencyFoUnlockGate
				// is performed.
				if(userData.gold.GetValue() >= (int)req.hcAmount)
				{
					userData.gold.SetValue(userData.gold.GetValue() - (int)req.hcAmount);
					
					UnlockGate(req, (int)req.hcAmount);
				}
				else
					onNotEnoughHardCurrencyFoUnlockGate.Perform();
			}
		}
		
		private void OnConnectClick(Popup popup)
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			UserData userData = dataLibrary.userData;
			GameData gameData = dataLibrary.gameData;
			
			GateData gateData = gameData.Gates;
			int unlockedGate = userData.unlockedGate.GetValue();
			int nextGate = unlockedGate + 1; 
			
			GateData.Requirements? requirements = gateData.GetRequirements(nextGate);
			
			if(requirements.HasValue)
			{
				// When not authorized, Authorize receives a callback that checks again through
				// Delayed.Call with zero delay. If the check succeeds the gate unlocks; otherwise
				// the gate popup is shown again. The requirements captured here are used in both
				// cases.
				bool isAuthorized = (ApplicationManager.instance != null) ? ApplicationManager.instance.quaravelHelpers.IsAuthorized : false;
				
				if(isAuthorized)
					UnlockGate(requirements.Value);
				else
				{
					System.Action onAuthorized = () => {
						Delayed.Call(0.0f, () => 
						             {
							bool isAuthor = (ApplicationManager.instance != null) ? ApplicationManager.instance.quaravelHelpers.IsAuthorized : false;
							
							if(isAuthor)
								UnlockGate(requirements.Value);
							else
								ShowGatePopup();
						}
						             );
					};
					
					ApplicationManager.instance.quaravelHelpers.Authorize(onAuthorized);
				}
			}
			
		}
		
		private void OnRequestTickets(Popup popup)
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			UserData userData = dataLibrary.userData;
			GameData gameData = dataLibrary.gameData;
			
			GateData gateData = gameData.Gates;
			int unlockedGate = userData.unlockedGate.GetValue();
			int nextGate = unlockedGate + 1; 
			
			GateData.Requirements? requirements = gateData.GetRequirements(nextGate);
			
			if(requirements.HasValue)
			{
				GateData.Requirements req = requirements.Value;
				
				if(userData.goldenTickets.GetValue() >= (int)req.ticketsAmount)
				{
					// When enough tickets are held, the count is reset to 0 rather than reduced by
					// ticketsAmount.
					userData.goldenTickets.SetValue(0);
					UnlockGate(req);
				}
				else
				{
					// With too few tickets, the askForGoldenTickets popup is shown. When it
					// closes, the count is checked again against the same req, which either
					// unlocks the gate or reshows the gate popup.
					Popup onCloseOptionsPopup = popupFactory.Show("askForGoldenTickets");
					
					onCloseOptionsPopup.onClosed += (p)=>
					{
						if(userData.goldenTickets.GetValue() >= (int)req.ticketsAmount)
						{
							userData.goldenTickets.SetValue(0);
							UnlockGate(req);
						}
						else
							ShowGatePopup();
					};
				}
			}
		}
		
		private void OnFriendsClick(Popup popup)
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			UserData userData = dataLibrary.userData;
			GameData gameData = dataLibrary.gameData;
			
			GateData gateData = gameData.Gates;
			int unlockedGate = userData.unlockedGate.GetValue();
			int nextGate = unlockedGate + 1; 
			
			GateData.Requirements? requirements = gateData.GetRequirements(nextGate);
			
			if(requirements.HasValue)
			{
				GateData.Requirements req = requirements.Value;

				int friendsAmount = (int)req.friendsAmount;
				int playingFriends = ApplicationManager.instance.quaravelHelpers.FriendsPlaying.Count;

				// The count must be at least the requirement. With friendsAmount 3,
				// three playing friends unlock the gate and two do not.
				if(playingFriends >= friendsAmount)
				{
					UnlockGate(req);
				}
				else
				{
					// With too few playing friends, the client is opened and the state is left
					// through onCloseSelected. As in OnClose, the map's auto-open flag is cleared
					// first.
					dataLibrary.sessionData.autoOpenLevelInfoOnMapViewShow = false;
					ApplicationManager applicationManager = ApplicationManager.instance;
					QuaravelHelpers quaravelHelpers = applicationManager.quaravelHelpers;
					quaravelHelpers.OpenQuaravelClient();
					onCloseSelected.Perform();
				}
				
			}
		}
		
		private void OnUnlockClick(Popup popup)
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			UserData userData = dataLibrary.userData;
			GameData gameData = dataLibrary.gameData;
			
			GateData gateData = gameData.Gates;
			int unlockedGate = userData.unlockedGate.GetValue();
			int nextGate = unlockedGate + 1; 
			
			GateData.Requirements? requirements = gateData.GetRequirements(nextGate);
			
			//	Clear the GT:
			userData.goldenTickets.SetValue(0);
			
			// The unlock here does not depend on any requirement. When nextGate has no
			// requirements, a default Requirements is passed, so the metrics receive its default
			// type.
			UnlockGate(requirements.HasValue ? requirements.Value : new GateData.Requirements());
		}
		
		/// <summary>
		/// This increments unlockedGate and synchronizes before reporting. The metrics get the gate
		/// number from before the increment (unlocking 2 to 3 reports 2) and gold after any
		/// deduction. onUnlockGate is performed last.
		/// </summary>
		private void UnlockGate(GateData.Requirements req, int hcSpent = 0)
		{
			ApplicationManager applicationManager = ApplicationManager.instance;
			DataLibrary dataLibrary = applicationManager.dataLibrary;
			UserData userData = dataLibrary.userData;
			
			int unlockedGate = userData.unlockedGate.GetValue();
			userData.unlockedGate.SetValue(unlockedGate + 1);
			
			dataLibrary.Synchronize();

			MetricsBroker.GateUnlocked(unlockedGate, userData.gold.GetValue(), userData.unlockedLevel.GetValue(),
                                        applicationManager.quaravelHelpers.FriendsPlaying.Count, hcSpent, req.type);

			onUnlockGate.Perform();
		}
	}
}
