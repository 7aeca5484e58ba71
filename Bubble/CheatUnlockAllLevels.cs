/*
 * CheatButton subclass holding allStars and customAmount settings; removed when Start runs.
 */
using UnityEngine;

using Bubble;

public class CheatUnlockAllLevels : CheatButton
{
	public bool allStars;
	public int customAmount;
}
