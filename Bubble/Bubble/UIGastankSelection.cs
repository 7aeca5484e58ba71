/*
 * Shows a highlight shape over a group of selected nodes, choosing one of the mode transforms by
 * how many nodes are in the group and how they are laid out, then rotating it to match. Selection
 * changes arrive through an event that is handled only while the component is enabled. Each change
 * first hides the previously shown mode, then moves this object to the center node and activates
 * the new one.
 */
using UnityEngine;
using UnityEngine.UI;
using Garravel;
using System;
using System.Collections.Generic;


namespace Bubble
{
    public class UIGastankSelection : MonoBehaviour
    {
        #region fields
        public const string selectionChangeEvent = "gastankSelectionChange";
        
        /// <summary>
        /// The 1st element (index 0) is no shape; one node only.
        /// </summary>
        public Transform[] modes;

        private Transform currentSelection;
        #endregion

        private void Awake()
        {
            if (modes.Length != 6)
            Debug.LogError("UIGastankSelection: amount of modes is not 6.");
        }
		private void OnEnable()
		{
            // Registering here and unregistering in OnDisable keeps a disabled object from
            // reacting to selection changes.
            EvtBase<EvtDelegate<List<NodeView>, NodeView>>.Register(selectionChangeEvent, ChangeSelection);
		}
		private void OnDisable()
		{
			EvtBase<EvtDelegate<List<NodeView>, NodeView>>.Unregister(selectionChangeEvent, ChangeSelection);
		}

        private void ChangeSelection(List<NodeView> views, NodeView center)
        {
            DeselectCurrent();
            if (views == null || views.Count == 0)
            return;
            transform.position = center.transform.position;
            // Counts above five match no case, so no mode is shown, although the object has
            // already moved to the center.
            switch (views.Count)
            {
                case 1:
                Select(1, 0);
                break;
                case 2:
                var third = views[0].node.position;
                var forth = views[1].node.position;
                var secondOrientation = forth - third;
                // Each rotation step turns the shape by -45 degrees about z.
                Select(2, (int)Vector2i.VectorToDirection(secondOrientation)-2);
                break;
                case 3:
                var third2 = views[0].node.position;
                var forth2 = views[1].node.position;
                var fifth2 = views[2].node.position;
                // When all three nodes share an x or all share a y, they form a straight line;
                // otherwise they are treated as a corner.
                if (third2.x == forth2.x && third2.x == fifth2.x || third2.y == forth2.y && third2.y == fifth2.y)
                { // corridor
                    var orientation = forth2 - third2;
                    Select(3, (int)Vector2i.VectorToDirection(orientation)-2);
                }
                else
                { // corner
                    // The offsets from the first node are summed, so (1,0) and (0,1) give the
                    // diagonal (1,1).
                    var twoVectors = forth2 - third2 + fifth2 - third2;
                    Select(4, (int)Vector2i.VectorToDirection(twoVectors)-3);
                }
                break;
                case 4:
                var third3 = views[0].node.position;
                var forth3 = views[1].node.position;
                var fifth3 = views[2].node.position;
                var sixth3 = views[3].node.position;
                // The offsets of the other three nodes are summed, so (1,0), (0,1) and (-1,0) give
                // (0,1).
                var threeVectors = forth3 - third3 + fifth3 - third3 + sixth3 - third3;
                Select(5, (int)Vector2i.VectorToDirection(threeVectors)-4);
                break;
                case 5 :
                Select(6, 0);
                break;
            }
        }
        private void Select(int number, int rotation)
        {
            // Modes are indexed by number minus one, so Select(6, 0) uses modes[5].
            currentSelection = modes[number-1];
            // A rotation of 2 gives -90 degrees.
            currentSelection.localRotation = Quaternion.Euler(0, 0, -45 * rotation);
            currentSelection.gameObject.SetActive(true);
        }

        private void DeselectCurrent()
        {
            if (currentSelection)
            {
                currentSelection.localRotation = Quaternion.identity;
                currentSelection.gameObject.SetActive(false);
                currentSelection = null;
            }
        }
    }
}
