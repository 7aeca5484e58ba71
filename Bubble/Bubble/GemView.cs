/*
 * Pooled view for a single Gem, built from up to three nested anchors, with anchor carrying the UI
 * widget. Awake records the widget's starting color and turns both destroy animations off. Reuse
 * runs when the object is pushed back into the pool. It restores transforms, alpha, color and the
 * disabled animations, and destroys the objects collected in trash. ManualReuse does the same and
 * then runs the reuseActions callbacks registered by other components. AbortIrrelevantActions
 * stops tweens on anchor2 and anchor3 and eases them home.
 */
using Garravel;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble
{
	public class GemView : MonoBehaviour, PoolObject.CleanCode
	{
		public GemDestroyAnimation animStandard;

		public GemDestroyAnimation animSpecial;

		public GameObject flexWave;

		[NonSerialized]
		[HideInInspector]
		public bool needReuseEvent;

		public Gem gem;

		public GameObject anchor;

		public GameObject anchor2;

		public GameObject anchor3;

		[NonSerialized]
		[HideInInspector]
		public GameObject prefabRef;

		public int additionalDestroyAnimations;

		[NonSerialized]
		[HideInInspector]
		public int isAnimating;

		[NonSerialized]
		[HideInInspector]
		public NodeView parent;

		[NonSerialized]
		[HideInInspector]
		public List<GameObject> trash = new List<GameObject>();

		/// <summary>
		/// Run only by ManualReuse, not by the pool's OnPushInstance.
		/// </summary>
		public List<Action> reuseActions = new List<Action>();

		private Color startColor;

		public void OnPushInstance()
		{
			Reuse();
		}

		private void Awake()
		{
			if (anchor)
			{
				UIWidget widget = anchor.GetComponent<UIWidget>();
				startColor = widget.color;
			}
			if (animStandard)
			{
				animStandard.enabled = false;
			}
			if (animSpecial)
			{
				animSpecial.enabled = false;
			}
			gameObject.AddComponent<UIWidgetChangeChecker>();
		}

		public void AbortIrrelevantActions(bool resetPositions = true)
		{
			ActionManager.AbortTarget(anchor2);
			ActionManager.AbortTarget(anchor3);
			if (resetPositions)
			{
				if (anchor2.transform.localPosition != Vector3.zero)
				{
					// Time grows with squared distance. An offset of (6, 8, 0) gives 100 /
					// 119.99999, about 0.83 s.
					float time = anchor2.transform.localPosition.sqrMagnitude / 119.99999f;
					MoveLocalTo.Give(Vector3.zero, time).Start(anchor2);
				}
				if (anchor3.transform.localPosition != Vector3.zero)
				{
					float time = anchor3.transform.localPosition.sqrMagnitude / 119.99999f;
					MoveLocalTo.Give(Vector3.zero, time).Start(anchor3);
				}
			}
		}

		public void InitWithGem(Gem gem, NodeView parent)
		{
			this.gem = gem;
			this.parent = parent;
			// Gems whose node is a spawner start hidden.
			if (gem.parent != null && gem.parent.spawner)
			{
				gameObject.SetActive(false);
			}
		}

		public void ManualReuse()
		{
			Reuse();
			// Count is read once, so callbacks added while these run are not called this time.
			int count = reuseActions.Count;
			for (int i = 0; i < count; i++)
			{
				reuseActions[i]?.Invoke();
			}
		}

		protected void Reuse()
		{
			needReuseEvent = false;
			isAnimating = 0;
			if (anchor)
			{
				anchor.transform.localScale = Vector3.one;
				anchor.transform.localPosition = Vector3.zero;
				anchor.transform.localRotation = Quaternion.identity;
				UIWidget widget = anchor.GetComponent<UIWidget>();
				widget.alpha = 1f;
				widget.color = startColor;
			}
			if (anchor2)
			{
				anchor2.transform.localScale = Vector3.one;
				anchor2.transform.localPosition = Vector3.zero;
				anchor2.transform.localRotation = Quaternion.identity;
			}
			if (anchor3)
			{
				anchor3.transform.localScale = Vector3.one;
				anchor3.transform.localPosition = Vector3.zero;
				anchor3.transform.localRotation = Quaternion.identity;
			}
			base.transform.localScale = Vector3.one;
			base.transform.localRotation = Quaternion.identity;
			foreach (GameObject item in trash)
			{
				// Destroy takes effect at the end of the frame, so the object is hidden first.
				item.SetActive(false);
				UnityEngine.Object.Destroy(item);
			}
			UISprite sprite = (!(anchor == null)) ? anchor.GetComponent<UISprite>() : null;
			if (sprite)
			{
				sprite.alpha = 1f;
			}
			if (animStandard)
			{
				animStandard.enabled = false;
			}
			if (animSpecial)
			{
				animSpecial.enabled = false;
			}
			// Cleared after the loop, since removing items inside foreach would throw.
			trash.Clear();
		}

		private void RemoveStub()
		{
		}

		private void OnAnimationCompleted()
		{
		}

		private void OnFlash()
		{
		}

		public void EmitWave(GameObject overrideFlexWave = null)
		{
			GameObject original = ((!overrideFlexWave) ? flexWave : overrideFlexWave);
			if (original)
			{
				StageView.InstantiateWave(original, base.transform.position);
			}
		}
	}
}
