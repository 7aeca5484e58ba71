/*
 * Destroys the game object it sits on, with its children, in Awake.
 */
using UnityEngine;

public class DevelopmentGameObject : MonoBehaviour
{
	void Awake()
	{
		Destroy(gameObject);
	}
}
