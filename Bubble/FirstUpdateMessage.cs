/*
 * On its first Update, sends FirstUpdate to the GameObject's components, then removes itself so
 * that this runs only once.
 */
using UnityEngine;


public class FirstUpdateMessage : MonoBehaviour
{
	void Update()
	{
		gameObject.SendMessage("FirstUpdate", SendMessageOptions.DontRequireReceiver);
		UnityEngine.Object.Destroy(this);
	}
}
