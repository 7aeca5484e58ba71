/*
 * Bare CheatButton subclass; the inherited Start destroys its game object.
 */
using UnityEngine;

using Bubble;
using Garravel;

public class CheatResetMoves : CheatButton
{
}
