/*
 * A board cell's view. It passes clicks, presses and drags to the stage's click and swipe
 * detectors, and it animates the scale of the gem it holds. Touch input is dropped when the node
 * is missing or locked, or when the stage is touch-locked. It is also dropped when the node is
 * touch-locked and the active boost is neither a pin nor a shuffle. Only one scale action is
 * tracked at a time, because every tween method aborts the previous one through CancelTween before
 * starting its own. Selecting a cell grows its gem, then loops a pulse between two enlarged
 * scales.
 */
using System;
using UnityEngine;
using Garravel;

namespace Bubble
{
	public class NodeView : MonoBehaviour
	{
		public Node node;
		[NonSerialized]
		[HideInInspector]
		public StageView parent;

		private const float scaleTo = 1.25f;
		private const float durationUp = 0.6f;
		private const float scaleToSelected = 1.4f;

		private GemView _gemView;
		private BaseAction currentAction;
		/// <summary>
		/// Read from the action when it starts and passed back to Abort, so the abort is tied to
		/// that run of the action.
		/// </summary>
		private ulong currentActionToken;

		private bool selected = false;

		public GemView gemView
		{
			get { return _gemView; }
			set { _gemView = value; }
		}

		private void Awake() { }
		void OnDestroy()
		{
			CancelTween();
		}

		public void InitWithNode(Node node, StageView parent)
		{
			this.node = node;
			this.parent = parent;
		}

		public void Select(bool selected)
		{
			// The shared selection marker is shown or hidden even while the stage is touch-locked;
			// only the selected flag and the tweens are skipped.
			parent.selectView.gameObject.SetActive(selected);
			if (parent.touchLocked)
				return;

			this.selected = selected;
			if (selected)
			{
				parent.selectView.transform.position = transform.position;
				UITweener[] tweeners = parent.selectView.GetComponents<UITweener>();
				foreach (UITweener t in tweeners)
					t.PlayForward();

				TweenUp();
			}
			else
			{
				TweenDown();
			}
		}

		public void Swap(NodeView otherNodeView)
		{
			// Both running tweens are aborted before the gems change owner, so their abort
			// handlers reset each gem's scale to one.
			CancelTween();
			otherNodeView.CancelTween();

			GemView otherGemView = otherNodeView.gemView;
			GemView thisGemView = _gemView;

			_gemView = otherGemView;
			otherNodeView.gemView = thisGemView;

			thisGemView.parent = otherNodeView;
			otherGemView.parent = this;
		}

		private bool InternalNodeTouchLockCondition(Node node)
		{
			// True means ignore the input. A touch-locked node still accepts input while a pin or
			// shuffle boost is active, but a stage touch lock blocks everything.
			return node == null || node.locked || (node.touchLocked && !(parent.boost is Bubble.Extensions.Boosts.BoostPin) && !(parent.boost is Bubble.Extensions.Boosts.BoostShuffle)) || parent.touchLocked;
		}

		public void OnClick()
		{
			if (InternalNodeTouchLockCondition(node)) return;

			parent.clickDetector.OnNodeClick(this);
			parent.swipeDetector.OnNodeClick(this);
		}

		public void OnPress(bool isOver)
		{
			if (InternalNodeTouchLockCondition(node)) return;
			parent.swipeDetector.OnNodePress(this, isOver);

			if (isOver)
			{
				TweenUpPress();
			}
			else
			{
				// Releasing a press shrinks the gem only when the cell is not selected, so a
				// selected gem keeps its pulse.
				if (!selected)
					TweenDown();
			}
		}

		public void OnDragOver(GameObject dragged)
		{
			if (InternalNodeTouchLockCondition(node)) return;
			parent.swipeDetector.OnDragOver(this, dragged);
		}

		public void CancelTween()
		{
			BaseAction at = currentAction;
			if (at != null)
			{
				currentAction = null;
				at.Abort(currentActionToken);
			}
		}

		public void TweenUp()
		{
			GemView gemView = this.gemView;
			// A pulse that is already running is left alone rather than restarted.
			if (gemView == null || currentAction is RepeatForever)
				return;

			CancelTween();

			// Only x is compared, so scale is treated as uniform. A gem already at 1.25 skips the
			// 0.6 s elastic grow and goes straight to the pulse.
			if (gemView.transform.localScale.x != scaleTo)
			{
				currentAction = Sequence.Give(EaseElasticOut.Give(ScaleTo.Give(Vector3.one * scaleTo, durationUp)), Call.Give(delegate
				{
					// The callback can run after the component is destroyed, and Unity's bool
					// check on this is false for a destroyed object.
					if (this)
					{
						currentAction = null;
						TweenInfinity();
					}
				})).Start(gemView.gameObject);
				currentActionToken = currentAction.token;
				currentAction.onAbort += delegate
				{
					if (this)
					{
						currentAction = null;
						if (gemView != null)
							gemView.transform.localScale = Vector3.one;
					}
				};
			}
			else
				TweenInfinity();
		}

		public void TweenUpPress()
		{
			GemView gemView = this.gemView;
			if (gemView == null)
			{
				CancelTween();
				return;
			}
			// Gems that are neither base nor special gems get no press grow, and any running tween
			// is stopped.
			if (!gemView.gem.isBaseOrSpecialGem)
			{
				CancelTween();
				return;
			}
			if (currentAction is RepeatForever)
				return;

			CancelTween();

			// The press grow stops at 1.25 and, unlike TweenUp, does not chain into the pulse.
			if (gemView.transform.localScale.x != scaleTo)
			{
				currentAction = Sequence.Give(EaseExponentialOut.Give(ScaleTo.Give(Vector3.one * scaleTo, durationUp)), Call.Give(delegate
				{
					if (this)
						currentAction = null;
				})).Start(gemView.gameObject);
				currentActionToken = currentAction.token;
				currentAction.onAbort += delegate
				{
					if (this)
					{
						currentAction = null;
						if (gemView != null)
							gemView.transform.localScale = Vector3.one;
					}
				};
			}
		}

		public void TweenDown()
		{
			GemView gemView = this.gemView;
			if (gemView == null)
				return;

			CancelTween();

			// A gem already at 1 needs no tween. Otherwise it shrinks back over 0.3 s.
			if (gemView.transform.localScale.x != 1f)
			{
				currentAction = Sequence.Give(EaseExponentialOut.Give(ScaleTo.Give(Vector3.one, 0.3f)), Call.Give(delegate
				{
					if (this)
						currentAction = null;
				})).Start(gemView.gameObject);
				currentActionToken = currentAction.token;
				currentAction.onAbort += delegate
				{
					if (this)
					{
						currentAction = null;
						if (gemView != null)
							gemView.transform.localScale = Vector3.one;
					}
				};
			}
		}

		public void TweenInfinity()
		{
			if (this == null)
				return;

			GemView gemView = this.gemView;
			if (gemView == null)
				return;

			CancelTween();

			// One cycle runs 0.6 s up to 1.4 and then 0.6 s back down to 1.25, which is 1.2 s per
			// loop, repeated until aborted.
			currentAction = RepeatForever.Give(Sequence.Give(EaseSine01Concave.Give(ScaleTo.Give(Vector3.one * scaleToSelected, durationUp)), EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * scaleTo, durationUp)))).Start(gemView.gameObject);
			currentActionToken = currentAction.token;
			// Unlike the other tweens, this abort handler leaves the scale where the pulse
			// stopped. A following TweenDown therefore finds a scale other than 1 and animates
			// back down.
			currentAction.onAbort += delegate
			{
				// if component will not null.
				if (this != null)
				{
					currentAction = null;
				}
			};
		}

	}
}
