using UnityEngine;

namespace Bubble
{
    /// <summary>
    /// Swaps two nodes by a drag: pressing a node and dragging over its neighbour asks the stage
    /// for the pair swap, as two taps do with NodePairClickDetector.
    /// </summary>
    public class NodePairSwipeDetector : MonoBehaviour
    {
        private StageView stage;

        private NodeView pressed;

        private void Start()
        {
            stage = GetComponent<StageView>();
        }

        public void OnNodePress(NodeView view, bool isOver)
        {
            pressed = enabled && isOver ? view : null;
        }

        /// <summary>
        /// Only a drag from the pressed node onto a node it has an edge with swaps; each press
        /// swaps once.
        /// </summary>
        public void OnDragOver(NodeView view, GameObject dragged)
        {
            if (!enabled || pressed == null || view == null || view == pressed || !pressed.node.IsEdgedWith(view.node))
                return;

            var from = pressed;
            pressed = null;
            stage.OnPairSwap(from, view);
        }

        /// <summary>
        /// A tap is not a drag: it ends the pending press.
        /// </summary>
        public void OnNodeClick(NodeView view)
        {
            pressed = null;
        }

        public void Clear()
        {
            pressed = null;
        }
    }
}
