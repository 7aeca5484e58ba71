/*
 * OnClick applies the diamond balloon multiplier buff with argument 300 (5 × 60).
 */
using UnityEngine;

using Bubble;

public class CheatButtonDiamondBalloonMultiplier : MonoBehaviour
{
	void OnClick()
	{
		ApplicationManager.instance.buffDiamondBalloonMultiplier.Apply(5 * 60);
	}
}
