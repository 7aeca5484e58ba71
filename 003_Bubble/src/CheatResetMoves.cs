using UnityEngine;

using Bubble;
using Garravel;
using Garravel.GiftController;

/// <summary>
/// Cheat button; removed on Start like every CheatButton here.
/// </summary>
public class CheatResetMoves : CheatButton
{
}
