/*
 * Hides board pieces outside the panel's clip area while board or refill animations run, and shows
 * them again once they move back inside. Handlers registered in OnEnable set the two animation
 * flags, and Update reads them each frame once OnStageInit has set started. Update widens the
 * panel clip rectangle by offset on every side, converts its corners to world space through a
 * child helper transform, then tests node, node-object and gem positions against it.
 */
using UnityEngine;

namespace Bubble
{
	[RequireComponent(typeof(UIPanel))]
	[RequireComponent(typeof(StageView))]
	[RequireComponent(typeof(BoardFrame))]
	public class BoardObjectsCulling:MonoBehaviour
	{
		/// <summary>
		/// Margin in panel local units, so objects up to 40 units outside the clip region stay
		/// active.
		/// </summary>
		float offset = 40;

		StageView stage;
		UIPanel panel;
		bool started;
		Vector4 clip;

		bool animBoard;
		bool animRefill;

		void Awake()
		{
			stage = GetComponent<StageView>();
			panel = GetComponent<UIPanel>();

			helperTransform = new GameObject("helper transform").transform;
			helperTransform.parent = transform;
			helperTransform.localPosition = Vector3.zero;
		}

		void OnEnable()
		{
			EvtBase<EvtDelegate>.Register(StageViewPresentation.animStart, AnimBoardStart);
			EvtBase<EvtDelegate>.Register(StageViewPresentation.animStop, AnimBoardStop);
			EvtBase<EvtDelegate>.Register(RefillAnimator.animStart, AnimRefillStart);
			EvtBase<EvtDelegate>.Register(RefillAnimator.animStop, AnimRefillStop);
		}

		void OnDisable()
		{
			EvtBase<EvtDelegate>.Unregister(StageViewPresentation.animStart, AnimBoardStart);
			EvtBase<EvtDelegate>.Unregister(StageViewPresentation.animStop, AnimBoardStop);
			EvtBase<EvtDelegate>.Unregister(RefillAnimator.animStart, AnimRefillStart);
			EvtBase<EvtDelegate>.Unregister(RefillAnimator.animStop, AnimRefillStop);
		}

		void AnimBoardStart()
		{
			animBoard = true;
		}

		void AnimBoardStop()
		{
			animBoard = false;
		}

		void AnimRefillStart()
		{
			animRefill = true;
		}

		void AnimRefillStop()
		{
			animRefill = false;
		}

		void OnStageInit()
		{
			started = true;
		}

		Transform helperTransform;

		void Update()
		{
			if(started)
			{
				var re = panel.finalClipRegion;
				// finalClipRegion holds centre and size; with centre x 0 and width 600 the local
				// left edge is -340 and the right edge 340.
				clip.x = re.x - re.z * 0.5f - offset;
				clip.y = re.y - re.w * 0.5f - offset;
				clip.z = re.x + re.z * 0.5f + offset;
				clip.w = re.y + re.w * 0.5f + offset;

				// Placing the child at a local corner and reading its world position maps that
				// corner into the world space that UpdateVisible compares against.
				helperTransform.localPosition = new Vector3(clip.x, clip.y, 0);
				clip.x = helperTransform.position.x;
				clip.y = helperTransform.position.y;

				helperTransform.localPosition = new Vector3(clip.z, clip.w, 0);
				clip.z = helperTransform.position.x;
				clip.w = helperTransform.position.y;

				if(animBoard)
				{
					foreach(NodeView nodeView in stage.viewByNode.Values)
					{
						if(nodeView)
						{
							UpdateVisible(nodeView.gameObject);
						}		
					}

					foreach(GameObject nodeView in stage.viewByNodeObject.Values)
					{
						if(nodeView)
						{
							UpdateVisible(nodeView);
						}		
					}

					foreach(GameObject nodeView in stage.viewByNodeObject.Values)
					{
						if(nodeView)
						{
							UpdateVisible(nodeView);
						}		
					}

					foreach(GameObject nodeView in stage.viewByNodeObject.Values)
					{
						if(nodeView)
						{
							UpdateVisible(nodeView);
						}		
					}

					foreach(GameObject nodeView in stage.viewByNodeObject.Values)
					{
						if(nodeView)
						{
							UpdateVisible(nodeView);
						}		
					}

					foreach(GameObject nodeView in stage.viewByNodeObject.Values)
					{
						if(nodeView)
						{
							UpdateVisible(nodeView);
						}		
					}
				}

				// Gems are tested during both kinds of animation, node views only during board
				// animation.
				if(animBoard || animRefill)
				{
					foreach(GemView gemView in stage.viewByGem.Values)
					{
						if(gemView)
						{
							var obj = gemView.gem;
							if(obj != null)
							{
								var node = obj.parent;

								// Gems on spawner or portal nodes are skipped and keep their
								// current active state.
								if(node != null && !node.spawner && !node.portal)
								{
									UpdateVisible(gemView.gameObject);
								}
							}
						}
					}
				}
			}
		}

		void UpdateVisible(GameObject go)
		{
			var tr = go.transform;

			var pos = tr.position;

			// Bounds are inclusive; clip.x and clip.y come from the minimum corner, clip.z and
			// clip.w from the maximum one.
			bool visible = pos.x >= clip.x && pos.x <= clip.z && pos.y >= clip.y && pos.y <= clip.w;

			// SetActive runs only when the state actually changes.
			if(go.activeSelf != visible)
			{
				go.SetActive(visible);
			}
		}
	}
}
