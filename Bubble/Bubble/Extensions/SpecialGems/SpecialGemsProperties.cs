/*
 * Stores special-gem flags (line destroyer with its direction, bomb, prism) in each gem's ext
 * dictionary through extension methods, and uses them to offer special swaps. SpecialSwapChecker
 * answers a swap of two nodes with a single swapSpecial match covering both when the pair
 * qualifies. It returns null for forced swaps, rejected pairs and whole-board searches.
 */
using System.Collections.Generic;
using Garravel;
using Bubble.Extensions.Mine;

namespace Bubble.Extensions.SpecialGems
{
    using SpecialGems;

    public static class SpecialProperties
    {
        public static void SetIsLineDestroyer(this Gem gem, bool value)
        {
            gem.ext.SetVal("lineDestroyer", value);
        }

        public static bool GetIsLineDestroyer(this Gem gem)
        {
            return gem.ext.GetVal<bool>("lineDestroyer");
        }

        public static void SetLineDirection(this Gem gem, Match.DestroyType destroyType)
        {
            gem.ext.SetVal("lineDirection", destroyType);
        }

        /// <summary>
        /// Unlike GetLineDirection, a null gem or a missing key returns lineH.
        /// </summary>
        public static Match.DestroyType TryGetLineDirection(this Gem gem)
        {
            if (gem != null && gem.ext.ContainsKey("lineDirection"))
            {
                return gem.ext.GetVal<Match.DestroyType>("lineDirection");
            }
            return Match.DestroyType.lineH;
        }

        public static Match.DestroyType GetLineDirection(this Gem gem)
        {
            return gem.ext.GetVal<Match.DestroyType>("lineDirection");
        }


        public static void SetIsBomb(this Gem gem, bool value)
        {
            gem.ext.SetVal("bomb", value);
        }

        public static bool GetIsBomb(this Gem gem)
        {
            return gem.ext.GetVal<bool>("bomb");
        }

        public static void SetIsPrism(this Gem gem, bool value)
        {
            gem.ext.SetVal("prism", value);
        }

        public static bool GetIsPrism(this Gem gem)
        {
            return gem.ext.GetVal<bool>("prism");
        }
    }

    public static class SpecialGemsSwapProperties
    {
        /// <summary>
        /// A missing key reads as false; a present value is cast to bool.
        /// </summary>
        public static bool SpecialSwap(this Gem gem)
        {
            return gem.ext.ContainsKey("specialSwap") ? (bool)gem.ext["specialSwap"] : false;
        }
    }


    public class SpecialSwapChecker : BubbleObjectBase, IExtension, IMatchProvider
    {
        public void OnEnter()
        { }

        public void OnExit()
        { }

        public List<Match> FindMatchesOnSwap(Node node1, Node node2, ref bool swapAvailable, bool force)
        {
            // swapAvailable reports whether the nodes can match through their edge, or true when
            // forced, yet a forced swap still yields no match here.
            swapAvailable = force || node1.CanMatchThroughEdge(node2);

            if (!force)
            {
                if (swapAvailable && SwapIsAvailable(node1, node2))
                {
                    // The single match uses the two nodes as both its match and its group, and
                    // records them as the swap pair.
                    var match = new Match();
                    match.source = Match.DestroySource.swapSpecial;
                    match.match = new List<Node>() { node1, node2 };
                    match.group = match.match;
                    match.swap1 = node1;
                    match.swap2 = node2;

                    return new List<Match>() { match };
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts two specialSwap gems, a prism with a breakable base gem or one that swaps as a
        /// base gem, or a prism with a breakable mine, in either order; an empty node always
        /// rejects.
        /// </summary>
        private bool SwapIsAvailable(Node node1, Node node2)
        {
            var gem1 = node1.gem;
            var gem2 = node2.gem;

            if (gem1 == null || gem2 == null)
            {
                return false;
            }

            if (gem1.SpecialSwap() && gem2.SpecialSwap())
                return true;

            var prism1 = gem1.GetIsPrism();
            if (prism1 && !gem2.unbreakable)
            {
                if (gem2.baseGem || gem2.swapAsBaseGem)
                {
                    return true;
                }
            }

            var prism2 = gem2.GetIsPrism();
            if (prism2 && !gem1.unbreakable)
            {
                if (gem1.baseGem || gem1.swapAsBaseGem)
                {
                    return true;
                }
            }

            if (prism1 && !gem2.unbreakable && gem2.GetIsMine())
                return true;

            if (prism2 && !gem1.unbreakable && gem1.GetIsMine())
                return true;

            return false;
        }

        /// <summary>
        /// Always returns null, so this provider adds nothing to whole-board match scans.
        /// </summary>
        public List<Match> FindAllMatches(IEnumerable<Node> nodes)
        {
            return null;
        }
    }

}
