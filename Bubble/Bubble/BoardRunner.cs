/*
 * Builds, runs and tears down one play session of a match board inside a Unity component.
 * Initialize reads the level JSON, which a replay's JSON can replace, and seeds a GemRandom. It
 * then adds a long chain of logic components to a WeakBoard before calling Init and OnEnter, and
 * binds UI counters, boost buttons and the replay to the objects it made. While enabled, it
 * listens for boost-button events and fades boost buttons and tooltips, keeping each running
 * fade's action token so it can be aborted. OnDestroy undoes the setup: it fires onComplete,
 * cleans the buttons, exits the board, runs the queued onExit callbacks and removes the obstacle
 * constructors it registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garravel;
using Bubble.Extensions;
using CodeStage.AntiCheat.ObscuredTypes;
using Bubble.Extensions.Mine;
using Bubble.Extensions.UberGem;
using Bubble.Extensions.Boosts;
using Bubble.Extensions.Obstacles;
using Bubble.Extensions.GoldenGem;
using Object = UnityEngine.Object;
using JsonFx.Json;

namespace Bubble
{
	using BaseAction = Garravel.BaseAction;
	using Random = System.Random;
	using UnityEngine;

	using Ionic.Zlib;

	/// <summary>
	/// The four TextAsset fields supply gem, pattern, base-move and spawn definitions. GetScore and
	/// GetNotFulfilledObjectivesCount read objects that only Initialize creates, so Initialize must
	/// run before either is called.
	/// </summary>
	public class BoardRunner : MonoBehaviour
	{
		public TextAsset gemsDefinition;
		public TextAsset patternsDefinition;
		public TextAsset baseMovesDefinition;
		public TextAsset patternSpawnConfig;
		/// <summary>
		/// The board is private and weakBoard wraps it. Everything is attached through weakBoard,
		/// and OnDestroy calls board.OnExit before it clears weakBoard.Target.
		/// </summary>
		private Board board;
		public WeakBoard weakBoard;
        public StageView stageView;
        public ComboTextAnimator comboTextAnimator;
        /// <summary>
        /// Each entry in these UI arrays is bound by Initialize: counters receive SetComponent and
        /// boost buttons receive Initialize with the matching boost. OnDestroy sets all of them to
        /// null.
        /// </summary>
        public UIMovesCounter[] uiMovesCounters;
        public UIScoreCounter[] uiScoreCounters;
        public UIGameModes[] uiGameModes;
        public UIBoostButton[] uiBoostButtonsPin;
        public UIBoostButton[] uiBoostButtonsShuffle;
        public UIBoostButton[] uiBoostButtonsSwap;
        public GameObject[] uiBoostButtons;
        public GameObject[] uiBoostTooltip;
        public UILabel[] uiBoostTooltipLabel;
        public UIButton[] uiBoostTooltipButton;
        public UISprite[] uiBoostTooltipIcon;
        public UISpriteDictionarySerializableObject uiBoostIconDict;
        public ObjectiveGenericParticles[] objectiveParticles;
		private ScoreCounter scoreCounter;
	    private GameModeCompleteDetector gameModeCompleteDetector;
	    private GemDestroyMode gemDestroyMode;
	    private GameStateInfo gameStateInfo;

	    /// <summary>
	    /// Cleanup callbacks queued during Initialize. OnDestroy runs them once, clears the list
	    /// and then sets it to null.
	    /// </summary>
	    private List<EvtDelegate> onExit = new List<EvtDelegate>();
	    /// <summary>
	    /// Registered under "SetScoreToMaxStars" at the end of Initialize and unregistered in
	    /// OnDestroy using the same delegate instance.
	    /// </summary>
	    private EvtDelegate maxStarsCheat = null;
		public event Action onComplete = null;
	    /// <summary>
	    /// Maps each running boost-UI fade sequence to the token it had when it started, so
	    /// CancelAllUIBoostActions can abort exactly that run. Each sequence removes its own entry
	    /// when it reaches its last step.
	    /// </summary>
	    private readonly Dictionary<BaseAction, ulong> uiBoostActionTokens = new Dictionary<BaseAction, ulong>();

	    /// <summary>
	    /// Combined add-moves handler: the delegate that MovesCounter hands back plus the one from
	    /// MineController. It is registered for "flowEventAddMoves" as one unit.
	    /// </summary>
	    private event EvtDelegate<int> onAddMoves = null;

		/// <summary>
		/// Parses the level JSON text into a dictionary and passes it to the dictionary overload.
		/// </summary>
		public void Initialize(string levelDefinition, LevelData levelData, string replayText = null)
		{
			var levelConfig = JsonFx.Json.JsonReader.Deserialize<Dictionary<string, object>>(levelDefinition);
			Initialize(levelConfig, levelData, replayText);
		}

		/// <summary>
		/// Every component is added to weakBoard before weakBoard.Init and OnEnter run, so all of
		/// them are present when the board initializes. The UI, the replay and the score cheat are
		/// wired after that.
		/// </summary>
		public void Initialize(Dictionary<string, object> levelConfig, LevelData levelData, string replayText = null)
		{
		    // Each of these is null when ApplicationManager.instance is missing. The boost setup
		    // further down checks for that case.
		    var applicationManager = ApplicationManager.instance;
		    var dataLibrary = applicationManager ? applicationManager.dataLibrary : null;
		    var gameData = dataLibrary != null ? dataLibrary.gameData : null;
            var userData = dataLibrary != null ? dataLibrary.userData : null;

			GameplayHelpers.Initialize();

            board = new Board();
			weakBoard = new WeakBoard(board);

			// Using DebugReplay as default replay text even if we give replayText = null
			TextAsset debugReplayText = null;
			// An empty replay string is treated the same as no replay.
			if (string.IsNullOrEmpty(replayText))
			{
				replayText = (debugReplayText ? debugReplayText.text : null);
			}

			// Check if the replay text is OK (we check this because we may have penguins level using a replay)
			if (replayText != null)
			{
				Dictionary<string, object> o = null;

				// Will fail if the replay text is not JSON format
				try
				{
					// Text that is not valid JSON makes Deserialize throw. The exception is
					// swallowed, so o stays null and the level config is kept.
					o = JsonFx.Json.JsonReader.Deserialize<Dictionary<string, object>>(replayText);
				}
				catch (Exception) {}

				// Overwriting default levelConfig with replay levelConfig if is not null
				if (o != null)
				{
					// A valid replay replaces the whole level config, not just some of its keys.
					levelConfig = o;
				}
			}

            // engagementMaxMoves is the per-level "dMoves" value from user data and defaults to 0. It
            // is handed to MovesCounter.
            var engagementMaxMoves = 0;
			if (applicationManager)
			{
				// The per-level decision data comes from user custom data keyed by
				// Engagement.LevelDecisionPoint for this level's index. Its "dMoves" entry is read
				// only when that entry exists.
				var dMoves = applicationManager.dataLibrary.userData.GetCustomData<Dictionary<string, object>>(Engagement.LevelDecisionPoint(levelData.index));
				if (dMoves != null)
				{
					engagementMaxMoves = DataUtils.SafeGetInt(dMoves, "dMoves");
				}
			}

            // The generator is built from the config's "gems", "seed" and "seedRefill" entries.
            // The seed values it reports are then written back, so the snapshot pushed next
            // records the generator's values rather than the ones read.
            var gemRandom = new GemRandom(levelConfig.GetVal<Dictionary<string, object>>("gems"), levelConfig.GetVal<int>("seed"), levelConfig.GetVal<int>("seedRefill"));
            levelConfig.SetVal("seed", gemRandom.seed);
            levelConfig.SetVal("seedRefill", gemRandom.seedRefill);

            // The first history entry is the full level config serialized to JSON, GZip-compressed
            // and Base64-encoded into a single string.
            weakBoard.history.Push(Convert.ToBase64String(
				GZipStream.CompressString(
					JsonFx.Json.JsonWriter.Serialize(levelConfig)
				)
			));

			var patternList = new MatchPatternList(patternsDefinition.text);

			// These eight constructor keys are registered before ObjectsDefinitions is built from
			// gemsDefinition below. OnDestroy removes the same eight keys, which pairs with this
			// registration.
			ObjectsDefinitions.constructors.Add("ICE", Ice.constructor);
			ObjectsDefinitions.constructors.Add("NET", Net.constructor);
			ObjectsDefinitions.constructors.Add("GEM_COTTON", Cotton.constructor);
			ObjectsDefinitions.constructors.Add("GEM_CRATE", Crate.constructor);
			ObjectsDefinitions.constructors.Add("GEM_CANNON", Cannon.constructor);
			ObjectsDefinitions.constructors.Add("GEM_WHIRL", Whirl.constructor);
			ObjectsDefinitions.constructors.Add("CRYSTAL", Crystal.constructor);
			ObjectsDefinitions.constructors.Add("BAT", Bat.constructor);

			var defs = new ObjectsDefinitions(gemsDefinition.text);

			var spawnConfig = new PatternSpawnConfig(defs, patternSpawnConfig.text);

			// Both animators are components on stageView. The destroyer takes
			// destroyAnimator.EstimateDelayDuration, and the fish emitter and bat worker take both
			// animators.
			var destroyAnimator = stageView.GetComponent<DestroyAnimator>();
			var refillAnimator = stageView.GetComponent<RefillAnimator>();

			// array of gems that cause special effect in their expanded thing
			var fishPriorities = new[]
			{
				"objective",
				"mine",
				"cotton",
				"net",
				"steel",
				"crate",
				"uber",
				"ice",
				"crystal",
				"bat",
				"color",
				"giftbox",
			};

			// First group of board components: swap provider, loop trigger, special-swap check,
			// group finding, pattern comparison against patternsDefinition, match separation and
			// joining.
			weakBoard.Add(new BaseSwapProvider());
			weakBoard.Add(new BaseLoopTrigger());
			weakBoard.Add(new Extensions.SpecialGems.SpecialSwapChecker());
			weakBoard.Add(new GroupFinderOptimised());
			weakBoard.Add(new PatternComparer(patternList));
			weakBoard.Add(new MatchSeparator());
			weakBoard.Add(new JoinMatchRest());

            // The detector dispatches "flowEventGamePlayWillComplete" through the callback given
            // here. It also receives the board graph and weakBoard.
            gameModeCompleteDetector = new GameModeCompleteDetector(levelData, new EvtDelegate(delegate() { Evt.Dispatch("flowEventGamePlayWillComplete"); }), weakBoard.graph, weakBoard);
            gemDestroyMode = new GemDestroyMode(gameModeCompleteDetector, levelData);

            EvtDelegate<int> onAddMovesDelegate1;
            // Returns BoostMovesInitialValue only when the session flag "moves-selected" is
            // present and true, otherwise 0. It is evaluated once, when its result is passed to
            // MovesCounter.
            Func<int> getBoostMoves = delegate() 
            {
				if (dataLibrary.sessionData.ext.TryGetValue("moves-selected", out var item)
					&& (bool) (ObscuredBool) item)
				{
					return dataLibrary.gameData.BoostMovesInitialValue;
				}

				return 0;
			};
		    // Clears the "moves-selected" flag and lowers the player's stored boostMoves count by
		    // one.
		    Action consumeBoostMove = delegate ()
            {
				dataLibrary.sessionData.ext["moves-selected"] = (ObscuredBool) false;
		        userData.boostMoves.SetValue(userData.boostMoves.GetValue() - 1);
            };
			// MovesCounter dispatches "flowEventGamePlayOutOfMoves" when moves run out. Through
			// its out parameter it hands back the handler that adds moves.
			var movesCounter = new MovesCounter(levelData, new EvtDelegate(delegate() { Evt.Dispatch("flowEventGamePlayOutOfMoves"); }), out onAddMovesDelegate1, engagementMaxMoves, getBoostMoves(), consumeBoostMove);
            var balloonsCounter = new BalloonCounter();
            onAddMoves += onAddMovesDelegate1;

			var movesDetector = new MovesDetector(weakBoard, movesCounter, baseMovesDefinition.text);
			// The shuffler dispatches "flowEventGamePlayOutOfMatches" through this callback.
			var shuffler = new Shuffler(weakBoard, gameModeCompleteDetector, movesDetector, delegate() { Evt.Dispatch("flowEventGamePlayOutOfMatches"); });
			var preventMatches = new PreventInitialMatches(movesDetector, weakBoard);

			gameStateInfo = new GameStateInfo(gameModeCompleteDetector, movesCounter);

			weakBoard.Add(gameStateInfo);
			weakBoard.Add(movesDetector);
			weakBoard.Add(shuffler);
			weakBoard.Add(preventMatches);
			weakBoard.Add(new PreventMatchesOnRefill(patternList, weakBoard));
			weakBoard.Add(balloonsCounter);

			var controller = new Bubble.Extensions.Obstacles.ObstacleController();
			// The synchronized destroyer works on the board graph and object definitions. It
			// estimates delays with the destroy animator and passes work on to the obstacle
			// controller.
			var destroyer = new SynchronizedDestroyer(weakBoard.graph, defs, destroyAnimator.EstimateDelayDuration, controller);
			var spawner = new PatternSpawner(spawnConfig);

            // The fish emitter receives the fishPriorities list declared above, in that order,
            // along with the destroyer, destroy mode, controller and both animators.
            var emitter = new Extensions.Fish.FishEmitter(weakBoard.graph, destroyer, gemDestroyMode, controller, destroyAnimator, refillAnimator, fishPriorities);
			var netWorker = new NetWorker(defs);
			var crateWorker = new CrateWorker(defs);
			var cottonWorker = new CottonWorker(defs, weakBoard.graph);
			var iceWorker = new IceWorker(defs);
			var crystalWorker = new CrystalWorker(defs);
			var batWorker = new BatWorker(defs, weakBoard, destroyAnimator, refillAnimator);
			var autoDestroyScheduler = new AutoDestroyScheduler();
			var consequentSpawner = new ConsequentSpawner(defs);
			var cannonController = new CannonController(defs, destroyer);
			var whirlController = new WhirlController(defs, controller);
			// The gas tank controller reads its scalars and fill rate from
			// ApplicationManager.instance directly, not from the null-checked locals above.
			var gasTankController = new GastankController(
                ApplicationManager.instance.dataLibrary.userData.gasTank,
                ApplicationManager.instance.dataLibrary.userData.gasTankTmp,
                ApplicationManager.instance.buffGastankFillRate,
                dataLibrary);
            var diamondController = new DiamondStarGemController(dataLibrary, weakBoard.graph, defs, movesCounter, ApplicationManager.instance.buffDiamondBalloonMultiplier);
            var giftBoxController = new GiftBoxController(defs, weakBoard.graph);
            var rocketsBonanza = new RocketsBonanza(ApplicationManager.instance.buffRocketsBonanza, gameData, movesCounter);

			// Six workers are registered with the obstacle controller. Cannons and whirls get
			// their own controllers instead: cannonController and whirlController.
			controller.RegisterObstacleWorker(iceWorker);
			controller.RegisterObstacleWorker(crateWorker);
			controller.RegisterObstacleWorker(cottonWorker);
			controller.RegisterObstacleWorker(netWorker);
			controller.RegisterObstacleWorker(crystalWorker);
			controller.RegisterObstacleWorker(batWorker);

			// The destroyer's special-swap matching is routed to the fish emitter, and this is set
			// before the destroyer is added to the board.
			destroyer.specialSwapMatcher = emitter.MakeSpecialMatch;
			weakBoard.Add(destroyer);
			weakBoard.Add(consequentSpawner);
			weakBoard.Add(spawner);
			weakBoard.Add(emitter);
			weakBoard.Add(controller);
			weakBoard.Add(cannonController);
			weakBoard.Add(whirlController);
            weakBoard.Add(gasTankController);
            weakBoard.Add(diamondController);
			weakBoard.Add(autoDestroyScheduler);
			weakBoard.Add(giftBoxController);
			weakBoard.Add(rocketsBonanza);
			weakBoard.Add(new Refiller(weakBoard.graph, defs));
			weakBoard.Add(new ResultDeliver());

            var uberGemController = new UberGemController(movesCounter, gameModeCompleteDetector);

            EvtDelegate<int> onAddMovesDelegate2;
			// MineController dispatches "flowEventGamePlayFailBecauseMine" and, like MovesCounter,
			// hands back a second add-moves handler through its out parameter.
			var mineController = new MineController(new EvtDelegate(delegate() { Evt.Dispatch("flowEventGamePlayFailBecauseMine"); }), out onAddMovesDelegate2, weakBoard);
            onAddMoves += onAddMovesDelegate2;

			var balloonFrenzy = new BalloonFrenzy(weakBoard, movesCounter, new EvtDelegate(delegate() { Evt.Dispatch("flowEventBAlloonFrenzyCompleted"); }));

			// onPass only dispatches an event. onLogicPass also forces the stage's touch lock, so
			// input stops as soon as the logic is complete.
			gameModeCompleteDetector.onPass += () => Evt.Dispatch("flowEventGamePlayCompleted");
			gameModeCompleteDetector.onLogicPass += () => 
			{
				Evt.Dispatch("gamePlayLogicCompleted");
				stageView.ForceTouchLock();
			};

			weakBoard.Add(uberGemController);
			weakBoard.Add(gameModeCompleteDetector);
			weakBoard.Add(gemDestroyMode);
			weakBoard.Add(mineController);
			weakBoard.Add(balloonFrenzy);
			weakBoard.Add(movesCounter);

			// The emitter shares the same objective object as the completion detector.
			emitter.objective = gameModeCompleteDetector.objective;

			if (movesCounter != null)
			{
				// The combined onAddMoves delegate is registered here. The matching unregister
				// call is queued in onExit with that same delegate value, since onAddMoves is not
				// changed after this point.
				EvtBase<EvtDelegate<int>>.Register("flowEventAddMoves", onAddMoves);
				onExit.Add(() => EvtBase<EvtDelegate<int>>.Unregister("flowEventAddMoves", onAddMoves));
			}

		    // Score tables come from gameData when an ApplicationManager exists; otherwise
		    // ScoreCounter receives null.
		    scoreCounter = new ScoreCounter((ApplicationManager.instance != null ? ApplicationManager.instance.dataLibrary.gameData.Scores : null));

            // The golden-gem state is read once, at setup, and passed to DiamondStarController as
            // a fixed value.
            var hasCollected = this.WasGoldenGemCollectedForCurrentLevel;
            var diamondStarController = new DiamondStarController(levelData, hasCollected, () =>
            {
                Evt.Dispatch("flowEventGamePlayGoldenGemCollected");
            });

			SpecialGemConvertOnEnter specialConvert = null;
			{
				// Each check turns a flag into a count: retry, prism and blaster give 1 when set
				// and rocket gives 3, with 0 when the flag is absent or false.
				Func<int> checkSpecialRetry = () => userData.GetCustomScalar<bool>("retrySpecial") ? 1 : 0;
				Func<int> checkBoosterPrism = () => dataLibrary.sessionData.ext.TryGetValue("prism-selected", out var item) && (ObscuredBool) item ? 1 : 0;
				Func<int> checkBoosterBlaster = () => dataLibrary.sessionData.ext.TryGetValue("lineAndBomb-selected", out var item) && (ObscuredBool) item ? 1 : 0;
				Func<int> checkBoosterRocket = () => dataLibrary.sessionData.ext.TryGetValue("rocket-selected", out var item) && (ObscuredBool)item ? 3 : 0;

				Action consumeSpecialRetry = () =>
				{
					// Consuming a retry special clears both the flag and the stored special name.
					userData.SetCustomData("retrySpecial", false);
					userData.SetCustomData("retrySpecial_custom", string.Empty);
				};
				Action consumekBoosterPrism = () =>
				{
					dataLibrary.sessionData.ext["prism-selected"] = (ObscuredBool) false;
					userData.boostPrism.SetValue(userData.boostPrism.GetValue() - 1);
				};
				Action consumekBoosterBlaster = () => 
				{
					dataLibrary.sessionData.ext["lineAndBomb-selected"] = (ObscuredBool) false;
					userData.boostBlaster.SetValue(userData.boostBlaster.GetValue() - 1);
				};
				Action consumekBoosterRocket = () =>
				{
					dataLibrary.sessionData.ext["rocket-selected"] = (ObscuredBool) false;
					userData.boostRocket.SetValue(userData.boostRocket.GetValue() - 1);
				};

				// The retry's special type is the string stored under "retrySpecial_custom",
				// wrapped in a one-element array.
				Func<string[]> getCustomSpecialForRetry = () => new string[] { (string) userData.GetCustomData("retrySpecial_custom") };
				Func<string[]> getCustomSpecialBoosterPrism = () => new string[] { "prism" };
				Func<string[]> getCustomSpecialBoosterBlaster = () => new string[] { "line", "bomb" };
				Func<string[]> getCustomSpecialBoosterRocket = () => new string[] { "fish" };

				// All three callbacks follow the same priority: retry, prism, blaster, rocket. The
				// count returns the first nonzero check, consume uses up only that source, and
				// types returns that source's names or null. Example: only rocket selected gives 3
				// with {"fish"}; retry plus rocket gives the retry's count of 1, and consume
				// clears only the retry.
				specialConvert = new SpecialGemConvertOnEnter(weakBoard.graph, 		() =>
				{
					var result = 0;

					if ((result = checkSpecialRetry()) > 0)
					{
						return result;
					}
					
					if ((result = checkBoosterPrism()) > 0)
					{
						return result;
					}
					
					if ((result = checkBoosterBlaster()) > 0)
					{
						return result;
					}
					
					if ((result = checkBoosterRocket()) > 0)
					{
						return result;
					}

					return 0;
				},
				()=>
				{
					if (checkSpecialRetry() > 0)
					{
						consumeSpecialRetry();
					}
					else if (checkBoosterPrism() > 0)
					{
						consumekBoosterPrism();
					}
					else if(checkBoosterBlaster() > 0)
					{
						consumekBoosterBlaster();
					}
					else if(checkBoosterRocket() > 0)
					{
						consumekBoosterRocket();
					}
				}, 
				()=>
				{
					if (checkSpecialRetry() > 0)
					{
						return getCustomSpecialForRetry();
					}
					
					if (checkBoosterPrism() > 0)
					{
						return getCustomSpecialBoosterPrism();
					}
					
					if (checkBoosterBlaster() > 0)
					{
						return getCustomSpecialBoosterBlaster();
					}
					
					if (checkBoosterRocket() > 0)
					{
						return getCustomSpecialBoosterRocket();
					}
					
					return null;	
				});
			}

			weakBoard.Add(diamondStarController);
			weakBoard.Add(scoreCounter);

			// The destroy animator is handed the same ScoreCounter instance that is added to the
			// board.
			destroyAnimator.scoreCounter = scoreCounter;
			
			BoostPin boostPin;
			BoostShuffle boostShuffle;
			BoostSwap boostSwap;
			// With an ApplicationManager, each boost is bound to the player's owned and gifted
			// scalars and to its gameData booster entry; swap uses the "changeOfHeart" entry.
			// Without one, all three are built with nulls.
			if (ApplicationManager.instance != null)
			{
				boostPin = new BoostPin(userData.boostPin, userData.boostPinGifted, gameData.GetBooster("pin"), weakBoard);
				boostShuffle = new BoostShuffle(userData.boostShuffle, userData.boostShuffleGifted, gameData.GetBooster("shuffle"), weakBoard);
				boostSwap = new BoostSwap(userData.boostSwap, userData.boostSwapGifted, gameData.GetBooster("changeOfHeart"), weakBoard);
			}
			else
			{
				boostPin = new BoostPin(null, null, null, weakBoard);
				boostShuffle = new BoostShuffle(null, null, null, weakBoard);
				boostSwap = new BoostSwap(null, null, null, weakBoard);
			}

			weakBoard.Add(boostPin);
			weakBoard.Add(boostShuffle);
			weakBoard.Add(boostSwap);
			weakBoard.Add(specialConvert);

			// Each booster use adds one to that booster's challenge and one to the any-booster
			// challenge.
			boostPin.onBoosterUsed += this.OnPinBoosterUse;
			boostShuffle.onBoosterUsed += this.OnShuffleBossterUse;
			boostSwap.onBoosterUsed += this.OnSwapBoosterUse;

            var achievementController = applicationManager ? applicationManager.achievementsController : null;
            var challengeController   = applicationManager ? applicationManager.challengeController : null;

			// The achievement, challenge and metrics detectors are added only when the objects
			// they need exist.
			if (achievementController != null && dataLibrary != null)
			{
                weakBoard.Add(new AchievementForMatcheDetector(achievementController, dataLibrary));
			}

            if (challengeController != null && gameModeCompleteDetector != null)
            {
                weakBoard.Add(new MatchDetectorForChallenges(weakBoard, challengeController, gameModeCompleteDetector));
            }

            if (gameModeCompleteDetector != null && dataLibrary != null && dataLibrary.sessionData != null)
            {
                weakBoard.Add(new MatchDetectorForMetrics(weakBoard, gameModeCompleteDetector, dataLibrary.sessionData));
            }
			
			// Init gets the final config, meaning the replay's config if one was used, along with
			// the same GemRandom whose seeds were recorded in history.
			weakBoard.Init(defs, levelConfig, gemRandom);
			weakBoard.OnEnter();

            GameplayConstants.TutorialStep tutorialStep;
            // A non-empty tutorialStep must name a TutorialStep member. Enum.Parse throws
            // ArgumentException for any other value.
            if (string.IsNullOrEmpty(levelData.tutorialStep))
                tutorialStep = GameplayConstants.TutorialStep.Empty;
            else
                tutorialStep = (GameplayConstants.TutorialStep)Enum.Parse(typeof(GameplayConstants.TutorialStep), levelData.tutorialStep);
            
			string _boostLevel = null;
            // When the step has no booster tutorial, TryGetValue leaves _boostLevel null, so no
            // booster below matches.
            GameplayConstants.boostersTutorials.TryGetValue(tutorialStep, out _boostLevel);

			// A booster is marked for the tutorial when the step's booster name equals its data
			// name and the player either owns none or has it locked. Example: step maps to pin,
			// player holds 2 pins and pin is unlocked, so the result is false.
			boostPin.tutorialBoostLevel = _boostLevel == boostPin.data.name 
                && (boostPin.scalar.GetValue() == 0
                    || !GameUtils.IsBoosterUnlocked("pin"));
            boostShuffle.tutorialBoostLevel = _boostLevel == boostShuffle.data.name 
                && (boostShuffle.scalar.GetValue() == 0
                    || !GameUtils.IsBoosterUnlocked("shuffle"));
            boostSwap.tutorialBoostLevel = _boostLevel == boostSwap.data.name 
                && (boostSwap.scalar.GetValue() == 0
                    || !GameUtils.IsBoosterUnlocked("changeOfHeart"));
            // The gas tank is flagged by name alone, with no ownership or unlock check.
            gasTankController.tutorialBoostLevel = _boostLevel == "gastank";

            // The stage view receives the replay text as it stands after the empty-string check,
            // even when that text was not valid JSON.
            stageView.Init(weakBoard, replayText != null ? replayText : null);

            foreach (var counter in this.uiMovesCounters)
                counter.SetComponent(movesCounter);

		    foreach (var counter in this.uiScoreCounters)
                counter.SetComponent(this.scoreCounter, levelData);

            foreach (var counter in this.uiGameModes)
                counter.SetComponent(this.gameModeCompleteDetector, this.gemDestroyMode, weakBoard);

            foreach (var button in this.uiBoostButtonsPin)
                button.Initialize(boostPin);
            foreach (var button in this.uiBoostButtonsShuffle)
                button.Initialize(boostShuffle);
            foreach (var button in this.uiBoostButtonsSwap)
                button.Initialize(boostSwap);

			// The Replay component on the stage view's object is given the three boost instances.
			var replay = stageView.gameObject.SafeComponent<Replay>();
			replay.boostPin = boostPin;
			replay.boostShuffle = boostShuffle;
			replay.boostSwap = boostSwap;

			weakBoard.Add(new ObjectiveParticlesMatchDetector(stageView, gameModeCompleteDetector, objectiveParticles));

			// Raises the score to one above the fourth star threshold but never lowers it.
			// Example: threshold 5000 and score 3200 gives 5001; a score of 6000 stays 6000.
			maxStarsCheat = () => { scoreCounter.score = (ObscuredInt) Mathf.Max(scoreCounter.score, levelData.starThreshold4 + 1); };
			comboTextAnimator.Initialize(gameStateInfo);

			if (maxStarsCheat != null)
			{
				EvtBase<EvtDelegate>.Register("SetScoreToMaxStars", maxStarsCheat);
			}
		}

	    /// <summary>
	    /// Destroys the runner's GameObject; all teardown happens in OnDestroy.
	    /// </summary>
	    public void Cancel()
	    {
	        Object.Destroy(this.gameObject);
	    }

		public int GetScore()
		{
			return scoreCounter.score;
		}

	    /// <summary>
	    /// Clamped at zero. Example: 5 objectives with counter 7 gives max(0, -2) = 0.
	    /// </summary>
	    public int GetNotFulfilledObjectivesCount()
	    {
	        return Mathf.Max(0, gameModeCompleteDetector.objectiveCount - gameModeCompleteDetector.counter);
	    }

        #region Unity Lifecycle

	    /// <summary>
	    /// Hooks the tooltip buttons and the two boost events. It then resets the boost UI without
	    /// animation, showing the buttons and hiding the tooltips, and deactivates every boost
	    /// button.
	    /// </summary>
	    protected void OnEnable()
	    {
	        for (int i = 0, n = this.uiBoostTooltipButton.Length; i < n; i++)
            {
                var button = this.uiBoostTooltipButton[i];
                if (button != null)
                    EventDelegate.Add(button.onClick, this.OnDeactivateBoostClick);
            }
            EvtBase<EvtDelegate<BoostController, bool>>.Register("boostButtonActive", this.OnBoostButtonActivate);
            EvtBase<EvtDelegate<BoostController>>.Register("boostHasBeenApplied", this.OnApplyBoost);
            this.SetBoostActive(null, false, false);
            this.DeactivateBoosts();
	    }

	    /// <summary>
	    /// Running fades are aborted before the handlers are removed, so no sequence finishes
	    /// against a disabled runner.
	    /// </summary>
	    protected void OnDisable()
	    {
            this.CancelAllUIBoostActions();
	        for (int i = 0, n = this.uiBoostTooltipButton.Length; i < n; i++)
	        {
	            var button = this.uiBoostTooltipButton[i];
                if (button != null)
                    EventDelegate.Remove(button.onClick, this.OnDeactivateBoostClick);
	        }
            EvtBase<EvtDelegate<BoostController, bool>>.Unregister("boostButtonActive", this.OnBoostButtonActivate);
            EvtBase<EvtDelegate<BoostController>>.Unregister("boostHasBeenApplied", this.OnApplyBoost);
	    }
	    /// <summary>
	    /// Order matters: fades are aborted first, then onComplete fires, then the buttons are
	    /// cleaned and their onDestroy callbacks run. The board block runs only while board is set,
	    /// because it sets board to null.
	    /// </summary>
	    private void OnDestroy()
	    {
            this.CancelAllUIBoostActions();

			if(onComplete != null)
				onComplete();

            for (int i = 0, n = this.uiBoostButtonsPin.Length; i < n; ++i)
                this.uiBoostButtonsPin[i].Clean();
            for (int i = 0, n = this.uiBoostButtonsShuffle.Length; i < n; ++i)
                this.uiBoostButtonsShuffle[i].Clean();
            for (int i = 0, n = this.uiBoostButtonsSwap.Length; i < n; ++i)
                this.uiBoostButtonsSwap[i].Clean();
            for (int i = 0, n = this.uiBoostButtonsPin.Length; i < n; ++i)
                if (this.uiBoostButtonsPin[i].onDestroy != null)
                    this.uiBoostButtonsPin[i].onDestroy();
            for (int i = 0, n = this.uiBoostButtonsShuffle.Length; i < n; ++i)
                if (this.uiBoostButtonsShuffle[i].onDestroy != null)
                    this.uiBoostButtonsShuffle[i].onDestroy();
            for (int i = 0, n = this.uiBoostButtonsSwap.Length; i < n; ++i)
                if (this.uiBoostButtonsSwap[i].onDestroy != null)
                    this.uiBoostButtonsSwap[i].onDestroy();
			if (board != null)
			{
				// The board exits before weakBoard is detached from it.
				board.OnExit();
				board = null;

	            weakBoard.Target = null;
	            weakBoard = null;

				// Runs the queued cleanups, such as unregistering "flowEventAddMoves".
				foreach (var i in onExit)
				{
					i();
				}

				onExit.Clear();

				// Removes the constructor keys registered in Initialize, so a later runner can
				// register them again.
				ObjectsDefinitions.constructors.Remove("ICE");
				ObjectsDefinitions.constructors.Remove("NET");
				ObjectsDefinitions.constructors.Remove("GEM_COTTON");
				ObjectsDefinitions.constructors.Remove("GEM_CRATE");
				ObjectsDefinitions.constructors.Remove("GEM_CANNON");
				ObjectsDefinitions.constructors.Remove("GEM_WHIRL");
				ObjectsDefinitions.constructors.Remove("CRYSTAL");
				ObjectsDefinitions.constructors.Remove("BAT");
			}

			if (comboTextAnimator != null)
			{
				comboTextAnimator.Cleanup();
			}

			if (maxStarsCheat != null)
			{
				EvtBase<EvtDelegate>.Unregister("SetScoreToMaxStars", maxStarsCheat);
			}

			// The shared shadow manager's GameObject is destroyed along with the board.
			if (GemShadowManager.manager)
			{
				Destroy(GemShadowManager.manager.gameObject);
			}

			// All references are dropped so the following GC.Collect can reclaim the board graph
			// and UI links.
			stageView = null;
			comboTextAnimator = null;
		    this.uiMovesCounters = null;
		    this.uiScoreCounters = null;
		    this.uiGameModes = null;
            this.uiBoostButtonsPin = null;
            this.uiBoostButtonsShuffle = null;
            this.uiBoostButtonsSwap = null;
            this.uiBoostButtons = null;
            this.uiBoostTooltip = null;
            this.uiBoostTooltipLabel = null;
            this.uiBoostTooltipButton = null;
            this.uiBoostTooltipIcon = null;
		    this.uiBoostIconDict = null;
            this.objectiveParticles = null;
			onComplete = null;
			onExit = null;
			scoreCounter = null;
		    gameModeCompleteDetector = null;
		    gameStateInfo = null;
			onAddMoves = null;
			maxStarsCheat = null;

			GC.Collect();

		    GameplayHelpers.Cleanup();
	    }

	    #endregion

        /// <summary>
        /// Returns true if golden gem was collected for the current level 
        /// and also if it's a Test Level
        /// </summary>
	    private bool WasGoldenGemCollectedForCurrentLevel
        {
	        // Returns true when selectedLevel is not in the range 1 to AvailableLevelsCount.
	        // Otherwise it returns the stored golden-gem flag. Example: with 40 levels available,
	        // level 0 or 41 gives true and level 12 gives that level's stored flag.
	        get
            {
	            var dataLibrary = ApplicationManager.instance.dataLibrary;
	            var lastPlayedLevel = (int) dataLibrary.sessionData.selectedLevel;
	            var lastUnlockedLevel = dataLibrary.AvailableLevelsCount;
                if (lastPlayedLevel <= 0 || lastPlayedLevel > lastUnlockedLevel)
                {
                    return true;
                }
                return dataLibrary.userData.GetGoldenGemWasCollected(lastPlayedLevel);
	        }
	    }

        private void OnPinBoosterUse()
        {
            var challengeController = ApplicationManager.instance.challengeController;
            challengeController.UpdateProgress(ChallengeType.UseBoosterPin, 1);
            challengeController.UpdateProgress(ChallengeType.UseAnyBooster, 1);
        }

        private void OnSwapBoosterUse()
        {
            var challengeController = ApplicationManager.instance.challengeController;
            challengeController.UpdateProgress(ChallengeType.UseBoosterSwap, 1);
            challengeController.UpdateProgress(ChallengeType.UseAnyBooster, 1);
        }

        private void OnShuffleBossterUse()
        {
            var challengeController = ApplicationManager.instance.challengeController;
            challengeController.UpdateProgress(ChallengeType.UseBoosterShuffle, 1);
            challengeController.UpdateProgress(ChallengeType.UseAnyBooster, 1);
        }
        #region Event Handlers

        /// <summary>
        /// Once a boost has been applied, the tooltips fade out and the buttons fade back in.
        /// </summary>
        private void OnApplyBoost(BoostController boostController)
        {
            this.SetBoostActive(boostController, false, true);
        }

        private void OnBoostButtonActivate(BoostController boostController, bool activate)
        {
            this.SetBoostActive(boostController, activate, true);
        }

        private void OnDeactivateBoostClick()
        {
            // Clicks on the tooltip do nothing while the stage is touch-locked.
            if (!this.stageView.touchLocked)
                this.DeactivateBoosts();
        }

        /// <summary>
        /// Update UI cue when any boost is about to be activated.
        /// Disables boost buttons, boost tool tips, etc.
        /// </summary>
        private void SetBoostActive(BoostController boostController, bool active, bool animated)
        {
            // When active is true, boostController must be non-null because its BoosterName is
            // read. OnEnable passes null only together with active false.
            if(active)
            {
				var boosterName = boostController.BoosterName;
				// set tooltip content
				var localizationKey = "booster_tooltip.message." + boosterName;
                for (int i = 0, n = this.uiBoostTooltipLabel.Length; i < n; ++i)
                {
                    var label = this.uiBoostTooltipLabel[i];
                    label.SetLocalizationKey(localizationKey);
                }

                // The same booster name selects both the tooltip localization key and the icon's
                // atlas and sprite.
                this.uiBoostIconDict.GetAtlasAndSpriteName(boosterName, out var atlas, out var spriteName);
                for (int i = 0, n = this.uiBoostTooltipIcon.Length; i < n; ++i)
                {
                    var sprite = this.uiBoostTooltipIcon[i];
                    sprite.atlas = atlas;
                    sprite.SetSprite(spriteName, false);
                }
            }

            // Earlier fades are aborted first so that old and new sequences do not both drive the
            // same alpha.
            this.CancelAllUIBoostActions();

            // fade all ...
            var alpha = active ? 0f : 1f;
            // Buttons and tooltips move in opposite directions: activating hides the buttons
            // (alpha 0) and shows the tooltips (alpha 1).
            var tooltipAlpha = active ? 1f : 0f;
            // ... boost buttons
            for (int i = 0, n = this.uiBoostButtons.Length; i < n; ++i)
            {
                var uiBoostButton = this.uiBoostButtons[i];
                if (uiBoostButton == null)
                    continue;
                if (animated)
                {
                    // A 0.3-second fade, followed by a call that removes this sequence's own entry
                    // from uiBoostActionTokens once it has run.
                    var action = Sequence.Give(
                            FadenGUIObject.Give(alpha, 0.3f)
                        );
                    action.AddAction(Call.Give(
                            delegate
                            {
                                this.uiBoostActionTokens.Remove(action);
                            }
                        ));
                    this.uiBoostActionTokens.Add(action, action.token);
                    action.Start(uiBoostButton);
                }
                else
                    nGUIGameObjectHelpers.SetUIAlpha(uiBoostButton, alpha);
            }
            // ... boost button tooltips
            for (int i = 0, n = this.uiBoostTooltip.Length; i < n; ++i)
            {
                var goBoostTooltip = this.uiBoostTooltip[i];
                if (goBoostTooltip == null)
                    continue;
                if (animated)
                {
                    // update active state before fading in
                    if (active && !goBoostTooltip.activeSelf)
                    {
                        nGUIGameObjectHelpers.SetUIAlpha(goBoostTooltip, 0);
                        goBoostTooltip.SetActive(true);
                    }
                    // Any other actions running on the tooltip are stopped before the new sequence
                    // starts.
                    ActionManager.AbortTarget(goBoostTooltip);

                    var action = Sequence.Give(
                            FadenGUIObject.Give(tooltipAlpha, 0.3f),
                            Call.Give(
                                delegate
                                {
                                    // A tooltip being hidden is deactivated only after its fade
                                    // ends. The null check skips this if the object was destroyed
                                    // in the meantime.
                                    if (!active && goBoostTooltip != null)
                                        goBoostTooltip.SetActive(false);
                                }
                            )
                        );
                    action.AddAction(Call.Give(
                            delegate
                            {
                                this.uiBoostActionTokens.Remove(action);
                            }
                        ));
                    this.uiBoostActionTokens.Add(action, action.token);
                    action.Start(goBoostTooltip);
                }
                else
                {
                    // Without animation, alpha and active state are set at once.
                    nGUIGameObjectHelpers.SetUIAlpha(goBoostTooltip, tooltipAlpha);
                    goBoostTooltip.SetActive(active);
                }
            }
        }

        /// <summary>
        /// Cancel all boostbutton-specific UI actions (active only when boost is active).
        /// </summary>
        private void CancelAllUIBoostActions()
        {
            // The live dictionary is copied and cleared before anything is aborted, so any removal
            // a sequence makes from uiBoostActionTokens cannot disturb this loop. Each abort
            // passes the token that was recorded when that sequence started.
            if(this.uiBoostActionTokens.Count > 0)
            {
				var dict = new Dictionary<BaseAction, ulong>(uiBoostActionTokens);
                this.uiBoostActionTokens.Clear();
				foreach (var pair in dict)
				{
					var action = pair.Key;
					var token = pair.Value;
					action.Abort(token);
				}
            }
        }

        /// <summary>
        /// Elevating the board touch lock when boost is focused lets the user click on any *but* non-boostable gem.
        /// </summary>
        private void DeactivateBoosts()
        {
            // Every pin, swap and shuffle button is deactivated, skipping null entries.
            DeactivateBoostButton(this.uiBoostButtonsPin);
            DeactivateBoostButton(this.uiBoostButtonsSwap);
            DeactivateBoostButton(this.uiBoostButtonsShuffle);
        }

        #endregion
        #region Helper Methods

        /// <summary>
        /// Sets the active state of each non-null object in the array.
        /// </summary>
        private static void SetActiveGameObjects(GameObject[] objects, bool active)
        {
            for (int i = 0, n = objects.Length; i < n; ++i)
            {
                var obj = objects[i];
                if (obj != null)
                    obj.SetActive(active);
            }
        }

        private static void DeactivateBoostButton(UIBoostButton[] boostButtons)
        {
            for (int i = 0, n = boostButtons.Length; i < n; ++i)
            {
                var boostButton = boostButtons[i];
                if (boostButton != null)
                    boostButton.Deactivate();
            }
        }

        #endregion
    }
}
