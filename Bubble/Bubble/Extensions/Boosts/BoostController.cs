/*
 * Base class for boosters. Subclasses supply ApplyBoost, CanPerform, the name and the gem or
 * obstacle requirements. Perform checks that a use is available, runs ApplyBoost, pushes the
 * touched nodes to the board history and, when the boost reports it was consumed, lowers the owned
 * and gifted counts. Perform reads scalar, scalarGifted and board, which OnExit sets to null, so
 * it must not run after OnExit.
 */
using UnityEngine;
using System.Collections.Generic;
using ObscuredTypes = CodeStage.AntiCheat.ObscuredTypes;
using Bubble.Extensions.Fish;
using Bubble.Extensions.Lollon;

namespace Bubble.Extensions.Boosts
{
    public abstract class BoostController : BubbleObjectBase, IExtension
    {
        public const string applyBoostEvent = "boostHasBeenApplied";

        /// <summary>
        /// boostUsed counts every consumed use, tutorial uses included, while giftedBoostUsed
        /// counts only uses that also lowered the gifted count; subclasses read them through the
        /// two getters below.
        /// </summary>
        private int boostUsed;
        private int giftedBoostUsed;

        protected iBoard board;

        public Scalar scalar { get; protected set; }
        public Scalar scalarGifted { get; protected set; }
        public BoosterData data { get; protected set; }

        /// <summary>
        /// Grants one free use: Perform clears it after the first consumed use, and the constructor
        /// resets it to false, so it has to be set after construction.
        /// </summary>
        public ObscuredTypes.ObscuredBool tutorialBoostLevel = false;

        public abstract bool requireGem { get; }
        public abstract bool requireGemOrObstacle { get; }

        public event System.Action onBoosterUsed;

        public BoostController(Scalar scalar, Scalar scalarGifted, BoosterData data, iBoard board)
        {
            this.scalar = scalar;
            this.scalarGifted = scalarGifted;
            this.board = board;
            this.data = data;
            tutorialBoostLevel = false;
        }

        protected int GetBoostUsed()
        {
            return boostUsed;
        }

        protected int GetBoostGiftedUsed()
        {
            return giftedBoostUsed;
        }

        public virtual bool Perform(List<Node> nodes)
        {
            // A tutorial level allows the boost even with no owned items; when consumed, it uses
            // the tutorial flag instead of an owned item.
            if (tutorialBoostLevel || scalar.GetValue() > 0)
            {
                bool consumed;
                // A false result leaves the counts and history untouched; a true result with
                // consumed false logs history but spends nothing.
                if (ApplyBoost(nodes, out consumed))
                {
                    // Builds a history entry such as "BOOST:name[a,b]"; null nodes are skipped.
                    string message = "BOOST:" + BoosterName + "[";
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        Node node = nodes[i];
                        if (node != null)
                        {
                            message += node.ToString();
                            if (i + 1 < nodes.Count)
                            {
                                message += ",";
                            }
                        }
                    }
                    message += "]";
                    board.history.Push(message);
                    if (consumed)
                    {
                        // The gifted count is read before the owned count is lowered. Gifted items
                        // are part of the owned count, so both go down together.
                        int value = scalarGifted.GetValue();
                        if (tutorialBoostLevel)
                        {
                            tutorialBoostLevel = false;
                        }
                        else if (scalar.GetValue() > 0)
                        {
                            // For example, 3 owned and 1 gifted become 2 owned and 0 gifted, and
                            // both usage counters go up by one.
                            scalar.SetValue(scalar.GetValue() - 1);
                            if (value > 0)
                            {
                                scalarGifted.SetValue(value - 1);
                                giftedBoostUsed++;
                            }
                        }
                        boostUsed++;
                    }
                    return true;
                }
                return false;
            }
            return false;
        }

        protected abstract bool ApplyBoost(List<Node> nodes, out bool consumed);

        public abstract bool CanPerform(List<Node> nodes);

        public virtual void OnEnter()
        {

        }

        /// <summary>
        /// Clears the listeners and references so this controller keeps nothing alive after the
        /// level.
        /// </summary>
        public virtual void OnExit()
        {
            onBoosterUsed = null;
            scalar = null;
            scalarGifted = null;
            board = null;
        }

        /// <summary>
        /// Perform never raises onBoosterUsed; subclasses call this when listeners should be told.
        /// </summary>
        protected void NotifyUsed()
        {
            if (onBoosterUsed != null)
            {
                onBoosterUsed();
            }
        }

        public abstract string BoosterName { get; }
    }

    public static class BoostSwapExtensions
    {
        public static bool GetBoostSwapEnabled(this Gem gem)
        {
            // A gem with no "boostSwap" entry reads as false; a stored value is cast to bool, so
            // the entry has to hold a bool.
            return gem.ext.ContainsKey("boostSwap") ? (bool)gem.ext["boostSwap"] : false;
        }

        public static bool GetBoostPinEnabled(this Gem gem)
        {
            return gem.ext.ContainsKey("boostPin") ? (bool)gem.ext["boostPin"] : false;
        }
    }
}
