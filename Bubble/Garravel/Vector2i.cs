using System;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// A point or step on a grid whose y grows upwards.
	/// </summary>
	[Serializable]
	public struct Vector2i : IEquatable<Vector2i>
	{
		/// <summary>
		/// The eight steps to a neighbour, clockwise from up, 45 degrees apart.
		/// </summary>
		public enum Direction
		{
			up,
			up_right,
			right,
			down_right,
			down,
			down_left,
			left,
			up_left
		}

		private static readonly Vector2i[] directionVectors =
		{
			new Vector2i(0, 1), new Vector2i(1, 1), new Vector2i(1, 0), new Vector2i(1, -1),
			new Vector2i(0, -1), new Vector2i(-1, -1), new Vector2i(-1, 0), new Vector2i(-1, 1)
		};

		public static readonly Vector2i zero = new Vector2i(0, 0);

		public int x;
		public int y;

		public Vector2i(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		/// <summary>
		/// From the first two items of xy.
		/// </summary>
		public Vector2i(int[] xy) : this(xy[0], xy[1])
		{
		}

		public int sqrMagnitude
		{
			get { return x * x + y * y; }
		}

		public float magnitude
		{
			get { return Mathf.Sqrt(sqrMagnitude); }
		}

		public Vector2 ToVector2()
		{
			return new Vector2(x, y);
		}

		/// <summary>
		/// Widens min and max so that they take in this point.
		/// </summary>
		public void FindExtremes(ref Vector2i min, ref Vector2i max)
		{
			min.x = Math.Min(min.x, x);
			min.y = Math.Min(min.y, y);
			max.x = Math.Max(max.x, x);
			max.y = Math.Max(max.y, y);
		}

		public static Vector2i DirectionToVector(Direction direction)
		{
			return directionVectors[(int)direction];
		}

		/// <summary>
		/// The direction the vector points to, by the signs of its parts.
		/// </summary>
		public static Direction VectorToDirection(Vector2i vector)
		{
			var step = new Vector2i(Math.Sign(vector.x), Math.Sign(vector.y));
			return (Direction)Math.Max(0, Array.IndexOf(directionVectors, step));
		}

		public static Vector2i operator +(Vector2i a, Vector2i b) { return new Vector2i(a.x + b.x, a.y + b.y); }
		public static Vector2i operator -(Vector2i a, Vector2i b) { return new Vector2i(a.x - b.x, a.y - b.y); }
		public static Vector2i operator -(Vector2i a) { return new Vector2i(-a.x, -a.y); }
		public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
		public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }

		public bool Equals(Vector2i other) { return this == other; }
		public override bool Equals(object obj) { return obj is Vector2i && this == (Vector2i)obj; }
		public override int GetHashCode() { return x * 7919 + y; }
		public override string ToString() { return "(" + x + ", " + y + ")"; }
	}
}
