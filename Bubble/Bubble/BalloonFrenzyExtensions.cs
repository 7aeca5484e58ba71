/*
 * Keeps extra per-object values in the string-keyed ext dictionary of Match and Gem, with a typed
 * getter and setter for each. A getter returns a default when the key is absent (false, -1 or
 * null), and a setter adds the entry or overwrites it.
 */
namespace Bubble
{
	public static class BalloonFrenzyExtensions
	{
		#region Match

		public static bool IsFinalCrash(this Match match)
		{
			// The (bool) unboxing cast throws if something other than a bool was stored under this
			// key.
			return match.ext.ContainsKey("finalCrash") ? (bool)match.ext["finalCrash"] : false;
		}

		public static void SetFinalCrash(this Match match, bool value)
		{
			if (match.ext.ContainsKey("finalCrash"))
				match.ext["finalCrash"] = value;
			else
				match.ext.Add("finalCrash", value);
		}

		#endregion
		#region Gem

		public static int GetPreferredOrder(this Gem gem)
		{
			// Returning -1 when nothing was set lets callers tell an unset order from order 0.
			return gem.ext.ContainsKey("preferredOrder") ? (int)gem.ext["preferredOrder"] : -1;
		}

		public static void SetPreferredOrder(this Gem gem, int value)
		{
			if (gem.ext.ContainsKey("preferredOrder"))
				gem.ext["preferredOrder"] = value;
			else
				gem.ext.Add("preferredOrder", value);
		}
		
		#endregion
		#region Match

		public static EvtDelegate GetOnDestroy(this Match match)
		{
			// The as-cast returns null when the entry holds another type, which is the same result
			// as when the key is missing.
			return match.ext.ContainsKey("callbackOnDestroy") ? match.ext["callbackOnDestroy"] as EvtDelegate : null;
		}

		public static void SetOnDestroy(this Match match, EvtDelegate value)
		{
			if (match.ext.ContainsKey("callbackOnDestroy"))
				match.ext["callbackOnDestroy"] = value;
			else
				match.ext.Add("callbackOnDestroy", value);
		}

		#endregion
	}
}
