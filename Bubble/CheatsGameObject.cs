/*
 * Destroys its own game object, and with it all its children, as soon as Awake runs.
 */
using UnityEngine;

using Garravel;

public class CheatsGameObject : MonoBehaviour
{
	// --------------------------------------------------------------------------------------------------------------------
	
	[NotEmptyReference]
	public GameObject[] elementsToActivate;
	
	// --------------------------------------------------------------------------------------------------------------------

	void Awake()
	{
		Destroy(gameObject);
	}
}
