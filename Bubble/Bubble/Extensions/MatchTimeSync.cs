/*
 * Stores timing and chaining data for synchronized destroys. MatchTimeSync is a per-match delay
 * table that can be attached to a node. The extension methods keep start delays, extra and
 * preferred delays, preferred order, per-node delays, a gem's next match and transmission-locked
 * nodes in ext dictionaries under fixed keys. Setters overwrite an existing entry or add a new
 * one, and getters return a sentinel when the key is absent: -1 for start delays and order, 0 for
 * additional and preferred delays, and null for references.
 */
using System.Collections.Generic;

namespace Bubble.Extensions {
    public class MatchTimeSync : BubbleObjectBase {
        public Match match;
        public float delay;
        
        /// <summary>
        /// Keyed by match reference; GetDelayForMatch answers -1 for a match with no entry, so a
        /// stored -1 looks the same as a missing one.
        /// </summary>
        public Dictionary<Match, float> delays = new Dictionary<Match, float>();

        public void SetDelayForMatch(Match match, float delay) {
            if (delays.ContainsKey(match))
                delays[match] = delay;
            else {
                delays.Add(match, delay);
            }
        }

        public float GetDelayForMatch(Match match) {
            if (delays.ContainsKey(match))
                return delays[match];
            return -1f;
        }
    }

    public static class SynchronizedDestroyerProperties {
        private const string syncKey = "syncMatch";
        private const string delayKey = "matchStartDelay";
        private const string forcedDelayKey = "forcedMatchStartDelay";
        private const string delayKeyNode = "nodeStartDelay";
        private const string nextMatchKey = "nextMatch";
        private const string orderKey = "matchPreferedOrder";
        private const string preferredDelayKey = "matchPreferredDelayKey";

        /// <summary>
        /// The as cast yields null both when no sync is attached and when the stored value has
        /// another type.
        /// </summary>
        public static MatchTimeSync GetSync(this Node node) {
            return node.ext.ContainsKey(syncKey) ? node.ext[syncKey] as MatchTimeSync : null;
        }

        public static void SetSync(this Node node, MatchTimeSync sync) {
            if (node.ext.ContainsKey(syncKey))
                node.ext[syncKey] = sync;
            else
                node.ext.Add(syncKey, sync);
        }

        /// <summary>
        /// The value is unboxed with a direct cast, so it must have been stored as float, which
        /// SetStartDelay does; -1 means unset.
        /// </summary>
        public static float GetStartDelay(this Match match) {
            return match.ext.ContainsKey(delayKey) ? (float) match.ext[delayKey] : -1f;
        }

        public static void SetStartDelay(this Match match, float delay) {
            if (match.ext.ContainsKey(delayKey))
                match.ext[delayKey] = delay;
            else
                match.ext.Add(delayKey, delay);
        }

        /// <summary>
        /// Defaults to 0 rather than -1, so an unset extra delay can be added to a start time
        /// without a check.
        /// </summary>
        public static float GetAdditionalStartDelay(this Match match)
        {
            return match.ext.ContainsKey(forcedDelayKey) ? (float)match.ext[forcedDelayKey] : 0;
        }

        public static void SetAdditionalStartDelay(this Match match, float delay)
        {
            if (match.ext.ContainsKey(forcedDelayKey))
                match.ext[forcedDelayKey] = delay;
            else
                match.ext.Add(forcedDelayKey, delay);
        }

        public static float GetPreferredDelay(this Match match)
        {
            return match.ext.ContainsKey(preferredDelayKey) ? (float)match.ext[preferredDelayKey] : 0;
        }

        public static void SetPreferredDelay(this Match match, float delay)
        {
            if (match.ext.ContainsKey(preferredDelayKey))
                match.ext[preferredDelayKey] = delay;
            else
                match.ext.Add(preferredDelayKey, delay);
        }

        /// <summary>
        /// The value must be stored as int by SetPreferredOrder; -1 means no order was set.
        /// </summary>
        public static int GetPreferredOrder(this Match match)
        {
            return match.ext.ContainsKey(orderKey) ? (int)match.ext[orderKey] : -1;
        }

        public static void SetPreferredOrder(this Match match, int order)
        {
            if (match.ext.ContainsKey(orderKey))
                match.ext[orderKey] = order;
            else
                match.ext.Add(orderKey, order);
        }

        /// <summary>
        /// Per-node delays live in a separate dictionary under their own key. The result is -1 when
        /// that dictionary or the node's entry is missing.
        /// </summary>
        public static float GetStartDelay(this Match match, Node node) {
            if (match.ext.ContainsKey(delayKeyNode)) {
                var pernodedelay = match.ext[delayKeyNode] as Dictionary<Node, float>;
                
                if (pernodedelay.ContainsKey(node))
                    return pernodedelay[node];
            }
            return -1f;
        }

        /// <summary>
        /// The first call for a match creates the per-node dictionary; later calls update or add
        /// single nodes.
        /// </summary>
        public static void SetStartDelay(this Match match, Node node, float delay) {
            if (match.ext.ContainsKey(delayKeyNode)) {
                var pernodedelay = match.ext[delayKeyNode] as Dictionary<Node, float>;
                if (pernodedelay.ContainsKey(node))
                    pernodedelay[node] = delay;
                else
                    pernodedelay.Add(node, delay);
            } else {
                var pernodedelay = new Dictionary<Node, float>();
                pernodedelay.Add(node, delay);
                match.ext.Add(delayKeyNode, pernodedelay);
            }
        }

        public static Match GetNextMatch(this Gem gem) {
            return gem.ext.ContainsKey(nextMatchKey) ? gem.ext[nextMatchKey] as Match : null;
        }

        public static void SetNextMatch(this Gem gem, Match nextMatch) {
            if (gem.ext.ContainsKey(nextMatchKey))
                gem.ext[nextMatchKey] = nextMatch;
            else
                gem.ext.Add(nextMatchKey, nextMatch);
        }
        
        /// <summary>
        /// The list is created on first use, and adding the same node twice stores it twice.
        /// </summary>
        public static void AddTransmitionLockedNode(this Match match, Node node)
        {
            const string key = "transmissionLockedNodes";
            if (!match.ext.ContainsKey(key))
                match.ext.Add(key, new List<Node>());

            var nodes = match.ext[key] as List<Node>;
            nodes.Add(node);
        }

        /// <summary>
        /// Returns null rather than an empty list when no node was ever added.
        /// </summary>
        public static List<Node> GetTransmitionLockedNodes(this Match match)
        {
            const string key = "transmissionLockedNodes";
            if (!match.ext.ContainsKey(key))
                return null;

            return match.ext[key] as List<Node>;
        }
    }
}
