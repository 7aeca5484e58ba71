/*
 * Chooses, once at load, the resolution description for the running platform by the same rules as
 * QualityManager. It publishes the description's prefix and fallback prefixes through static
 * properties, so other code can read them without a reference to this component. Awake finds the
 * platform's set, sorts its descriptions in place, keeps the best candidate the device's texture
 * size and memory allow, stores the results and then disables the component. Because the
 * properties are static, the last instance to run Awake decides their values.
 */
using System;
using UnityEngine;

namespace Garravel
{
	public class ResolutionDetector : MonoBehaviour
	{
        private const string SEPARATOR = "-";

		public MatchStrategy matchStrategy;

		public ResolutionDescriptionSet[] setList;
	
		private void Awake( )
		{
			GeneralPlatform platform = GeneralPlatformUtils.GetActivePlatform();

			// 1) ищем список для текущей платформы
			ResolutionDescriptionSet set = null;

		foreach ( var s in setList ) 
			{
				if ( s.platform == platform )
				{
					set = s;
					break;
				}
			}

			if ( set == null )
			{
				Debug.LogError( "Missing resolution set for current platform '" + platform + "'." );
				enabled = false;
				return;
			}

			if ( set.descriptions == null || set.descriptions.Length <= 0 )
			{
				Debug.LogError( "Missing resolution descriptions for currrent platform." );
				enabled = false;
				return;
			}

			// 2) выбор разрешения
			int texture_size = SystemInfo.maxTextureSize;
			int device_memory = SystemInfo.systemMemorySize;
			float min_screen_size = Screen.width < Screen.height ? Screen.width : Screen.height;

			// сортируем массив, что бы добраться до эталонного
			Array.Sort( set.descriptions, ResolutionDescription.CompareByTextureSizeLimitMemoryAndResolution );
			ResolutionDescription min_res_des = set.descriptions[0];

			foreach ( var res_des in set.descriptions ) 
			{
				bool is_found = false;

				if ( texture_size >= res_des.minMaxTextureSize && device_memory >= res_des.minDeviceMemory )
				{
					float delta = min_res_des.targetScreenHeight - min_screen_size;
					float res_delta = res_des.targetScreenHeight - min_screen_size;
					float abs_delta = Mathf.Abs( delta );
					float abs_res_delta = Mathf.Abs( res_delta );

					// ClosestTargetHeight switches to any strictly nearer height. Otherwise a
					// height at or above the shorter screen side beats one below it, and the
					// nearer one wins among heights on the same side.
					if ( matchStrategy == MatchStrategy.ClosestTargetHeight )
						is_found = abs_delta > abs_res_delta;
					else
					{
						if ( delta >= 0 && res_delta >= 0 || delta < 0 && res_delta < 0 )
							is_found = abs_delta > abs_res_delta;
						else
							is_found = res_delta >= 0;
					}
				
					if ( is_found ) 
						min_res_des = res_des;
				}
			}

			resolutionPrefix = min_res_des.prefix;
			// A prefix of hd is stored here as -hd.
			resolutionPrefixWithSeparator = SEPARATOR + min_res_des.prefix;
			fallbackPrefixes = min_res_des.fallbackPrefixes;
			
			// A description without fallbacks falls back to its own prefix only.
			if ( fallbackPrefixes == null )
			{
				fallbackPrefixes = new string[] { min_res_des.prefix };
			}

			enabled = false;
		}

		public static string resolutionPrefix { get; private set; }

		public static string resolutionPrefixWithSeparator { get; private set; }

		public static string[] fallbackPrefixes { get; private set; }

		/// <summary>
		/// Built from fallbackPrefixes on first read and then cached, so [a, b] becomes [-a, -b].
		/// It can only be read after Awake has set fallbackPrefixes.
		/// </summary>
		public static string[] fallbackPrefixesWithSeparator
		{
			get
			{
				if (_fallbackPrefixesWithSeparator == null)
				{
					int length = fallbackPrefixes.Length;
					_fallbackPrefixesWithSeparator = new string[length];
					for (int i = 0; i < length; ++i)
						_fallbackPrefixesWithSeparator[i] = SEPARATOR + fallbackPrefixes[i];
				}

				return _fallbackPrefixesWithSeparator;
			}
			private set
			{
				_fallbackPrefixesWithSeparator = value;
			}
		}

		static string[] _fallbackPrefixesWithSeparator;
	}	
}
