/*
 * Runs all child actions at once on the same target as one pooled action whose duration is the
 * longest child duration. OnEnter enters every child. Each Step advances every child that is still
 * active by the same dt and exits each one on the step it reports done. OnExit exits any child
 * still running. Clean gives each child back to its pool and drops the list.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Runs simultaneously the given array of actions
	/// </summary>
	public class Simultaneity : ActionInterval
	{
		/// <summary>
		/// Giving pool
		/// </summary>
		static PooledQueue<Simultaneity> _pool = new PooledQueue<Simultaneity>();
		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected Simultaneity(List<FiniteTimeAction> array) : base(0.0F)
		{
			// The caller's list is kept by reference, not copied. Duration is the maximum, so
			// children of 1, 2.5 and 0.5 give 2.5.
			actions = array;

			int count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction arrayItem = actions[i];
				duration = Mathf.Max(duration, arrayItem.duration);
			}
		}
		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected Simultaneity(params FiniteTimeAction[] list) : base(0.0F)
		{
			int count = list.Length;
			actions = new List<FiniteTimeAction>(count);
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction arrayItem = list[i];
				actions.Add(arrayItem);
				duration = Mathf.Max(duration, arrayItem.duration);
			}
		}
		/// <summary>
		/// Returns to pool
		/// </summary>
		public override void Clean()
		{
			base.Clean();
			int count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction action = actions[i];
				action.GiveBack();
			}
			actions = null;
		}
		public override bool GiveBack()
		{
			if (base.GiveBack())
			{
				_pool.Enqueue(this);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Giving pooled
		/// </summary>
		static public Simultaneity Give(List<FiniteTimeAction> array)
		{
			Simultaneity res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(array);
			}
			else
			{
				res = new Simultaneity(array);
			}
			return res;
		}
		/// <summary>
		/// Giving pooled
		/// </summary>
		static public Simultaneity Give(params FiniteTimeAction[] list)
		{
			Simultaneity res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(list);
			}
			else
			{
				res = new Simultaneity(list);
			}
			return res;
		}
		/// <summary>
		/// Initialization call
		/// </summary>
		protected void Init(params FiniteTimeAction[] list)
		{
			base.Init(0.0F);
			int count = list.Length;
			actions = new List<FiniteTimeAction>(count);
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction arrayItem = list[i];
				actions.Add(arrayItem);
				duration = Mathf.Max(duration, arrayItem.duration);
			}
		}
		/// <summary>
		/// Initialization call
		/// </summary>
		protected void Init(List<FiniteTimeAction> array)
		{
			base.Init(0.0F);
			actions = array;

			int count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction arrayItem = actions[i];
				duration = Mathf.Max(duration, arrayItem.duration);
			}
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			int count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction action = actions[i];
				action.OnEnter(target);
			}
		}

		public override void Step(float dt)
		{
			base.Step(dt);
			// Nothing is stepped once this action is inactive or aborted after the base step.
			if (!active || aborted)
			{
				return;
			}

			int count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				// Checked before each child, so the remaining children are skipped as soon as this
				// action becomes inactive or aborted.
				if (!active || aborted)
				{
					return;
				}
				FiniteTimeAction action = actions[i];
				// Children that have finished and exited are inactive and get skipped, so a
				// shorter child stops receiving steps while the longer ones keep running.
				if (action.active)
				{
					action.Step(dt);
					// A child is exited on the step in which it finishes; the active check keeps
					// it from being exited twice.
					if (action.isDone && action.active)
					{
						action.OnExit();
					}
				}
			}
		}

		[Conditional("UNITY_EDITOR"), Conditional("DEBUG")]
		private void StepDebug(FiniteTimeAction action)
		{
			if (!action.active)
			{
				LogError("Internal error. Sub action isn't active.");
			}
		}
		public override void OnExit()
		{
			base.OnExit();
			// Exits every child still active when the group itself exits, such as children cut
			// short by an early exit.
			int count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				var action = actions[i];
				if (action.active)
				{
					action.OnExit();
				}
			}
		}

		private List<FiniteTimeAction> actions;
	}
}
