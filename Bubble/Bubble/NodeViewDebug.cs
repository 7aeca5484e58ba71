/*
 * Caches the sibling NodeView on Awake; the RequireComponent attribute ensures one exists.
 */
using UnityEngine;

namespace Bubble
{
	[RequireComponent(typeof (NodeView))]
	public class NodeViewDebug : MonoBehaviour
	{
		[System.NonSerialized]
		[HideInInspector]
		public NodeView nodeView;

		private void Awake()
		{
			nodeView = GetComponent<NodeView>();
		}
	}
}
