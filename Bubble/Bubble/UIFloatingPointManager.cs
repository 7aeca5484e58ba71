/*
 * Spawns pooled floating point labels at node positions and sends each score to the score counter
 * event 0.3 s later. A timer per node decides whether a new score starts a fresh label or is added
 * to the label already shown there: a score that comes within 0.4 s of the node's last fresh label
 * is merged into it. Colours are looked up by gem type from the serialized list, and white is used
 * when there is no gem or no match.
 */
using Bubble.Extensions;
using Garravel;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble
{
    [RequireComponent(typeof(Pool))]
    public class UIFloatingPointManager : MonoBehaviour
    {
        [System.Serializable]
        public class StringColorPair : Pair<string, Color>
        { }

        public List<StringColorPair> colors;
        public UIFloatingPoint prefab;

        private Pool pool;

        private float minimumDelay = 0.4f;
        private Dictionary<NodeView, float> timers = new Dictionary<NodeView, float>();
        private Dictionary<NodeView, UIFloatingPoint> floatingPoints = new Dictionary<NodeView, UIFloatingPoint>();
        private Dictionary<string, Color> colorsDict = new Dictionary<string, Color>();

        void Awake()
        {
            pool = GetComponent<Pool>();

            foreach (StringColorPair scp in colors)
            {
                // Dictionary.Add throws on a duplicate key, so each gem type may appear only once
                // in colors.
                colorsDict.Add(scp.Key, scp.Value);
            }
        }

        public void Play(int value, NodeView nodeView, Gem gem)
        {
            UnityEngine.Color color = UnityEngine.Color.white;

            if (gem != null)
            {
                string type = gem.type;
                if (colorsDict.ContainsKey(type))
                    color = colorsDict[type];
            }

            // timers holds the time of the node's last fresh label, not of its last score.
            // Example: a fresh label at t=10.0; a score at 10.3 gives next=10.4 > 10.3, so it is
            // added without touching the timer; a score at 10.5 is past 10.4, so the timer resets
            // to 10.5 and a new label starts.
            if (timers.ContainsKey(nodeView))
            {
                float next = timers[nodeView] + minimumDelay;
                bool addValue = next > Time.realtimeSinceStartup;
                if (!addValue)
                {
                    timers[nodeView] = Time.realtimeSinceStartup;
                }
                Perform(value, nodeView, color, addValue);
            }
            else
            {
                timers.Add(nodeView, Time.realtimeSinceStartup);
                Perform(value, nodeView, color, false);
            }
        }

        void Perform(int value, NodeView nodeView, Color color, bool addValue)
        {
            // The counter always receives the full value, whether the label is merged or new.
            Garravel.Delayed.Call(0.3f, () => { Evt<int>.Dispatch("updateScoreCounterEvent", value); }, null);

            // A merge also needs a label still registered for the node; if the previous label has
            // finished and removed itself, a new one is spawned even inside the window.
            if (addValue && floatingPoints.ContainsKey(nodeView))
            {
                floatingPoints[nodeView].points += value;
            }
            else
            {
                GameObject fgo = pool.PopInstance(prefab.gameObject, gameObject, keepLocal: true, resetLocalPosition: false, resetLocalRotation: false, resetLocalScale: true);
                // Copies the node's local position into the label's local position; the pool call
                // leaves position and rotation alone and resets only the scale.
                fgo.transform.localPosition = nodeView.transform.localPosition;

                UIFloatingPoint uiFloatingPoint = fgo.GetComponent<UIFloatingPoint>();
                // When the animation ends, the node's entry is removed and the label goes back to
                // the pool, but only while this manager still exists.
                uiFloatingPoint.Play(value, () =>
                {
                    if (this)
                    {
                        floatingPoints.Remove(nodeView);
                        pool.PushInstance(prefab.gameObject, fgo);
                    }
                }, color);

                // Replaces any entry still registered for the node with the newest label.
                if (floatingPoints.ContainsKey(nodeView))
                    floatingPoints[nodeView] = uiFloatingPoint;
                else
                    floatingPoints.Add(nodeView, uiFloatingPoint);
            }
        }
    }
}
