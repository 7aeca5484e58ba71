/*
 * Carries a resetAll flag and is otherwise a plain CheatButton, destroyed at Start.
 */
using UnityEngine;

using Bubble;
using Garravel;

public class CheatLifeReset : CheatButton
{
	public bool resetAll;
}
