namespace Garravel
{
	using UnityEngine.Serialization;
	using System.Diagnostics;

#if UNITY_EDITOR
	[Conditional("UNITY_EDITOR")]
	public class CustomTooltipAttribute: CustomTitleAttribute
	{
		public CustomTooltipAttribute(string customTooltip) : base(null, customTooltip) { }
	}
#endif
}
