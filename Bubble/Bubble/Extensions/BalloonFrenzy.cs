/*
 * Runs an end-of-level sequence that turns remaining moves into special gems and detonates every
 * eligible special on the board. A dispatch of startBalloonFrenzyEvent reaches OnPass, which
 * either plays the intro and waits for startBalloonFrenzyFlow or finishes at once. StartFlow then
 * sets crashMode and triggers the board loop through the callback given to SetCallback. While
 * crashMode is on, Perform converts plain gems and empty cells into specials, and FilterMatches
 * injects one-node chain-reaction matches for specials not already matched. When nothing is left
 * to convert, Finish waits for the next loopEnd event and then calls onFinish once.
 */
using UnityEngine;
using Garravel;
using System.Collections.Generic;
using Bubble.Extensions.Fish;
using Bubble.Extensions.Lollon;

namespace Bubble.Extensions
{

    /** This class stores ballonFrenzy functionality,
      it allows the board to fire all unfired specials into a match and be chain reactioned */
    public class BalloonFrenzy : BubbleObjectBase, ICustomAction, IExtension, ILoopTrigger, IMatchFilter
    {
        /// <summary>
        /// Handled by OnPass only while registered, from OnEnter until OnExit.
        /// </summary>
        public const string startBalloonFrenzyEvent = "startBalloonFrenzyEvent";
        /// <summary>
        /// Query name answered by GetUsedMoves, which reports how many converted gems have run
        /// their onConvertAction.
        /// </summary>
        public const string movesUsedQuerry = "getUsedMovesInBalloonCrash";
        /// <summary>
        /// Cap on specials per round: ExpandMatches subtracts unmatched specials and
        /// ConvertRemainingMoves subtracts amountScheduledAlready before comparing with remaining
        /// moves.
        /// </summary>
        public const int movesLimit = 20;
        /// <summary>
        /// Step between consecutive preferred orders; a match with order 3 gets a start delay of 3
        /// * 0.3 = 0.9.
        /// </summary>
        public const float preferredOrderDelay = 0.3f;

        public const string startBalloonFrenzyIntro = "startBalloonFrenzyIntro";
        public const string startBalloonFrenzyFlow = "startBalloonFrenzyFlow";

        private MovesCounter movesCounter;
        private iBoard board;
        /// <summary>
        /// True from StartFlow until Finish; FilterMatches and Perform do nothing while it is
        /// false.
        /// </summary>
        private bool crashMode = false;
        /// <summary>
        /// Set by Finish so that OnLoopFinish acts on exactly one call and then clears itself.
        /// </summary>
        private bool crashModeFinish;

        /// <summary>
        /// Supplied through SetCallback and invoked by StartFlow to start the board loop.
        /// </summary>
        private EvtDelegate triggerLoop;
        private EvtDelegate onFinish;

        /// <summary>
        /// Fraction of convertible cells used as a cap on conversions per round: 10 plain gems plus
        /// 2 empty cells give RoundToInt(12 * 0.75) = 9.
        /// </summary>
        private const float cantidatesAmountModifier = 0.75f;

        /// <summary>
        /// Incremented only by the onConvertAction delegates attached in ConvertRemainingMoves.
        /// </summary>
        private int movesUsed;
        /// <summary>
        /// Set when ExpandMatches emits a fish special; it makes the next ExpandMatches skip its
        /// early return and makes ConvertRemainingMoves hold off while specials remain.
        /// </summary>
        private bool wasFishQueue;

        /// <summary>
        /// board and movesCounter are read on every pass; onFinish is called once when the frenzy
        /// ends.
        /// </summary>
        public BalloonFrenzy(iBoard board, MovesCounter movesCounter, EvtDelegate onFinish)
        {
            this.movesCounter = movesCounter;
            this.board = board;
            this.onFinish = onFinish;
        }

        public int GetUsedMoves()
        {
            return movesUsed;
        }

        public void OnEnter()
        {
            Evt.Register(startBalloonFrenzyEvent, OnPass);
            EvtBase<QuerryDelegate<int>>.Register(movesUsedQuerry, GetUsedMoves);
        }

        /// <summary>
        /// Also removes StartFlow and the loopEnd handler, which OnPass and Finish register only in
        /// some cases, before dropping all references.
        /// </summary>
        public void OnExit()
        {
            EvtBase<QuerryDelegate<int>>.Unregister(movesUsedQuerry, GetUsedMoves);

            Evt.Unregister(startBalloonFrenzyEvent, OnPass);
            Evt.Unregister(startBalloonFrenzyFlow, StartFlow);
            EvtBase<EvtDelegate<Board.LoopEndState>>.Unregister("loopEnd", OnLoopFinish);

            movesCounter = null;
            board = null;
            triggerLoop = null;
            onFinish = null;
        }

        public void SetCallback(EvtDelegate callback)
        {
            triggerLoop = callback;
        }

        /// <summary>
        /// Expands only during crash mode and only for the core match search; every other call gets
        /// the set back unchanged.
        /// </summary>
        public HashSet<Match> FilterMatches(HashSet<Match> matches, bool coreFindingMatches)
        {
            if (crashMode && coreFindingMatches)
            {
                return ExpandMatches(matches);
            }

            return matches;
        }
        
        private void OnPass()
        {
            // Goes ahead when there are specials to detonate or moves to convert; otherwise the
            // frenzy ends immediately.
            if(AnySpecialExists() || movesCounter.remainingMoves > 0)
            {
                Evt.Dispatch(startBalloonFrenzyIntro);
                // Registered after the intro dispatch and removed again by StartFlow, so the flow
                // starts once per pass.
                Evt.Register(startBalloonFrenzyFlow, StartFlow);
            }
            else
            {
                // Finish sets crashModeFinish, so the direct OnLoopFinish(null) call fires
                // onFinish right away and unregisters the loopEnd handler Finish just added.
                Finish();
                OnLoopFinish(null);
            }
        }

        private void StartFlow()
        {
            // Removes itself before enabling crash mode, so a repeated startBalloonFrenzyFlow
            // dispatch is ignored until OnPass registers it again.
            Evt.Unregister(startBalloonFrenzyFlow, StartFlow);
            crashMode = true;

            if (triggerLoop != null)
            {
                triggerLoop();
            }
        }

        private HashSet<Match> ExpandMatches(HashSet<Match> matches)
        {
            // The mask holds every node already in a match, so those specials are not queued a
            // second time.
            HashSet<Node> mask = new HashSet<Node>();

            foreach (Match match in matches)
            {
                foreach (Node node in match.match)
                {
                    mask.Add(node);
                }
            }

            return ExpandMatches(matches, mask);
        }

        private HashSet<Match> currentSpecials = new HashSet<Match>();

        private HashSet<Match> ExpandMatches(HashSet<Match> matches, HashSet<Node> mask)
        {
            // UnionWith copies the elements into matches, so clearing this reused set does not
            // alter earlier results.
            currentSpecials.Clear();

            List<Node> candidates, emptyCandidates;
            var moreSpecialsChanceAvailable = GetCandidatesToConvert(out candidates, out emptyCandidates);

            var amountSpecials = AmountSpecials(mask);
            var remainingMoves = movesCounter.remainingMoves;
            // Example: 5 remaining moves, 3 unmatched specials, 10 plain and 2 empty cells give
            // min(5, 20 - 3, 9) = 5.
            var candidatesAmount = Mathf.RoundToInt((candidates.Count + emptyCandidates.Count) * cantidatesAmountModifier);
            var additionalLimit = Mathf.Min(remainingMoves, movesLimit - amountSpecials);
            additionalLimit = Mathf.Min(additionalLimit, candidatesAmount);

            //if additional special fire needed
            //just return it
            if(additionalLimit > 0 && !wasFishQueue)
            {
                // Leaves the matches alone while conversions remain, so Perform can create more
                // specials first; after a fish round this return is skipped once so the waiting
                // non-fish specials still fire.
                return matches;
            }

            // Cleared here and set again below only if a fish is queued in this pass.
            wasFishQueue = false;

            bool anyFish = false;

            // This scan only chooses which ordering scheme to use.
            foreach (Node node in EnumerateSpecials())
            {
                if (node.gem.GetIsFish())
                {
                    anyFish = true;
                    break;
                }
            }

            if (anyFish)
            {
                int orderIndexFish = 0;
                foreach (Node node in EnumerateSpecials())
                {
                    Gem gem = node.gem;
                    var isFish = gem.GetIsFish();

                    // crashQueue is created only in the fish case: fish get 1 and fire this pass,
                    // other specials get 2 and wait one more pass, so fish go first. Existing
                    // values are kept, so a running countdown is not restarted.
                    if (!gem.ext.ContainsKey("crashQueue"))
                    {
                        gem.ext.Add("crashQueue", isFish ? 1 : 2);
                    }

                    // Fish and non-fish are numbered separately from 0, so each group starts with
                    // no delay.
                    if (isFish)
                    {
                        gem.SetPreferredOrder(orderIndexFish++);
                    }
                }

                orderIndexFish = 0;
                foreach (Node node in EnumerateSpecials())
                {
                    Gem gem = node.gem;
                    var isFish = gem.GetIsFish();

                    if (!isFish)
                    {
                        gem.SetPreferredOrder(orderIndexFish++);
                    }
                }
            }
            else
            {
                // Without fish every special gets one running order in board scan order.
                int orderIndex = 0;
                foreach (Node node in EnumerateSpecials())
                {
                    Gem gem = node.gem;
                    gem.SetPreferredOrder(orderIndex++);
                }
            }

            foreach (Node node in EnumerateSpecials())
            {
                Gem current = node.gem;

                // Specials already in a match are skipped and their crashQueue is left untouched.
                if (!mask.Contains(node))
                {
                    // A missing key counts as 1, so when no fish was ever seen a special fires on
                    // its first pass; the decremented value is stored only when the key exists.
                    var crashQueue = current.ext.ContainsKey("crashQueue") ? (int)current.ext["crashQueue"] : 1;

                    crashQueue--;

                    if (current.ext.ContainsKey("crashQueue"))
                    {
                        current.ext["crashQueue"] = crashQueue;
                    }

                    if (crashQueue <= 0)
                    {
                        // Each ready special becomes its own one-node match marked as a chain
                        // reaction.
                        Match match = new Match();
                        match.source = Match.DestroySource.chainReaction;
                        match.match = new List<Node>() { node };
                        match.destroyType = Match.DestroyType.simple;

                        var preferredOrder = current.GetPreferredOrder();
                        // -1 means no order was set, and such matches get no delay.
                        if (preferredOrder >= 0) {
                            match.SetPreferredOrder(preferredOrder);
                            match.SetPreferredDelay(preferredOrderDelay);
                            match.SetStartDelay(preferredOrder * preferredOrderDelay);
                        }

                        currentSpecials.Add(match);
                        match.SetFinalCrash(true);

                        if (node.gem.GetIsFish())
                        {
                            // Remembered so the next pass skips the early return and
                            // ConvertRemainingMoves waits for these specials.
                            wasFishQueue = true;
                        }
                    }
                }
            }

            //if there are specials, union it with current matches
            if (currentSpecials.Count > 0)
            {
                matches.UnionWith(currentSpecials);
            }
            return matches;
        }

        /// <summary>
        /// Comparator for List.Sort: higher y sorts first, then lower x, so y 5 comes before y 2,
        /// and on one row x 1 comes before x 4; equal positions return 0.
        /// </summary>
        public static int SortGemsByPosition(Gem g1, Gem g2)
        {
            var currentGemPos = g1.parent.position;
            var nextGemPos = g2.parent.position;

            if (currentGemPos.y > nextGemPos.y)
            {
                return -1;
            }

            if (currentGemPos.y < nextGemPos.y)
            {
                return 1;
            }

            if (currentGemPos.x < nextGemPos.x)
            {
                return -1;
            }

            if (currentGemPos.x > nextGemPos.x)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Lazy, so each enumeration rescans board.graph.array and reflects the board at that
        /// moment; locked, spawner, portal, unbreakable, move-out-locked and Lollon cells are left
        /// out.
        /// </summary>
        private IEnumerable<Node> EnumerateSpecials()
        {
            foreach (Node node in board.graph.array)
            {
                if (
                    node != null 
                    && !node.locked 
                    && !node.spawner 
                    && !node.portal 
                    && node.gem != null
                    && node.gem.isSpecial 
                    && !node.gem.unbreakable
                    && !node.moveOutLocked
                    && !node.gem.IsLollon()
                )
                {
                    yield return node;
                }
            }
        }
        
        private bool AnySpecialExists()
        {
            // Stops at the first eligible special instead of counting the whole board.
            return EnumerateSpecials().GetEnumerator().MoveNext();
        }

        /// <summary>
        /// A null mask counts every enumerated special.
        /// </summary>
        private int AmountSpecials(HashSet<Node> mask = null)
        {
            var amount = 0;

            foreach (Node node in EnumerateSpecials())
            {
                if (mask == null || !mask.Contains(node))
                {
                    amount++;
                }
            }

            return amount;
        }

        /// <summary>
        /// Fills two lists from one scan: cells with no gem, and cells with a plain breakable gem,
        /// both limited to unlocked, non-spawner, non-portal cells free to move in and out. Returns
        /// true when the board has any unlocked spawner.
        /// </summary>
        private bool GetCandidatesToConvert(out List<Node> candidates, out List<Node> emptyCandidates)
        {
            candidates = new List<Node>();
            emptyCandidates = new List<Node>();

            bool moreSpecialsChanceAvailable = false;

            foreach (Node node in board.graph.array)
            {
                //convert empty spawns as blocks to special jewels
                if (node != null && !node.spawner && !node.portal && !node.locked && !node.moveInLocked && !node.moveOutLocked)
                {
                    //if spawn is empty, convert it
                    if (node.gem == null)
                    {
                        emptyCandidates.Add(node);
                    }
                    //converts non-special gems
                    else if(!node.gem.isSpecial && !node.gem.unbreakable)
                    {
                        candidates.Add(node);
                    }
                }

                // Tested separately from the filter above, so spawners are counted here even
                // though they are never candidates.
                if(node != null && node.spawner && !node.locked)
                {
                    moreSpecialsChanceAvailable = true;
                }
            }

            return moreSpecialsChanceAvailable;
        }

        private List<Gem> converted = new List<Gem>();

        /// <summary>
        /// Called by Perform on each crash-mode pass. It fills converted with gems switched to
        /// special variants and gives them preferred orders; when nothing can be converted or no
        /// moves remain, it calls Finish if canFinish.
        /// </summary>
        private void ConvertRemainingMoves(int amountScheduledAlready = 0, bool canFinish = true)
        {
            converted.Clear();

            //crash code
            if (movesCounter.remainingMoves > 0)
            {
                // While fish-queued specials are still on the board, no conversion happens and
                // Finish is not called; converted stays empty, so Perform returns false.
                if (wasFishQueue && AmountSpecials() > 0)
                {
                    return;
                }

                List<Node> candidates, emptyCandidates;
                var moreSpecialsChanceAvailable = GetCandidatesToConvert(out candidates, out emptyCandidates);

                //shuffling candidates to convert
                for (int shuffleIter = 0; shuffleIter < 2; shuffleIter++)
                {
                    // Two passes of random pairwise swaps with the board's random source, one swap
                    // per element per pass.
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        var firstIndex = board.graph.random.randomRange(0, candidates.Count);
                        var secondIndex = board.graph.random.randomRange(0, candidates.Count);
                        var temp = candidates[firstIndex];
                        var secondTemp = candidates[secondIndex];
                        candidates[firstIndex] = secondTemp;
                        candidates[secondIndex] = temp;
                    }

                    for (int f = 0; f < emptyCandidates.Count; f++)
                    {
                        var firstIndex = board.graph.random.randomRange(0, emptyCandidates.Count);
                        var secondIndex = board.graph.random.randomRange(0, emptyCandidates.Count);
                        var temp = emptyCandidates[firstIndex];
                        var secondTemp = emptyCandidates[secondIndex];
                        emptyCandidates[firstIndex] = secondTemp;
                        emptyCandidates[secondIndex] = temp;
                    }
                }

                //apply slightly bigger amount of things
                //because there is cases when some spot can't fire at all
                //for ex it's locked or has weird key
                var candidatesAmount = Mathf.RoundToInt((candidates.Count + emptyCandidates.Count) * cantidatesAmountModifier);
                //check remaining moves against remaining special cap
                var additionalLimit = Mathf.Min(movesCounter.remainingMoves, movesLimit - amountScheduledAlready);
                additionalLimit = Mathf.Min(additionalLimit, candidatesAmount);

                // The fish variant is offered only when an unlocked spawner exists.
                var variants = (moreSpecialsChanceAvailable ? new string[] { "_fish", "_line", "_bomb" } : new string[] { "_line", "_bomb" });

                // An iteration whose variant has no definition is still spent, so fewer gems than
                // the limit may be converted.
                for (int i = 0; i < additionalLimit; i++)
                {
                    //trying to convert non-specials
                    if (candidates.Count > 0)
                    {
                        // Plain gems are used up before any empty cell is filled.
                        Node candidateNode = candidates.PopFirst();
                        Gem currentGem = candidateNode.gem;
                        var key = currentGem.key;
                        var toCreate = board.graph.objectsDefs.GetDef<Gem>(key + RandomString(variants));

                        //if we have successfully converted gem
                        //else ignore this
                        if (toCreate != null)
                        {
                            // Switches the gem in place; "spawn" false marks it as converted from
                            // an existing gem rather than placed in an empty cell.
                            currentGem.SwitchTo(toCreate);
                            converted.Add(currentGem);
                            currentGem.ext.Add("spawn", false);
                            // Stored, not run here; when run it adds one to movesCounter.moves and
                            // one to movesUsed.
                            currentGem.ext.Add("onConvertAction", new EvtDelegate(() =>
                            {
                                movesCounter.moves++;
                                movesUsed++;
                            }));
                        }
                    }
                    else if (emptyCandidates.Count > 0)
                    {
                        Node freeSpot = emptyCandidates.PopFirst();
                        var baseGems = board.graph.objectsDefs.baseGems;
                        // An empty cell gets a random base gem key plus a random variant suffix.
                        Gem gem = baseGems[board.graph.random.randomRange(0, baseGems.Count)];
                        gem = board.graph.objectsDefs.GetDef<Gem>(gem.key + RandomString(variants));

                        if (gem != null)
                        {
                            freeSpot.ReFill(gem);
                            // While move-out locked, the cell is skipped by both
                            // GetCandidatesToConvert and EnumerateSpecials.
                            freeSpot.LockMoveOut();
                            Gem currentGem = freeSpot.gem;
                            converted.Add(currentGem);
                            currentGem.ext.Add("spawn", true);
                            currentGem.ext.Add("onConvertAction", new EvtDelegate(() =>
                            {
                                movesCounter.moves++;
                                movesUsed++;
                            }));
                        }
                    }
                }

                //convert into View actions and specials
                if (converted.Count > 0)
                {
                    var prioritizeFish = false;
                    // Sorts top rows first and left to right within a row before numbering.
                    converted.Sort(SortGemsByPosition);
                    
                    for (int i = 0; i < converted.Count; i++)
                    {
                        if (converted[i].GetIsFish())
                        {
                            prioritizeFish = true;
                            break;
                        }
                    }

                    // Same split numbering as ExpandMatches: fish and non-fish each count from 0.
                    if (prioritizeFish)
                    {
                        int preferedOrderIndexFish = 0;
                        for (int i = 0; i < converted.Count; i++)
                        {
                            var isFish = converted[i].GetIsFish();
                            if (isFish)
                            {
                                converted[i].SetPreferredOrder(preferedOrderIndexFish++);
                            }
                        }

                        preferedOrderIndexFish = 0;
                        for (int i = 0; i < converted.Count; i++)
                        {
                            var isFish = converted[i].GetIsFish();
                            if (!isFish)
                            {
                                converted[i].SetPreferredOrder(preferedOrderIndexFish++);
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < converted.Count; i++)
                        {
                            converted[i].SetPreferredOrder(i);
                        }
                    }
                }
                else if (canFinish)
                {
                    // Nothing was converted, so the frenzy ends.
                    Finish();
                }
            }
            else if(canFinish)
            {
                // No moves remain to convert.
                Finish();
            }
        }

        /// <summary>
        /// Picks one of the given suffixes with the board's random source.
        /// </summary>
        private string RandomString(params string[] strings)
        {
            return strings[board.graph.random.randomRange(0, strings.Length)];
        }

        /// <summary>
        /// Returns true with a FrenzyConvert result when gems were converted on this pass, false
        /// otherwise or outside crash mode.
        /// </summary>
        public bool Perform(Result result)
        {
            if (crashMode)
            {
                //special code to perform additional specials creation
                //if no matches found
                ConvertRemainingMoves();

                if (converted.Count > 0)
                {
                    // Passes a copy because converted is cleared next and reused.
                    result.Add(new Result.FrenzyConvert(new List<Gem>(converted)));
                    converted.Clear();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Leaves crash mode and waits for the next loopEnd event before reporting completion.
        /// </summary>
        private void Finish()
        {
            crashMode = false;
            crashModeFinish = true;
            EvtBase<EvtDelegate<Board.LoopEndState>>.Register("loopEnd", OnLoopFinish);
        }

        /// <summary>
        /// Reached from loopEnd or directly from OnPass with null; acts only if Finish ran since
        /// the last call.
        /// </summary>
        private void OnLoopFinish(Board.LoopEndState state)
        {
            if (crashModeFinish)
            {
                crashModeFinish = false;
                EvtBase<EvtDelegate<Board.LoopEndState>>.Unregister("loopEnd", OnLoopFinish);
                if (onFinish != null)
                {
                    if (state != null)
                    {
                        // Marks the loop-end state as consumed when one is passed in.
                        state.consumed = true;
                    }
                    onFinish();
                }
            }
        }
    }

    public static class BalloonFrenzyExtensions
    {
        /// <summary>
        /// Stores the order in ext under "balloonFrenzyOrder", overwriting any previous value.
        /// </summary>
        public static void SetPreferredOrder(this Gem jewel, int value)
        {
            if (!jewel.ext.ContainsKey("balloonFrenzyOrder"))
            {
                jewel.ext.Add("balloonFrenzyOrder", value);
            }
            else
            {
                jewel.ext["balloonFrenzyOrder"] = value;
            }
        }

        /// <summary>
        /// Returns -1 when no order was set; ExpandMatches applies delays only for values of 0 and
        /// above.
        /// </summary>
        public static int GetPreferredOrder(this Gem jewel)
        {
            return jewel.ext.ContainsKey("balloonFrenzyOrder") ? (int)jewel.ext["balloonFrenzyOrder"] : -1;
        }

        /// <summary>
        /// Stores the flag in ext under "finalCrash", overwriting any previous value.
        /// </summary>
        public static void SetFinalCrash(this Match match, bool value)
        {
            if(!match.ext.ContainsKey("finalCrash"))
            {
                match.ext.Add("finalCrash", value);
            }
            else
            {
                match.ext["finalCrash"] = value;
            }
        }
    }
}
