using System.Collections.Generic;

/// <summary>
/// Constants of the game play: the tutorial steps a level can show, and which booster each
/// booster tutorial teaches.
/// </summary>
public static class GameplayConstants
{
	/// <summary>
	/// A level names its step by the member's name (the level's "tutorialStep").
	/// </summary>
	public enum TutorialStep
	{
		Empty,
		BoosterPin,
		BoosterShuffle,
		BoosterChangeOfHeart,
		BoosterGastank,
	}

	/// <summary>
	/// The booster (its name in the game data) each booster tutorial is about.
	/// </summary>
	public static readonly Dictionary<TutorialStep, string> boostersTutorials = new Dictionary<TutorialStep, string>
	{
		{ TutorialStep.BoosterPin, "pin" },
		{ TutorialStep.BoosterShuffle, "shuffle" },
		{ TutorialStep.BoosterChangeOfHeart, "changeOfHeart" },
		{ TutorialStep.BoosterGastank, "gastank" },
	};
}
