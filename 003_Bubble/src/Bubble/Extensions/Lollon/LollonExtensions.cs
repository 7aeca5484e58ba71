using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using MathUtils;
using Pop;
using UnityEngine;
using Log = MathUtils.Log;
using LogColor = MathUtils.LogColor;

namespace Bubble.Extensions.Lollon
{
    public static class LollonExtensions
    {
        /// <summary>
        /// Compares against the literal "lollon", the same value as GemDestroyMode.gemTypeLolloon.
        /// </summary>
        public static bool IsLollon(this Gem gem)
        {
            return gem != null && gem.type == "lollon";
        }
    }
}
