/*
 * Turns randomly chosen plain gems into special gems on demand. OnEnter subscribes to
 * "StartGameplay" only when checkConvertSpecial already reports pending conversions, and to
 * triggerEvent in every case. Either event arms the convert flag and calls the stored swap
 * callback. The next Perform then runs batches while checkConvertSpecial returns a positive count,
 * calling consumeConvertSpecial after each batch. The special type comes from customSpecial when
 * its strings match known suffixes, and from a weighted random pick otherwise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble.Extensions
{
    public class SpecialGemConvertOnEnter : BubbleObjectBase, ICustomAction, IExtension, ISwapProvider
    {
        /// <summary>
        /// Event name that can arm conversion again at any time between OnEnter and OnExit; unlike
        /// "StartGameplay", it stays subscribed after firing.
        /// </summary>
        public const string triggerEvent = "sgoe trigger";

        public const string key = "retrySpecial";

        /// <summary>
        /// Returns how many conversions are still owed. Perform keeps looping until this returns
        /// zero or less, so consumeConvertSpecial must lower it.
        /// </summary>
        private Func<int> checkConvertSpecial;
        private Action consumeConvertSpecial;
        private Func<string[]> customSpecial;
        private Graph graph;
        /// <summary>
        /// Parallel to prob. Entries that contain an underscore are appended to the chosen gem's
        /// key; the others are used as a full definition key.
        /// </summary>
        private string[] suffixes = new string[] { "_fish", "_line", "_bomb", "prism" };
        /// <summary>
        /// Cumulative weights summing to 1. For a random value of 0.6, the running totals are 0,
        /// 0.4 and 0.8, so "_bomb" is picked.
        /// </summary>
        private float[] prob = new float[] { 0f, 0.4f, 0.4f, 0.2f };

        private EvtDelegate<Node, Node, bool> onSwap;

        /// <summary>
        /// Set by StartGameplay and cleared by the first Perform after it, so each event yields at
        /// most one conversion pass.
        /// </summary>
        private bool convert;

        public SpecialGemConvertOnEnter(Graph graph, Func<int> checkConvertSpecial, Action consumeConvertSpecial, Func<string[]> customSpecial)
        {
            this.checkConvertSpecial = checkConvertSpecial;
            this.consumeConvertSpecial = consumeConvertSpecial;
            this.customSpecial = customSpecial;
            this.graph = graph;
        }

        public bool Perform(Result result)
        {
            if (convert)
            {
                convert = false;
                bool doConvert = false;
                int convertCounter;
                // Each pass handles the count read at its start. For a count of 2 and one chosen
                // type, two gems are converted before consumeConvertSpecial runs.
                while ((convertCounter = checkConvertSpecial()) > 0)
                {
                    for (int i = convertCounter; i > 0; i--)
                    {
                        Gem[] gems = SwitchToRandomSpecial();
                        if (gems != null && gems.Length > 0)
                        {
                            for (int i2 = 0, j = gems.Length; i2 < j; i2++)
                            {
                                result.Add(new Result.GemConvert(new HashSet<Node>() { gems[i2].parent }));
                                doConvert = true;
                            }
                        }
                    }
                    consumeConvertSpecial();
                }

                return doConvert;
            }
            else
            {
                return false;
            }
        }

        public void SetCallback(EvtDelegate<Node, Node, bool> callback)
        {
            onSwap = callback;
        }

        public void SetCallback(EvtDelegate<Match> callback)
        {
        }

        public void OnEnter()
        {
            if (checkConvertSpecial() > 0)
            {
                EvtBase<EvtDelegate>.Register("StartGameplay", StartGameplay);
            }
            EvtBase<EvtDelegate>.Register(triggerEvent, StartGameplay);
        }

        public void OnExit()
        {
            checkConvertSpecial = null;
            consumeConvertSpecial = null;
            customSpecial = null;
            onSwap = null;
            EvtBase<EvtDelegate>.Unregister("StartGameplay", StartGameplay);
            EvtBase<EvtDelegate>.Unregister(triggerEvent, StartGameplay);
        }

        /// <summary>
        /// Drops the "StartGameplay" subscription so it fires at most once per level, while
        /// triggerEvent keeps firing.
        /// </summary>
        void StartGameplay()
        {
            EvtBase<EvtDelegate>.Unregister("StartGameplay", StartGameplay);
            convert = true;
            TrySwap();
        }

        /// <summary>
        /// Maps each requested string to the first suffix, in suffixes order, that contains it:
        /// "bomb" gives "_bomb" and "i" gives "_fish". Null or empty strings, and strings no suffix
        /// contains, are skipped. Duplicates stay, so two "line" entries convert two gems. Returns
        /// null rather than an empty array when nothing matched.
        /// </summary>
        private string[] GetCustomSuffix()
        {
            List<string> strings = new List<string>();
            if (customSpecial != null)
            {
                string[] custom;
                if ((custom = customSpecial.Invoke()) != null)
                {
                    foreach (string s in custom)
                    {
                        foreach (string suffix in suffixes)
                        {
                            if (!string.IsNullOrEmpty(s) && suffix.Contains(s))
                            {
                                strings.Add(suffix);
                                break;
                            }
                        }
                    }
                }
            }

            return strings.Count > 0 ? strings.ToArray() : null;
        }

        /// <summary>
        /// Calls the callback from SetCallback with two null nodes and false, but only while a
        /// conversion is armed.
        /// </summary>
        private void TrySwap()
        {
            if (convert)
            {
                onSwap(null, null, false);
            }
        }

        /// <summary>
        /// Collects base gems on nodes that are neither spawners, portals nor locked in any way,
        /// then picks one with graph.random. Returns null when the board has none.
        /// </summary>
        private Gem GetRandomBasicGem()
        {
            List<Gem> availableGems = new List<Gem>();
            Node node;
            Node[,] nodes = graph.array.currentArray;
            for (int i = 0, j = nodes.GetLength(0); i < j; i++)
            {
                for (int k = 0, l = nodes.GetLength(1); k < l; k++)
                {
                    node = nodes[i, k];
                    if (node != null && !node.spawner && !node.portal && !node.locked && !node.moveInLocked && !node.moveOutLocked && !node.touchLocked && !node.matchLocked)
                    {
                        if (node.gem != null && node.gem.baseGem)
                        {
                            availableGems.Add(node.gem);
                        }
                    }
                }
            }
            if (availableGems.Count > 0)
            {
                return availableGems[graph.random.randomRange(0, availableGems.Count)];
            }
            else
            {
                return null;
            }
        }

        private Gem[] SwitchToRandomSpecial()
        {
            string[] customSuffixes = GetCustomSuffix();
            if (customSuffixes == null)
            {
                float val = graph.random.randomNumber;
                float value = 0;

                for (int i = 0; i < suffixes.Length; i++)
                {
                    value += prob[i];

                    if (value >= val)
                    {
                        customSuffixes = new string[] { suffixes[i] };
                        break;
                    }
                }
            }

            List<Gem> gems = new List<Gem>();
            foreach (string sf in customSuffixes)
            {
                if (!string.IsNullOrEmpty(sf))
                {
                    Gem gem = GetRandomBasicGem();
                    if (gem != null)
                    {
                        // Builds the definition key. A gem keyed "red" with "_line" becomes
                        // "red_line", while "prism" is used as the key itself.
                        string key = sf.Contains("_") ? gem.key + sf : sf;
                        Gem def = graph.objectsDefs.GetDef<Gem>(key);
                        gem.SwitchTo(def);
                        gem.ext["specialRetry"] = true;
                        gems.Add(gem);
                    }
                }
            }
            return gems.ToArray();
        }
    }
}
