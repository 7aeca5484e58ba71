/*
 * On a flash, deactivates each listed object that still exists, then empties the list, so a second
 * call does nothing.
 */
using UnityEngine;
using System.Collections.Generic;

public class OnDestroyFlash : MonoBehaviour
{
	public List<GameObject> gameObjectsToDisable = new List<GameObject> ();

	public void OnFlash()
	{
		if (this.gameObjectsToDisable != null)
		{
			foreach (GameObject go in this.gameObjectsToDisable)
			{
				if (go) go.SetActive (false);
			}

			this.gameObjectsToDisable.Clear ();
		}
	}
}
