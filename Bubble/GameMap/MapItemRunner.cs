/*
 * Makes a map level node clickable: on a click it compares the sibling MapItem's level number with
 * the user's unlocked level and, if the level is not beyond it, stores it as the selected level
 * and dispatches a flow event.
 */
using UnityEngine;

namespace GameMap
{
    [RequireComponent(typeof(MapItem))]
    public class MapItemRunner : MonoBehaviour
    {
        public const string FLOW_EVENT_LEVEL_SELECTED = "flowEventLevelSelected";
        public const string FLOW_EVENT_PLAY_LEVEL = "flowEventPlayLevel";

        private MapItem mapItem;

        private void Awake()
        {
            mapItem = GetComponent<MapItem>();
        }

        /// <summary>
        /// Levels above the unlocked one ignore the click; a level equal to it counts as playable.
        /// </summary>
        private void OnClick()
        {
            DataLibrary dataLib = ApplicationManager.instance.dataLibrary;
            if (mapItem.levelNumber <= dataLib.userData.unlockedLevel.GetValue())
            {
                PlayMap();
            }
        }

        private void PlayMap()
        {
            ApplicationManager.instance.dataLibrary.SetSelectedLevel(mapItem.levelNumber);
            Evt.Dispatch("flowEventLevelOnMapSelected");
        }
    }
}
