/*
 * Each frame writes the stage's game-mode detector and moves counter into the label as "detector.
 * moves", using their ToString. GetManager looks both up once from the stage's extensions and
 * tries again each frame until the detector is found.
 */
using UnityEngine;
using Bubble;
using Bubble.Extensions;

[RequireComponent(typeof(UILabel))]
public class TMPObjectiveHUD : MonoBehaviour
{
	public StageView stageView;

	private GameModeCompleteDetector controller;
	private MovesCounter movesCounter;
	private UILabel label;

	void Start()
	{
		label = gameObject.GetComponent<UILabel>();
		UpdateHud();
	}

	void Update()
	{
		UpdateHud();
	}

	void UpdateHud()
	{
		if (GetManager())
		{
			label.text = controller.ToString() + ". " + movesCounter.ToString();
		}
	}

	bool GetManager()
	{
		if (controller == null)
		{
			if (stageView.stage == null)
			{
				// The label is left untouched while the stage is not yet set.
				return false;
			}
			controller = stageView.stage.GetExtension<GameModeCompleteDetector>();
			movesCounter = stageView.stage.GetExtension<MovesCounter>();
			return (controller != null);
		}
		return true;
	}
}
