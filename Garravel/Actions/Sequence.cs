/*
 * Runs child actions one after another on the same target as a single pooled action whose duration
 * is the sum of the children's durations. Give or the constructors take the children, and
 * AddAction appends more. Step drives only the child at currentIndex and hands time left over from
 * a finished child to the next one within the same call. The sequence owns its children: Clean
 * gives each one back to its pool and drops the list, and OnExit exits any child still active.
 */
using System;
using System.Collections.Generic;

namespace Garravel
{
	using UnityEngine;

	/// <summary>
	/// Runs actions sequentially, one after another
	/// </summary>
	public class Sequence : ActionInterval
	{
		/// <summary>
		/// Giving pool
		/// </summary>
		static PooledQueue<Sequence> _pool = new PooledQueue<Sequence>();
		/// <summary>
		/// Protected constructor
		/// </summary>
		protected Sequence() : base(0)
		{
			actions = new List<FiniteTimeAction>();
		}
		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected Sequence(List<FiniteTimeAction> array) : base(0.0F)
		{
			// The caller's list is stored, not copied, so later AddAction calls also add to that
			// list.
			actions = array;

			int count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction arrayItem = actions[i];
				duration += arrayItem.duration;
			}
		}
		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected Sequence(params FiniteTimeAction[] list) : base(0.0F)
		{
			int count = list.Length;
			actions = new List<FiniteTimeAction>(count);
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction arrayItem = list[i];
				actions.Add(arrayItem);
				duration += arrayItem.duration;
			}
		}
		/// <summary>
		/// Done only once Step has moved past the last child, whatever the elapsed time.
		/// </summary>
		public override bool isDone
		{
			get
			{
				return allActionsAreDone;
			}
		}
		/// <summary>
		/// Returns to pool
		/// </summary>
		public override void Clean()
		{
			base.Clean();
			currentIndex = -1;
			int count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction action = actions[i];
				// Children go back to their pools here, so a child should not also be given back
				// elsewhere or shared with another running action.
				action.GiveBack();
			}
			actions = null;
		}
		/// <summary>
		/// Giving pooled.
		/// </summary>
		static public Sequence Give()
		{
			Sequence res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init();
			}
			else
			{
				res = new Sequence();
			}
			return res;
		}
		static public Sequence Give(List<FiniteTimeAction> array)
		{
			Sequence res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(array);
			}
			else
			{
				res = new Sequence(array);
			}
			return res;
		}
		static public Sequence Give(params FiniteTimeAction[] list)
		{
			Sequence res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(list);
			}
			else
			{
				res = new Sequence(list);
			}
			return res;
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
		public int amount
		{
			get
			{
				return (actions != null ? actions.Count : 0);
			}
		}
		/// <summary>
		/// Builds a sequence from the list and starts it on target in one call.
		/// </summary>
		static public void Perform(UnityEngine.GameObject target, params FiniteTimeAction[] list)
		{
			FiniteTimeAction seq = Give(list);
			seq.Start(target);
		}
		protected override void Init()
		{
			base.Init(0);
			actions = new List<FiniteTimeAction>();
		}
		protected void Init(List<FiniteTimeAction> array)
		{
			base.Init(0.0F);
			actions = array;

			int count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction arrayItem = actions[i];
				duration += arrayItem.duration;
			}
		}
		protected void Init(params FiniteTimeAction[] list)
		{
			base.Init(0.0F);
			int count = list.Length;
			actions = new List<FiniteTimeAction>(count);
			for (int i = 0; i < count; i++)
			{
				FiniteTimeAction arrayItem = list[i];
				actions.Add(arrayItem);
				duration += arrayItem.duration;
			}
		}
		public Sequence AddAction(FiniteTimeAction action)
		{
			if (action != null)
			{
				actions.Add(action);
				duration += action.duration;
			}

			return this;
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			currentIndex = 0;
			allActionsAreDone = false;
			// Only the first child is entered here; each later child is entered in Step when the
			// one before it finishes. Indexing actions[0] needs at least one action in the list.
			actions[currentIndex].OnEnter(target);
		}
		public override void Step(float dt)
		{
			base.Step(dt);

			// currentIndex stays -1 until OnEnter and returns to -1 in Clean, so stepping a
			// sequence that was never entered, or was cleaned, aborts it.
			if (actions == null || currentIndex < 0)
			{
				Abort();
				return;
			}

			// All children have finished, so further steps do nothing.
			if (currentIndex >= actions.Count)
			{
				return;
			}

			FiniteTimeAction action = actions[currentIndex]; // Optimization to prevent duplicate calls
			float interval = action.interval;
			StepDebug(action);

			// Execute the action
			action.Step(dt);

			// Have we ended with the action?
			while (action.isDone)
			{
				// Once the sequence is no longer active or has been aborted, nothing further runs
				// in this step.
				if (!active || aborted)
				{
					return;
				}

				// The child's interval is read before and after its step, and the difference is
				// the time the finished child used; only the rest of dt goes to the next child.
				// With dt 0.1 and a child whose interval advances by 0.04, the next child is
				// stepped with 0.06.
				dt = dt - (action.interval - interval);

				action.OnExit();
				currentIndex++;

				// Is sequence done?
				if (currentIndex >= actions.Count)
				{
					allActionsAreDone = true;
					break;
				}

				// Next
				action = actions[currentIndex];
				action.OnEnter(target);
				interval = action.interval;

				// The loop repeats while the newly stepped child is already done, so several short
				// or zero-length children can finish in a single Step.
				action.Step(dt);
			}
		}

		/// <summary>
		/// Calls to this method are compiled in only when UNITY_EDITOR or DEBUG is defined.
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_EDITOR"), System.Diagnostics.Conditional("DEBUG")]
		private void StepDebug(FiniteTimeAction action)
		{
			if (action.aborted)
			{
				LogError("Internal error. Sub action is aborted.");
			}
			if (!action.active)
			{
				LogError("Internal error. Sub action isn't active.");
			}
		}
		public override void OnExit()
		{
			base.OnExit();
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
		/// <summary>
		/// Duration is not recomputed here, and the action being replaced is not given back.
		/// </summary>
		public void ReplaceActionAtIndex(int index, FiniteTimeAction action)
		{
			actions[index] = action;
		}

		private List<FiniteTimeAction> actions;
		private bool allActionsAreDone;
		private int currentIndex = -1;
	}
}
