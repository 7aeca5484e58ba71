/*
 * Tests whether a gem exists and has the "lollon" type.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using UnityEngine;

namespace Bubble.Extensions.Lollon
{
    public static class LollonExtensions
    {
        public static bool IsLollon(this Gem gem)
        {
            return gem != null && gem.type == "lollon";
        }
    }
}
