// Stand-in for the Unity engine (UnityEngine): coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction {
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	/// <summary>A yield instruction that waits while keepWaiting is true (checked once a frame).</summary>
	public abstract class CustomYieldInstruction : IEnumerator {
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public virtual void Reset() { }
	}

	public class AsyncOperation : YieldInstruction {
		public bool isDone { get; internal set; }
	}

	public sealed class Coroutine : YieldInstruction {
		internal readonly MonoBehaviour owner;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		readonly IEnumerator routine;
		internal bool done;
		object waitingOn;
		double resumeAt;
		int frame;

		static readonly object NextFrame = new object();

		internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
			this.owner = owner;
			this.routine = routine;
			stack.Push(routine);
		}

		internal bool Runs(IEnumerator r) { return routine == r; }

		bool Ready(bool endOfFrame) {
			if (waitingOn == null) return true;
			if (waitingOn == NextFrame) return Time.frameCount > frame;
			if (waitingOn is WaitForSeconds) return Time.timeValue + 1e-9 >= resumeAt;
			if (waitingOn is WaitForEndOfFrame) return endOfFrame;
			var c = waitingOn as Coroutine;
			if (c != null) return c.done;
			var op = waitingOn as AsyncOperation;
			if (op != null) return op.isDone;
			return Time.frameCount > frame;
		}

		internal void Step(bool endOfFrame) {
			while (!done) {
				if (!Ready(endOfFrame)) return;
				waitingOn = null;
				var top = stack.Peek();
				bool more;
				try {
					more = top.MoveNext();
				} catch (Exception e) {
					Debug.LogException(e);
					done = true;
					return;
				}
				if (!more) {
					stack.Pop();
					if (stack.Count == 0) done = true;
					continue;
				}
				var current = top.Current;
				frame = Time.frameCount;
				var nested = current as IEnumerator;
				if (nested != null) { stack.Push(nested); continue; }
				if (current is Coroutine) { waitingOn = current; continue; }
				var wait = current as WaitForSeconds;
				if (wait != null) resumeAt = Time.timeValue + wait.seconds;
				waitingOn = current ?? NextFrame;
				return;
			}
		}
	}
}
