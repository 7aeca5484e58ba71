using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Interpolation, easing and Bezier helpers shared by the actions and the game.
	/// </summary>
	public static class MathUtils
	{
		#region Vectors

		/// <summary>
		/// The vector with each component made non-negative.
		/// </summary>
		public static Vector2 Abs(Vector2 v)
		{
			return new Vector2(Mathf.Abs(v.x), Mathf.Abs(v.y));
		}

		#endregion

		#region Bezier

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

		#endregion
	}
}
