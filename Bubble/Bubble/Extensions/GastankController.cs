/*
 * Fills a gas-tank meter from destroyed gems and, on request, builds a swap-source match from a
 * centre node and its orthogonal neighbours. FilterDestroyedMatches adds each destroyed gem to
 * toAdd. Each later "gvde" event spends one of those counts and adds fillRate units to scalar.
 * GetAffectedBalloons fills the shared affectedBalloons list, and Perform turns that list into a
 * match for the callback given to SetCallback, so the query must run before Perform. scalarTmp
 * holds a tutorial top-up, which the tutorialBoostLevel setter computes and overflowing fills use
 * up. Filling, the query and Perform all do nothing while the booster is locked, unless the
 * tutorial boost is on.
 */
using System.Collections.Generic;
using UnityEngine;

using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;

namespace Bubble.Extensions
{
	public class GastankController : BubbleObjectBase, IDestroyFilter, IExtension, ISwapProvider
	{
		public const int tutorialThreshold = 6;
		public const string performEvent = "performAffectedBalloons";
		public const string affectedBalloonsQuerry = "gastankAffectedBalloons";

		public const string tutorialLevelQuerry = "gastanktutorialLevel";

		/// <summary>
		/// A reused buffer that is cleared on every query. Perform copies it into a new list before
		/// building the match.
		/// </summary>
		public readonly List<Node> affectedBalloons = new List<Node>(5);

		private Scalar scalar;
		private Scalar scalarTmp;
		private ObscuredInt toAdd = 0;
		private EvtDelegate<Match> swapCallback;

		private bool isLocked;
		private BuffInterval fillRateBuff;
		private DataLibrary dataLibrary;
		public GastankController(Scalar scalar, Scalar scalarTmp, BuffInterval fillRateBuff, DataLibrary dataLibrary)
        {
			this.scalar = scalar;
			this.scalarTmp = scalarTmp;
			this.fillRateBuff = fillRateBuff;
			this.dataLibrary = dataLibrary;
			// Registered in the constructor rather than in OnEnter, so the tutorial query already
			// answers before OnEnter. OnExit unregisters it.
			EvtBase<QuerryDelegate<bool>>.Register(tutorialLevelQuerry, GetTutorial);
        }

		private ObscuredBool _tutorialBoostLevel = new ObscuredBool();
		public ObscuredBool tutorialBoostLevel
        {
            get
            {
				return _tutorialBoostLevel;
            }
            set
            {
				// Only a switch from off to on computes a top-up; any other assignment clears it.
				// Example: capacity 20 and tank at 5. Since 20 - 5 = 15 > 6, scalarTmp becomes
				// max(1, 20 - 6 - 5) = 9, so scalar plus scalarTmp is 14, six below capacity.
				if (!_tutorialBoostLevel && value)
                {
                    int cap = dataLibrary.gameData.GasTankCapacity;
                    if (cap - scalar.GetValue() > tutorialThreshold)
                    {
                        scalarTmp.SetValue(Mathf.Max(1, cap - tutorialThreshold - scalar.GetValue()));
                    }
                    else
                    {
						scalarTmp.SetValue(0);
					}

				}
                else
                {
					scalarTmp.SetValue(0);
                }
				_tutorialBoostLevel = value;
            }
        }

		public int fillRate
        {
            get
            {
				// While the fill-rate buff is active, each spent count adds GastankBuffFillRate
				// units instead of one.
				if (fillRateBuff.isActive)
                {
					return dataLibrary.gameData.GastankBuffFillRate;
                }
				return 1;
            }
        }

		public void FilterDestroyedMatches(HashSet<Match> destroyed)
		{
			// Gems are counted only when the booster is unlocked or the tutorial boost is on. Null
			// matches and null gems are skipped.
			if (!isLocked || tutorialBoostLevel)
			{
				foreach (Match match in destroyed)
				{
					if (match != null)
					{
						foreach (Gem gem in match.destroyedGems)
						{
							if (gem != null)
							{
								toAdd++;
							}
						}
					}
				}
			}
		}

		public void SetCallback(EvtDelegate<Node, Node, bool> callback) { }
		public void SetCallback(EvtDelegate<Match> callback)
		{
			swapCallback = callback;
		}

		public void OnEnter()
		{
			BoosterData gastankData = dataLibrary.gameData.GetBooster("gastank");
			if (gastankData != null)
			{
				int unlockedLevel = dataLibrary.userData.unlockedLevel.GetValue();

				int requiredPassLevel = gastankData.requiredPassLevel;
				// Locked while the unlocked level minus one is below the required pass level.
				// Example: unlocked 5 and required 4 gives 4 < 4, which is false, so the booster
				// is unlocked.
				isLocked = unlockedLevel - 1 < requiredPassLevel;
			}
			else
			{
				// A missing config keeps the booster locked for the whole session.
				Debug.LogError("Missing gastank config.");
				isLocked = true;
			}
			EvtBase<QuerryDelegate<List<Node>, Node>>.Register(affectedBalloonsQuerry, GetAffectedBalloons);
			EvtBase<EvtDelegate>.Register(GastankController.performEvent, Perform);
			EvtBase<EvtDelegate<Gem>>.Register("gvde", OnGemViewDestroy);
		}

		public void OnExit()
		{
			EvtBase<QuerryDelegate<List<Node>, Node>>.Unregister(affectedBalloonsQuerry, GetAffectedBalloons);
			EvtBase<QuerryDelegate<bool>>.Unregister(tutorialLevelQuerry, GetTutorial);
			EvtBase<EvtDelegate>.Unregister(GastankController.performEvent, Perform);
			EvtBase<EvtDelegate<Gem>>.Unregister("gvde", OnGemViewDestroy);
			scalarTmp.SetValue(0);
		}

		private bool GetTutorial()
        {
			return tutorialBoostLevel;
		}

		private void OnGemViewDestroy(Gem gem)
		{
			// Each gem-view event spends at most one counted gem, so filling keeps pace with view
			// destruction, not with FilterDestroyedMatches.
			if (toAdd > 0)
			{
				toAdd--;
				for (int i = 0, count = fillRate; i < count; i++)
				{
					int cap = dataLibrary.gameData.GasTankCapacity;
					// When the next unit would push scalar plus scalarTmp over capacity, one unit
					// of the tutorial top-up is removed first. While scalarTmp is positive, the
					// sum stays the same as scalar grows. Scalar gets the unit in both branches.
					if (scalar.GetValue() + scalarTmp.GetValue() + 1 > cap)
					{
						if (scalarTmp.GetValue() > 0)
                        {
							scalarTmp.Substract(1);
                        }
						scalar.Add(1);
                    }
                    else
                    {
						scalar.Add(1);
					}
				}
			}
		}

		private List<Node> GetAffectedBalloons(Node center)
		{
			affectedBalloons.Clear();
			// Returns null, not an empty list, when the booster is locked or the centre cannot be
			// hit. The buffer is already cleared by then.
			if (isLocked && !tutorialBoostLevel)
			{
				return null;
			}
			if (center.gem == null ||
				 center.locked ||
				 center.moveOutLocked ||
				 center.touchLocked ||
				 !center.gem.canMatch ||
				 center.gem.unbreakable)
			{
				return null;
			}
			affectedBalloons.Add(center);
			Vector2i[] directions = center.directions;
			for (int i = 0, count = directions.Length; i < count; i++)
			{
				Vector2i direction = directions[i];
				// Only directions with a Manhattan length of 1 are used, so diagonals (length 2)
				// are skipped. neighbours is indexed in step with directions.
				if (Mathf.RoundToInt(Mathf.Abs(direction.x) + Mathf.Abs(direction.y)) == 1)
				{
					Node neighbour = center.neighbours[i];
					if (neighbour.gem != null &&
						!neighbour.locked &&
						!neighbour.moveOutLocked &&
						!neighbour.touchLocked &&
						neighbour.gem.canMatch &&
						!neighbour.gem.unbreakable)
					{
						affectedBalloons.Add(center.neighbours[i]);
					}
				}
			}
			return affectedBalloons;
		}

		private void Perform()
		{
			if (isLocked && !tutorialBoostLevel)
			{
				return;
			}
			Match match = new Match();
			match.source = Match.DestroySource.swapMatch;
			match.match = new List<Node>(affectedBalloons);
			match.group = match.match;
			// Reads affectedBalloons[0] directly, so a successful GetAffectedBalloons must come
			// before this. With a single node, both swap ends are the centre.
			match.swap2 = affectedBalloons[0];
			match.swap1 = affectedBalloons.Count == 1 ? match.swap2 : affectedBalloons[1];
			match.ext["affectScreenShake"] = true;
			match.spawnCenter = affectedBalloons[0];
			// The tank and the top-up are emptied only when the match holds nodes.
			if (match.match.Count > 0)
			{
				scalar.SetValue(0);
				scalarTmp.SetValue(0);
			}
			swapCallback.Invoke(match);
			// Usage is counted on every call that passes the lock check.
			dataLibrary.sessionData.currentCompletedLevelResult.usedGastank += 1;
		}

	}
}
