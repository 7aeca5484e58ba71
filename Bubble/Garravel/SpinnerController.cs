/*
 * Builds the spinner's prize table and draws weighted prizes from it. The constructor first fills
 * packs with one PackData per id in requiredPacks: it uses game-data packs tagged "spinner" where
 * they exist and builds hard-currency fallbacks for the rest. It then parses the pipe-separated
 * SpinnerProbabilities string into a weight list that lines up with requiredPacks by index. These
 * two steps must run in this order, because the parser reads no more entries than packs holds.
 * GetRandomPack and GetPackById both return the pack and its position in requiredPacks.
 * GetBuffMultiplier maps a buff id to its amount in game data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Garravel
{
    public class SpinnerController
    {
        readonly DataLibrary dataLibrary;
        /// <summary>
        /// Keyed by pack id. After construction it holds an entry for each required id, because the
        /// fallback switch covers all seven.
        /// </summary>
        readonly Dictionary<string, PackData> packs = new Dictionary<string, PackData>();
        /// <summary>
        /// After parsing it holds exactly one weight per requiredPacks entry, in the same order,
        /// normally summing to 1.
        /// </summary>
        readonly List<float> probabilities = new List<float>();

        const string spinner_buff_diamonds = "spinner_buff_diamonds";
        const string spinner_buff_gastank = "spinner_buff_gastank";
        const string spinner_buff_lives = "spinner_buff_lives";
        const string spinner_buff_infLives = "spinner_buff_infLives";
        const string spinner_buff_shopSale = "spinner_buff_shopSale";
        const string spinner_buff_rocketBonanza = "spinner_buff_rocketBonanza";
        const string spinner_buff_jackpot = "spinner_buff_jackpot";
        /// <summary>
        /// Static, so it is shared by every instance. Its order defines the indices returned to
        /// callers and the position each configured probability applies to.
        /// </summary>
        public static List<string> requiredPacks = new List<string> {
            spinner_buff_diamonds,
            spinner_buff_gastank,
            spinner_buff_lives,
            spinner_buff_infLives,
            spinner_buff_shopSale,
            spinner_buff_rocketBonanza,
            spinner_buff_jackpot,
        };

        public SpinnerController(DataLibrary dataLibrary)
        {
            this.dataLibrary = dataLibrary;
            InitializeShopItems();
            ParseProbabilities();
        }

        /// <summary>
        /// Null or empty yields 0. Spinner ids map to game-data amounts, with infinite lives and
        /// jackpot fixed at 1. Other ids are compared against the names of the ApplicationManager
        /// buff objects, and any id that matches nothing yields 1.
        /// </summary>
        public int GetBuffMultiplier(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return 0;
            }

            var gameData = dataLibrary.gameData;
            switch (id)
            {
            case spinner_buff_diamonds:
                return gameData.DiamondBalloonMultiplierBuffAmount;
            case spinner_buff_gastank:
                return gameData.GastankBuffFillRate;
            case spinner_buff_lives:
                return gameData.LivesRefillBuffRate;
            case spinner_buff_infLives:
                return 1;
            case spinner_buff_shopSale:
                return gameData.ShopSaleBuffPercents;
            case spinner_buff_rocketBonanza:
                return gameData.RocketsBonanzaRocketsAmount;
            case spinner_buff_jackpot:
                return 1;
            default:
                var appManager = ApplicationManager.instance;
                if (id == appManager.buffDiamondBalloonMultiplier.name)
                    return gameData.DiamondBalloonMultiplierBuffAmount;
                else if (id == appManager.buffGastankFillRate.name)
                    return gameData.GastankBuffFillRate;
                else if (id == appManager.buffLivesFillRate.name)
                    return gameData.LivesRefillBuffRate;
                else if (id == appManager.buffInfiniteLifes.name)
                    return 1;
                else if (id == appManager.buffShopSale.name)
                    return gameData.ShopSaleBuffPercents;
                else if (id == appManager.buffRocketsBonanza.name)
                    return gameData.RocketsBonanzaRocketsAmount;
                else
                    return 1;
            }
        }

        /// <summary>
        /// A linear scan of requiredPacks, so index is the id's position in that list. Null, empty
        /// or unknown ids return null with index -1.
        /// </summary>
        public PackData GetPackById(string id, out int index)
        {
            index = -1;
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            for (int i = 0, size = requiredPacks.Count; i < size; ++i)
            {
                var currentPackId = requiredPacks[i];
                if (currentPackId == id)
                {
                    index = i;
                    // The dictionary lookup succeeds because construction adds a pack for every
                    // required id.
                    return packs[currentPackId];
                }
            }

            return null;
        }

        /// <summary>
        /// Draws rand in [0, 1] and returns the first index whose running sum of weights reaches
        /// it. With weights 0.5, 0.3, 0.2, 0, 0, 0, 0 and rand 0.65, the sum is 0.5 at index 0 and
        /// then 0.8, so index 1 is chosen.
        /// </summary>
        public PackData GetRandomPack(out int index)
        {
            float rand = UnityEngine.Random.Range(0.0f, 1.0f);
            float cumulativeProbability = 0;
            // If float rounding leaves the total just under rand, the loop finds no index and this
            // default of 0 is used.
            index = 0;
            for (int i = 0; i < probabilities.Count; ++i)
            {
                cumulativeProbability += probabilities[i];
                if (cumulativeProbability >= rand)
                {
                    index = i;
                    break;
                }
            }
            var packId = requiredPacks[index];
            return packs[packId];
        }

        void ParseProbabilities()
        {
            var packsCount = packs.Count;
            var configString = dataLibrary.gameData.SpinnerProbabilities;
            // RemoveEmptyEntries drops blanks, so "0.5||0.5" yields two parts and later weights
            // shift left by one position.
            var parts = configString.Split(
                new string[] { "|" },
                StringSplitOptions.RemoveEmptyEntries);
            // An empty config gives every required pack an equal weight of 1/7.
            if (parts == null || parts.Length == 0)
            {
                var probability = 1.0f / requiredPacks.Count;
                for (int i = 0; i < requiredPacks.Count; ++i)
                {
                    probabilities.Add(probability);
                }
            }
            else
            {
                // Reads at most one part per loaded pack. Extra parts are ignored, and missing
                // ones are padded with 0 below.
                for (int i = 0; (i < parts.Length) && (i < packsCount); ++i)
                {
                    try
                    {
                        // Values are read with the invariant culture, so "0.5" parses the same
                        // on every device locale.
                        probabilities.Add(Convert.ToSingle(parts[i], CultureInfo.InvariantCulture));
                    }
                    catch (Exception ex)
                    {
                        // A part that fails to parse is logged and counts as weight 0, so later
                        // parts keep their positions.
                        UnityEngine.Debug.LogException(ex);
                        probabilities.Add(0.0f);
                    }
                }

                while (probabilities.Count < requiredPacks.Count)
                {
                    probabilities.Add(0.0f);
                }

                var totalProbability = 0.0f;
                for (int i = 0; i < requiredPacks.Count; ++i)
                {
                    totalProbability += probabilities[i];
                }

                // All-zero weights, whether given or from failed parses, fall back to equal
                // weights instead of dividing by zero.
                if (totalProbability == 0.0f)
                {
                    var probability = 1.0f / requiredPacks.Count;
                    for (int i = 0; i < requiredPacks.Count; ++i)
                    {
                        probabilities[i] = probability;
                    }
                }
                else if (totalProbability != 1.0f)
                {
                    for (int i = 0; i < requiredPacks.Count; ++i)
                    {
                        probabilities[i] /= totalProbability;
                    }
                }
            }
            
        }

        void InitializeShopItems()
        {
            var data = dataLibrary.gameData;
            var allPacks = data.GetPacks();
            foreach (var p in allPacks)
            {
                // Only packs tagged "spinner" whose id is required are taken. Two such packs with
                // the same id would make Add throw.
                if (p.tags.Contains("spinner") && requiredPacks.Contains(p.packId))
                {
                    packs.Add(p.packId, p);
                }
            }

            foreach (var requiredPackId in requiredPacks)
            {
                if (!packs.ContainsKey(requiredPackId))
                {
                    // Each fallback costs 99 hard currency, or 999 for the jackpot. It carries one
                    // element per buff, with count set to PackData.SECONDS_PER_DAY, and the
                    // jackpot bundles all six buff elements.
                    PackData newPacket = null;
                    switch (requiredPackId)
                    {
                    case spinner_buff_diamonds:
                        newPacket = new PackData(
                            new Dictionary<string, object> {
                                { "packId", requiredPackId },
                                { "paymentMethod", PackData.PaymentMethod.HardCurrency },
                                { "price", 99 },
                                { "elements", new object[] {
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffDiamondsSpawnRate },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        }
                                    }
                                }
                            },
                            -1);
                        break;
                    case spinner_buff_gastank:
                        newPacket = new PackData(
                            new Dictionary<string, object> {
                                { "packId", requiredPackId },
                                { "paymentMethod", PackData.PaymentMethod.HardCurrency },
                                { "price", 99 },
                                { "elements", new object[] {
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffGastankFillRate },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        }
                                    }
                                }
                            },
                            -1);
                        break;
                    case spinner_buff_lives:
                        newPacket = new PackData(
                            new Dictionary<string, object> {
                                { "packId", requiredPackId },
                                { "paymentMethod", PackData.PaymentMethod.HardCurrency },
                                { "price", 99 },
                                { "elements", new object[] {
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffLifeFillRate },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        }
                                    }
                                }
                            },
                            -1);
                        break;
                    case spinner_buff_infLives:
                        newPacket = new PackData(
                            new Dictionary<string, object> {
                                { "packId", requiredPackId },
                                { "paymentMethod", PackData.PaymentMethod.HardCurrency },
                                { "price", 99 },
                                { "elements", new object[] {
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.InfLiveTime },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        }
                                    }
                                }
                            },
                            -1);
                        break;
                    case spinner_buff_shopSale:
                        newPacket = new PackData(
                            new Dictionary<string, object> {
                                { "packId", requiredPackId },
                                { "paymentMethod", PackData.PaymentMethod.HardCurrency },
                                { "price", 99 },
                                { "elements", new object[] {
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffShopSale },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        }
                                    }
                                }
                            },
                            -1);
                        break;
                    case spinner_buff_rocketBonanza:
                        newPacket = new PackData(
                            new Dictionary<string, object> {
                                { "packId", requiredPackId },
                                { "paymentMethod", PackData.PaymentMethod.HardCurrency },
                                { "price", 99 },
                                { "elements", new object[] {
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffRocketsBonanza },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        }
                                    }
                                }
                            },
                            -1);
                        break;
                    case spinner_buff_jackpot:
                        newPacket = new PackData(
                            new Dictionary<string, object> {
                                { "packId", requiredPackId },
                                { "paymentMethod", PackData.PaymentMethod.HardCurrency },
                                { "price", 999 },
                                { "elements", new object[] {
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffDiamondsSpawnRate },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        },
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffGastankFillRate },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        },
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffLifeFillRate },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        },
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.InfLiveTime },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        },
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffShopSale },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        },
                                        new Dictionary<string, object> {
                                            { "type", PackElementData.Type.buffRocketsBonanza },
                                            { "count", PackData.SECONDS_PER_DAY },
                                        },
                                    }
                                }
                            },
                            -1);
                        break;
                    }
                    // Every current required id has a case, so a pack is added for each one. An id
                    // added to requiredPacks without a case here would stay missing from packs.
                    if (newPacket != null)
                    {
                        packs.Add(requiredPackId, newPacket);
                    }
                }
            }
        }
    }
}
