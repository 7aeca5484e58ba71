using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Interpolation, easing and Bezier helpers shared by the actions and the game.
	/// </summary>
	public static class MathUtils
	{
		#region Numbers

		public static int Clamp(this int value, int min, int max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		public static Vector2 Clamp(Vector2 value, Vector2 min, Vector2 max)
		{
			return new Vector2(Mathf.Clamp(value.x, min.x, max.x), Mathf.Clamp(value.y, min.y, max.y));
		}

		public static int Min(int a, int b)
		{
			return a < b ? a : b;
		}

		public static int Min(int[] values)
		{
			int min = values[0];
			for (int i = 1; i < values.Length; i++)
			{
				min = Min(min, values[i]);
			}
			return min;
		}

		public static int Max(int a, int b)
		{
			return a > b ? a : b;
		}

		/// <summary>
		/// The corners of the box that holds every point.
		/// </summary>
		public static void MinMax(out Vector3 min, out Vector3 max, Vector3[] points)
		{
			min = max = points[0];
			for (int i = 1; i < points.Length; i++)
			{
				min = Vector3.Min(min, points[i]);
				max = Vector3.Max(max, points[i]);
			}
		}

		/// <summary>
		/// Swaps a and b if needed so that a is not greater than b.
		/// </summary>
		public static void Order<T>(ref T a, ref T b) where T : IComparable<T>
		{
			if (a.CompareTo(b) > 0)
			{
				Swap(ref a, ref b);
			}
		}

		public static void Swap<T>(ref T a, ref T b)
		{
			T tmp = a;
			a = b;
			b = tmp;
		}

		/// <summary>
		/// a / b rounded up, for a count of a things in groups of b.
		/// </summary>
		public static int DivideCeil(int a, int b)
		{
			return (a + b - 1) / b;
		}

		public static Vector2 Abs(Vector2 v)
		{
			return new Vector2(Mathf.Abs(v.x), Mathf.Abs(v.y));
		}

		public static Vector3 Abs(Vector3 v)
		{
			return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
		}

		public static Vector3 Round(Vector3 v)
		{
			return new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z));
		}

		/// <summary>
		/// Rotates the bits of value left by shift places.
		/// </summary>
		public static byte ROL(byte value, byte shift)
		{
			shift &= 7;
			return (byte)((value << shift) | (value >> (8 - shift)));
		}

		/// <summary>
		/// Rotates the bits of value right by shift places.
		/// </summary>
		public static byte ROR(byte value, byte shift)
		{
			shift &= 7;
			return (byte)((value >> shift) | (value << (8 - shift)));
		}

		#endregion

		#region Vectors

		/// <summary>
		/// Linear blend from a to b, not clamped, so eases that overshoot carry the value past b.
		/// </summary>
		public static Vector3 Interpolate(Vector3 a, Vector3 b, float t)
		{
			return a + (b - a) * t;
		}

		/// <summary>
		/// The unit vector of v, also for lengths too small for Vector3.normalized; zero stays zero.
		/// </summary>
		public static Vector3 AccurateNormalized(this Vector3 v)
		{
			double length = Math.Sqrt((double)v.x * v.x + (double)v.y * v.y + (double)v.z * v.z);
			return length > 0.0 ? new Vector3((float)(v.x / length), (float)(v.y / length), (float)(v.z / length)) : Vector3.zero;
		}

		/// <summary>
		/// A random unit vector in the plane.
		/// </summary>
		public static Vector2 RandomNormal2()
		{
			float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
			return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
		}

		/// <summary>
		/// The foot of point on the line through origin along the unit vector direction.
		/// </summary>
		public static Vector3 CastOnRay(Vector3 origin, Vector3 direction, Vector3 point)
		{
			return origin + direction * Vector3.Dot(point - origin, direction);
		}

		/// <summary>
		/// The Z rotation in degrees that turns the up axis onto v.
		/// </summary>
		public static float GetAngleFromUp(Vector3 v)
		{
			return Mathf.Atan2(-v.x, v.y) * Mathf.Rad2Deg;
		}

		/// <summary>
		/// The Z rotation in degrees that turns the left axis onto v.
		/// </summary>
		public static float GetAngleFromLeft(Vector3 v)
		{
			return Mathf.Atan2(-v.y, -v.x) * Mathf.Rad2Deg;
		}

		/// <summary>
		/// The box that holds the bounds after the matrix moves all eight corners.
		/// </summary>
		public static Bounds TransformBounds(Matrix4x4 matrix, Bounds bounds)
		{
			Vector3 min = bounds.min, max = bounds.max;
			Bounds result = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
			for (int i = 1; i < 8; i++)
			{
				result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
			}
			return result;
		}

		#endregion

		#region Eases

		// Each maps progress t in [0, 1] to eased progress, 0 at 0 and 1 at 1.

		public static float EaseIn(float t)
		{
			return 1f - Mathf.Cos(t * Mathf.PI * 0.5f);
		}

		public static float EaseOut(float t)
		{
			return Mathf.Sin(t * Mathf.PI * 0.5f);
		}

		public static float EaseInOut(float t)
		{
			return 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI);
		}

		const float BACK = 1.70158f;

		/// <summary>
		/// Goes past 1 and comes back.
		/// </summary>
		public static float EaseBackOut(float t)
		{
			t -= 1f;
			return t * t * ((BACK + 1f) * t + BACK) + 1f;
		}

		public static float EaseBackInOut(float t)
		{
			const float s = BACK * 1.525f;
			t *= 2f;
			if (t < 1f)
			{
				return 0.5f * t * t * ((s + 1f) * t - s);
			}
			t -= 2f;
			return 0.5f * (t * t * ((s + 1f) * t + s) + 2f);
		}

		/// <summary>
		/// Hops off 0 in growing bounces (the mirror of a ball dropped on the floor), then reaches 1.
		/// </summary>
		public static float EaseBounceIn(float t)
		{
			float x = 1f - t;
			float bounce;
			if (x < 1f / 2.75f)
			{
				bounce = 7.5625f * x * x;
			}
			else if (x < 2f / 2.75f)
			{
				x -= 1.5f / 2.75f;
				bounce = 7.5625f * x * x + 0.75f;
			}
			else if (x < 2.5f / 2.75f)
			{
				x -= 2.25f / 2.75f;
				bounce = 7.5625f * x * x + 0.9375f;
			}
			else
			{
				x -= 2.625f / 2.75f;
				bounce = 7.5625f * x * x + 0.984375f;
			}
			return 1f - bounce;
		}

		/// <summary>
		/// Swings around 0 with a growing amplitude, then jumps to 1.
		/// </summary>
		public static float EaseElasticIn(float t)
		{
			if (t <= 0f || t >= 1f)
			{
				return t;
			}
			return -Mathf.Pow(2f, 10f * (t - 1f)) * ElasticWave(t - 1f, 0.3f);
		}

		/// <summary>
		/// Shoots to 1 and swings around it with a fading amplitude.
		/// </summary>
		public static float EaseElasticOut(float t)
		{
			if (t <= 0f || t >= 1f)
			{
				return t;
			}
			return Mathf.Pow(2f, -10f * t) * ElasticWave(t, 0.3f) + 1f;
		}

		public static float EaseElasticInOut(float t)
		{
			if (t <= 0f || t >= 1f)
			{
				return t;
			}
			float x = 2f * t - 1f;
			return x < 0f ? -0.5f * Mathf.Pow(2f, 10f * x) * ElasticWave(x, 0.45f) : 0.5f * Mathf.Pow(2f, -10f * x) * ElasticWave(x, 0.45f) + 1f;
		}

		/// <summary>
		/// A sine of the given period, at -1 where x is 0.
		/// </summary>
		static float ElasticWave(float x, float period)
		{
			return Mathf.Sin((x - period * 0.25f) * 2f * Mathf.PI / period);
		}

		/// <summary>
		/// (magnitude^t - 1) / (magnitude - 1): the greater the magnitude, the later it rises.
		/// </summary>
		public static float EaseExponentialIn(float t, float magnitude)
		{
			return (Mathf.Pow(magnitude, t) - 1f) / (magnitude - 1f);
		}

		#endregion

		#region Bezier

		public static Vector3 BezierCubic(Vector3 start, Vector3 controlPoint1, Vector3 controlPoint2, Vector3 end, float t)
		{
			float u = 1f - t;
			return u * u * u * start + 3f * u * u * t * controlPoint1 + 3f * u * t * t * controlPoint2 + t * t * t * end;
		}

		public static Vector3 BezierQuadratic(Vector3 start, Vector3 controlPoint1, Vector3 end, float t)
		{
			float u = 1f - t;
			return u * u * start + 2f * u * t * controlPoint1 + t * t * end;
		}

		/// <summary>
		/// The first derivative of a cubic Bezier segment at t in [0, 1].
		/// </summary>
		public static Vector3 BezierDerivative1(BezierDataCubic curve, float t)
		{
			float u = 1f - t;
			return 3f * u * u * (curve.controlPoint1 - curve.start) +
				6f * u * t * (curve.controlPoint2 - curve.controlPoint1) +
				3f * t * t * (curve.end - curve.controlPoint2);
		}

		/// <summary>
		/// The first derivative of a quadratic Bezier segment at t in [0, 1].
		/// </summary>
		public static Vector3 BezierDerivative1(BezierDataQuadratic curve, float t)
		{
			return 2f * (1f - t) * (curve.controlPoint1 - curve.start) + 2f * t * (curve.end - curve.controlPoint1);
		}

		/// <summary>
		/// The length of the cubic curve measured along a polyline of the given number of pieces.
		/// </summary>
		public static float FastBezierCubicLength(Vector3 start, Vector3 controlPoint1, Vector3 controlPoint2, Vector3 end, int pieces)
		{
			float length = 0f;
			Vector3 previous = start;
			for (int i = 1; i <= pieces; i++)
			{
				Vector3 point = BezierCubic(start, controlPoint1, controlPoint2, end, (float)i / pieces);
				length += (point - previous).magnitude;
				previous = point;
			}
			return length;
		}

		/// <summary>
		/// Measures every segment (see FastBezierCubicLength) and sets the segment and spline lengths.
		/// </summary>
		public static void FastUpdateBezierSplineLength(BezierSplineCubic spline, int pieces)
		{
			spline.length = 0f;
			foreach (BezierDataCubic curve in spline.spline)
			{
				curve.length = FastBezierCubicLength(curve.start, curve.controlPoint1, curve.controlPoint2, curve.end, pieces);
				spline.length += curve.length;
			}
		}

		// On a spline, t in [0, 1] runs over all segments, each taking a share by its length (equal
		// shares while the spline length is not set); derivatives are those of the segment at its own t.

		public static Vector3 BezierSplineValue(BezierSplineCubic spline, float t)
		{
			BezierDataCubic curve = SplineSegment(spline.spline, spline.length, c => c.length, ref t);
			return BezierCubic(curve.start, curve.controlPoint1, curve.controlPoint2, curve.end, t);
		}

		public static Vector3 BezierSplineValue(BezierSplineQuadratic spline, float t)
		{
			BezierDataQuadratic curve = SplineSegment(spline.spline, spline.length, c => c.length, ref t);
			return BezierQuadratic(curve.start, curve.controlPoint1, curve.end, t);
		}

		public static Vector3 BezierSplineDerivative1(BezierSplineCubic spline, float t)
		{
			return BezierDerivative1(SplineSegment(spline.spline, spline.length, c => c.length, ref t), t);
		}

		public static Vector3 BezierSplineDerivative1(BezierSplineQuadratic spline, float t)
		{
			return BezierDerivative1(SplineSegment(spline.spline, spline.length, c => c.length, ref t), t);
		}

		public static void GetBezierSplineValueAndDerivative(BezierSplineCubic spline, float t, out Vector3 value, out Vector3 derivative)
		{
			BezierDataCubic curve = SplineSegment(spline.spline, spline.length, c => c.length, ref t);
			value = BezierCubic(curve.start, curve.controlPoint1, curve.controlPoint2, curve.end, t);
			derivative = BezierDerivative1(curve, t);
		}

		public static void GetBezierSplineValueAndDerivative(BezierSplineQuadratic spline, float t, out Vector3 value, out Vector3 derivative)
		{
			BezierDataQuadratic curve = SplineSegment(spline.spline, spline.length, c => c.length, ref t);
			value = BezierQuadratic(curve.start, curve.controlPoint1, curve.end, t);
			derivative = BezierDerivative1(curve, t);
		}

		/// <summary>
		/// The segment at spline progress t; t becomes the progress within that segment.
		/// </summary>
		static T SplineSegment<T>(List<T> segments, float splineLength, Func<T, float> lengthOf, ref float t)
		{
			int last = segments.Count - 1;
			t = Mathf.Clamp01(t);
			if (splineLength <= 0f)
			{
				float scaled = t * segments.Count;
				int index = Mathf.Min((int)scaled, last);
				t = scaled - index;
				return segments[index];
			}
			float distance = t * splineLength;
			for (int i = 0; i < last; i++)
			{
				float length = lengthOf(segments[i]);
				if (distance < length)
				{
					t = distance / length;
					return segments[i];
				}
				distance -= length;
			}
			float lastLength = lengthOf(segments[last]);
			t = lastLength > 0f ? Mathf.Min(distance / lastLength, 1f) : 1f;
			return segments[last];
		}

		#endregion
	}
}
