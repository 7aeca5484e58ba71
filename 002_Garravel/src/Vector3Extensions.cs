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
	}
}
