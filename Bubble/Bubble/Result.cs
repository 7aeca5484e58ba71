using System.Collections.Generic;

namespace Bubble {
    /// <summary>
    /// What one board loop did, step by step, in the order the steps happened. The views play
    /// the actions in this order.
    /// </summary>
    public class Result {
        public readonly List<ResultAction> list = new List<ResultAction>();

        public void Add(ResultAction action) {
            this.list.Add(action);
        }

        public abstract class ResultAction {
        }

        public class Swap : ResultAction {
            public readonly Node node1;
            public readonly Node node2;

            public Swap(Node node1, Node node2) {
                this.node1 = node1;
                this.node2 = node2;
            }
        }

        /// <summary>
        /// The swap is not allowed; the gems stay where they were.
        /// </summary>
        public class SwapNotAvailable : ResultAction {
            public readonly bool force;
            public readonly Node node1;
            public readonly Node node2;

            public SwapNotAvailable(bool force, Node node1, Node node2) {
                this.force = force;
                this.node1 = node1;
                this.node2 = node2;
            }
        }

        /// <summary>
        /// The swap is allowed but makes no match; unless forced it is undone.
        /// </summary>
        public class MatchNotFound : ResultAction {
            public readonly bool force;
            public readonly Node node1;
            public readonly Node node2;

            public MatchNotFound(bool force, Node node1, Node node2) {
                this.force = force;
                this.node1 = node1;
                this.node2 = node2;
            }
        }

        public class MatchFound : ResultAction {
            public readonly Match match;

            public MatchFound(Match match) {
                this.match = match;
            }
        }

        /// <summary>
        /// A match the player made directly, not by a swap.
        /// </summary>
        public class UserMatch : ResultAction {
            public UserMatch(Match match) {
            }
        }

        public class Destroy : ResultAction {
            public readonly HashSet<Match> destroyed;

            public Destroy(HashSet<Match> destroyed) {
                this.destroyed = destroyed;
            }
        }

        public class Refill : ResultAction {
            public readonly List<Path> paths;
            /// <summary>
            /// Handed to the view's finish callback when the refill has been played.
            /// </summary>
            public int reserveRefill;

            public Refill(List<Path> paths) {
                this.paths = paths;
            }
        }

        public class EatGem : ResultAction {
            public readonly HashSet<Node> eatGems;

            public EatGem(HashSet<Node> eatGems) {
                this.eatGems = eatGems;
            }
        }

        public class GemConvert : ResultAction {
            public readonly HashSet<Node> changes;

            public GemConvert(HashSet<Node> changes) {
                this.changes = changes;
            }
        }

        public class FrenzyConvert : ResultAction {
            public readonly List<Gem> gems;

            public FrenzyConvert(List<Gem> gems) {
                this.gems = gems;
            }
        }
    }
}
