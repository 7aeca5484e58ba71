using UnityEngine;

using Bubble;
using Bubble2014;
using Garravel;

/// <summary>
/// Cheat button; removed on Start like every CheatButton here.
/// </summary>
public class CheatAddChallengeReward : CheatButton
{
}
