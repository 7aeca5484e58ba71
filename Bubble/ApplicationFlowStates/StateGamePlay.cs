/*
 * Runs the flow while a level is played: StateGamePlay listens for named gameplay events and turns
 * each into a transition, and offers surrender and help popups from the options menu or the escape
 * button. A gameWillComplete flag stored in the parent makes fail, out-of-moves, out-of-matches
 * and mine-failure events ignored once completion is announced; the completion handlers clear it.
 * SessionDataExtensions keeps a surrender flag in the session data's ext dictionary, pushed when
 * the surrender popup opens and popped if the player declines. Every handler added in OnEnter is
 * removed in OnExit.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using UnityEngine;
using GameUtils = Garravel.GameUtils;
using PopupFactory = Garravel.PopupFactory;
using Quaravel;
using Bubble;

namespace ApplicationFlowStates {
public static class SessionDataExtensions
{
	const string surrender = "surrender";
	/// <summary>
	/// Sets the flag to true, adding the key if absent, so repeated pushes leave a single entry.
	/// </summary>
	public static void PushGameSurrender(this SessionData sessionData)
	{
		if(sessionData.ext.ContainsKey(surrender))
		{
			sessionData.ext[surrender] = true;
		}
		else
		{
			sessionData.ext.Add(surrender, true);
		}
	}

	/// <summary>
	/// Returns the stored flag and removes it, so a second pop returns false; an absent key also
	/// gives false.
	/// </summary>
	public static bool PopGameSurrender(this SessionData sessionData)
	{
		if(sessionData.ext.ContainsKey(surrender))
		{
			bool value = (bool)sessionData.ext[surrender];
			sessionData.ext.Remove(surrender);
			return value;
		}

		return false;
	}
}

public class StateGamePlay : State 
{
	public Transition onOutOfMoves;
	public Transition onMineWillExplode;
	public Transition onOutOfMatches;
	public Transition onGameCompleted;
	public Transition onGameCompleted2;
	public Transition onGameFail;
	public Transition onGameFailAfterMine;
	public Transition onGameSurrender;
	public Transition onGoldenGemCollected;
	public Transition onUserChange;
    public Transition onUserChangeDuringAutoplay;
	private DataLibrary dataLibrary;
	private PopupFactory popupFactory;
	/// <summary>
	/// Held so that only one surrender popup and one help popup can be open; their closed handlers
	/// clear them.
	/// </summary>
	private Garravel.Popup surrenderPopup;
	private Garravel.Popup helpPopup;
	/// <summary>
	/// Captured when the surrender popup opens: true if no move has been made yet, i.e. remaining
	/// moves equal maximum moves.
	/// </summary>
	private bool playerDidntMakeMoves;
	
	public StateGamePlay(StateMachine machine, string name, 
		DataLibrary dataLibrary, PopupFactory popupFactory) : base(machine, name)
	{
		this.dataLibrary = dataLibrary;
		this.popupFactory  	= popupFactory;
	}

	protected override void OnEnter()
	{
		base.OnEnter();
		
		EvtBase<EvtDelegate>.Register("flowEventGamePlayCompleted", OnGameCompleted);
		EvtBase<EvtDelegate>.Register("flowEventGamePlayCompleted2", OnGameCompleted2);
		EvtBase<EvtDelegate>.Register("flowEventGamePlayWillComplete", OnGameWillComplete);
		EvtBase<EvtDelegate>.Register("flowEventGamePlayFail", OnGameFail);
		EvtBase<EvtDelegate>.Register("flowEventGamePlayFailBecauseMine", OnGameFailBecauseMine);
		EvtBase<EvtDelegate>.Register("flowEventGamePlayOutOfMoves", OnGameOutOfMoves);
		EvtBase<EvtDelegate>.Register("flowEventGamePlayMineWillExplode", OnMineWillExplode);
		EvtBase<EvtDelegate>.Register("flowEventGamePlayOutOfMatches", OnGameOutOfMatches);
		EvtBase<EvtDelegate>.Register("flowEventApplicationQuits", OnApplicationQuits);
		EvtBase<EvtDelegate>.Register("flowEventGamePlayGoldenGemCollected", OnGoldenGemCollected);
		
		//Options menu
		EvtBase<EvtDelegate>.Register ("onOptionsBackClick", OnOptionsBackClick);
		EvtBase<EvtDelegate>.Register ("onOptionsHelpClick", OnOptionsHelpClick);
		
		//Bottom input event!
		Garravel.ApplicationUtils.onEscapeButtonClick += OnEscapeButtonClick;
		
		//Some notifications:
		dataLibrary.onUserWillSwitch += OnUserWillChange;
		dataLibrary.onUserWasSwitched += OnUserChange;
		
		// UnlockView here pairs with LockView in OnExit.
		Evt.Dispatch ("UnlockView");

		playerDidntMakeMoves = false;

		// autoWin completes the level without play, through a zero-delay call to OnGameCompleted.
		if(ApplicationFlow.autoWin)
		{
			Garravel.Delayed.Call(0.0f, OnGameCompleted);
		}
	}
	
	protected override void OnExit()
	{
		Evt.Dispatch ("LockView");

		EvtBase<EvtDelegate>.Unregister("flowEventGamePlayCompleted", OnGameCompleted);
		EvtBase<EvtDelegate>.Unregister("flowEventGamePlayCompleted2", OnGameCompleted2);
		EvtBase<EvtDelegate>.Unregister("flowEventGamePlayWillComplete", OnGameWillComplete);
		EvtBase<EvtDelegate>.Unregister("flowEventGamePlayFail", OnGameFail);
		EvtBase<EvtDelegate>.Unregister("flowEventGamePlayFailBecauseMine", OnGameFailBecauseMine);
		EvtBase<EvtDelegate>.Unregister("flowEventGamePlayOutOfMoves", OnGameOutOfMoves);
		EvtBase<EvtDelegate>.Unregister("flowEventGamePlayMineWillExplode", OnMineWillExplode);
		EvtBase<EvtDelegate>.Unregister("flowEventGamePlayOutOfMatches", OnGameOutOfMatches);
		EvtBase<EvtDelegate>.Unregister("flowEventApplicationQuits", OnApplicationQuits);
		EvtBase<EvtDelegate>.Unregister("flowEventGamePlayGoldenGemCollected", OnGoldenGemCollected);

		//Options menu
		EvtBase<EvtDelegate>.Unregister ("onOptionsBackClick", OnOptionsBackClick);
		EvtBase<EvtDelegate>.Unregister ("onOptionsHelpClick", OnOptionsHelpClick);
		
		//Bottom input event!
		Garravel.ApplicationUtils.onEscapeButtonClick -= OnEscapeButtonClick;
		
		//Some notifications:
		dataLibrary.onUserWillSwitch -= OnUserWillChange;
		dataLibrary.onUserWasSwitched -= OnUserChange;
		
		base.OnExit();
	}
	
	//Events...

	void OnGameCompleted()
	{
		onGameCompleted.Perform();
		StopSomeGameplayFeatures();
		// Clears the flag so it cannot suppress fail events in a later level.
		parent.CleanValue("gameWillComplete");
	}
	
	void OnGameCompleted2()
	{
		// Unlike OnGameCompleted, this variant first asks for the score to be set to the maximum
		// stars, then uses its own transition.
		Evt.Dispatch("SetScoreToMaxStars");
		onGameCompleted2.Perform();
		StopSomeGameplayFeatures();
		parent.CleanValue("gameWillComplete");
	}
	
	void OnGameWillComplete()
	{
		// Stored in the parent so that later fail-type events in this level are ignored until a
		// completion handler clears it.
		parent.StoreValue("gameWillComplete", (ObscuredBool)true);
	}
	
	void OnGameFail()
	{
		if(parent.GetStruct<ObscuredBool>("gameWillComplete")) return;
		onGameFail.Perform();
		StopSomeGameplayFeatures();
	}
	
	void OnGameFailBecauseMine()
	{
        if(parent.GetStruct<ObscuredBool>("gameWillComplete")) return;
        // StateGameCompleted reads and clears this flag to show a mine-specific loss.
        parent.StoreValue("failBecauseMine", (ObscuredBool)true);
		onGameFailAfterMine.Perform();
		StopSomeGameplayFeatures();
	}
	
	void OnGameOutOfMoves()
	{
        if(parent.GetStruct<ObscuredBool>("gameWillComplete")) return;
		
		onOutOfMoves.Perform();
		StopSomeGameplayFeatures();
	}
	
	void OnMineWillExplode()
	{
		// No gameWillComplete check here, unlike the fail-type handlers.
		onMineWillExplode.Perform();
		StopSomeGameplayFeatures();
	}
	
	void OnGameOutOfMatches()
	{
        if(parent.GetStruct<ObscuredBool>("gameWillComplete")) return;

		onOutOfMatches.Perform();
		StopSomeGameplayFeatures();
	}

	void OnApplicationQuits()
	{
		// Quitting the application counts as a failed game, with no gameWillComplete check.
		onGameFail.Perform();
	}

	void OnGoldenGemCollected()
	{
		dataLibrary.sessionData.goldenGemCollected = true;
		// The transition is optional; the session's golden gem flag is set either way.
		if(onGoldenGemCollected != null) onGoldenGemCollected.Perform();
	}
	
	void OnEscapeButtonClick ()
	{
		// Escape only opens the surrender popup when no popup is showing; otherwise the open popup
		// handles the input.
		if(popupFactory.popupManager.AnyPopupIsShowed) return; //All popup will handle this input event...
		OnOptionsBackClick();
	}
	
	void OnOptionsBackClick ()
	{
		if(surrenderPopup != null) return; //Can not have several options menu
	
		int remainingMoves = Querry<int>.Ask("getRemainingMoves");
		int maximumMoves = Querry<int>.Ask("getMaxMoves");
		playerDidntMakeMoves = remainingMoves == maximumMoves;
						
		GenericPopupWithTwoButtons popup = (GenericPopupWithTwoButtons)popupFactory.Show("generic_2_buttons", null);
		popup.autoCloseOnAnyButtonClick = true;
		popup.SetCloseButtonEnable(false);
		popup.SetHintLocalizationKey(playerDidntMakeMoves ? 
			"surrender_game_popup.hint.without_moves" : "surrender_game_popup.hint");
		popup.SetMessageLocalizationKey("surrender_game_popup.message");
		popup.SetTitleLocalizationKey("surrender_game_popup.title");
		popup.SetButton1Enabled (true);
		popup.SetButton1LabelLocalizationKey("surrender_game_popup.yes_button");
		popup.SetButton2Enabled (true);
		popup.SetButton2LabelLocalizationKey("surrender_game_popup.no_button");
		popup.onButton1Click += OnSurrenderYesClick;
		popup.onButton2Click += OnSurrenderNoClick;
		popup.onClosed += OnSurrenderPopupClosed;

		// The surrender flag is pushed as soon as the popup opens; No pops it, and Yes leaves it
		// set for the surrender transition.
		dataLibrary.sessionData.PushGameSurrender();

		surrenderPopup = popup;
	}
	
	void OnOptionsHelpClick ()
	{
		if(helpPopup != null) return; //Can not have several options menu
		
		CaldaDex.Popups.TutorialPopup popup = (CaldaDex.Popups.TutorialPopup) popupFactory.Show("tutorial", null);
		popup.onClosed += OnHelpPopupClosed;
        // The tutorial starts at the step after Empty.
        popup.Setup(Garravel.CollectionExtensions.GetNextEnumValue(
            GameplayConstants.TutorialStep.Empty), true);
		
		helpPopup = popup;
	}
	
	//Surrender popup events...
	
	void OnSurrenderYesClick (Garravel.Popup popup)
	{
		if(playerDidntMakeMoves)
		{
			// Stored only when surrendering without moves, using the value captured when the popup
			// opened.
			dataLibrary.userData.SetCustomData("playerDidntMakeMoves", true);
		}

		onGameSurrender.Perform();
	}
	
	void OnSurrenderNoClick (Garravel.Popup popup)
	{	
		dataLibrary.sessionData.PopGameSurrender();
	}
	
	void OnSurrenderPopupClosed (Garravel.Popup popup)
	{
		// Comparing first keeps a close event from another popup from resetting the field.
		if(surrenderPopup == popup) surrenderPopup = null;
	}
	
	void OnHelpPopupClosed (Garravel.Popup popup)
	{
		if(helpPopup == popup) helpPopup = null;
	}

	void OnUserWillChange()
	{
	}

	void OnUserChange()
	{
        // A user switch during autoplay takes its own transition.
        if(GameUtils.ShouldAutoPlayLevel())
        {
            onUserChangeDuringAutoplay.Perform();
        }
        else
        {
            onUserChange.Perform();
        }
	}

	private void StopSomeGameplayFeatures()
	{
		// Called after each end-of-play transition to stop hints.
		Evt.Dispatch("stopHintEvent");
	}
}

}
