using System;
using CodeStage.AntiCheat.ObscuredTypes;
using UnityEngine;

namespace Bubble.Extensions
{
	/// <summary>
	/// Tracks player's moves amount.
	/// </summary>
	public class MovesCounter : BubbleObjectBase, IExtension, ISwapObserver
	{
		public const string incrementMoves = "incrementMovesCounter";

		// lock for token events
		public const string lockMovesEvent = "lockMovesEvent";
		public const string unlockMovesEvent = "unlockMovesEvent";

		public const string getRemainingMovesQuerry = "getRemainingMoves";
		public const string getMaxMovesQuerry = "getMaxMoves";
		public const string getExtraMovesQuerry = "getExtraMoves";

		public const string moveEvent = "m3Move";

		/// <summary>
		/// Gets the amount of extra moves.
		/// </summary>
		/// <returns>The amount of extra moves.</returns>
		public int GetExtraMoves()
		{
			return extraMoves;
		}

		/// <summary>
		/// Gets the amount of remaining moves.
		/// </summary>
		/// <returns>The amount of remaining moves.</returns>
		public int GetRemainingMoves()
		{
			return remainingMoves;
		}
		
		/// <summary>
		/// Gets the maximum amount of moves, including engagement and additional moves.
		/// </summary>
		/// <returns>The moves.</returns>
		public int GetMaxMoves()
		{
			return maxMoves;
		}
		
		private EvtDelegate onOutOfMoves;

		/// <summary>
		/// Counter, not a flag: each LockMoves must be paired with one UnlockMoves. Nested locks
		/// hold the level open until every lock is released.
		/// </summary>
		private ObscuredInt locked = 0;

		public ObscuredInt maxMoves { get; private set; }
		public ObscuredInt additionalMaxMoves { get; private set; }

		public ObscuredInt moves;

		/// <summary>
		/// Gets the remaining moves.
		/// </summary>
		/// <value>The remaining moves.</value>
		public ObscuredInt remainingMoves
		{
			get
			{
				// Moves below zero are clamped, so remaining never exceeds maxMoves. With maxMoves
				// 20 and moves 23 the result is -3, which OnLoopEnd treats as out of moves.
				return maxMoves - Mathf.Clamp(moves, 0, int.MaxValue);
			}
		}

		/// <summary>
		/// Gets the amount of extra moves.
		/// </summary>
		public ObscuredInt extraMoves { get; private set; }

		/// <summary>
		/// Used to check if the additional moves were considered (added to maxMoves).
		/// Should be reset after level ends.
		/// </summary>
		public ObscuredBool additionalMaxMovesConsidered { get; private set; }

		/// <summary>
		/// Adds the additional moves to the max moves.
		/// Use remainingMoves to get the correct amount.
		/// </summary>
		public void ConsiderAdditionalMaxMoves()
		{
			// The guard makes this idempotent, so additional moves are added to maxMoves and
			// consumed at most once per level.
			if (!additionalMaxMovesConsidered)
			{
				additionalMaxMovesConsidered = true;
				maxMoves += additionalMaxMoves;
			
				if (consumeAdditionalMoves != null)
				{
					// The callback is cleared after one invocation so the additional moves are
					// never consumed twice.
					consumeAdditionalMoves.Invoke();
					consumeAdditionalMoves = null;
				} 
			}
		}
		
		private System.Action consumeAdditionalMoves;

		public MovesCounter(LevelData levelData, EvtDelegate onOutOfMoves, out EvtDelegate<int> onAddMoves, int engagementMaxMoves = 0, int additionalMaxMoves = 0, System.Action consumeAdditionalMoves = null)
		{
			// For example, 25 level moves plus 5 engagement moves give a maxMoves of 25 + 5 = 30;
			// additional moves are only added later by ConsiderAdditionalMaxMoves.
			maxMoves = levelData.maxMoves + engagementMaxMoves;
			this.additionalMaxMoves = additionalMaxMoves;
			this.consumeAdditionalMoves = consumeAdditionalMoves;
			additionalMaxMovesConsidered = false;
			this.onOutOfMoves = onOutOfMoves;

			// Hands the caller a delegate for granting extra moves, which raises both maxMoves and
			// extraMoves.
			onAddMoves = OnAddMoves;
			
			// queries
			EvtBase<QuerryDelegate<int>>.Register(getExtraMovesQuerry, GetExtraMoves);
			EvtBase<QuerryDelegate<int>>.Register(getRemainingMovesQuerry, GetRemainingMoves);
			EvtBase<QuerryDelegate<int>>.Register(getMaxMovesQuerry, GetMaxMoves);
		}

		public void OnSwap()
		{
			// Only counts the move. The out-of-moves check waits for OnLoopEnd, so cascades from
			// the final swap still resolve.
			moves++;

			Evt<int, int>.Dispatch(moveEvent, moves, maxMoves);
			
			// moves must be handled in Board's loopEnd event
		}

		private void OnAddMoves(int addMoves)
		{
			maxMoves += addMoves;
			extraMoves += addMoves;
		}

		public void OnEnter()
		{
			Evt<Board.LoopEndState>.Register("loopEnd", OnLoopEnd);
			EvtBase<EvtDelegate>.Register(lockMovesEvent, LockMoves);
			EvtBase<EvtDelegate>.Register(unlockMovesEvent, UnlockMoves);
			EvtBase<EvtDelegate>.Register(incrementMoves, OnSwap);
		}

		public void OnExit()
		{
			EvtBase<EvtDelegate>.Unregister(lockMovesEvent, LockMoves);
			EvtBase<EvtDelegate>.Unregister(unlockMovesEvent, UnlockMoves);
			Evt<Board.LoopEndState>.Unregister("loopEnd", OnLoopEnd);
			EvtBase<EvtDelegate>.Unregister(incrementMoves, OnSwap);
			
			// queries
			EvtBase<QuerryDelegate<int>>.Unregister(getExtraMovesQuerry, GetExtraMoves);
			EvtBase<QuerryDelegate<int>>.Unregister(getRemainingMovesQuerry, GetRemainingMoves);
			EvtBase<QuerryDelegate<int>>.Unregister(getMaxMovesQuerry, GetMaxMoves);
		}

		public void LockMoves()
		{
			locked++;
		}

		public void UnlockMoves()
		{
			locked--;
		}

		/// <summary>
		/// Checks if there are any available moves.
		/// </summary>
		public void OnLoopEnd(Board.LoopEndState state)
		{
			if (state == null || !state.consumed)
			{
				if (onOutOfMoves != null)
				{
					// Zero remaining ends the level only while unlocked; a negative count ends it
					// even while locked.
					if ((remainingMoves == 0 && locked <= 0) ||  remainingMoves < 0)
					{
						// Marks the state consumed so later loopEnd handlers, and this one, do not
						// end the level twice.
						if (state != null)
							state.consumed = true;
						
						onOutOfMoves.Invoke();
					}
				}
			}
		}

		public override string ToString ()
		{
			// The display total adds session additional moves on top of maxMoves, so it can differ
			// from GetMaxMoves.
			int allMoves = maxMoves;
			if (ApplicationManager.instance != null)
				allMoves += ApplicationManager.instance.dataLibrary.sessionData.additionalMoves;
			
			return "Moves: " + moves + "/" + allMoves;
		}
	}
}
