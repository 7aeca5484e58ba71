/*
 * Spawns the antagonist prefab under this object and places it by the control point of the level
 * after the user's progress on the map. Calls to Move come through the moveEvent broadcast. One
 * that arrives before Start is remembered in moveOnStart and replayed at the end of Start, after
 * the immediate placement and the first idle animation. Immediate placement reads
 * animatedUnlockedLevel, while the animated move reads unlockedLevel.
 */
using UnityEngine;
using Garravel;

namespace GameMap
{
    public class AntagonistMapController : MonoBehaviour
    {
        public const string moveEvent = "antagonistMoveEvent";

        public GameObject antagonistPrefab;
        private GameObject antagonist;

        private DataLibrary dataLibrary;

        /// <summary>
        /// started guards Start so its setup runs once; moveOnStart carries a Move that came in
        /// before that setup.
        /// </summary>
        bool started;
        bool moveOnStart;

        AntagonistInMap antagonistComponent;

        void Awake()
        {
            antagonist = antagonistPrefab.InstantiateWithParent(gameObject);
            antagonistComponent = antagonist.GetComponent<AntagonistInMap>();
            dataLibrary = ApplicationManager.instance.dataLibrary;

            // Registered in Awake, so an event raised before Start is only recorded; Unregister in
            // OnDestroy must use the same Move delegate.
            EvtBase<EvtDelegate>.Register(AntagonistMapController.moveEvent, Move);
        }

        void OnDestroy()
        {
            EvtBase<EvtDelegate>.Unregister(AntagonistMapController.moveEvent, Move);

            antagonistPrefab = null;
            antagonist = null;
            dataLibrary = null;
        }

        void Start()
        {
            if (!started)
            {
                started = true;

                UpdateAntagonistPositionImmediate();
                antagonistComponent.PlayNextIdleAnim();

                if (moveOnStart)
                {
                    moveOnStart = false;
                    Move();
                }
            }
        }

        void Move()
        {
            if (started)
            {
                var pos = TargetAntagonistPosition(true);
                // The move tween is one second with sine easing toward the position for
                // unlockedLevel.
                EaseSineInOut.Give(MoveLocalTo.Give(pos, 1.0f, false)).Start(antagonist);
            }
            else
            {
                moveOnStart = true;
            }
        }

        void UpdateAntagonistPositionImmediate()
        {
            antagonist.transform.localPosition = TargetAntagonistPosition(false);
        }

        /// <summary>
        /// animated picks unlockedLevel, otherwise animatedUnlockedLevel. Either way the target is
        /// the control point of the following level, and past control point 192 it is extrapolated
        /// along y.
        /// </summary>
        Vector3 TargetAntagonistPosition(bool animated)
        {
            const int changeLevelIndex = 191;
            const int lastIntroLevelIndex = changeLevelIndex + 1;

            var level = (animated ? dataLibrary.userData.unlockedLevel : dataLibrary.userData.animatedUnlockedLevel).GetValue();
            var nextLevel = level + 1;
            var diff = nextLevel - lastIntroLevelIndex;
            Vector3 pos;
            // Beyond the last control point, y keeps stepping by the spacing between points 191
            // and 192, with x set to 0. Level 195 gives nextLevel 196 and diff 4, so y = y192 - 4
            // × (y191 - y192).
            if (diff > 0)
            {
                var first = MapManager.Static.LevelControlPoint(lastIntroLevelIndex);
                var previous = MapManager.Static.LevelControlPoint(changeLevelIndex);
                var step = previous.localPosition.y - first.localPosition.y;
                pos = new Vector3(0.0f, first.localPosition.y - step * diff, first.localPosition.z);
            }
            else
            {
                // Covers diff of 0 or less. Level 191 gives diff 0 and uses control point 192.
                var t = MapManager.Static.LevelControlPoint(level + 1);
                pos = t.localPosition;
            }
            return pos;
        }
    }
}
