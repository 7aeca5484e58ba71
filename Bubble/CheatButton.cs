/*
 * Abstract base for cheat buttons. Unity keeps a UIButton on the same object, and subclasses get
 * empty virtual Awake and OnDestroy hooks. Start removes the whole object.
 */
using UnityEngine;

using Garravel;

[RequireComponent(typeof(UIButton))]
public abstract class CheatButton : MonoBehaviour
{
	// --------------------------------------------------------------------------------------------------------------------

	protected virtual void Awake()
	{
	}
	
	// --------------------------------------------------------------------------------------------------------------------

	protected virtual void OnDestroy()
	{
	}
	
	// --------------------------------------------------------------------------------------------------------------------

	protected virtual void Start()
	{
		// Removes the game object, children included, when Start runs, unless a subclass overrides
		// Start.
		Destroy(gameObject);
	}
}
