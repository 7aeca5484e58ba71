/*
 * Keeps one child object under this transform, built from the prefab that the list returns for the
 * current key, and offsets the depth of each UIWidget inside it by this component's depth. A key
 * change rebuilds the child and then adds the full depth, while a depth change adds only the
 * difference.
 */
using System.Collections.Generic;
using UnityEngine;
using Garravel;

public class GameObjectSwitch : MonoBehaviour
{
	public GameObjectList list;
	
	[SerializeField] private Transform _child;
	[SerializeField] private int _depth;
	[SerializeField] private string _key = string.Empty;
	
	public string key 
	{ 
		get 
		{ 
			return _key; 
		} 
		set 
		{
			string oldValue = _key;
			_key = value;
			
			if (oldValue != _key)
			{
				UpdateChild();
				// The new instance starts at its prefab depths, so the whole depth is added here.
				UpdateChildDepth(_depth);
			}
		} 
	}
	
	public int depth
	{
		get 
		{
			return _depth;
		}
		set 
		{
			int oldValue = _depth;
			_depth = value;
			if (oldValue != _depth)
			{
				// For example, a depth change from 3 to 5 adds 2 to each widget, which keeps
				// widget depths relative to their prefab values.
				int depthOffset = _depth - oldValue;
				UpdateChildDepth(depthOffset);
			}
		}
	}
	
	public Transform child
	{
		get { return _child; }
	}
	
	void Start()
	{
		UpdateChild();
		UpdateChildDepth(_depth);
	}
	
	void UpdateChildDepth(int depthOffset)
	{
		if (_child != null)
		{
			List<UIWidget> widgets = _child.gameObject.FindAllGameObjectsWithComponentInChilds<UIWidget>();
			
			foreach (UIWidget iWidget in widgets)
			{
				iWidget.depth += depthOffset;
			}
		}
	}
	
	public void UpdateChild ()
	{
		// If the list is missing or empty, the current child is kept as it is.
		if (list != null && list.list != null && list.list.Count > 0)
		{
			if (_child != null)
			{
				Destroy(child.gameObject);
				_child = null;
			}
		
			// If no prefab is returned for the key, the old child is already gone and the switch
			// is left with no child.
			GameObject prefab = list.GetObject(_key);
			
			if (prefab != null)
			{
				GameObject instance = (GameObject)Instantiate(prefab);
				instance.name = prefab.name;
				instance.transform.parent = transform;
				
				// Setting the parent keeps the world position, so the prefab's local values are
				// copied again.
				instance.transform.localScale = prefab.transform.localScale;
				instance.transform.localPosition = prefab.transform.localPosition;
				instance.transform.localRotation = prefab.transform.localRotation;
				
				_child = instance.transform;		
			}
		}
	}
}
