/*
 * Re-rolls gems on the board until the moves detector reports a move, giving up after 100 passes.
 * Each pass visits every node in the random enumerator's order and refills each eligible node that
 * holds a gem.
 */
namespace Bubble.Extensions {
    public class EnsureMoves : BubbleObjectBase {
        private readonly MovesDetector movesDetector;
        private readonly GraphRandomEnumerator enumerator;

        public EnsureMoves(MovesDetector movesDetector, Graph graph) {
            this.movesDetector = movesDetector;
            enumerator = new GraphRandomEnumerator(graph);
        }

        public bool Perform() {
            int counter = 0;
            int replacements = 0;

            while (movesDetector.NoAvailableMoves(true)) {
                enumerator.Reset();

                // The first MoveNext positions the enumerator before the do-while reads Current,
                // so the first node is processed before the loop advances.
                enumerator.MoveNext();
                do {
                    Node node = enumerator.Current;
                    if (node != null && !node.spawner && !node.portal 
                        && !node.locked && !node.moveOutLocked && !node.moveInLocked 
                        && string.IsNullOrEmpty(node.predefinedGemKey) 
                        && node.gem != null) {
                        var key = node.gem.key;
                        // Fill repeats until the key differs from the old one, so each counted
                        // replacement really changes the gem.
                        do {
                            node.Fill(true);
                        } while (node.gem.key == key);
                        replacements++;
                    }
                    
                } while (enumerator.MoveNext());

                counter++;
                if (counter >= 100)
                    break;
            }
            
            // Returns true whenever any gem changed, even if the 100-pass cap was hit while moves
            // were still missing.
            return replacements > 0;
        }
    }
}
