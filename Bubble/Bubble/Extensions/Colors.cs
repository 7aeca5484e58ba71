using UnityEngine;

namespace Bubble.Extensions
{
	/// <summary>
	/// Named colours of the board's UI.
	/// </summary>
	public static class Colors
	{
		public static readonly Color white = Color.white;
		public static readonly Color orange = new Color(1f, 0.5f, 0f, 1f);
	}
}
