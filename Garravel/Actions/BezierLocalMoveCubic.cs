/*
 * Moves a GameObject's local position along a Bézier path over the action's duration. There are
 * four pooled variants: a single cubic or quadratic curve given by its points, and a cubic or
 * quadratic spline object. Each type keeps its own static pool. Give either dequeues an instance
 * and re-Inits it or constructs a new one, and GiveBack enqueues it only when the base class
 * accepts the return. OnEnter caches the target transform and places it at the path start. Update
 * then evaluates the path at timeRate, writes localPosition, and can turn the object about z to
 * face its direction of travel.
 */
namespace Garravel
{
	using System;
	using UnityEngine;

	using Object = UnityEngine.Object;

	/// <summary>
	/// Cubic curve from a through control points c1 and c2 to b. With rotateToPath set, the heading
	/// comes from the movement since the last heading update, not from a derivative.
	/// </summary>
	public class BezierLocalMoveCubic : ActionInterval
	{
		/// <summary>
		/// Giving pool.
		/// </summary>
		static PooledQueue<BezierLocalMoveCubic> _pool = new PooledQueue<BezierLocalMoveCubic>();

		/// <summary>
		/// Gives by curve points.
		/// </summary>
		public static BezierLocalMoveCubic Give(Vector3 begin, Vector3 controlPoint1, Vector3 controlPoint2, Vector3 end, float duration,
			bool rotateToPath = false)
		{
			// A pooled instance is re-Inited, which overwrites every field the constructor sets.
			// The pool is static and shared by all instances of this type.
			BezierLocalMoveCubic res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(begin, controlPoint1, controlPoint2, end, duration, rotateToPath);
			}
			else
			{
				res = new BezierLocalMoveCubic(begin, controlPoint1, controlPoint2, end, duration, rotateToPath);
			}
			return res;
		}

		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected BezierLocalMoveCubic(Vector3 begin, Vector3 controlPoint1, Vector3 controlPoint2, Vector3 end, float duration,
			bool rotateToPath = false) : base(duration)
		{
			a = begin;
			c1 = controlPoint1;
			c2 = controlPoint2;
			b = end;
			this.rotateToPath = rotateToPath;
		}

		public override void Clean()
		{
			base.Clean();
			targetTransform = null;
			// Zeroing the points and prevPosition and dropping the transform means a pooled
			// instance holds no reference to its old target.
			a = c1 = c2 = b = prevPosition = Vector3.zero;
			rotateToPath = false;
		}
		public override bool GiveBack()
		{
			// The instance is queued for reuse only when the base class accepts the return;
			// otherwise it stays out of the pool and false is passed on.
			if (base.GiveBack())
			{
				_pool.Enqueue(this);
				return true;
			}
			return false;
		}
		protected void Init(Vector3 begin, Vector3 controlPoint1, Vector3 controlPoint2, Vector3 end, float duration, bool rotateToPath = false)
		{
			base.Init(duration);
			a = begin;
			c1 = controlPoint1;
			c2 = controlPoint2;
			b = end;
			this.rotateToPath = rotateToPath;
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			// With no target there is nothing to move, so the action aborts and targetTransform
			// stays null, which makes Update do nothing.
			if (target == null)
			{
				Abort();
				return;
			}
			targetTransform = target.transform;
			// The object is placed at the begin point on entry, so the motion starts there
			// whatever its earlier position was.
			targetTransform.localPosition = a;
			if (rotateToPath)
			{
				// prevPosition seeds the per-frame heading in Update, while AdjustRotation sets
				// the heading before any movement happens.
				prevPosition = a;
				AdjustRotation();
			}
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);

			if (targetTransform != null)
			{
				// timeRate is passed straight in as the curve parameter.
				Vector3 pos = MathUtils.BezierCubic(a, c1, c2, b, timeRate);
				if (rotateToPath)
				{
					Vector3 delta = pos - prevPosition;
					// Rotation changes only when the step since the last heading update has a
					// squared length above float.Epsilon. A frame with no movement keeps the
					// previous rotation instead of taking an angle from a zero vector, and
					// prevPosition then stays at the last point that set a heading.
					if (delta.sqrMagnitude > float.Epsilon)
					{
						targetTransform.localRotation = Quaternion.Euler(0, 0, delta.Angle2());
						prevPosition = pos;
					}
				}
				targetTransform.localPosition = pos;
			}
		}

		/// <summary>
		/// Sets the starting heading from the leg a→c1. If c1 lies on a, it falls back to a→b, and
		/// if b also equals a the rotation is left unchanged. For example, a=(0,0,0), c1=(0,0,0),
		/// b=(3,4,0) uses delta (3,4,0).
		/// </summary>
		private void AdjustRotation()
		{
			Vector3 delta = c1 - a;
			if (delta.sqrMagnitude <= float.Epsilon)
			{
				delta = b - a;
				if (delta.sqrMagnitude <= float.Epsilon)
				{
					// Exit since target don't need to rotate.
					return;
				}
			}
			targetTransform.localRotation = Quaternion.Euler(0, 0, delta.Angle2());
		}

		/// <summary>
		/// Cached in OnEnter. It is null before entry, after an abort and after Clean, and Update
		/// checks it before writing.
		/// </summary>
		private Transform targetTransform;

		/// <summary>
		/// a is the begin point, c1 and c2 the control points, b the end point.
		/// </summary>
		private Vector3 a, c1, c2, b;
		/// <summary>
		/// Last position at which the heading was updated; it is read only when rotateToPath is
		/// set.
		/// </summary>
		private Vector3 prevPosition;
		private bool rotateToPath = false;
	}

	/// <summary>
	/// Same scheme as the cubic move, with a single control point c1. The initial heading also uses
	/// a→c1 and falls back to a→b.
	/// </summary>
	public class BezierLocalMoveQuadratic : ActionInterval
	{
		/// <summary>
		/// Giving pool.
		/// </summary>
		static PooledQueue<BezierLocalMoveQuadratic> _pool = new PooledQueue<BezierLocalMoveQuadratic>();

		/// <summary>
		/// Gives by curve points.
		/// </summary>
		public static BezierLocalMoveQuadratic Give(Vector3 begin, Vector3 controlPoint1, Vector3 end, float duration,
													bool rotateToPath = false)
		{
			BezierLocalMoveQuadratic res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(begin, controlPoint1, end, duration, rotateToPath);
			}
			else
			{
				res = new BezierLocalMoveQuadratic(begin, controlPoint1, end, duration, rotateToPath);
			}
			return res;
		}
		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected BezierLocalMoveQuadratic(Vector3 begin, Vector3 controlPoint1, Vector3 end, float duration,
											bool rotateToPath = false) : base(duration)
		{
			a = begin;
			c1 = controlPoint1;
			b = end;
			this.rotateToPath = rotateToPath;
		}

		public override void Clean()
		{
			base.Clean();
			targetTransform = null;
			a = b = c1 = prevPosition = Vector3.zero;
			rotateToPath = false;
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
		protected void Init(Vector3 begin, Vector3 controlPoint1, Vector3 end, float duration, bool rotateToPath = false)
		{
			base.Init(duration);
			a = begin;
			c1 = controlPoint1;
			b = end;
			this.rotateToPath = rotateToPath;
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			if (target == null)
			{
				Abort();
				return;
			}
			targetTransform = target.transform;
			targetTransform.localPosition = a;
			if (rotateToPath)
			{
				prevPosition = a;
				AdjustRotation();
			}
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);

			if (targetTransform != null)
			{
				// The heading handling below matches the cubic version: it rotates only on a
				// non-zero step and keeps prevPosition at the last point that rotated.
				Vector3 pos = MathUtils.BezierQuadratic(a, c1, b, timeRate);
				if (rotateToPath)
				{
					Vector3 delta = pos - prevPosition;
					if (delta.sqrMagnitude > float.Epsilon)
					{
						targetTransform.localRotation = Quaternion.Euler(0, 0, delta.Angle2());
						prevPosition = pos;
					}
				}
				targetTransform.localPosition = pos;
			}
		}

		private void AdjustRotation()
		{
			Vector3 delta = c1 - a;
			if (delta.sqrMagnitude <= float.Epsilon)
			{
				delta = b - a;
				if (delta.sqrMagnitude <= float.Epsilon)
				{
					// Exit since target don't need to rotate.
					return;
				}
			}
			targetTransform.localRotation = Quaternion.Euler(0, 0, delta.Angle2());
		}

		private Transform targetTransform;

		private Vector3 a, c1, b;
		private Vector3 prevPosition;
		private bool rotateToPath = false;
	}

	/// <summary>
	/// Follows a cubic spline object instead of raw points. With rotateToPath set, each frame's
	/// heading is the spline derivative's angle plus a fixed rotateOffset, passed as degrees to
	/// Quaternion.Euler.
	/// </summary>
	public class BezierSplineLocalMoveCubic : ActionInterval
	{
		/// <summary>
		/// Giving pool.
		/// </summary>
		static PooledQueue<BezierSplineLocalMoveCubic> _pool = new PooledQueue<BezierSplineLocalMoveCubic>();

		/// <summary>
		/// Gives by spline.
		/// </summary>
		public static BezierSplineLocalMoveCubic Give(BezierSplineCubic spline, float duration, bool rotateToPath = false, float rotateOffset = 0f)
		{
			BezierSplineLocalMoveCubic res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(spline, duration, rotateToPath, rotateOffset);
			}
			else
			{
				res = new BezierSplineLocalMoveCubic(spline, duration, rotateToPath, rotateOffset);
			}
			return res;
		}

		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected BezierSplineLocalMoveCubic(BezierSplineCubic spline, float duration, bool rotateToPath = false, float rotateOffset = 0f) : base(duration)
		{
			this.spline = spline;
			this.rotateToPath = rotateToPath;
			this.rotateOffset = rotateOffset;
		}

		public override void Clean()
		{
			base.Clean();
			targetTransform = null;
			spline = null;
			rotateToPath = false;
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
		protected void Init(BezierSplineCubic spline, float duration, bool rotateToPath = false, float rotateOffset = 0f)
		{
			base.Init(duration);
			this.spline = spline;
			this.rotateToPath = rotateToPath;
			this.rotateOffset = rotateOffset;
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			if (target == null)
			{
				Abort();
				return;
			}
			targetTransform = target.transform;
			// spline.Start is the entry position; after that, Update places the object from the
			// spline value at each timeRate.
			targetTransform.localPosition = spline.Start;
			if (rotateToPath)
			{
				AdjustRotation();
			}
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);

			if (targetTransform != null)
			{
				Vector3 pos;
				if (rotateToPath)
				{
					Vector3 derivative;
					// When rotating, value and derivative come from one call, so the heading is
					// the tangent at the same parameter as the new position. Without rotation,
					// only the value is computed.
					MathUtils.GetBezierSplineValueAndDerivative(spline, timeRate, out pos, out derivative);
					Quaternion q = Quaternion.Euler(0f, 0f, MathUtils.GetAngleFromUp(derivative) + rotateOffset);
					targetTransform.localRotation = q;
				}
				else
				{
					pos = MathUtils.BezierSplineValue(spline, timeRate);
				}
				targetTransform.localPosition = pos;
			}
		}

		private void AdjustRotation()
		{
			// The initial heading is the first derivative at parameter 0, turned into a z angle by
			// GetAngleFromUp and shifted by rotateOffset.
			Vector3 derivative = MathUtils.BezierSplineDerivative1(spline, 0f);
			targetTransform.localRotation = Quaternion.Euler(0, 0, MathUtils.GetAngleFromUp(derivative) + rotateOffset);
		}

		/// <summary>
		/// Returns the heading taken from the derivative sampled at 0.001 rather than 0, plus
		/// rotateOffset. It reads only spline and rotateOffset, so it needs no target, but spline
		/// must be set; Clean sets it to null.
		/// </summary>
		public Quaternion GetStartingRotation()
		{
			Vector3 value;
			Vector3 derivative;
			MathUtils.GetBezierSplineValueAndDerivative(spline, 0.001f, out value, out derivative);
			return Quaternion.Euler(0f, 0f, MathUtils.GetAngleFromUp(derivative) + rotateOffset);
		}

		private Transform targetTransform;

		private BezierSplineCubic spline;
		private bool rotateToPath = false;
		/// <summary>
		/// Added to every computed angle. Clean leaves it as is, but Init overwrites it on reuse.
		/// </summary>
		private float rotateOffset;
	}

	/// <summary>
	/// Quadratic spline counterpart with no rotate offset: the angle from GetAngleFromUp is used
	/// unchanged.
	/// </summary>
	public class BezierSplineLocalMoveQuadratic : ActionInterval
	{
		/// <summary>
		/// Giving pool.
		/// </summary>
		static PooledQueue<BezierSplineLocalMoveQuadratic> _pool = new PooledQueue<BezierSplineLocalMoveQuadratic>();

		/// <summary>
		/// Gives by spline.
		/// </summary>
		public static BezierSplineLocalMoveQuadratic Give(BezierSplineQuadratic spline, float duration, bool rotateToPath = false)
		{
			BezierSplineLocalMoveQuadratic res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(spline, duration, rotateToPath);
			}
			else
			{
				res = new BezierSplineLocalMoveQuadratic(spline, duration, rotateToPath);
			}
			return res;
		}
		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected BezierSplineLocalMoveQuadratic(BezierSplineQuadratic spline, float duration, bool rotateToPath = false) : base(duration)
		{
			this.spline = spline;
			this.rotateToPath = rotateToPath;
		}

		public override void Clean()
		{
			base.Clean();
			targetTransform = null;
			spline = null;
			rotateToPath = false;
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
		protected void Init(BezierSplineQuadratic spline, float duration, bool rotateToPath = false)
		{
			base.Init(duration);
			this.spline = spline;
			this.rotateToPath = rotateToPath;
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			if (target == null)
			{
				Abort();
				return;
			}
			targetTransform = target.transform;
			targetTransform.localPosition = spline.Start;
			if (rotateToPath)
			{
				AdjustRotation();
			}
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);

			if (targetTransform != null)
			{
				Vector3 pos;
				if (rotateToPath)
				{
					Vector3 derivative;
					MathUtils.GetBezierSplineValueAndDerivative(spline, timeRate, out pos, out derivative);
					targetTransform.localRotation = Quaternion.Euler(0, 0, MathUtils.GetAngleFromUp(derivative));
				}
				else
				{
					pos = MathUtils.BezierSplineValue(spline, timeRate);
				}
				targetTransform.localPosition = pos;
			}
		}

		private void AdjustRotation()
		{
			Vector3 derivative = MathUtils.BezierSplineDerivative1(spline, 0f);
			targetTransform.localRotation = Quaternion.Euler(0, 0, MathUtils.GetAngleFromUp(derivative));
		}

		private Transform targetTransform;

		private BezierSplineQuadratic spline;
		private bool rotateToPath = false;
	}
}
