/*
 * Schedules diamond-star gems: each destroyed gem raises a persistent counter (unless frenzy mode
 * has started), and once the counter reaches a randomly drawn threshold while the remaining moves
 * sit inside a configured window, it dispatches a request carrying the "_ds" postfix.
 * collectingDiamondInProgress blocks further requests until a diamond-star gem is destroyed. That
 * destruction pays extra gold, takes the threshold off the counter and draws a new threshold.
 */
using System;
using System.Collections.Generic;
using Bubble;
using Garravel;
using UnityEngine;

namespace Bubble.Extensions {
    public class DiamondStarGemController : BubbleObjectBase, IDestroyFilter, IExtension {

        private const string DIAMOND_GEM_POSTFIX = "_ds";
        public const string showDiamondStarNotificationEvent = "showDiamondStarNotification";


        private Scalar extraDiamondGemGoldForLevel;
        private Scalar destroyCountScalar;
        private MovesCounter movesCounter;
        private GameData gameData;

        private int amountRequiredToDestroy;
        private int amountToDestroyMin;
        private int amountToDestroyMax;
        private Gem currentGemDefinition;
        private bool collectingDiamondInProgress = false;
        private BuffInterval multiplierBuff;
        private bool frenzyModeEnabled;

        public DiamondStarGemController(DataLibrary dataLibrary, Graph graph, ObjectsDefinitions definitions, MovesCounter movesCounter, BuffInterval multiplierBuff) {
            var gameData = dataLibrary.gameData;
            var userData = dataLibrary.userData;
            this.multiplierBuff = multiplierBuff;
            this.frenzyModeEnabled = false;
            destroyCountScalar = userData.diamondStarDestroyGems;
            extraDiamondGemGoldForLevel = userData.extraDiamondGemGoldForLevel;
            this.gameData = gameData;
            this.movesCounter = movesCounter;
            amountToDestroyMin = gameData.DiamondStarMinDestroyCount;
            amountToDestroyMax = gameData.DiamondStarMaxDestroyCount;
            MathUtils.Order(ref amountToDestroyMin, ref amountToDestroyMax);
            ComputeNewAmountOfRequired();

        }

        public void FilterDestroyedMatches(HashSet<Match> destroyed) {
            foreach(var match in destroyed) {
                if(match == null) continue;
                foreach(var gem in match.destroyedGems) {
                    if (gem  == null) continue;
                    // The diamond-star gem itself is counted before it is handled. Nothing here
                    // turns frenzy mode off again, so counting stops for the rest of the run.
                    if(!frenzyModeEnabled) destroyCountScalar.Add(1);
                    if(gem.isDiamodStar) {
                        object isSuper = false;
                        // A missing or null isSuper entry is treated as not super.
                        gem.ext.TryGetValue("isSuper", out isSuper);
                        DiamondStarDestroyed(isSuper != null ? (bool)isSuper : false);
                        ResetConditions();
                    }
                }
            }
            // Runs once per call, after all matches are counted.
            CheckConditions();
        }

        public void OnEnter() {
            EvtBase<EvtDelegate>.Register("startBalloonFrenzyEvent", OnStartFrenzyMode);
        }

        public void OnExit() {
            EvtBase<EvtDelegate>.Unregister("startBalloonFrenzyEvent", OnStartFrenzyMode);
            this.multiplierBuff = null;
        }

        private void OnStartFrenzyMode() {
            frenzyModeEnabled = true;
        }

        private void ComputeNewAmountOfRequired() {
            // Random.Range with ints excludes its upper bound, so the +1 makes max reachable.
            // Example: min 5, max 8 gives Range(5, 9), a value from 5 to 8. Math.Max keeps max
            // itself as the bound when max + 1 overflows.
            amountRequiredToDestroy = UnityEngine.Random.Range(amountToDestroyMin, Math.Max(amountToDestroyMax, amountToDestroyMax + 1));
        }

        private void DiamondStarDestroyed(bool isSuper) {
            collectingDiamondInProgress = false;
            // A super gem adds DiamondBalloonMultiplierBuffAmount gold; an ordinary one adds 1.
            this.extraDiamondGemGoldForLevel.Add(isSuper ? gameData.DiamondBalloonMultiplierBuffAmount : 1);
        }

        private void ResetConditions() {
            if(collectingDiamondInProgress) return;
            // Subtracts only the spent threshold and clamps at zero. Example: counter 23,
            // threshold 20 leaves 3; counter 15 becomes 0. Called right after DiamondStarDestroyed
            // clears the flag, so the early return does not fire on that path.
            destroyCountScalar.SetValue(Mathf.Max(0, destroyCountScalar.GetValue() - amountRequiredToDestroy));
            ComputeNewAmountOfRequired();
        }

        private void CheckConditions() {
            var movesRemaining = movesCounter.GetRemainingMoves();
            // The move window is inclusive at both ends.
            if(!collectingDiamondInProgress && destroyCountScalar.GetValue() >= amountRequiredToDestroy && movesRemaining >= gameData.DiamondStarMinMove && movesRemaining <= gameData.DiamondStarMaxMove) {
                var multiplier = multiplierBuff.isActive ? gameData.DiamondBalloonMultiplierBuffAmount : 1;
                collectingDiamondInProgress = true;
                // The flag is true only when the multiplier buff is active and its amount exceeds
                // 1.
                Evt<string, bool>.Dispatch("sgor", DIAMOND_GEM_POSTFIX, multiplier > 1);
            }
        }
    }
}
