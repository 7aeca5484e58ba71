/*
 * Invalidates each listed widget every frame, including its children where includeChildren is set.
 * Null entries and entries without a widget are skipped.
 */
using System;
using UnityEngine;

public class UIAnimationHelper : MonoBehaviour
{
	[Serializable]
	public class WidgetInfo
	{
		public UIWidget widget;
		public bool includeChildren;
	}

	public WidgetInfo[] widgetsToRefresh;

	private void Update()
	{
		if ( widgetsToRefresh != null )
		{
			for ( int i = 0, lim = widgetsToRefresh.Length; i < lim; i++ )
			{
				WidgetInfo info = widgetsToRefresh[i];

				if ( info != null && info.widget != null )
				{
					info.widget.Invalidate( info.includeChildren );
				}
			}
		}
	}
}
