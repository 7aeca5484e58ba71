/*
 * Removes only this component, not its game object, when Start runs.
 */
using UnityEngine;

public class CheatMenuUnlocker : MonoBehaviour
{
	// --------------------------------------------------------------------------------------------------------------------

	protected void Start()
	{
		Destroy(this);
	}
}
