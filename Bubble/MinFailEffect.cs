/*
 * Places seven copies of animPrefab under this object at random points inside the box spanned by
 * the left/right and bottom/top transforms. While enabled, it listens for startEvent and, one
 * second after each one, dispatches onStopEvent.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;

public class MinFailEffect : MonoBehaviour
{
	public const string startEvent = "startMineFaileEffect";
	public const string onStopEvent = "stopMineFaileEffect";

	private const int amount = 7;
	private const float timeSpan = 0.2f;
	
	public Transform top;
	public Transform bottom;
	public Transform left;
	public Transform right;

	public GameObject animPrefab;
	
	public SoundType soundEffect;

	List<GameObject> animations = new List<GameObject>();
	void Awake()
	{
		animPrefab.SetActive(false);
		for(int i = 0; i <  amount; ++i)
		{
			GameObject go = animPrefab.InstantiateWithParent(gameObject);
			animations.Add(go);
			RandomizePosition(go);
		}
	}

	void OnEnable()
	{
		// Registering here and unregistering in OnDisable keeps the listener attached only while
		// the component is enabled.
		Evt.Register(startEvent, StartEffect);
	}

	void OnDisable()
	{
		Evt.Unregister(startEvent, StartEffect);
	}

	void StartEffect()
	{
		Delayed.Call(1f, OnStopEffect, null);
	}

	void OnStopEffect()
	{
		Evt.Dispatch(onStopEvent);
	}

	void RandomizePosition(GameObject go)
	{
		// x and y come from the world positions of the edge transforms, and z is set to 0.
		go.transform.position = new Vector3(Random.Range(left.position.x, right.position.x), Random.Range(bottom.position.y, top.position.y), 0);
	}
}
