/*
 * Tooltip-only attribute whose uses are kept only in builds defining UNITY_EDITOR.
 */
namespace Garravel
{
	using System.Diagnostics;

	[Conditional("UNITY_EDITOR")]
	public class CustomTooltipAttribute: CustomTitleAttribute
	{
		/// <summary>
		/// Passes null as title, supplying just the tooltip.
		/// </summary>
		public CustomTooltipAttribute(string customTooltip) : base(null, customTooltip) { }
	}
}
