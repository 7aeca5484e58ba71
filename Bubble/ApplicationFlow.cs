using System;
using System.Collections.Generic;
using ApplicationFlowStates;
using Bubble.Extensions;
using Bubble.Extensions.Boosts;
using CaldaDex.Popups;
using ChallengeControllerInternals;
using Garravel;
using Garravel.GameShop;
using Garravel.Social;
using GameMap;
using Quaravel;
using UnityEngine;

/// <summary>
/// The application's flow: builds the states of ApplicationFlowStates, joins the transitions they
/// declare to the states they lead to and the flow events they wait for, and runs them from the
/// loading of the common bundles on. The scene sets the fields.
/// </summary>
public class ApplicationFlow : MonoBehaviour
{
    #region Variables

    /// <summary>
    /// Plays every level through without input: the states skip their popups and win at once.
    /// </summary>
    public static bool autoWin;

    public string[] commonAssetBundles;
    public AssetBundleFont[] commonAssetBundlesFonts;
    public AssetBundleStoreFont[] commonAssetBundleStoreFonts;

    /// <summary>
    /// Shown over the map while the main menu state runs.
    /// </summary>
    public GameObject mainMenu;
    public MapManager mapManager;
    public GameObject playerPile;

    private StateMachine machine;
    private StateMainMenu stateMainMenu;
    private StateGameCompleted stateGameFailed;
    private Transition mapSpinnerClick;
    private DataLibrary dataLibrary;
    private PopupFactory popupFactory;
    private FacebookService facebookService;
    private ChartBoostController chartBoost;
    private float gameStartTime;
    private EvtDelegate onFrenzyIntro;
    private EvtDelegate onFrenzyCompleted;

    #endregion

    #region Initialization

    public void Initialize(AchievementsController achievementsController,
                           DataLibrary dataLibrary,
                           PopupFactory popupFactory,
                           BackendController backendController,
                           ChallengesController challengeController,
                           Connect quaravelConnect,
                           QuaravelHelpers quaravelHelpers,
                           RemoteContentManager remoteContent,
                           FacebookService facebookService,
                           NotificationsController notificationsController,
                           NotificationsController notificationsControllerForFacebook,
                           ShopController shopController,
                           SpinnerController spinner,
                           GiftsController giftsController)
    {
        this.dataLibrary = dataLibrary;
        this.popupFactory = popupFactory;
        this.facebookService = facebookService;
        machine = new StateMachine();

        var map = new TypedWeakReference<MapManager>(mapManager);
        var pile = new TypedWeakReference<GameObject>(playerPile);
        GameObject levelLoader = GameObject.Find("GameLoader");
        Action hideMapView = () => mapManager.gameObject.SetActive(false);
        Action<Action> showMapView = onShowed => { mapManager.gameObject.SetActive(true); onShowed(); };

        // The first state made is where the machine starts: the loader shows the bundles and then
        // the game data update, which leads to the main menu.
        var loadBundles = new StateLoadCommonAssetBundles(machine, "load_common_asset_bundles", commonAssetBundles, commonAssetBundlesFonts, commonAssetBundleStoreFonts);
        var mainMenuState = stateMainMenu = new StateMainMenu(machine, "main_menu", dataLibrary, quaravelHelpers, remoteContent, facebookService);
        var levelSelect = new StateLevelSelect(machine, dataLibrary, map, pile, challengeController, quaravelHelpers, remoteContent, shopController);
        var levelInfo = new StateLevelInfo(machine, dataLibrary, popupFactory, remoteContent, "level_info");
        var newLevelUnlocked = new StateNewLevelUnlocked(machine, "new_level_unlocked", dataLibrary, popupFactory, map, pile);
        var newGateUnlocked = new StateNewGateUnlocked(machine, "new_gate_unlocked", popupFactory, map);
        var loaderBefore = new StateLoaderBeforeGamePlay(machine, "loader_before_game_play", dataLibrary, levelLoader, hideMapView, showMapView);
        var loaderAfter = new StateLoaderAfterGamePlay(machine, "loader_after_game_play", dataLibrary, levelLoader, hideMapView, showMapView);
        var loaderToMenu = new StateLoaderAfterGamePlay(machine, "loader_after_game_play_to_main_menu", dataLibrary, levelLoader, hideMapView, showMapView);
        var tutorial = new StateShowTutorial(machine, "show_tutorial", popupFactory, dataLibrary);
        var objective = new StateShowObjective(machine, "show_objective", popupFactory, dataLibrary, StateShowObjective.Mode.Info);
        var presentation = new StateGamePlayPresentation(machine, "game_play_presentation");
        var gamePlay = new StateGamePlay(machine, "game_play", dataLibrary, popupFactory);
        var outOfMoves = new StateOutOfMoves(machine, "out_of_moves", dataLibrary, popupFactory);
        var mineWillExplode = new StateMineWillExplode(machine, "mine_will_explode", dataLibrary, popupFactory);
        var gameWon = new StateGameCompleted(machine, "game_completed", true, dataLibrary, popupFactory, facebookService);
        var gameFailed = stateGameFailed = new StateGameCompleted(machine, "game_failed", false, dataLibrary, popupFactory, facebookService);

        // Start: bundles, game data, main menu, where the start counts one session (only its first entry counts).
        loadBundles.onCompleted = new Transition(loadBundles, UpdateGameData(machine, "update_game_data_on_init", mainMenuState, challengeController, backendController, true));
        mainMenuState.onEnter += dataLibrary.TryIncreaseTotalPlayedSessions;

        // Main menu.
        mainMenuState.play = new Transition(mainMenuState, levelSelect);
        mainMenuState.play.onTransition += () => mainMenu.SetActive(false);
        mainMenuState.playSelectedLevel = new Transition(mainMenuState, loaderBefore);
        mainMenuState.playSelectedLevel.onTransition += () => mainMenu.SetActive(false);
        mainMenuState.connectToQuaravel = Back(new StateQuaravelConnect(machine, "quaravel_connect"), mainMenuState, (s, t) => s.completed = t);
        mainMenuState.disconnectFromPalring = Back(new StatePalringDisconnect(machine, "quaravel_disconnect"), mainMenuState, (s, t) => s.completed = t);
        mainMenuState.disconnectFromFacebook = Back(new StateFacebookDisconnect(machine, "facebook_disconnect", facebookService), mainMenuState, (s, t) => s.complete = t);
        mainMenuState.aboutGame = Back(new StateGameInfo(machine, "game_info", popupFactory), mainMenuState, (s, t) => s.back = t);
        mainMenuState.gameDataRequireUpdate = new Transition(mainMenuState, UpdateGameData(machine, "update_game_data", mainMenuState, challengeController, backendController, false));
        mainMenuState.synchronizationRequired = Back(new StateRestorePlayerProgress(machine, "restore_player_progress", dataLibrary, popupFactory), mainMenuState, (s, t) => s.onCompleted = t);
        // Facebook has no state of its own: its sign-in runs on the way in, and the flow comes
        // back once it answers.
        var facebookConnect = new State(machine, "facebook_connect");
        var facebookConnected = new Transition(facebookConnect, mainMenuState);
        mainMenuState.connectToFacebook = new Transition(mainMenuState, facebookConnect);
        mainMenuState.connectToFacebook.onTransition += () => facebookService.Authorize(facebookConnected.Perform);

        // Level map.
        levelSelect.onLevelSelected = new Transition(levelSelect, levelInfo);
        levelSelect.newLevelUnlocked = new Transition(levelSelect, newLevelUnlocked);
        levelSelect.onGameDataRequireUpdate = new Transition(levelSelect, UpdateGameData(machine, "update_game_data_on_map", levelSelect, challengeController, backendController, false));
        levelSelect.onUserNameChange = ToMainMenu(levelSelect);
        levelSelect.onContinueUnfinishedHCPurchases = Back(new StatePurchaseHardCurrency(machine, "continue_hard_currency_purchases", dataLibrary, popupFactory), levelSelect, (s, t) => s.onPurchaseSuccess = s.onPurchaseFail = t);
        levelSelect.onContinueUnfinishedItemPurchases = Back(new StatePurchaseItems(machine, "continue_item_purchases", popupFactory), levelSelect, (s, t) => s.onClosed = t);
        levelSelect.onPurchaseItemsTutorial = Back(new StatePurchaseItems(machine, "purchase_items_tutorial", popupFactory), levelSelect, (s, t) => s.onClosed = t);
        levelSelect.onProgressRequireSynchronize = Back(new StateRestorePlayerProgress(machine, "restore_player_progress_on_map", dataLibrary, popupFactory), levelSelect, (s, t) => s.onCompleted = t);
        var spinnerState = new StateSpinner(machine, "spinner", dataLibrary, popupFactory, spinner, giftsController);
        spinnerState.onCompleted = new Transition(spinnerState, levelSelect);
        levelSelect.onSpinnerUnlocked = new Transition(levelSelect, spinnerState);
        levelSelect.onSpinnerUnclaimedReward = new Transition(levelSelect, spinnerState);
        // A tap on the map's spinner button enters it too (its locked popup while it is locked).
        mapSpinnerClick = new Transition(levelSelect, spinnerState);
        levelSelect.onChallengeRequireConfirmation = ShowPopup(levelSelect, "challenge_confirmation", "challenge_end", popup =>
        {
            var challenges = new List<ReadOnlyChallenge>();
            challengeController.GetAllCompletedChallengesAwaitingForConfirmation(challenges);
            ((ChallengeEndPopup)popup).Setup(challengeController, dataLibrary, challenges[0]);
        });
        levelSelect.onBoosterUnlocked = ShowPopup(levelSelect, "booster_unlocked", "booster_unlocked", popup =>
        {
            // The popup only reports its close button; the booster counts as announced from then on.
            string boosterName = dataLibrary.sessionData.unlockedBoostName;
            var boostUnlocked = (PopupBoostUnlocked)popup;
            boostUnlocked.onCanceled = p => p.Close();
            boostUnlocked.onClosed += p => dataLibrary.userData.SetCustomData("booster_unlocked_" + boosterName, true);
            boostUnlocked.SetupForBoostType(boosterName);
        });
        levelSelect.onLastLevelCompleted = ShowPopup(levelSelect, "last_level_completed", "no_more_levels", popup =>
        {
            GameUtils.LastLevelCompletedPopupShowed();
            var noMoreLevels = (NoMoreLevelsPopup)popup;
            noMoreLevels.onCloseClick = noMoreLevels.onRetryClick = p => p.Close();
        });
        levelSelect.onAskForDownloadingFilesOver3G = ShowPopup(levelSelect, "ask_for_downloading_over_3g", "generic_2_buttons_without_hint", popup =>
        {
            var question = (GenericPopupWithTwoButtons)popup;
            question.SetTitleLocalizationKey("downloading_over_3g.popup.title");
            question.SetMessageLocalizationKey("downloading_over_3g.popup.message");
            question.SetButton1LabelLocalizationKey("downloading_over_3g.popup.allow");
            question.SetButton2LabelLocalizationKey("downloading_over_3g.popup.disallow");
            question.SetButton1Enabled(true);
            question.SetButton2Enabled(true);
            question.SetCloseButtonEnable(false);
            question.SetHint(null);
            question.autoCloseOnAnyButtonClick = true;
            question.onButton1Click += p => AllowDownloadsOver3G(remoteContent, true);
            question.onButton2Click += p => AllowDownloadsOver3G(remoteContent, false);
        });
        // The free hard currency is the initial gold, as for the players of the first versions.
        levelSelect.onUserShouldClaimFreeHc = Act(levelSelect, "claim_free_hard_currency", () =>
        {
            dataLibrary.userData.gold.Add(dataLibrary.gameData.GoldInitialValue);
            dataLibrary.userData.SetFreeHardCurrencyGived(true);
            dataLibrary.Synchronize(false);
        });
        levelSelect.onUserHasExtraGoldForDailyVideo = Act(levelSelect, "extra_gold_for_daily_video", () =>
        {
            var userData = dataLibrary.userData;
            int extraGold = userData.extraGoldForDailyVideo.GetValue();
            userData.extraGoldForDailyVideo.SetValue(0);
            userData.gold.Add(extraGold);
            dataLibrary.Synchronize(false);
        });

        newLevelUnlocked.onShowLevelInfo = new Transition(newLevelUnlocked, levelInfo);
        newLevelUnlocked.onUnlockSequenceCompleted = new Transition(newLevelUnlocked, levelSelect);
        newGateUnlocked.onUnlockSequenceCompleted = new Transition(newGateUnlocked, levelSelect);

        // Level info or gate.
        levelInfo.onCloseSelected = new Transition(levelInfo, levelSelect);
        levelInfo.onPlaySelected = new Transition(levelInfo, loaderBefore);
        levelInfo.onUnlockGate = new Transition(levelInfo, newGateUnlocked);
        levelInfo.onUserChange = ToMainMenu(levelInfo);
        levelInfo.onQuaravelConnect = Back(new StateQuaravelConnect(machine, "quaravel_connect_from_gate"), levelInfo, (s, t) => s.completed = t);
        levelInfo.onNotEnoughHardCurrencyFoUnlockGate = Back(new StatePurchaseHardCurrency(machine, "purchase_hard_currency_for_gate", dataLibrary, popupFactory), levelInfo, (s, t) => s.onPurchaseSuccess = s.onPurchaseFail = t);
        levelInfo.onNotEnoughLives = new Transition(levelInfo, PurchaseLives("purchase_lives", levelInfo, levelSelect, quaravelConnect, false));

        // Loading, tutorial, objective, presentation and the game.
        loaderBefore.onLoadCompleted = new Transition(loaderBefore, tutorial);
        loaderBefore.onLoadFail = new Transition(loaderBefore, loaderAfter);
        loaderAfter.onLoadCompleted = new Transition(loaderAfter, levelSelect);
        loaderToMenu.onLoadCompleted = ToMainMenu(loaderToMenu);
        tutorial.next = new Transition(tutorial, objective);
        objective.next = new Transition(objective, presentation);
        presentation.next = new Transition(presentation, gamePlay);
        // The game proper starts: the specials granted for it (a retry's, the pre-boosters) and the extra moves come in.
        presentation.next.onTransition += () => { gameStartTime = Time.realtimeSinceStartup; Evt.Dispatch("StartGameplay"); Evt.Dispatch("StartGameplayAfterTutorial"); };

        gamePlay.onOutOfMoves = new Transition(gamePlay, outOfMoves);
        gamePlay.onMineWillExplode = new Transition(gamePlay, mineWillExplode);
        // The offer of moves tells how many objectives are still open.
        gamePlay.onOutOfMoves.onTransition += KeepNotFulfilledObjectives;
        gamePlay.onMineWillExplode.onTransition += KeepNotFulfilledObjectives;
        gamePlay.onGameCompleted = new Transition(gamePlay, Result(StateShowObjective.Mode.Completed, gameWon));
        gamePlay.onGameCompleted2 = Result(gamePlay, gameWon);
        gamePlay.onGameFail = new Transition(gamePlay, Result(StateShowObjective.Mode.Fail, gameFailed));
        gamePlay.onGameFailAfterMine = new Transition(gamePlay, Result(StateShowObjective.Mode.FailBecauseMine, gameFailed));
        gamePlay.onOutOfMatches = new Transition(gamePlay, Result(StateShowObjective.Mode.FailOutOfMatches, gameFailed));
        gamePlay.onGameSurrender = Result(gamePlay, gameFailed);
        gamePlay.onUserChange = new Transition(gamePlay, loaderAfter);
        gamePlay.onUserChangeDuringAutoplay = new Transition(gamePlay, loaderBefore);

        outOfMoves.onMovesAdded = new Transition(outOfMoves, gamePlay);
        outOfMoves.onGameSurrender = new Transition(outOfMoves, Result(StateShowObjective.Mode.Fail, gameFailed));
        outOfMoves.onNotEnoughHardCurrency = Back(new StatePurchaseHardCurrency(machine, "purchase_hard_currency_for_moves", dataLibrary, popupFactory), outOfMoves, (s, t) => s.onPurchaseSuccess = s.onPurchaseFail = t);
        // The board waits on the mine until the flow is back: with the moves added it plays on, after a surrender
        // the mine explodes and the board reports the loss (onGameFailAfterMine).
        mineWillExplode.onMovesAdded = new Transition(mineWillExplode, gamePlay);
        mineWillExplode.onMovesAdded.onTransition += () => Evt.Dispatch("gameplayBeforeMineReturn");
        mineWillExplode.onGameSurrender = new Transition(mineWillExplode, gamePlay);
        mineWillExplode.onGameSurrender.onTransition += () => Evt.Dispatch("gameplayBeforeMineReturnSurrender");
        mineWillExplode.onNotEnoughHardCurrency = Back(new StatePurchaseHardCurrency(machine, "purchase_hard_currency_for_mine", dataLibrary, popupFactory), mineWillExplode, (s, t) => s.onPurchaseSuccess = s.onPurchaseFail = t);

        // The result, then the map (the next level's info opens there), a replay or the menu.
        foreach (var result in new[] { gameWon, gameFailed })
        {
            result.onBackToMap = new Transition(result, loaderAfter);
            result.onPlayNext = new Transition(result, loaderAfter);
            result.onPlayNext.onTransition += () => dataLibrary.sessionData.autoOpenLevelInfoOnMapViewShow = true;
            result.onRetryCurrentLevel = new Transition(result, loaderBefore);
            result.onAutoPlayNextLevel = new Transition(result, loaderBefore);
            result.onBackToMainMenu = new Transition(result, loaderToMenu);
            result.onNotEnoughLives = new Transition(result, PurchaseLives("purchase_lives_after_" + result.name, result, result, quaravelConnect, false));
        }

        Evt.Register("flowEventMainMenuConnectClick", mainMenuState.connectToQuaravel.Perform);
        Evt.Register("flowEventMainMenuConnectFBClick", mainMenuState.connectToFacebook.Perform);
        Evt.Register("flowEventMapSpinnerClick", mapSpinnerClick.Perform);
        // The views that show the Quaravel sign-in (options, gates, achievements) hear of its changes.
        quaravelHelpers.onAuthorizationChange += () => Evt.Dispatch("floaQuaravelAuthorizationChange");
        // The interstitial, at most once a day, on the map after a level.
        chartBoost = new ChartBoostController();
        chartBoost.OnEnter();
        levelSelect.onEnter += () => Evt.Dispatch("levelSelectorEnter");
        levelSelect.onExit += () => Evt.Dispatch("levelSelectorExit");

        machine.Enter();
    }

    public void Cleanup()
    {
        if (machine == null)
            return;

        Evt.Unregister("flowEventMainMenuConnectClick", stateMainMenu.connectToQuaravel.Perform);
        Evt.Unregister("flowEventMainMenuConnectFBClick", stateMainMenu.connectToFacebook.Perform);
        Evt.Unregister("flowEventMapSpinnerClick", mapSpinnerClick.Perform);
        Evt.Unregister(Bubble.Extensions.BalloonFrenzy.startBalloonFrenzyIntro, onFrenzyIntro);
        Evt.Unregister("flowEventBAlloonFrenzyCompleted", onFrenzyCompleted);
        machine.Exit();
        machine = null;
        chartBoost.OnExit();
    }

    #endregion

    #region MonoBehaviour Methods

    private void OnApplicationQuit()
    {
        Evt.Dispatch("flowEventApplicationQuits");
    }

    #endregion

    #region Joining states

    /// <summary>
    /// A transition from the previous state to state, and state's own way back to it.
    /// </summary>
    private Transition Back<T>(T state, State previous, Action<T, Transition> setBack) where T : State
    {
        setBack(state, new Transition(state, previous));
        return new Transition(previous, state);
    }

    private Transition ToMainMenu(State from)
    {
        var transition = new Transition(from, stateMainMenu);
        transition.onTransition += () => mainMenu.SetActive(true);
        return transition;
    }

    /// <summary>
    /// The update of the game data (with its retry question on a failure) that comes back to
    /// next; an outdated client stays on the update notice.
    /// </summary>
    private StateUpdateGameData UpdateGameData(StateMachine machine, string name, State next, ChallengesController challengeController, BackendController backendController, bool isOnInit)
    {
        var update = new StateUpdateGameData(machine, name, dataLibrary, popupFactory, backendController, challengeController, isOnInit);
        var retry = new StateRetryFailedGameDataUpdate(machine, "retry_" + name, popupFactory);
        var outdated = new StatePopup(machine, "client_outdated_" + name, popupFactory, "generic_1_button_without_hint", StatePopup.PopupClassType.GenericWithOneButton, false);
        outdated.setupPopup = popup =>
        {
            var notice = (GenericPopupWithOneButton)popup;
            notice.SetTitleLocalizationKey("client_outdated.title");
            notice.SetMessageLocalizationKey("client_outdated.message");
            notice.SetButton1LabelLocalizationKey("client_outdated.button");
            notice.SetButton1Enabled(true);
            notice.SetCloseButtonEnable(false);
            notice.SetHint(null);
            notice.onButton1Click += p => Application.OpenURL(ApplicationManager.instance.androidPageURL);
        };
        update.onDataWasUpdated = new Transition(update, next);
        update.onDataIsUpToDate = new Transition(update, next);
        update.onDataUpdateFail = new Transition(update, retry);
        update.onClientIsOutdated = new Transition(update, outdated);
        retry.onRetryClick = new Transition(retry, isOnInit ? UpdateGameData(machine, name + "_again", next, challengeController, backendController, false) : update);
        retry.onCancelClick = new Transition(retry, next);
        return update;
    }

    private StatePurchaseLives PurchaseLives(string name, State previous, State onFail, Connect quaravelConnect, bool inGameplay)
    {
        var purchaseLives = new StatePurchaseLives(machine, name, dataLibrary, popupFactory, true, quaravelConnect, inGameplay);
        purchaseLives.onPurchaseSuccess = new Transition(purchaseLives, previous);
        purchaseLives.onPurchaseFail = new Transition(purchaseLives, onFail);
        purchaseLives.onNotEnoughHardCurrency = Back(new StatePurchaseHardCurrency(machine, "purchase_hard_currency_for_" + name, dataLibrary, popupFactory), purchaseLives, (s, t) => s.onPurchaseSuccess = s.onPurchaseFail = t);
        return purchaseLives;
    }

    /// <summary>
    /// The objective shown in mode after the game, then the result.
    /// </summary>
    private State Result(StateShowObjective.Mode mode, StateGameCompleted result)
    {
        var objective = new StateShowObjective(machine, "show_objective_" + mode, popupFactory, dataLibrary, mode);
        objective.next = mode == StateShowObjective.Mode.Completed ? new Transition(objective, Frenzy(result)) : Result(objective, result);
        return objective;
    }

    /// <summary>
    /// The balloon frenzy after a won level: on its first frame the board is told to start it, the frame after its
    /// intro starts the frenzy itself, and the result follows when the board reports it completed.
    /// </summary>
    private State Frenzy(StateGameCompleted result)
    {
        var frenzy = new State(machine, "balloon_frenzy");
        var done = Result(frenzy, result);
        bool started = false, introShown = false;
        frenzy.onUpdate += () =>
        {
            if (!started)
            {
                started = true;
                Evt.Dispatch(Bubble.Extensions.BalloonFrenzy.startBalloonFrenzyEvent);
            }
            else if (introShown)
            {
                introShown = false;
                Evt.Dispatch(Bubble.Extensions.BalloonFrenzy.startBalloonFrenzyFlow);
            }
        };
        done.onTransition += () => started = introShown = false;
        onFrenzyIntro = () => introShown = frenzy.IsActive;
        onFrenzyCompleted = done.Perform;
        Evt.Register(Bubble.Extensions.BalloonFrenzy.startBalloonFrenzyIntro, onFrenzyIntro);
        Evt.Register("flowEventBAlloonFrenzyCompleted", onFrenzyCompleted);
        return frenzy;
    }

    /// <summary>
    /// The way into a result: the level's score and stars are kept and the level counted, a won level
    /// unlocks the next one and goes to Facebook, a lost one costs a life (not a surrender before any move).
    /// </summary>
    private Transition Result(State from, StateGameCompleted result)
    {
        var transition = new Transition(from, result);
        transition.onTransition += () => OnGameEnd(result != stateGameFailed);
        return transition;
    }

    /// <summary>
    /// A state that shows popupName on the way in (setup prepares it) and goes back to previous
    /// once the popup is closed.
    /// </summary>
    private Transition ShowPopup(State previous, string name, string popupName, Action<Popup> setup)
    {
        var state = new State(machine, name);
        var back = new Transition(state, previous);
        var transition = new Transition(previous, state);
        transition.onTransition += () =>
        {
            Popup popup = popupFactory.Show(popupName);
            setup(popup);
            popup.onClosed += p => back.Perform();
        };
        return transition;
    }

    /// <summary>
    /// A state that does action on the way in and goes back to previous on the next frame.
    /// </summary>
    private Transition Act(State previous, string name, Action action)
    {
        var state = new State(machine, name);
        var back = new Transition(state, previous);
        state.onUpdate += back.Perform;
        var transition = new Transition(previous, state);
        transition.onTransition += action;
        return transition;
    }

    #endregion

    #region Handling Methods

    private void KeepNotFulfilledObjectives()
    {
        SessionData sessionData = dataLibrary.sessionData;
        if (sessionData.boardRunner != null)
            sessionData.currentCompletedLevelResult.notFulfilledObjectives = sessionData.boardRunner.GetNotFulfilledObjectivesCount();
    }

    private void OnGameEnd(bool success)
    {
        SessionData sessionData = dataLibrary.sessionData;
        UserData userData = dataLibrary.userData;
        int level = sessionData.selectedLevel;
        int score = sessionData.boardRunner != null ? sessionData.boardRunner.GetScore() : 0;
        bool surrender = false;

        sessionData.currentCompletedLevelResult.score = score;
        KeepNotFulfilledObjectives();
        sessionData.currentCompletedLevelResult.stars = success ? sessionData.selectedLevelData.GetStarsForScore(score) : 0;
        sessionData.lastPlayedLevel = level;
        sessionData.playedLevelsForReview++;
        dataLibrary.IncreaseTotalPlayedLevels();
        sessionData.lastLevelWinForReview = success;
        userData.lastPlayedLevel.SetValue(level);

        if (success)
        {
            userData.UpdateLevelStats(level, sessionData.goldenGemCollected, score, sessionData.currentCompletedLevelResult.stars);
            if (level >= userData.unlockedLevel.GetValue())
                userData.unlockedLevel.SetValue(level + 1);
            // The friends see the level reached and this level's score (kept until a Facebook login when there is none).
            facebookService.UpdateUserLevel(userData.unlockedLevel.GetValue());
            facebookService.SendLevelScore(level, score);
        }
        else
        {
            stateGameFailed.SetSurrender(surrender = sessionData.PopGameSurrender());
            // A surrender before any move (StateGamePlay marks it) costs no life.
            if (!userData.GetCustomScalar<bool>("playerDidntMakeMoves"))
                userData.lives.Substract(1);
            userData.RemoveCustomData("playerDidntMakeMoves");
        }

        // The level's metrics, asked of the board before the loader takes it down (a win's moves left went to the frenzy).
        Func<string, int> ask = Querry<int>.Ask;
        var played = sessionData.currentCompletedLevelResult;
        int seconds = (int)(Time.realtimeSinceStartup - gameStartTime), version = dataLibrary.gameData.version.definition, deploy = VersionInfo.GetDefaultVersionInfo().GetVersionCode();
        int[] boosts = { ask(BoostShuffle.usedQuerry), ask(BoostShuffle.usedGiftedQuerry), ask(BoostPin.usedQuerry), ask(BoostPin.usedGiftedQuerry), ask(BoostSwap.usedQuerry), ask(BoostSwap.usedGiftedQuerry) };
        if (success)
            MetricsBroker.LevelPlayedWithSuccess(ask(MovesCounter.getRemainingMovesQuerry) + ask(BalloonFrenzy.movesUsedQuerry), level, seconds, ask(Shuffler.shuffleCounterQuerry),
                boosts[0], boosts[1], boosts[2], boosts[3], boosts[4], boosts[5], ask(MovesCounter.getExtraMovesQuerry), played.usedGastank, score, sessionData.selectedLevelName,
                version, played.usedSpecials, played.createdCombinations, deploy, ask(BalloonCounter.getCounter));
        else
            MetricsBroker.LevelPlayedWithFail(surrender, ask(MovesCounter.getRemainingMovesQuerry), ask(GameModeCompleteDetector.objectiveCompletedRatioQuerry), sessionData.selectedLevelData.objective,
                level, seconds, ask(Shuffler.shuffleCounterQuerry), boosts[0], boosts[1], boosts[2], boosts[3], boosts[4], boosts[5], ask(MovesCounter.getExtraMovesQuerry), played.usedGastank,
                score, sessionData.selectedLevelName, version, played.usedSpecials, played.createdCombinations, deploy, ask(BalloonCounter.getCounter));

        dataLibrary.Synchronize(false);
        Evt.Dispatch("gameplaySceneCompleted");
    }

    private void AllowDownloadsOver3G(RemoteContentManager remoteContent, bool allow)
    {
        dataLibrary.WasUserAskedForUse3GForDownloadingHeavyFiles = true;
        dataLibrary.IsAllowedHeavyDownloadsOver3G = allow;
        remoteContent.ResumeDownloading();
    }

    #endregion
}
