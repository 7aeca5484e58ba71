using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using UnityEngine;

namespace Quaravel.ComponentLib
{
	/// <summary>
	/// A booster the player may pick in the level info popup before the level starts. A tap picks it or drops it
	/// (the session flag selectedKey, e.g. "prism-selected", which the board reads and clears when it spends the
	/// booster); its toggles show the pick. A booster not unlocked yet tells its level instead
	/// ("ui.button.preboosterUnavailable"), and one the player has none of can't be picked.
	/// </summary>
	public class UIPreBoostButton : MonoBehaviour
	{
		/// <summary>
		/// The booster's name in the game data and the player's amounts ("prism", "blaster", "rocket", "moves").
		/// </summary>
		public string boosterName;

		/// <summary>
		/// The session flag of the pick ("prism-selected", "lineAndBomb-selected", "rocket-selected", "moves-selected").
		/// </summary>
		public string selectedKey;

		private void OnClick()
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			if (!GameUtils.IsBoosterUnlocked(boosterName))
			{
				BoosterData booster = dataLibrary.gameData.GetBooster(boosterName);
				Evt<int>.Dispatch("ui.button.preboosterUnavailable", booster != null ? (int)booster.requiredPassLevel : 0);
				return;
			}

			object picked;
			bool select = !(dataLibrary.sessionData.ext.TryGetValue(selectedKey, out picked) && (ObscuredBool)picked);
			Scalar amount = dataLibrary.userData.GetBoostByName(boosterName);
			if (select && (amount == null || amount.GetValue() <= 0))
				return;

			Select(select);
		}

		/// <summary>
		/// Drops every pick on this button.
		/// </summary>
		public void UnselectAll()
		{
			Select(false);
		}

		private void Select(bool select)
		{
			if (ApplicationManager.instance != null && !string.IsNullOrEmpty(selectedKey))
				ApplicationManager.instance.dataLibrary.sessionData.ext[selectedKey] = (ObscuredBool)select;
			foreach (var toggle in GetComponentsInChildren<UIToggle>(true))
			{
				toggle.value = select;
			}
		}
	}
}
