/*
 * Loads the selected level as a state-machine state. Entering shows the loader popup. When the
 * popup reports it is fully shown, a coroutine on the shared Scheduler runs the load in five
 * progress steps and lets a frame pass between steps. The coroutine removes the previous board
 * runner and checks the selected level against the available and unlocked levels. It then builds a
 * new board runner under the UI root, stores it in session data and performs onLoadCompleted, or
 * performs onLoadFail at the first failed check. Exiting stops the coroutine and completes the
 * loader, so leaving during a load drops the remaining steps.
 */
using Garravel;
using System;
using System.Collections;
using UnityEngine;

namespace ApplicationFlowStates
{
    public class StateLoaderBeforeGamePlay : State
    {
        /// <summary>
        /// Number of frames yielded after each progress update; with 1, exactly one frame passes
        /// before the next block of work runs.
        /// </summary>
        protected const int PAUSE_FRAMES = 1;

        public Transition onLoadCompleted;
        public Transition onLoadFail;

        protected Action hideMapView;
        protected Action<Action> showMapView;

        protected DataLibrary dataLibrary;

        protected int currentStep;
        /// <summary>
        /// Holds the running load coroutine. While it is non-null, OnPopupFullyShowed will not
        /// start a second load. Each failure path in Load resets it, and OnExit always clears it.
        /// </summary>
        protected IEnumerator routine;

        protected GameObject levelLoader;
        protected LevelLoader loader;

        public StateLoaderBeforeGamePlay(StateMachine machine, string name, DataLibrary dataLibrary, GameObject levelLoader, Action hideMapView, Action<Action> showMapView) : base(machine, name)
        {
            this.dataLibrary = dataLibrary;

            this.levelLoader = levelLoader;
            loader = levelLoader.GetComponent<LevelLoader>();

            this.hideMapView = hideMapView;
            this.showMapView = showMapView;

            Scheduler.Instance.Required();
        }

        protected override void OnEnter()
        {
            if (SmartPool.adaptiveMeasure && SmartPool.instance)
            {
                SessionData data = dataLibrary.sessionData;
                SmartPool.instance.sessionName = string.Empty;
                SmartPool.instance.sessionName = data.selectedLevelName;
            }

            base.OnEnter();

            currentStep = 0;

            if (SmartPool.instance)
            {
                // Any pooled instantiation that is being spread over several frames is finished
                // now, so it does not run alongside the level load.
                SmartPool.instance.FinishInstantiatingOverTimeImeediatelly();
            }

            levelLoader.SetActive(true);

            loader.Begin(false);
            // Loading itself starts only through this callback, after the loader reports that it
            // is shown.
            loader.onShowed = OnPopupFullyShowed;
        }

        protected override void OnExit()
        {
            // Stops an unfinished load so it does not keep changing session data after the state
            // has been left.
            if (routine != null && Scheduler.Instance != null)
            {
                Scheduler.Instance.StopCoroutine(routine);
            }

            if (loader)
            {
                // The callback is detached before Completed, so a late onShowed cannot start a new
                // load after exit.
                loader.onShowed = null;
                loader.Completed();
            }

            routine = null;

            base.OnExit();
        }

        private void OnPopupFullyShowed()
        {
            // Guards against starting a second load if onShowed fires again while a load is
            // already running.
            if (routine == null)
            {
                routine = Load();
                Scheduler.Instance.StartCoroutine(routine);
            }
        }

        private void MeasureCheckPoint(string tag)
        {
        }

        protected virtual IEnumerator Load()
        {
            int step = 0;
            // Progress is step divided by 5: this first call reports 0.2, and the fifth call
            // reports 1.0.
            UpdateLoader(++step, 5);

            for (int i = 0; i < PAUSE_FRAMES; i++) yield return null;
            MeasureCheckPoint("Load " + step);

            var sessionData = dataLibrary.sessionData;
            var gameData = dataLibrary.gameData;

            // Pending actions are aborted before the old board is destroyed, so none of them act
            // on it afterwards.
            Garravel.ActionManager.AbortAllActions();

            AddRemainingExtraGoldForLevel();

            hideMapView();

            // Unity defers Destroy to the end of the frame, so the old runner is deactivated first
            // to stop it at once.
            if (sessionData.boardRunner)
            {
                sessionData.boardRunner.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(sessionData.boardRunner.gameObject);
            }

            // Unused assets and the managed heap are released after the old board is gone and
            // before the new one is built.
            Resources.UnloadUnusedAssets();
            GC.Collect();

            UpdateLoader(++step, 5);

            for (int i = 0; i < PAUSE_FRAMES; i++) yield return null;
            MeasureCheckPoint("Load " + step);

            // selectedLevel is 1-based: level 1 maps to index 0. Level 0, or a level above the
            // available count, fails the load.
            int levelIndex = sessionData.selectedLevel - 1;
            int availableLevelsCount = dataLibrary.AvailableLevelsCount; 
            if (levelIndex < 0 || levelIndex >= availableLevelsCount)
            {
                onLoadFail.Perform();
                routine = null;
                yield break;
            }

            int unlockedLevel = dataLibrary.userData.unlockedLevel.GetValue();
            // unlockedLevel is 1-based: with unlockedLevel 3, indices 0 to 2 (levels 1 to 3) pass.
            if (levelIndex >= unlockedLevel)
            {
                onLoadFail.Perform();
                routine = null;
                yield break;
            }

            ReadOnlyList<string> levelSet = gameData.GetLevelsSet();
            string levelName = levelSet[levelIndex];
            if (string.IsNullOrEmpty(levelName))
            {
                onLoadFail.Perform();
                routine = null;
                yield break;
            }

            LevelData levelDef = gameData.GetLevel(levelName);
            if (levelDef == null)
            {
                onLoadFail.Perform();
                routine = null;
                yield break;
            }

            // The new board runner is parented under the object found by the name "UI Root".
            UIRoot root = GameObject.Find("UI Root").GetComponent<UIRoot>();

            GameObject gameRunnerPrefab = ApplicationManager.instance.gameRunnerPrefab;
            if (gameRunnerPrefab == null) UnityEngine.Debug.LogError("gameRunnerPrefab is null");
            GameObject boardRunnerGO = gameRunnerPrefab.InstantiateWithParent(root.gameObject);
            boardRunnerGO.name = gameRunnerPrefab.name;

            UpdateLoader(++step, 5);

            for (int i = 0; i < PAUSE_FRAMES; i++) yield return null;
            MeasureCheckPoint("Load " + step);

            if (boardRunnerGO == null)
            {
                onLoadFail.Perform();
                routine = null;
                yield break;
            }

            var boardRunner = boardRunnerGO.GetComponent<Bubble.BoardRunner>();
            if (boardRunner == null)
            {
                onLoadFail.Perform();
                routine = null;
                yield break;
            }

            // The reset runs before these writes so that it cannot clear the new level name, level
            // data or runner.
            sessionData.ResetSingleGameSpecificData();
            sessionData.selectedLevelName = levelName;
            sessionData.selectedLevelData = levelDef;
            sessionData.boardRunner = boardRunner;

            boardRunnerGO.SetActive(true);

            // Lives are checked before Initialize and again after the next yielded frame, so a
            // count that reached zero in between still fails the load.
            if (dataLibrary.userData.lives.GetValue() <= 0)
            {
                onLoadFail.Perform();
                routine = null;
                yield break;
            }

            boardRunner.Initialize(levelDef.GetMapDescription(), sessionData.selectedLevelData, null);

            UpdateLoader(++step, 5);

            for (int i = 0; i < PAUSE_FRAMES; i++) yield return null;
            MeasureCheckPoint("Load " + step);

            if (dataLibrary.userData.lives.GetValue() <= 0)
            {
                onLoadFail.Perform();
                routine = null;
                yield break;
            }

            // The event is matched by its string name, so this name must equal the one the
            // listeners registered.
            Evt.Dispatch("Load DynamicGameplayBackgroundLoader");

            // Some additional hard synchro. Just for case.
            dataLibrary.Synchronize(false);

            UpdateLoader(++step, 5);

            for (int i = 0; i < PAUSE_FRAMES; i++) yield return null;
            MeasureCheckPoint("Load " + step);

            onLoadCompleted.Perform();

            ApplicationManager appManager = ApplicationManager.instance;

            // Falls back to theme 1 when the manager, the data library or the session data is
            // missing. Themes are 1-based, so theme 3 plays music index 2.
            int worldThemeNumber = appManager == null ||
                appManager.dataLibrary == null ||
                appManager.dataLibrary.sessionData == null ? 1 : (int)appManager.dataLibrary.sessionData.selectedWorldThemeNumber;

            // An invalid theme number is only logged, and the call to PlayMusic below still runs.
            if (worldThemeNumber <= 0)
            {
                UnityEngine.Debug.LogError(string.Format("Invalid world theme number: {0}", worldThemeNumber));
            }

            ThemeMusic.instance.PlayMusic(MusicType.GAME_MUSIC, worldThemeNumber - 1, false);
        }

        protected void UpdateLoader(int steps, int totalSteps)
        {
            // The float cast avoids integer division, which would report 0 for steps 1 to 4 of 5.
            loader.UpdateProgress(steps / (float)totalSteps);
        }

        private void AddRemainingExtraGoldForLevel()
        {
            // Moves any pending extra gold into the gold balance and zeroes the pending amount, so
            // it is added only once. A value of zero or below is left unchanged.
            var userData = dataLibrary.userData;
            int extraGold = userData.extraGoldForLevel.GetValue();
            if (extraGold > 0)
            {
                userData.extraGoldForLevel.SetValue(0);
                userData.gold.Add(extraGold);
            }
        }
    }
}
