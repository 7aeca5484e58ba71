/*
 * OnClick applies the gastank fill rate buff with argument 300 (5 × 60).
 */
using UnityEngine;

using Bubble;

public class CheatButtonGastankFillRateBuff : MonoBehaviour
{
	void OnClick()
	{
		ApplicationManager.instance.buffGastankFillRate.Apply(5 * 60);
	}
}
