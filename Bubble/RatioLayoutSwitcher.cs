/*
 * Activates the layout whose x:y aspect ratio is nearest to the screen's and deactivates the one
 * it activated before. It rechecks on enable and whenever UICamera reports a screen resize.
 */
using System.Collections.Generic;
using UnityEngine;

public class RatioLayoutSwitcher : MonoBehaviour
{
	[System.Serializable]
	public class RatioConfig
	{
		public GameObject layout;
		public int x = 1;
		public int y = 1;
		public float ratio = 1;
	}

	public List<RatioConfig> ratios;

	private RatioConfig currentConfig;

	private void Awake()
	{
		foreach ( var config in ratios )
		{
			// Ratio is recomputed from x and y, overriding any value set in the inspector; 16:9
			// gives about 1.778.
			config.ratio = (float)config.x / (float)config.y;
		}

		UICamera.onScreenResize += Stretch;
	}

	private void OnDestroy()
	{
		UICamera.onScreenResize -= Stretch;
	}

	private void OnEnable()
	{
		Stretch();
	}
		
	private void Stretch()
	{
		float ratio = (float)Screen.width / (float)Screen.height;
	
		RatioConfig newConfig = GetNearestConfig( ratio );

		// When the nearest config is unchanged, its layout is turned off and straight back on.
		if ( currentConfig != null && currentConfig.layout != null )
			currentConfig.layout.SetActive( false );

		currentConfig = newConfig;

		if ( currentConfig.layout != null )
			currentConfig.layout.SetActive( true );
	}

	private RatioConfig GetNearestConfig( float ratio )
	{
		RatioConfig nearestConfig = null;

		float minDelta = 0;

		foreach ( var config in ratios )
		{
			float delta = Mathf.Abs( ratio - config.ratio );

			if ( nearestConfig == null )
			{
				nearestConfig = config;
				minDelta = delta;
			}
			else
			{
				// Strict comparison keeps the earliest config in the list on ties.
				if ( delta < minDelta )
				{
					minDelta = delta;
					nearestConfig = config;
				}
			}
		}	

		return nearestConfig;
	}
}
