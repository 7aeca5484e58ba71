/*
 * Removes one chosen node from the board as a boost. The boost applies only when exactly one node
 * is selected and either the scalar count is positive or tutorialBoostLevel is set. It wraps the
 * node in a one-node simple Match, passes it to the board's DestroyMatch and then calls
 * NotifyUsed. OnEnter registers the two used-count queries and OnExit unregisters them, each
 * before calling the base class.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bubble.Extensions.Boosts
{
    public class BoostPin : BoostController
    {
        public const string usedQuerry = "boostPinUsedQuerry";
        public const string usedGiftedQuerry = "boostPinGiftedUsedQuerry";

        public BoostPin(Scalar scalar, Scalar scalarGifted, BoosterData data, iBoard board)
            : base(scalar, scalarGifted, data, board) {
        }

        public override bool requireGem
        {
            get { return false; }
        }
        public override bool requireGemOrObstacle
        {
            get { return true; }
        }

        public override bool CanPerform(List<Node> nodes) {
			// Both conditions must hold. Selecting two nodes fails even with stock left, and the
			// tutorial flag skips only the stock check.
			return (scalar.GetValue() > 0 || tutorialBoostLevel) && nodes.Count == 1;
        }

        public override string BoosterName
        {
            get { return "pin"; }
        }

        protected override bool ApplyBoost(List<Node> nodes, out bool consumed) {
            // The count is checked again here, so a call with the wrong number of nodes sets
            // consumed to false instead of indexing the list.
            if (nodes.Count == 1)
            {
                ApplyBoost(nodes[0]);
                consumed = true;
                return true;
            }
            consumed = false;
            return false;
        }

        void ApplyBoost(Node node)
        {
            // The node goes through the board's normal match-destroy path as a simple destroy,
            // tagged as user interaction rather than a swap match.
            Match match = new Match ();
            match.match = new List<Node> { node };
            match.destroyType = Match.DestroyType.simple;
			match.source = Match.DestroySource.otherUserInteraction;
            match.sourceLayer = int.MaxValue;
            board.DestroyMatch(match, false);
            NotifyUsed();
        }

        public override void OnEnter()
        {
            // These must stay paired with the Unregister calls in OnExit and use the same
            // delegates.
            EvtBase<QuerryDelegate<int>>.Register(usedQuerry, GetBoostUsed);
            EvtBase<QuerryDelegate<int>>.Register(usedGiftedQuerry, GetBoostGiftedUsed);
            base.OnEnter();
        }

        public override void OnExit()
        {
            EvtBase<QuerryDelegate<int>>.Unregister(usedQuerry, GetBoostUsed);
            EvtBase<QuerryDelegate<int>>.Unregister(usedGiftedQuerry, GetBoostGiftedUsed);
            base.OnExit();
        }
    }
}
