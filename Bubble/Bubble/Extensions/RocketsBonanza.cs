/*
 * Spawns rockets while a buff is active. On every swap and every destroy pass it reads the move
 * count. Every movesAmount moves it dispatches "sgor" with the "_fish" postfix rocketsAmount
 * times. lastMovesWhenRocketSpawned stops the two triggers from spawning twice for the same move
 * count.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble.Extensions
{
    public class RocketsBonanza : BubbleObjectBase, IDestroyFilter, IExtension, ISwapObserver
    {
        private const string GEM_POSTFIX = "_fish";
        private Garravel.BuffInterval buff;
        private MovesCounter movesCounter;
        private ObscuredInt movesAmount = 5;
        private ObscuredInt rocketsAmount = 1;
        private ObscuredInt lastMovesWhenRocketSpawned = -1;

        public RocketsBonanza(BuffInterval buff, GameData gameData, MovesCounter movesCounter)
        {
            this.buff = buff;
            this.movesCounter = movesCounter;
            movesAmount = gameData.RocketsBonanzaMovesAmount;
            rocketsAmount = gameData.RocketsBonanzaRocketsAmount;
        }

        public void OnEnter()
        {
        }

        public void OnExit()
        {
        }

        public void FilterDestroyedMatches(HashSet<Match> destroyed)
        {
            Update();
        }

        public void OnSwap()
        {
            Update();
        }

        private void Update()
        {
            if (buff.isActive)
            {
                int movesPerofrmed = movesCounter.moves;
                // Example: with movesAmount 5, the first check at 10 moves spawns rockets and any
                // later check still at 10 is skipped. A move count of 0 never spawns.
                if (movesPerofrmed != 0 && movesPerofrmed % movesAmount == 0 && movesPerofrmed != lastMovesWhenRocketSpawned)
                {
                    lastMovesWhenRocketSpawned = movesPerofrmed;
                    for (int i = 0; i < rocketsAmount; ++i)
                    {
                        Evt<string>.Dispatch("sgor", GEM_POSTFIX);
                    }
                }
            }
        }
    }
}
