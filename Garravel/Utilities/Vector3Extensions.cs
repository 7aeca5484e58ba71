using UnityEngine;

namespace Garravel
{
	public static class Vector3Extensions
	{
		/// <summary>
		/// The Z rotation in degrees that turns the up axis onto this vector in the XY plane.
		/// </summary>
		public static float Angle2(this Vector3 vector)
		{
			return MathUtils.GetAngleFromUp(vector);
		}

		/// <summary>
		/// The vector moved by offset.
		/// </summary>
		public static Vector3 Translate(this Vector3 vector, Vector3 offset)
		{
			return vector + offset;
		}

		/// <summary>
		/// The vector with each component rounded to the nearest whole number.
		/// </summary>
		public static Vector3 Round(this Vector3 vector)
		{
			return new Vector3(Mathf.Round(vector.x), Mathf.Round(vector.y), Mathf.Round(vector.z));
		}
	}
}
