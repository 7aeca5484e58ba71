/*
 * Holds three prefab references, each marked NotEmptyReference, on a component that also runs in
 * edit mode.
 */
using UnityEngine;
using Garravel;


[ExecuteInEditMode]
public class LevelSpotsEditor : MonoBehaviour {
	[NotEmptyReference()]
	public GameObject completedLevelPrefab;
	[NotEmptyReference()]
	public GameObject lockedLevelPrefab;
	[NotEmptyReference()]
	public GameObject facepilePrefab;
}
