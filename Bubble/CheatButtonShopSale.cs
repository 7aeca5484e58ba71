/*
 * OnClick applies the shop sale buff with argument 60 (1 × 60).
 */
using UnityEngine;

using Bubble;

public class CheatButtonShopSale : MonoBehaviour
{
	void OnClick()
	{
		ApplicationManager.instance.buffShopSale.Apply(1 * 60);
	}
}
