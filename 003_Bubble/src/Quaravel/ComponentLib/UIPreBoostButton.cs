using UnityEngine;

namespace Quaravel.ComponentLib
{
	/// <summary>
	/// A booster the player may pick in the level info popup before the level starts; its toggles
	/// hold what is picked.
	/// </summary>
	public class UIPreBoostButton : MonoBehaviour
	{
		/// <summary>
		/// Drops every pick on this button.
		/// </summary>
		public void UnselectAll()
		{
			foreach (var toggle in GetComponentsInChildren<UIToggle>(true))
			{
				toggle.value = false;
			}
		}
	}
}
