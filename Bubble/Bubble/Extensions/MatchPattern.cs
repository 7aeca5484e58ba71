/*
 * Turns destroyed matches into score and, separately, reshuffles the board when no moves remain.
 * ScoreCounter receives each batch of destroyed matches through FilterDestroyedMatches. It scores
 * each match by its destroy source, using a combo coefficient C that swap and user-interaction
 * matches reset to 1 and refill matches raise, then adds obstacle, mine and lollon points.
 * Per-node points are recorded through ScoreCounterProperties, and Perform ends a combo loop once
 * C exceeds 2. Shuffler registers its handlers in OnEnter and removes them in OnExit; when a
 * moves-detected event reports no moves, it fills empty nodes and shuffles eligible gems until no
 * match is ready but a move exists, then either dispatches the shuffle event or calls the
 * out-of-matches callback.
 */
using System.Collections.Generic;
using System.Linq;
using Garravel;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;
using Bubble.Extensions.Mine;
using Bubble.Extensions.Lollon;
using Bubble.Extensions.Obstacles;
using Bubble.Extensions.Fish;
using Bubble.Extensions.UberGem;
using System;

namespace Bubble.Extensions
{
  using SpecialGems;

  /// <summary>
  /// Keeps the running score and the combo coefficient across calls; mines scored during match
  /// scoring are remembered in countedMines so the obstacle pass does not award them again until
  /// OnLoopEnd clears the set.
  /// </summary>
  public class ScoreCounter : BubbleObjectBase, ICustomAction, IDestroyFilter, IExtension
  {
    /// <summary>
    /// Each FilterDestroyedMatches call resets combosAvailable to this.
    /// </summary>
    const int combosPerRefill = 1;

    /// <summary>
    /// Raised with the new total rather than the delta, and only when a set increases the score.
    /// </summary>
    public event System.Action<int> onScoreAdd;
    public ObscuredInt score
    {
      get
      {
        return _score;
      }
      set
      {
        var delta = value - _score;

        // The delta is taken before _score changes: going from 40 to 55 raises onScoreAdd(55),
        // while going from 55 to 55 or lower raises nothing.
        var dispatch = delta > 0 && onScoreAdd != null;
        _score = value;

        if (dispatch)
          onScoreAdd(value);
      }
    }
    /// <summary>
    /// Combo coefficient that multiplies base balloon points in CountMatch; set to 1 by swap and
    /// user-interaction matches, incremented by refill matches, read by Perform and reset to 0 in
    /// OnLoopEnd.
    /// </summary>
    public ObscuredInt C
    {
      get;
      private set;
    }

    /// <summary>
    /// Limits how many refill matches per FilterDestroyedMatches call may raise C.
    /// </summary>
    ObscuredInt combosAvailable = 0;

    ObscuredInt _score;

    private ScoreData scoreData;

    HashSet<Gem> countedMines = new HashSet<Gem>();
    
    /// <summary>
    /// Base points for an ordinary balloon, also used as the per-gem bonus for prism clears; falls
    /// back to 1 when scoreData is null.
    /// </summary>
    private int B
    {
      get
      {
        return scoreData != null ? (int)scoreData.balloon : 1;
      }
    }

    public ScoreCounter(ScoreData scoreData)
    {
      this.scoreData = scoreData;
      // A null ScoreData is replaced by one built from an empty dictionary, so reads without a
      // null check, such as scoreData.anyObstacle and scoreData.fish, have an object to use.
      if (this.scoreData == null)
            {
                this.scoreData = new ScoreData(new Dictionary<object, object>());
      }
    }

    /// <summary>
    /// Scores one batch of destroyed matches: it refills the combo allowance, scores either the
    /// whole prism-plus-prism swap or each match by its source, and always finishes with obstacle
    /// scoring over the full batch.
    /// </summary>
    public void FilterDestroyedMatches(HashSet<Match> destroyed)
    {
      combosAvailable = combosPerRefill;

      var prismPlusPrism = ContainsPrismPlusPrism(destroyed);
      // When any match in the batch swaps two prisms, only that match is scored, through T, which
      // adds every destroyed gem and all its follow-up matches recursively; the other matches in
      // the batch get no per-source points.
      if (prismPlusPrism == null)
      {
        foreach (var match in destroyed)
        {
          // Sources not listed in the switch add no points in this pass.
          switch (match.source)
          {
            case Match.DestroySource.swapMatch:
              CountSwapMatch(match);
              break;
            case Match.DestroySource.swapSpecial:
              CountSwapSpecial(match);
              break;
            case Match.DestroySource.refillMatch:
              CountRefillMatch(match);
              break;
            case Match.DestroySource.chainReaction:
              CountChainedDestroyGroup(match);
              break;
            case Match.DestroySource.otherUserInteraction:
              CountOtherUserInteraction(match);
              break;
          }
        }
      }
      else
      {
        var sum = T(prismPlusPrism);
        score += sum;
      }

      CountObstacles(destroyed);
    }

    /// <summary>
    /// Adds frenzy points for each gem of every FrenzyConvert action in the result; when C is above
    /// 2 it first closes the combo loop, and the return value reports whether it did.
    /// </summary>
    public bool Perform(Result result)
    {
      EvtDelegate postPerform = () =>
       {

         foreach (var action in result.list)
         {
           var frenzyConvert = action as Result.FrenzyConvert;
           if (frenzyConvert != null)
           {
             foreach (var gem in frenzyConvert.gems)
             {
               // D2 yields frenzy-mode points only for counted special gems, so plain balloons,
               // mines and lollons add 0 here.
               var points = D2(gem);
               score += points;

               ScoreCounterProperties.SetIndividualBalloonFrenzyScore(gem, points);
             }
           }
         }

       };

      // The finish event carries C before the reset, so C = 3 dispatches 3; frenzy points do not
      // depend on C and are added in both branches.
      if (C > 2)
      {
        OnLoopEnd();
        postPerform();
        return true;
      }
      else
      {
        postPerform();
        return false;
      }
    }

    public static string onFinishEvent = "scoreCounterFinishLoop";

    public void OnEnter()
    {
    }

    public void OnExit()
    {
    }

    /// <summary>
    /// Ends a combo loop: reports the final C, resets it to 0, and forgets which mines match
    /// scoring already counted.
    /// </summary>
    void OnLoopEnd()
    {
      Evt<int>.Dispatch(onFinishEvent, C);
      C = 0;

      countedMines.Clear();
    }

    private void CountSwapMatch(Match match)
    {
      C = 1; // init chain reaction combo coefficient    
      ScoreCounterProperties.SetCombo(match, C);

      DebugLogMatch(match);

      CountMatch(match);
    }

    private void CountOtherUserInteraction(Match match)
    {
      C = 1;
      ScoreCounterProperties.SetCombo(match, C);

      DebugLogMatch(match);

      object tmp = null;
      // A match whose "cannon" ext value is true scores every destroyed gem and all follow-up
      // matches through T, with no combo factor; any other match takes the normal balloon and
      // special scoring.
      if (match.ext.TryGetValue("cannon", out tmp) && (tmp != null) && (bool)tmp)
      {
        var points = T(match);
        score += points;
      }
      else
      {
        CountMatch(match);
      }
    }

    /// <summary>
    /// Returns the first swapSpecial match whose first two destroyed gems are both prisms, or null;
    /// indexing [0] and [1] requires each swapSpecial match to hold at least two destroyed gems.
    /// </summary>
    private Match ContainsPrismPlusPrism(HashSet<Match> destroyed)
    {
      foreach (var match in destroyed)
      {
        if (match.source == Match.DestroySource.swapSpecial)
        {
          if (match.destroyedGems[0].GetIsPrism() && match.destroyedGems[1].GetIsPrism())
          {
            return match;
          }
        }
      }
      return null;
    }

    private void CountSwapSpecial(Match match)
    {
      C = 1; // init chain reaction combo coefficient  
      ScoreCounterProperties.SetCombo(match, C);

      DebugLogMatch(match);

      var first = match.destroyedGems[0];
      var second = match.destroyedGems[1];
      var prism1 = first.GetIsPrism();
      var prism2 = second.GetIsPrism();

      // A two-prism swap is scored as a whole in FilterDestroyedMatches, so nothing is added here.
      if (prism1 && prism2)
      {
        // do not count.
      }
      else if (prism1 || prism2)
      {
        // pairGem is the non-prism partner of the prism.
        var pairGem = prism1 ? second : first;
        // A counted special partner (not a mine or lollon) earns only the special points of the
        // destroyed gems, with no per-gem bonus.
        if (IsGemSpecialCounted(pairGem))
        {
          var points = S(match);
          score += points;

          ScoreCounterProperties.AddScore(match, null, points);
        }
        else
        {
          // Example: the destroyed gems are the prism (worth P) and a plain partner, B = 10, and
          // the first next match has 4 non-counted gems; then prismPoints = P + 10, M = 4 and
          // points = P + 10 + 4 × 10 = P + 50, with P + 10 recorded on this match and 10 on each
          // of those 4 nodes.
          var nextMatch = match.nextMatches.Count > 0 ? match.nextMatches[0] : null;

          var indexedNodes = new List<Node>();
          var prismPoints = S(match) + B;
          var points = prismPoints + M(match, ref indexedNodes) * B;

          score += points;

          ScoreCounterProperties.AddScore(match, null, prismPoints);
          if (nextMatch != null)
          {
            foreach (var indexedNode in indexedNodes)
            {
              ScoreCounterProperties.AddScore(nextMatch, indexedNode, B);
            }
          }

          // collect mines
          foreach (var gem in match.destroyedGems)
          {
            // Marking keeps CountObstacles from awarding the same mine again before OnLoopEnd
            // clears the set; mines of a loose match stay unmarked.
            if (gem.GetIsMine() && !match.GetMatchLoose())
            {
              countedMines.Add(gem);
            }
          }

        }
      }
      else
      {
        // Neither gem is a prism, so only the counted special gems of the match add their own
        // points.
        var points = S(match);
        score += points;
        ScoreCounterProperties.AddScore(match, null, points);
      }
    }

    private void CountRefillMatch(Match match)
    {
      // Only the first refill match in each batch raises C, since combosPerRefill is 1: a swap
      // sets C = 1, the next batch's first refill match makes it 2, a later batch's makes it 3,
      // and Perform then closes the loop.
      if (combosAvailable > 0)
      {
        combosAvailable--;
        C++;
      }

      ScoreCounterProperties.SetCombo(match, C);

      DebugLogMatch(match);

      CountMatch(match);
    }

    /// <summary>
    /// Scores a chain-reaction match: special points for its counted gems, extra balloon points
    /// when a prism from a chain or user-interaction match set it off, fish points, and finally the
    /// per-node special points gathered by D.
    /// </summary>
    private void CountChainedDestroyGroup(Match match)
    {
      DebugLogMatch(match);

      var indexedNodes = new Dictionary<Node, int>();
      var points = D(match, ref indexedNodes);
      score += points;

      // A prism source adds B for each non-counted gem in its source match's first follow-up
      // match; sourceMatch is read without a null check, so any match with a sourceGem must also
      // carry a sourceMatch.
      if (match.sourceGem != null)
      {
        if (match.sourceGem.GetIsPrism())
        {
          if (match.sourceMatch.source == Match.DestroySource.chainReaction || match.sourceMatch.source == Match.DestroySource.otherUserInteraction)
          {
            var indexedNodes2 = new List<Node>();
            points = M(match.sourceMatch, ref indexedNodes2) * B;
            score += points;

            foreach (var node in indexedNodes2)
            {
              ScoreCounterProperties.AddScore(match, node, B);
            }
          }
        }
      }

            if (match.GetIsFish())
            {
                // A triple fish adds scoreData.fish once for each matched node; any other fish
                // match adds it once, attributed to the first matched node.
                if (match.destroyType == Match.DestroyType.tripleFish)
                {
                    var nodes = match.match;
                    foreach (Node node in nodes)
                    {
                        var points1 = scoreData.fish;
                        score += points1;

                        ScoreCounterProperties.AddScore(match, node, points1);
                    }
                }
                else
                {
                    var points2 = scoreData.fish;
                    score += points2;

                    var node = match.match[0];

                    ScoreCounterProperties.AddScore(match, node, points2);
                }
            }

        // The per-node special points computed by D are attached only after the prism and fish
        // awards.
        foreach (var item in indexedNodes)
      {
        ScoreCounterProperties.AddScore(match, item.Key, item.Value);
      }
    }

    /// <summary>
    /// Balloon points grow with length and combo as B × min(3, n) × max(1, n − 2) × C: with B = 10
    /// and C = 2, a 3-match gives 60, a 4-match 120 and a 5-match 180. Counted special gems add S
    /// on top.
    /// </summary>
    private void CountMatch(Match match)
    {
      var count = AmountDestroyedBalloons(match);
      var points1 = B * Mathf.Min(3, count) * Mathf.Max(1, count - 2) * C;
      var points2 = S(match);
      var partialPoints = points1 + points2;
      // A match with no balloons and no counted specials, or with C = 0 and no specials, scores
      // nothing and leaves its mines unmarked, so CountObstacles can still award them.
      if (partialPoints > 0)
      {
        score += partialPoints;

        ScoreCounterProperties.AddScore(match, null, partialPoints);

        // collect mines
        foreach (var gem in match.destroyedGems)
        {
          if (gem.GetIsMine() && !match.GetMatchLoose())
          {
            countedMines.Add(gem);
          }
        }
      }

    }

    /// <summary>
    /// Counts every destroyed gem that is not a lollon, including specials and mines.
    /// </summary>
    private int AmountDestroyedBalloons(Match match)
    {
      var count = 0;
      foreach (var gem in match.destroyedGems)
      {
        if (!gem.IsLollon())
          count += 1;
      }

      return count;
    }

    /// <summary>
    /// Sums PointsForGem over the destroyed gems that IsGemSpecialCounted accepts.
    /// </summary>
    private int S(Match match)
    {
      int points = 0;
      foreach (var gem in match.destroyedGems)
      {
        if (IsGemSpecialCounted(gem))
        {
          points += PointsForGem(gem);
        }
      }

      return points;
    }

    /// <summary>
    /// Refills nodes with the parents of non-counted gems destroyed in the first follow-up match
    /// and returns their number; with no follow-up the list stays empty and the result is 0.
    /// </summary>
    private int M(Match match, ref List<Node> nodes)
    {
      nodes.Clear();
      var matchNext = match;

      if (match.nextMatches.Count > 0)
      {
        matchNext = match.nextMatches[0];

        foreach (var gem in matchNext.destroyedGems)
        {
          if (!IsGemSpecialCounted(gem))
            nodes.Add(gem.parent);
        }
      }

      return nodes.Count;
    }

    /// <summary>
    /// Looks up the ScoreData value for the first matching special kind, checked in the order line,
    /// bomb, prism, mine, fish, uber; line, bomb and fish have frenzy variants. A non-special gem,
    /// or a special of none of these kinds, is worth B.
    /// </summary>
    private int PointsForGem(Gem gem, bool frenzyMode = false)
    {
      if (gem.isSpecial)
      {
        if (gem.GetIsLineDestroyer())
        {
          return scoreData != null ? (int)(frenzyMode ? scoreData.line_frenzy : scoreData.lineDestroyer) : 1;
        }
        else if (gem.GetIsBomb())
        {
          return scoreData != null ? (int)(frenzyMode ? scoreData.bomb_frenzy : scoreData.bomb) : 1;
        }
        else if (gem.GetIsPrism())
        {
          return scoreData != null ? (int)scoreData.prism : 1;
        }
        else if (gem.GetIsMine())
        {
          return scoreData != null ? (int)scoreData.mine : 1;
        }
        else if (gem.GetIsFish())
        {
          return scoreData != null ? (int)(frenzyMode ? scoreData.fish_frenzy : scoreData.fish) : 1;
        }
        else if (gem.GetIsUber())
        {
          return scoreData != null ? (int)scoreData.freeBunny : 1;
        }
      }

      return B;
    }

    /// <summary>
    /// Recursively totals PointsForGem for every destroyed gem, counted or not, across the match
    /// and all nested follow-up matches, recording each gem's points on its node.
    /// </summary>
    private int T(Match match)
    {
      int result = 0;
      foreach (var gem in match.destroyedGems)
      {
        var points = PointsForGem(gem);

        result += points;

        ScoreCounterProperties.AddScore(match, gem.parent, points);
      }

      foreach (var nextMatch in match.nextMatches)
      {
        result += T(nextMatch);
      }
      return result;
    }

    /// <summary>
    /// Maps each counted special gem's node to its points and returns their sum; Dictionary.Add
    /// throws if two counted gems share one parent node.
    /// </summary>
    private int D(Match match, ref Dictionary<Node, int> dict)
    {
      dict.Clear();

      int points = 0;

      foreach (var gem in match.destroyedGems)
      {
        if (IsGemSpecialCounted(gem))
        {
          var p = PointsForGem(gem);

          points += p;
          dict.Add(gem.parent, p);
        }
      }

      return points;
    }

    private int D2(Gem gem)
    {
      if (IsGemSpecialCounted(gem))
      {
        return PointsForGem(gem, true);
      }

      return 0;
    }

    private bool IsGemSpecialCounted(Gem gem)
    {
      // Mines and lollons are special but are scored in CountObstacles instead.
      return gem.isSpecial && !gem.GetIsMine() && !gem.IsLollon();
    }


    /// <summary>
    /// The overload clears and refills nodes for each match, so each match's per-node points are
    /// attributed to that match, while the total is added to score in one step at the end.
    /// </summary>
    void CountObstacles(HashSet<Match> destroyed)
    {
      var nodes = new Dictionary<Node, int>();
      var count = 0;
      foreach (var match in destroyed)
      {
        count += CountObstacles(match, ref nodes);

        foreach (var node in nodes)
        {
          AddScoresToNearestDestroyedNode(match, node.Key, node.Value);
        }
      }

      score += count;
    }

    void AddScoresToNearestDestroyedNode(Match match, Node obstacle, int points)
    {
      ScoreCounterProperties.AddScore(match, obstacle, points);
      if (!match.match.Contains(obstacle))
      {
        Node nearestNode = null;
        var nearestMagnitude = float.MaxValue;
        foreach (var node in match.match)
        {
          if (nearestNode == null)
          {
            nearestNode = node;
            continue;
          }

          var delta = obstacle.position - nearestNode.position;
          var mag = delta.magnitude;
          if (mag < nearestMagnitude)
          {
            nearestMagnitude = mag;
            nearestNode = node;
          }
        }

      }
    }

    /// <summary>
    /// Sums three kinds of points for one match and accumulates them per node in values: destroyed
    /// obstacles at scoreData.anyObstacle each, mines not already counted by match scoring, and
    /// destroyed lollons at their PointsForGem value.
    /// </summary>
    private int CountObstacles(Match match, ref Dictionary<Node, int> values)
    {
      values.Clear();

      int count = 0;

      foreach (var childTypePair in match.destroyedChilds)
      {
        foreach (var destroyedChild in childTypePair.Value)
        {
          var obstacle = destroyedChild.nObject as IObstacleBaseBehaviour;
          // Only obstacles whose destroyed flag is set are scored.
          if (obstacle != null && obstacle.destroyed)
          {
            var increment = scoreData.anyObstacle;

            count += increment;

            var node = destroyedChild.node;
            // Several destroyed obstacles on one node add up, so two worth 5 each give that node
            // 10.
            if (values.ContainsKey(node))
            {
              values[node] += increment;
            }
            else
            {
              values.Add(node, increment);
            }

          }
        }

      }

      // count mine points
      foreach (var gem in match.destroyedGems)
      {
        if (gem.GetIsMine())
        {
          // Skips mines that match scoring already counted in this loop, as well as every mine of
          // a loose match.
          if (!countedMines.Contains(gem) && !match.GetMatchLoose())
          {
            var increment = scoreData != null ? (int)scoreData.lollon : 1;
            count += increment;

            // score -> node
            if (values.ContainsKey(gem.parent))
            {
              values[gem.parent] += increment;
            }
            else
            {
              values.Add(gem.parent, increment);
            }
          }
        }
      }

      // count lollons
      foreach (var gem in match.destroyedGems)
      {
        // Lollons are left out of balloon counts and special scoring, so this is the only place
        // they score.
        if (gem.IsLollon() && gem.destroyed)
        {
          var increment = PointsForGem(gem);
          count += increment;

          // score -> node
          if (values.ContainsKey(gem.parent))
          {
            values[gem.parent] += increment;
          }
          else
          {
            values.Add(gem.parent, increment);
          }
        }
      }

      return count;

    }

    void DebugLogMatch(Match match)
    {
    }

  }

  /// <summary>
  /// Reshuffles the board's movable gems when no moves are detected, and counts the shuffles it
  /// dispatches for the shuffleCounterQuerry query.
  /// </summary>
  public class Shuffler : BubbleObjectBase, IExtension
  {
    public const string shuffleCounterQuerry = "shuffleCounterQuerry";
    /// <summary>
    /// Caps the outer rounds in Shuffle, the inner match-removal passes, the AvoidMatch tries and
    /// the EnsureMoves reshuffles.
    /// </summary>
    public const int loopLimit = 20;
    public const int noMovesCounterLimit = 20;
    public const string shuffleEvent = "shuffleGems";

    #region ext

    /// <summary>
    /// Thrown by Shuffle when it gives up; StartShuffle catches it and calls onOutOfMatches.
    /// </summary>
    private class NoShuffleAvailableException : Exception
    {
      public NoShuffleAvailableException()
      { }
    }

    #endregion

    iBoard board;
    GameModeCompleteDetector gameModesController;
    MovesDetector movesDetector;
    
    /// <summary>
    /// Set by OnPass and never cleared in this class, so once the stage passes no further shuffle
    /// starts.
    /// </summary>
    bool stagePassed;

    System.Action onOutOfMatches;

    int shuffleCounter;

    /// <summary>
    /// Together with uberAnimExplosion, which is set only while this is set, it suppresses
    /// shuffling on an empty move list; OnNextSubLevel clears both.
    /// </summary>
    bool groupwillPass;

    bool uberAnimExplosion;

    /// <summary>
    /// When true, shuffling takes any breakable gem except mines; when false, only breakable
    /// non-special gems.
    /// </summary>
    bool boost;
    public Shuffler(iBoard board, GameModeCompleteDetector gameModesController, MovesDetector movesDetector, System.Action onOutOfMatches)
    {
      this.onOutOfMatches = onOutOfMatches;
      this.board = board;
      this.gameModesController = gameModesController;
      this.movesDetector = movesDetector;
    }

    /// <summary>
    /// The handlers registered here match the ones OnExit removes, and the shuffle counter restarts
    /// at 0 on each entry.
    /// </summary>
    public void OnEnter()
    {
      EvtBase<EvtDelegate<List<MovesDetector.Move>>>.Register("onMovesDetect", OnMovesDetected);
      EvtBase<EvtDelegate>.Register("activateShuffleBoost", ActivateBoostShuffle);
      EvtBase<EvtDelegate>.Register("deactivateShuffleBoost", DeactivateBoostShuffle);
      gameModesController.onPass += OnPass;
      EvtBase<QuerryDelegate<int>>.Register(shuffleCounterQuerry, GetShuffleCounter);

      EvtBase<EvtDelegate>.Register("groupWillPass", OnGroupWillPass);
      EvtBase<EvtDelegate>.Register("uberAnimExplosion", OnUberAnimExplosion);
      EvtBase<EvtDelegate>.Register("nextSubLevel", OnNextSubLevel);

      shuffleCounter = 0;
    }

    public void OnExit()
    {
      EvtBase<EvtDelegate<List<MovesDetector.Move>>>.Unregister("onMovesDetect", OnMovesDetected);
      EvtBase<EvtDelegate>.Unregister("activateShuffleBoost", ActivateBoostShuffle);
      EvtBase<EvtDelegate>.Unregister("deactivateShuffleBoost", DeactivateBoostShuffle);
      gameModesController.onPass -= OnPass;
      EvtBase<QuerryDelegate<int>>.Unregister(shuffleCounterQuerry, GetShuffleCounter);

      EvtBase<EvtDelegate>.Unregister("groupWillPass", OnGroupWillPass);
      EvtBase<EvtDelegate>.Unregister("uberAnimExplosion", OnUberAnimExplosion);
      EvtBase<EvtDelegate>.Unregister("nextSubLevel", OnNextSubLevel);

      board = null;
    }

    void ActivateBoostShuffle()
    {
      boost = true;
    }

    void DeactivateBoostShuffle()
    {
      boost = false;
    }

    int GetShuffleCounter()
    {
      return shuffleCounter;
    }

    void OnGroupWillPass()
    {
      groupwillPass = true;
    }

    void OnUberAnimExplosion()
    {
      if (groupwillPass)
        uberAnimExplosion = true;
    }

    void OnNextSubLevel()
    {
      groupwillPass = false;
      uberAnimExplosion = false;
    }

    /// <summary>
    /// Collects eligible nodes and scrambles their gems, then alternates between breaking ready
    /// matches and reshuffling until no match remains and at least one move exists; after loopLimit
    /// outer rounds it throws NoShuffleAvailableException.
    /// </summary>
    private List<Node> Shuffle(bool noPredefined = false)
    {
      var nodes = new List<Node>();

      EnumerateNodesToShuffle((node) => {
        nodes.Add(node);
      }, noPredefined);

      // With no eligible nodes the empty list is returned and StartShuffle dispatches nothing.
      if (nodes.Count > 0)
      {
        ShuffleNodes(nodes);

        var loopCounter = 0;
        var shuffleRequired = false;
        var movesAvailable = false;
        // Carries the match check made after EnsureMoves into the next round, so CheckMatches is
        // not repeated at the start of the inner loop.
        HashSet<Match> matches = null;

        do
        {
          if (loopCounter >= loopLimit)
          {
            throw new NoShuffleAvailableException();
          }

          var matchLoopCounter = 0;
          // Each pass swaps one gem of every ready match with a random eligible node, then
          // rechecks, for at most loopLimit passes.
          do
          {
            if (matches == null)
            {
              matches = board.CheckMatches();
            }

            shuffleRequired = matches.Count > 0;
            foreach (var match in matches)
            {
              AvoidMatch(match, nodes, ref loopCounter);
            }

            matches = null;

            matchLoopCounter++;
          } while (shuffleRequired && matchLoopCounter < loopLimit);

          // now lets ensure that we will have also some moves to use
          movesAvailable = EnsureMoves(nodes);

          // AvoidMatch() and EnsureMoves() can make some kinds of matches.
          if (movesAvailable)
          {
            matches = board.CheckMatches();
            shuffleRequired = matches.Count > 0;
          }

          loopCounter++;
        } while (shuffleRequired || !movesAvailable);
      }

      return nodes;
    }

    /// <summary>
    /// Eligible nodes are playable (not spawner, portal, locked or move-out locked) and hold a
    /// breakable gem that is non-special, or, with boost on, anything but a mine; noPredefined also
    /// drops nodes with a predefined gem key.
    /// </summary>
    void EnumerateNodesToShuffle(System.Action<Node> action, bool noPredefined = false)
    {
      foreach (Node node in board.graph.array)
      {
        if (node != null && !node.spawner && !node.portal && !node.locked && !node.moveOutLocked)
        {
          if (!noPredefined || string.IsNullOrEmpty(node.predefinedGemKey))
          {
            if (node.gem != null && (boost ? !node.gem.GetIsMine() : !node.gem.isSpecial) && !node.gem.unbreakable)
            {
              action(node);
            }
          }
        }
      }
    }

    /// <summary>
    /// Tries random pairs until a node of the match and a different eligible node can be swapped;
    /// every failed pick uses up the shared loopCounter, which also moves Shuffle closer to giving
    /// up.
    /// </summary>
    void AvoidMatch(Match match, List<Node> nodes, ref int loopCounter)
    {
      try
      {
        while (loopCounter < loopLimit)
        {
          var index1 = board.graph.random.randomRange(0, match.match.Count);
          var index2 = board.graph.random.randomRange(0, nodes.Count);

          var node1 = match.match[index1];
          var node2 = nodes[index2];

          // A matched node outside the shuffle set, such as one holding a special or locked gem,
          // must not be moved.
          if (node1 == node2 || !nodes.Contains(node1))
          {
            loopCounter++;
            continue;
          }

          Swap(match.match[index1], nodes[index2]);

          break;
        }
      }
      catch (Exception) { }
    }

    bool ShuffleNodes(List<Node> nodes)
    {
      // Makes 3 × count random swap tries, skipping picks of the same index; 10 nodes give 30
      // tries.
      var swaps = nodes.Count * 3;

      for (int i = 0; i < swaps; ++i)
      {
        var index1 = board.graph.random.randomRange(0, nodes.Count);
        var index2 = board.graph.random.randomRange(0, nodes.Count);

        if (index1 == index2)
          continue;

        var node1 = nodes[index1];
        var node2 = nodes[index2];

        Swap(node1, node2);
      }

      return swaps > 0;
    }

    /// <summary>
    /// Reshuffles while the moves detector finds none and returns false once loopLimit reshuffles
    /// have been made.
    /// </summary>
    bool EnsureMoves(List<Node> nodes)
    {
      var loopCounter = 0;
      while (movesDetector.NoAvailableMoves())
      {
        ShuffleNodes(nodes);

        loopCounter++;
        if (loopCounter >= loopLimit)
        {
          return false;
        }
      }

      return true;
    }

    void OnPass()
    {
      stagePassed = true;
    }

    void OnMovesDetected(List<MovesDetector.Move> moves)
    {
      if (!stagePassed)
      {
        if (board.started)
        {
          // Because && binds tighter than ||, a null move list always triggers a shuffle, while an
          // empty one does so only if no uber explosion is pending for a passing group and no
          // special-gem pair can be swapped.
          if (moves == null || moves.Count == 0 && !(groupwillPass && uberAnimExplosion) && NoSpecialMoves())
           {
            StartShuffle();
          }
        }
      }
    }

    void StartShuffle()
    {
      // Empty nodes are filled first so the new gems join the shuffle; only a shuffle that moved
      // nodes increments the counter and dispatches shuffleEvent with the moved nodes and spawned
      // gems.
      var spawnedGems = SpawnInEmptyNodes();

      try
      {
        var nodes = Shuffle();

        if (nodes.Count > 0)
        {
          shuffleCounter++;
          Evt<List<Node>, List<Gem>>.Dispatch(shuffleEvent, nodes, spawnedGems);
        }
      }
      catch (NoShuffleAvailableException ex)
      {
        // After a failed shuffle the out-of-matches callback is called instead, and the spawned
        // gems stay on the board.
        if (ex != null && onOutOfMatches != null)
        {
          onOutOfMatches();
        }
      }
    }

    List<Gem> SpawnInEmptyNodes()
    {
      var nodes = new List<Node>();
      var gems = new List<Gem>();

      foreach (Node node in board.graph.array)
      {
        // Unlike the shuffle set, empty nodes must also not be move-in locked to receive a gem.
        if (node != null && !node.spawner && !node.portal && !node.locked && !node.moveOutLocked && !node.moveInLocked)
        {
          if (node.gem == null)
          {
            nodes.Add(node);
          }
        }
      }

      // Tops up the most common shufflable type to at least 3 gems so a match stays possible: if
      // that type has 1 gem and 4 nodes are empty, the first 2 get that type and the other 2 any
      // type except it.
      var highestType = string.Empty;
      var highestTypeCount = 0;
      Dictionary<string, int> types = new Dictionary<string, int>();
      EnumerateNodesToShuffle((node) => {
        var gem = node.gem;
        if (gem != null)
        {
          if (types.ContainsKey(gem.type))
          {
            types[gem.type] += 1;
          }
          else
          {
            types.Add(gem.type, 1);
          }

          if (types[gem.type] > highestTypeCount)
          {
            highestTypeCount = types[gem.type];
            highestType = gem.type;
          }
        }
      });

      if (string.IsNullOrEmpty(highestType))
      {
        // With no shufflable gems the type comes from the graph's random source, and up to 3 empty
        // nodes receive it.
        highestType = board.graph.random.gem;
      }


      var requestedHighestCount = 3 - highestTypeCount;
      foreach (var node in nodes)
      {
        if (requestedHighestCount > 0)
        {
          node.Fill(highestType);
          --requestedHighestCount;
        }
        else
        {
          node.FillExcept(highestType);
        }

        gems.Add(node.gem);
        // Each new gem is tagged with the node it was spawned in.
        node.gem.ext.Add("shuffleSpawnNode", node);
      }

      return gems;
    }

    /// <summary>
    /// Returns false as soon as a usable prism has a breakable gem across a matchable edge, or two
    /// special-destroyable gems sit across one; touch-locked nodes are excluded on both sides.
    /// </summary>
    bool NoSpecialMoves()
    {
      foreach (Node node in board.graph.array)
      {
        if (node != null && !node.spawner && !node.portal && !node.locked && !node.moveOutLocked && !node.touchLocked)
        {
          if (node.gem != null)
          {
            if (node.gem.GetIsPrism())
            {
              for (int i = 0; i < node.neighbours.Length; ++i)
              {
                var neighbour = node.neighbours[i];
                if (neighbour != null && node.matchLut[i] && !neighbour.spawner && !neighbour.portal && !neighbour.locked && !neighbour.moveOutLocked && !neighbour.touchLocked)
                {
                  if (neighbour.gem != null && !neighbour.gem.unbreakable)
                  {
                    return false;
                  }
                }
              }
            }
            else if (Gem.IsSpecialDestroyable(node.gem))
            {
              for (int i = 0; i < node.neighbours.Length; ++i)
              {
                var neighbour = node.neighbours[i];
                if (neighbour != null && node.matchLut[i] && !neighbour.spawner && !neighbour.portal && !neighbour.locked && !neighbour.moveOutLocked && !neighbour.touchLocked)
                {
                  if (Gem.IsSpecialDestroyable(neighbour.gem))
                  {
                    return false;
                  }
                }
              }
            }
          }
        }
      }

      return true;
    }


    /// <summary>
    /// Exchanges gems and repoints each gem's parent; both nodes need a gem for the parent updates.
    /// </summary>
    static void Swap(Node node1, Node node2)
    {
      Gem tmp = node1.gem;
      node1.gem = node2.gem;
      node2.gem = tmp;

      tmp.parent = node2;
      node1.gem.parent = node1;
    }
  }

}
