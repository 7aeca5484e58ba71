/*
 * When scale is on, records the local scale in Awake and restores it in OnPushInstance.
 */
using UnityEngine;

public class PoolObjectCleanCodeHelper : MonoBehaviour, PoolObject.CleanCode
{
	public bool scale;
	private Vector3 org_scale;

	private void Awake()
	{
		if (scale)
			org_scale = transform.localScale;
	}

	public void OnPushInstance()
	{
		if (scale)
			transform.localScale = org_scale;
	}
}
