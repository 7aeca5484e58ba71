/*
 * Describes one resolution tier: the prefix it selects, the minimum SystemInfo.maxTextureSize and
 * systemMemorySize a device needs for it, the screen height it targets and optional fallback
 * prefixes. The comparers order tiers by target height, then texture limit, then memory.
 */
using System;

namespace Garravel
{
	[Serializable]
	public class ResolutionDescription
	{
		public string prefix;
		
		public int minMaxTextureSize;

		public int minDeviceMemory;

		public int targetScreenHeight;

        public string[] fallbackPrefixes;
		
        public static int CompareByTextureSizeLimitMemoryAndResolution( ResolutionDescription a, ResolutionDescription b )
        {
            if ( a.targetScreenHeight != b.targetScreenHeight )
                return a.targetScreenHeight < b.targetScreenHeight ? -1 : 1;

            if ( a.minMaxTextureSize != b.minMaxTextureSize )
                return a.minMaxTextureSize < b.minMaxTextureSize ? -1 : 1;

            if ( a.minDeviceMemory != b.minDeviceMemory )
                return a.minDeviceMemory < b.minDeviceMemory ? -1 : 1;

            return 0;
        }
		
        /// <summary>
        /// Gives descending order on the same keys.
        /// </summary>
        public static int CompareByTextureSizeLimitMemoryAndResolutionInverted( ResolutionDescription a, ResolutionDescription b )
        {
            return -CompareByTextureSizeLimitMemoryAndResolution( a, b );
        }
	}
}
