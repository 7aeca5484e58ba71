using UnityEngine;

using Garravel;
using QuaravelConnect;

/// <summary>
/// Unsafe cheat; removed on Start, so it never appears at runtime.
/// </summary>
public class CheaetAddGiftsFromFriends : UnsafeCheatButton
{
}
