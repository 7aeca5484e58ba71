/*
 * Turns two clicks on different node views into a swap request on the sibling StageView: the first
 * click is kept only if OnFirstClick accepts it, and the next click on another node goes with it
 * to OnPairSwap.
 */
using UnityEngine;

namespace Bubble
{
    public class NodePairClickDetector : MonoBehaviour
    {
   
        private StageView stage;

        private NodeView prevClicked;

        private void Start()
        {
            stage = GetComponent<StageView>();
        }
        public void OnNodeClick(NodeView clicked)
        {
            if (!enabled || clicked == null)
                return;

            // Nodes without a gem and with interaction disabled are ignored unless a boost is
            // active.
            if (clicked.gemView == null && stage.boost == null && !clicked.node.interactionEnabled)
                return;

            if (prevClicked == null)
            {
                prevClicked = clicked;
                if (!stage.OnFirstClick(clicked))
                {
                    prevClicked = null;
                }
            }
            else if (prevClicked != clicked)
            {
                // The stored click is cleared before OnPairSwap so the next click starts a new
                // pair; clicking the same node twice does nothing.
                var prev = prevClicked;
                prevClicked = null;
                stage.OnPairSwap(prev, clicked);
            }
        }
        public void Clear()
        {
            prevClicked = null;
        }

    }
}
