/*
 * OnClick applies the lives fill rate buff with argument 30.
 */
using UnityEngine;

using Bubble;

public class CheatButtonLivesRefillRate : MonoBehaviour
{
	void OnClick()
	{
		ApplicationManager.instance.buffLivesFillRate.Apply(30);
	}
}
