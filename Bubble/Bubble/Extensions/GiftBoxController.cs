/*
 * Keeps count of gift-box gems on the board. OnEnter scans every graph node, counts gems whose key
 * contains "giftbox", files their nodes by group and sends out the starting total.
 * FilterDestroyedMatches then subtracts destroyed gems flagged as gift boxes, removes their nodes
 * from the groups and raises per-step, group-cleared and all-cleared events. Both methods share
 * the count and the groups, so OnEnter must run before any filtering.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
    public class GiftBoxController : BubbleObjectBase, IDestroyFilter, IExtension
    {
        public const string destroyedEvent = "gde";
        public const string allDestroyedEvent = "agde";
        public const string groupPassed = "gdgp";
        public const string maxChangeEvent = "gdmce";

        Graph graph;

        int boxesAtStart;
        int currentAmount;

        GroupsCollection<Node> groups = new GroupsCollection<Node>();
        /// <summary>
        /// Holds the gems already counted in one FilterDestroyedMatches call, so a gem listed by
        /// two matches is counted once; it is emptied before the call ends.
        /// </summary>
        HashSet<Gem> countedGems = new HashSet<Gem>();

        public GiftBoxController(ObjectsDefinitions definitions, Graph graph)
        {
            this.graph = graph;            
        }

        public void OnEnter()
        {
            foreach(Node node in graph.nodes)
            {
                if(node != null)
                {
                    Gem gem = node.gem;
                    if(gem != null && gem.key.Contains("giftbox"))
                        OnAnyGiftboxAdd(node);
                }
            }

            Evt<int>.Dispatch(maxChangeEvent, boxesAtStart);
        }
        public void OnExit() { }

        void OnAnyGiftboxAdd(Node node)
        {
            boxesAtStart++;
            currentAmount++;

            groups.Add(node.group, node);
        }

        public void FilterDestroyedMatches(HashSet<Match> destroyed)
        {
            int amount = 0;

            foreach(Match m in destroyed)
            {
                foreach(Gem g in m.destroyedGems)
                {
                    if(g != null)
                    {
                        if(g.destroyed && g.GetIsGiftBox() && !countedGems.Contains(g))
                        {
                            amount++;
                            countedGems.Add(g);

                            groups.Remove(g.parent.group, g.parent);
                        }
                    }
                }
            }
            countedGems.Clear();

            currentAmount -= amount;

            if(amount > 0)
            {
                Evt<int>.Dispatch(destroyedEvent, amount);

                // Only the first empty group found is cleared and announced in each call, even if
                // several groups emptied at once.
                int empty = groups.FindEmpty();
                if(empty >= 0)
                {
                    groups.Clear(empty);
                    Evt.Dispatch(groupPassed);
                }
            }

            if (currentAmount <= 0)
                Evt.Dispatch(allDestroyedEvent);
        }
    }
}
