/*
 * Picks, once at load, the resolution description for the running platform that best fits the
 * device, then switches Unity's quality level to the one whose name equals that description's
 * prefix. Awake finds the set whose platform matches GeneralPlatformUtils.GetActivePlatform, sorts
 * its descriptions in place, and walks them keeping a best candidate among those the device's
 * texture size and memory allow. It then looks the chosen prefix up in QualitySettings.names. A
 * missing set or empty descriptions are logged and the component disables itself; an unmatched
 * prefix leaves the quality level unchanged.
 */
using System;
using UnityEngine;

namespace Garravel
{
	public class QualityManager : MonoBehaviour
	{
		public MatchStrategy matchStrategy;

		public ResolutionDescriptionSet[] setList;
	
		private void Awake( )
		{
			GeneralPlatform platform = GeneralPlatformUtils.GetActivePlatform();

			// 1)ищем список для текущей платформы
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
			// Target heights are compared with the shorter screen side, so orientation does not
			// change the result.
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

					// ClosestTargetHeight takes the nearest height on either side; any other
					// strategy prefers a height at or above the screen side, nearest first. With
					// an 800 px side and heights 480, 768 and 1080, the first gives 768 and the
					// other gives 1080.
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

			string quality_level_name = min_res_des.prefix;

			// 3) выбор уровня качества для текущего разрешения
			int level = -1;

			for ( int i = 0, lim = QualitySettings.names.Length; i < lim; i++ )
			{
				string level_name = QualitySettings.names[i];
				if ( string.Equals( level_name, quality_level_name, StringComparison.Ordinal ) )
				{
					level = i;
					break;
				}
			}

			// 4) установка уровня качества
			if ( level >= 0 )
				QualitySettings.SetQualityLevel( level );

			enabled = false;
		}
	}
}
