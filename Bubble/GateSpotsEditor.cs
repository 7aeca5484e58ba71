/*
 * Edit-mode component holding required prefab references for completed gates, locked gates and
 * face piles.
 */
using UnityEngine;
using GameMap;
using Garravel;

[ExecuteInEditMode]
public class GateSpotsEditor : MonoBehaviour
{
	[NotEmptyReference]
	public GameObject completedGatePrefab;
	[NotEmptyReference]
	public GameObject lockedGatePrefab;
	[NotEmptyReference]
	public GameObject facepilePrefab;
}
