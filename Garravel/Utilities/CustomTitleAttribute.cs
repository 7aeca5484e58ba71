/*
 * Holds an optional title and tooltip for a serialized field; the attribute is kept only where
 * UNITY_EDITOR is defined.
 */
using System.Diagnostics;
using UnityEngine;

namespace Garravel
{
	[Conditional("UNITY_EDITOR")]
	public class CustomTitleAttribute : PropertyAttribute
	{
		public readonly string title;
		public readonly string tooltip;

		public CustomTitleAttribute(string customTitle = null, string customTooltip = null)
		{
			title = customTitle;
			tooltip = customTooltip;
		}
	}
}
