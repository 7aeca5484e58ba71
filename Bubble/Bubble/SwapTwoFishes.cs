/*
 * Animates two node views swapping places with an Animation and a particle system. Play resets the
 * four containers to the positions captured in Awake, centres this object between the views, picks
 * the horizontal or vertical container pair, orders the views so node1 lies at the lower x (or y),
 * restarts particles and animation, and returns the clip length. FixedUpdate then copies each
 * container's offset and scale onto the gem view transforms until OnAnimationCompleted clears the
 * references; EmitParticles starts the particle system.
 */
using UnityEngine;
using Garravel;

namespace Bubble
{
	[UnityEngine.RequireComponent(typeof(UnityEngine.Animation))]
	public class SwapTwoFishes : UnityEngine.MonoBehaviour
	{
		public ParticleSystem myParticleSystem;

		public Transform horizontalNode1Container;
		public Transform horizontalNode2Container;
		public Transform verticalNode1Container;
		public Transform verticalNode2Container;

		Animation myAnimation;

		Vector3 initialPositionH1;
		Vector3 initialPositionH2;
		Vector3 initialPositionV1;
		Vector3 initialPositionV2;

		Transform node1Transform;
		Transform node2Transform;
		Transform container1Transform;
		Transform container2Transform;

		
		public float Play(NodeView view1, NodeView view2, Match match)
		{			
			// Resetting to the positions captured in Awake undoes any offset left by a previous
			// run.
			horizontalNode1Container.transform.localPosition = initialPositionH1;
			horizontalNode2Container.transform.localPosition = initialPositionH2;
			verticalNode1Container.transform.localPosition = initialPositionV1;
			verticalNode2Container.transform.localPosition = initialPositionV2;

			Vector3 position1 = view1.transform.localPosition;
			Vector3 position2 = view2.transform.localPosition;

			Vector3 middle = (position1 + position2) * 0.5f;
			Vector3 diff = position2 - position1;
			Vector3 diff_a = MathUtils.Abs(diff);

			// For example, diff (1,0) is horizontal with view1 first; diff (0,-1) is vertical and
			// swaps the views, so node1 is always the lower one.
			bool horizontal = diff_a.x > diff_a.y;
			bool is_1_before_2 = horizontal ? (diff.x >= 0) : (diff.y >= 0);

			transform.localPosition = middle;
			container1Transform = horizontal ? horizontalNode1Container : verticalNode1Container;
			container2Transform = horizontal ? horizontalNode2Container : verticalNode2Container;

			if (!is_1_before_2)
				MathUtils.Swap(ref view1, ref view2);

			node1Transform = view1.gemView.transform;
			node2Transform = view2.gemView.transform;

			myParticleSystem.Stop();
			myParticleSystem.Clear();

			myAnimation.Stop();
			myAnimation.Rewind();
			myAnimation.Play();

			// The caller can wait this many seconds for the clip to finish.
			return myAnimation.clip.length;
		}

		void Awake()
		{
			myAnimation = GetComponent<UnityEngine.Animation>();

			initialPositionH1 = horizontalNode1Container.transform.localPosition;
			initialPositionH2 = horizontalNode2Container.transform.localPosition;
			initialPositionV1 = verticalNode1Container.transform.localPosition;
			initialPositionV2 = verticalNode2Container.transform.localPosition;
		}

		void FixedUpdate()
		{
			if ((node1Transform != null) && (container1Transform != null))
			{
				// The gem view's local position becomes the sum of the container's parent's and
				// the container's own local positions.
				node1Transform.localPosition = container1Transform.parent.localPosition + container1Transform.localPosition;
				node1Transform.localScale = container1Transform.localScale;
			}

			if ((node2Transform != null) && (container2Transform != null))
			{
				node2Transform.localPosition = container2Transform.parent.localPosition + container2Transform.localPosition;
				node2Transform.localScale = container2Transform.localScale;
			}
		}

		void OnAnimationCompleted()
		{
			node1Transform = null;
			container1Transform = null;

			node2Transform = null;
			container2Transform = null;
		}

		void EmitParticles()
		{
			myParticleSystem.Play();
		}
	}
}
