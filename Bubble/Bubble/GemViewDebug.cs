/*
 * Caches the sibling GemView on Awake so it can be read through this component.
 */
using System;
using UnityEngine;

namespace Bubble
{
	[RequireComponent(typeof(GemView))]
	public class GemViewDebug : MonoBehaviour
	{
		[NonSerialized]
		[HideInInspector]
		public GemView gemView;

		private void Awake()
		{
			gemView = GetComponent<GemView>();
		}
	}
}
