namespace Garravel
{
	/// <summary>
	/// The eases as calls on the action they ease, e.g. MoveLocalTo.Give(...).EaseSineInOut().
	/// </summary>
	public static class ActionEaseExtensions
	{
		public static EaseSineInOut EaseSineInOut(this ActionInterval action)
		{
			return Garravel.EaseSineInOut.Give(action);
		}

		public static EaseElasticIn EaseElasticIn(this ActionInterval action)
		{
			return Garravel.EaseElasticIn.Give(action);
		}

		public static EaseSine01Concave EaseSine01Concave(this ActionInterval action)
		{
			return Garravel.EaseSine01Concave.Give(action);
		}

		/// <summary>
		/// The action must be an interval action, as every eased action is.
		/// </summary>
		public static EaseSine01Convex EaseSine01Convex(this FiniteTimeAction action)
		{
			return Garravel.EaseSine01Convex.Give((ActionInterval)action);
		}
	}
}
