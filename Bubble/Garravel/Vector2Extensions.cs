using UnityEngine;

namespace Garravel
{
	public static class Vector2Extensions
	{
		/// <summary>
		/// The angle in degrees, from 0 up to 360, turning clockwise from the y axis to the vector.
		/// </summary>
		public static float FullAngleFromYAxis(this Vector2 vector)
		{
			float angle = Mathf.Atan2(vector.x, vector.y) * Mathf.Rad2Deg;
			return angle < 0.0f ? angle + 360.0f : angle;
		}
	}
}
