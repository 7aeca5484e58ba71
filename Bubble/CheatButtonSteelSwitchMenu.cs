/*
 * Flips the static CrateWorker.newSteelBehaviour flag on each click and shows its current value in
 * the label as NEW steel or OLD steel. Awake sets the label once before any click.
 */
using UnityEngine;
using Garravel;
using Bubble.Extensions.Obstacles;

public class CheatButtonSteelSwitchMenu : MonoBehaviour
{
	public UILabel label;

	void Awake()
	{
		gameObject.SafeComponent<UIButtonScale>();
		UpdateLabel();
	}

	void OnClick()
	{
		// The flag is static, so the change reaches all CrateWorker code, not just this button.
		CrateWorker.newSteelBehaviour = !CrateWorker.newSteelBehaviour;
		UpdateLabel();
	}

	void UpdateLabel()
	{
		if (CrateWorker.newSteelBehaviour) label.text = "NEW steel";
		else label.text = "OLD steel";
	}


}
