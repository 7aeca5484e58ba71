/*
 * CheatButton subclass with a serialized movesToAdd field; it is destroyed at Start like its base.
 */
using UnityEngine;


public class CheatAddMoves : CheatButton
{
	public int movesToAdd;
}
