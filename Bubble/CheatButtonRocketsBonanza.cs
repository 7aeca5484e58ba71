/*
 * OnClick applies the rockets bonanza buff with argument 300 (5 × 60).
 */
using UnityEngine;

using Bubble;

public class CheatButtonRocketsBonanza : MonoBehaviour
{
	void OnClick()
	{
		ApplicationManager.instance.buffRocketsBonanza.Apply(5 * 60);
	}
}
