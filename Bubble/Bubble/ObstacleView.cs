/*
 * Drives an obstacle's visuals: the destroy and finish callbacks, a one-shot sprite switch with a
 * particle burst, and connector pieces that join it to neighbouring obstacles of the same type.
 * UpdateStickElements needs the node view, the stage and the board object. These arrive through
 * InitWithNodeView, SetParentView and SetNodeObject in any order, and each setter retries the
 * update, so it takes effect once all three are present. When its own connectors change, the
 * obstacle refreshes each neighbour once, telling them not to refresh further. AnimationBegin
 * marks the obstacle as being destroyed, and AnimationFinish fires the finish callback after
 * delayFinish seconds.
 */
using System;
using UnityEngine;
using Garravel;
using Bubble.Extensions.Obstacles;

namespace Bubble
{
	[RequireComponent(typeof (Animation))]
	public class ObstacleView : MonoBehaviour
	{
		public float delayFinish = 1f;
		public AnimationClip animDestroy;
		public AnimationClip animConvert;

		public EvtDelegate onAnimBegin;
		public EvtDelegate onAnimFinish;
		public Animation anim { get; private set; }

		[NonSerialized]
		[HideInInspector]
		public string nextSpriteName;
		[NonSerialized]
		[HideInInspector]
		public string nextShadowSpriteName;


		public UISprite sprite;
		public ParticleSystem particles;
		public GameObject otherExplosionEffects;
		public bool underDestroy { get; private set; }

		public Sequence delayActionOfFinish;
		public ulong delayActionOfFinishToken;

		public UISprite underSprite;
		public string[] randomUnderSpriteNames;

		/// <summary>
		/// Expected order: bottom, right, corner, glow. UpdateStickElements does nothing unless
		/// exactly four are set.
		/// </summary>
		public GameObject[] stickElements;

		private GameObject stickBottom { get { return stickElements[0]; } }
		private GameObject stickRight { get { return stickElements[1]; } }
		private GameObject stickCorner { get { return stickElements[2]; } }
		private GameObject stickGlow { get { return stickElements[3]; } }

		/// <summary>
		/// Captured in Awake so Reuse can restore the sprite's alpha.
		/// </summary>
		private float orgSpriteAlpha;
		private NodeView nodeView;
		private StageView parent;
		private BubbleObjectBase bubbleObject;

		protected void Reuse()
		{
			if (this.sprite != null)
				this.sprite.alpha = this.orgSpriteAlpha;
		}

		private void Awake()
		{
			anim = GetComponent<Animation>();
			if (!sprite)
				sprite = GetComponent<UISprite>();
			if (sprite)
				orgSpriteAlpha = sprite.alpha;
			if (underSprite)
			{
				// When underSprite is set, randomUnderSpriteNames must be non-empty; Range(0, 0)
				// returns 0, and indexing an empty array throws.
				underSprite.SetSprite(randomUnderSpriteNames[UnityEngine.Random.Range(0, randomUnderSpriteNames.Length)]);
			}

			if (stickElements != null)
			{
				foreach (GameObject element in stickElements)
				{
					// All connectors start hidden until UpdateStickElements decides which to show.
					element.SetActive(false);
				}
			}
		}

		/// <summary>
		/// True when the particle system came from the shared dictionary rather than the obstacle's
		/// own field. OnDisable drops only shared references, so the next enable looks them up
		/// again.
		/// </summary>
		private bool sharedParticles = false;
		private void OnEnable()
		{
			if (particles == null)
			{
				GameObject psGO = null;
				// A clone named "Rock(Clone)" looks up the key "Rock".
				string key = name.Replace("(Clone)", string.Empty);
				if (GemExplosionsFacade.instance && GemExplosionsFacade.instance.casualParticles.dict.TryGetValue(key, out psGO))
				{
					sharedParticles = true;
					particles = psGO.GetComponent<ParticleSystem>();
				}
			}
		}
		private void OnDisable()
		{
			if (sharedParticles)
			{
				particles = null;
			}
		}

		private void OnDestroy()
		{
			if (delayActionOfFinish != null)
			{
				// Aborts a pending finish delay so its callback cannot run on a destroyed
				// obstacle.
				delayActionOfFinish.Abort(delayActionOfFinishToken);
				delayActionOfFinish = null;
			}
			nodeView = null;
			parent = null;
			bubbleObject = null;
		}

		private void SwitchView()
		{
			// The switch is one-shot: each name is cleared after use. The shadow changes only when
			// a new sprite name was also set.
			if (!string.IsNullOrEmpty(nextSpriteName))
			{
				sprite.SetSprite(nextSpriteName);
				nextSpriteName = null;

				GemShadow gemShadow = GetComponent<GemShadow>();
				if (gemShadow && !string.IsNullOrEmpty(nextShadowSpriteName))
				{
					gemShadow.shadowSprite.SetSprite(nextShadowSpriteName);
					nextShadowSpriteName = null;
				}
			}

			if (particles)
			{
				// A shared particle system is moved to this obstacle before emitting its 10
				// particles.
				particles.transform.position = transform.position;
				particles.Emit(10);
			}

			if (otherExplosionEffects)
			{
				otherExplosionEffects.SendMessage("Play", transform, SendMessageOptions.DontRequireReceiver);
			}
		}

		private void InitWithNodeView(NodeView nodeView)
		{
			if (nodeView != null)
				this.nodeView = nodeView;
			UpdateStickElements(true);
		}

		private void SetParentView(StageView stageView)
		{
			this.parent = stageView;
			UpdateStickElements(true);
		}

		private void SetNodeObject(INodeObject nodeObject)
		{
			this.bubbleObject = nodeObject as BubbleObjectBase;
			UpdateStickElements(true);
		}

		public void UpdateStickElements(bool updateNeighbours)
		{
			if (stickElements != null && stickElements.Length == 4 &&
				nodeView != null && parent != null && bubbleObject != null)
			{
				Node node = nodeView.node;
				if (node != null)
				{
					int bottomIndex = Node.DirectionToIndex(Vector2i.DirectionToVector(Vector2i.Direction.down));
					int topIndex = Node.DirectionToIndex(Vector2i.DirectionToVector(Vector2i.Direction.up));
					int leftIndex = Node.DirectionToIndex(Vector2i.DirectionToVector(Vector2i.Direction.left));
					int rightIndex = Node.DirectionToIndex(Vector2i.DirectionToVector(Vector2i.Direction.right));
					int bottomRightIndex = Node.DirectionToIndex(Vector2i.DirectionToVector(Vector2i.Direction.down_right));

					Node[] neighbours = node.neighbours;
					Node bottomNeighbour = neighbours[bottomIndex];
					Node topNeighbour = neighbours[topIndex];
					Node leftNeighbour = neighbours[leftIndex];
					Node rightNeighbour = neighbours[rightIndex];
					Node bottomRightNeighbour = neighbours[bottomRightIndex];

					// A neighbour counts as active when it holds an undestroyed child of exactly
					// this runtime type.
					Type type = bubbleObject.GetType();
					Func<Node, bool> IsNeighbourActive = delegate (Node neighbour)
					{
						if (neighbour == null)
							return false;

						BubbleObjectBase obj;
						if (neighbour.childs.TryGetValue(type, out obj) && obj != null && !(obj as IObstacleBaseBehaviour).destroyed)
							return true;

						return false;
					};

					bool bottomObstacle = IsNeighbourActive(bottomNeighbour);
					bool topObstacle = IsNeighbourActive(topNeighbour);
					bool leftObstacle = IsNeighbourActive(leftNeighbour);
					bool rightObstacle = IsNeighbourActive(rightNeighbour);
					bool bottomRightObstacle = IsNeighbourActive(bottomRightNeighbour);

					stickBottom.SetActive(bottomObstacle);
					stickRight.SetActive(rightObstacle);
					// The corner shows only when right, bottom and bottom-right are all active,
					// which fills a 2x2 block. The glow shows only when neither left nor top is
					// active, which is the top-left edge of a group.
					stickCorner.SetActive(rightObstacle && bottomObstacle && bottomRightObstacle);
					stickGlow.SetActive(!leftObstacle && !topObstacle);

					if (updateNeighbours)
					{
						// Neighbours are updated with false, so the refresh stops after one step
						// instead of bouncing back and forth.
						for (int i = 0, count = neighbours.Length; i < count; i++)
						{
							Node neighbour = neighbours[i];
							BubbleObjectBase neighbourObject;
							GameObject neighbourView;
							if (neighbour != null && neighbour.childs.TryGetValue(bubbleObject.GetType(), out neighbourObject) && neighbourObject != null && parent.viewByNodeObject.TryGetValue(neighbourObject, out neighbourView))
							{
								ObstacleView obstacleView;
								if (obstacleView = neighbourView.GetComponent<ObstacleView>())
									obstacleView.UpdateStickElements(false);
							}
						}
					}
				}
			}
		}

		public void AnimationBegin()
		{
			underDestroy = true;

			if (onAnimBegin != null)
			{
				// The callback is cleared before it is invoked, so it runs at most once even if
				// AnimationBegin is called again from inside it.
				EvtDelegate onAnimBegin = this.onAnimBegin;
				this.onAnimBegin = null;
				onAnimBegin();
			}

			UpdateStickElements(true);
		}

		private void AnimationFinish()
		{

			// After delayFinish seconds, onAnimFinish is invoked once and then cleared, provided
			// the obstacle still exists.
			delayActionOfFinish = Delayed.Call(delayFinish, delegate
			{
				if (this && onAnimFinish != null)
				{
					delayActionOfFinish = null;

					onAnimFinish();
					onAnimFinish = null;
				}
			});
			delayActionOfFinishToken = delayActionOfFinish.token;
			delayActionOfFinish.onAbort = delegate {
				if (this)
					delayActionOfFinish = null;
			};
		}
	}
}
