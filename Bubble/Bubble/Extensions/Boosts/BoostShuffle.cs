/*
 * Shuffles the board as a boost that needs no selected nodes. Applying it sets the static
 * triggeredShuffle flag. It then dispatches activateShuffleBoost, then "onMovesDetect" with a null
 * move list, then deactivateShuffleBoost, and finally calls NotifyUsed. In this code the flag is
 * cleared only in OnEnter and OnExit, so it stays set for the rest of the session after a shuffle.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bubble.Extensions.Boosts {
    public class BoostShuffle : BoostController {
        public const string activateShuffleBoost = "activateShuffleBoost";
        public const string deactivateShuffleBoost = "deactivateShuffleBoost";
        public const string usedQuerry = "boostShuffleUsedQuerry";
        public const string usedGiftedQuerry = "boostShuffleGiftedUsedQuerry";
        /// <summary>
        /// Static, so all BoostShuffle instances and any outside reader share this one flag.
        /// </summary>
        public static bool triggeredShuffle;

        public BoostShuffle(Scalar scalar, Scalar scalarGifted, BoosterData data, iBoard board)
            : base(scalar, scalarGifted, data, board) {
        }

        public override bool requireGem {
            get { return false; }
        }
        public override bool requireGemOrObstacle {
            get { return false; }
        }

        public override bool CanPerform(List<Node> nodes) {
            // Unlike pin and swap, this check ignores the node list, so a selection of any size
            // passes.
            return scalar.GetValue() > 0 || tutorialBoostLevel;
        }

        public override string BoosterName {
            get { return "shuffle"; }
        }

        protected override bool ApplyBoost(List<Node> nodes, out bool consumed) {
            ApplyBoost();
            // There is no failure path here, so applying always counts as consumed.
            consumed = true;
            return true;
        }

        void ApplyBoost() {
            triggeredShuffle = true;
            Evt.Dispatch(activateShuffleBoost);
            // This runs between the activate and deactivate events, so handlers of onMovesDetect
            // run while the boost is marked active. They receive null as the move list.
            Evt<List<MovesDetector.Move>>.Dispatch("onMovesDetect", null);
            Evt.Dispatch(deactivateShuffleBoost);
            NotifyUsed();
        }

        public override void OnEnter() {
            // Clears a flag left over from an earlier session before the queries are registered.
            triggeredShuffle = false;
            EvtBase<QuerryDelegate<int>>.Register(usedQuerry, GetBoostUsed);
            EvtBase<QuerryDelegate<int>>.Register(usedGiftedQuerry, GetBoostGiftedUsed);
            base.OnEnter();
        }

        public override void OnExit() {
            triggeredShuffle = false;
            EvtBase<QuerryDelegate<int>>.Unregister(usedQuerry, GetBoostUsed);
            EvtBase<QuerryDelegate<int>>.Unregister(usedGiftedQuerry, GetBoostGiftedUsed);
            base.OnExit();
        }
    }
}
