/*
 * Cheat button base whose Start override also destroys the object, as CheatButton's does.
 */
using UnityEngine;

using Bubble;

public class UnsafeCheatButton : CheatButton
{
	// --------------------------------------------------------------------------------------------------------------------

	protected override void Start()
	{
		Destroy(gameObject);
	}
}
