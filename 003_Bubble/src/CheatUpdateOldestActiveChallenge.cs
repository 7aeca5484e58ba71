using UnityEngine;

using Bubble;
using Bubble2014;

/// <summary>
/// Cheat button; removed on Start like every CheatButton here.
/// </summary>
public class CheatUpdateOldestActiveChallenge : CheatButton
{
}
