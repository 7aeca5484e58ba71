/*
 * Swaps two chosen nodes as a boost. It counts as used only if the swap destroyed no swap-source
 * match. The swap itself happens inside the onSwap callback, so the first SetCallback overload
 * must be called before applying. While that callback runs, applyingBoost is true. Any
 * FilterDestroyedMatches call made during the callback clears applied when a destroyed match has
 * source swapMatch. Afterwards, applied set means NotifyUsed is called and the boost is consumed.
 * A cleared applied means the boost is not consumed and an "incrementMovesCounter" event is
 * dispatched.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bubble.Extensions.Boosts
{
    public class BoostSwap : BoostController, IDestroyFilter, ISwapProvider
    {
        public const string usedQuerry = "boostSwapUsedQuerry";
        public const string usedGiftedQuerry = "boostSwapGiftedUsedQuerry";
        /// <summary>
        /// Stays null until SetCallback gives it a value. Applying the boost before that throws
        /// when the delegate is invoked.
        /// </summary>
        EvtDelegate<Node, Node, bool> onSwap;
        /// <summary>
        /// This is true only during the onSwap call. It limits filtering to destructions that
        /// happen synchronously inside that call.
        /// </summary>
        private bool applyingBoost;
        /// <summary>
        /// Set true at the start of each swap and cleared by FilterDestroyedMatches. It is read
        /// right after onSwap returns.
        /// </summary>
        private bool applied;

        public BoostSwap(Scalar scalar, Scalar scalarGifted, BoosterData data, iBoard board) : base(scalar, scalarGifted, data, board) {
        }

        public override bool requireGem
        {
            get { return true; }
        }
        public override bool requireGemOrObstacle
        {
            get { return false; }
        }

        public void SetCallback(EvtDelegate<Node, Node, bool> callback) {
            onSwap = callback;
        }

		public void SetCallback(EvtDelegate<Match> callback) {
		}

        public override bool CanPerform(List<Node> nodes) {
			// Exactly two nodes are required, plus stock or the tutorial flag.
			return (scalar.GetValue() > 0 || tutorialBoostLevel) && nodes.Count == 2;
        }

        public override string BoosterName
        {
            get { return "changeOfHeart"; }
        }

        protected override bool ApplyBoost(List<Node> nodes, out bool consumed) {
            if (nodes.Count == 2) {
                ApplyBoost(nodes[0], nodes[1], out consumed);
                return true;
            }
            consumed = false;
            return false;
        }

        void ApplyBoost(Node node1, Node node2, out bool consumed) {
            applyingBoost = true;
            // Assumes success. Only a swapMatch destruction seen during the callback turns this
            // off.
            applied = true;
            onSwap(node1, node2, true);
            applyingBoost = false;

            // The value is copied and reset so the next swap starts clean. For example, if the
            // swap produces a swap match, applied becomes false, consumed is false and the
            // moves-counter event is sent.
            bool wasApplied = applied;
            applied = false;
            
            if (wasApplied) {
                NotifyUsed();
                consumed = true;
            } else {
                consumed = false;
                Evt.Dispatch("incrementMovesCounter");
            }
        }

        public void FilterDestroyedMatches(HashSet<Match> destroyed)
        {
            if (applyingBoost)
            {
                // One swapMatch match in the set is enough. Matches from any other source leave
                // applied unchanged.
                foreach (Match d in destroyed)
                    if (d.source == Match.DestroySource.swapMatch)
                        applied = false;
            }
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
