/*
 * On click, applies six ApplicationManager buffs, each with the same duration argument.
 */
using UnityEngine;

using Bubble;

public class CheatButtonAllBuffs : MonoBehaviour
{
	void OnClick()
	{
		// The duration is given in minutes and passed as timeInMinutes * 60, so each Apply
		// receives 5 × 60 = 300.
		int timeInMinutes = 5;
		
		ApplicationManager.instance.buffDiamondBalloonMultiplier.Apply(timeInMinutes * 60);
		ApplicationManager.instance.buffGastankFillRate.Apply(timeInMinutes * 60);
		ApplicationManager.instance.buffInfiniteLifes.Apply(timeInMinutes * 60);
		ApplicationManager.instance.buffLivesFillRate.Apply(timeInMinutes * 60);
		ApplicationManager.instance.buffRocketsBonanza.Apply(timeInMinutes * 60);
		ApplicationManager.instance.buffShopSale.Apply(timeInMinutes * 60);
	}
}
