using UnityEngine;

using Garravel;
using QuaravelConnect;

/// <summary>
/// Cheat button; removed on Start like every CheatButton here.
/// </summary>
public class CheatClearGifts : CheatButton
{
}
