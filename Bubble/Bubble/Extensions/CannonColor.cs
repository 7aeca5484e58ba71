/*
 * Connects a cannon found on a node to its CannonView. InitWithNodeView reads the cannon, sets the
 * view's rotation, subscribes to the cannon's charge events and hands the view its perform
 * delegate and a progress getter. Clean undoes those links and runs on pool push and on destroy,
 * so a reused instance starts unbound.
 */
using UnityEngine;

namespace Bubble.Extensions
{
	public class CannonColor:MonoBehaviour, PoolObject.CleanCode
	{
		public	CannonView	view;

		Cannon	cannon;
		
		StageView	parent;

		public	void    OnPushInstance	()
		{
			Clean	()
			;
			if(view)
			{
				view.OnPushInstance	();
			}
		}

		void Awake()
		{
		}

		void Clean()
		{
			if(cannon != null)
			{
				EvtBase<EvtDelegate>.Unregister("canFullChrg", cannon, OnFullyCharged);
				EvtBase<EvtDelegate>.Unregister("canChrg", cannon, OnChargeEvent);
				EvtBase<EvtDelegate>.Unregister("canReset", cannon, OnResetEvent);
				cannon.performViewDelegate = null;
			}
			cannon = null;
			parent = null;
		}

		void OnDestroy()
		{
			Clean();
		}

		void InitWithNodeView(NodeView nodeView)
		{
			cannon = nodeView.node.GetChild<Cannon>();

			// Direction 2 gives 0 degrees and each step turns 45 degrees, so direction 0 gives 90
			// and 4 gives -90.
			view.SetCannonRotation	(-45 * ((int)cannon.direction - 2),	cannon.vectorDirection);

            EvtBase<EvtDelegate>.Register("canFullChrg", cannon, OnFullyCharged);
            EvtBase<EvtDelegate>.Register("canChrg", cannon, OnChargeEvent);
            EvtBase<EvtDelegate>.Register("canReset", cannon, OnResetEvent);
            cannon.performViewDelegate = view.Perform;

            view.UpdateProgress((int)cannon.chargeNumber);
			view.getProgress = ()=>
			{
				if(this)return (int)cannon.chargeNumber - (int)cannon.counter;
				return 0;
			};

		}

		void SetParentView(StageView stage)
		{
			parent = stage;
			
			if(view)
			{
				view.getNodeView = parent.GetNodeView;
			}
		}

		void OnFullyCharged()
		{
			view.SetUnlocked();
		}

		void OnChargeEvent()
		{
			view.UpdateProgress(Mathf.Max(0, (int)cannon.chargeNumber - (int)cannon.counter));
		}

		void OnResetEvent()
		{
			view.ResetProgress(Mathf.Max(0, (int)cannon.chargeNumber - (int)cannon.counter));
		}
	}
}
